/*
 * Creates the Chaotic Diseier effect. It gets a target walker only in the case the condition below
 * allows.
 */
using Client.Main.Core.Utilities;
using Client.Main.Objects;
using Client.Main.Objects.Player;

namespace Client.Main.Objects.Effects.Skills;

[SkillVisualEffect(SpellId.ChaoticDiseier)]
public sealed class ChaoticDiseierSkillEffect : ISkillVisualEffect
{
    public WorldObject CreateEffect(SkillEffectContext context)
    {
        if (context.Caster == null || context.World == null) return null;
        WalkerObject target = null;
        // A target is looked up only when the caster is the local main walker and a player, and
        // the target id is nonzero. Every other caster gets a null target.
        if (context.Caster is PlayerObject && context.Caster.IsMainWalker && context.TargetId != 0
            && context.World.TryGetWalkerById(context.TargetId, out WalkerObject found))
            target = found;
        return new ChaoticDiseierEffect(context.Caster, target);
    }
}
