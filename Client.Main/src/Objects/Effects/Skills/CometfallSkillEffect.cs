/*
 * Creates the Cometfall effect at a centre point, or returns null without a caster or world.
 */
using Client.Main.Core.Utilities;

namespace Client.Main.Objects.Effects.Skills;

[SkillVisualEffect(SpellId.Cometfall)]
public sealed class CometfallSkillEffect : ISkillVisualEffect
{
    public WorldObject CreateEffect(SkillEffectContext context)
    {
        if (context.Caster == null || context.World == null) return null;
        // Priority order: an explicit target position wins. Without one, a found target walker's
        // position is used. If neither exists, the caster's own position is the centre.
        var center = context.TargetPosition ?? context.Caster.WorldPosition.Translation;
        if (context.TargetPosition == null
            && context.TargetId != 0
            && context.World.TryGetWalkerById(context.TargetId, out var target))
            center = target.WorldPosition.Translation;
        return new CometfallEffect(context.Caster, center);
    }
}
