/*
 * Creates the Death Stab effect. When the target id is zero, the effect is built with no target.
 */
using Client.Main.Core.Utilities;

namespace Client.Main.Objects.Effects.Skills;

[SkillVisualEffect(SpellId.DeathStab)]
public sealed class DeathStabSkillEffect : ISkillVisualEffect
{
    public WorldObject CreateEffect(SkillEffectContext context)
    {
        if (context.Caster == null || context.World == null) return null;
        WalkerObject target = null;
        if (context.TargetId != 0)
        {
            // The lookup's success flag is ignored. The effect gets whatever the out parameter
            // holds.
            context.World.TryGetWalkerById(context.TargetId, out target);
        }

        return new DeathStabEffect(context.Caster, target);
    }
}
