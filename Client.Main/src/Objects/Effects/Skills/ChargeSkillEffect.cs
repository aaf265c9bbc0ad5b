/*
 * Creates the sword rush effect with its flag set to true. Crescent Moon Slash uses the same
 * effect with false.
 */
using Client.Main.Core.Utilities;

namespace Client.Main.Objects.Effects.Skills;

[SkillVisualEffect(SpellId.Charge)]
public sealed class ChargeSkillEffect : ISkillVisualEffect
{
    public WorldObject CreateEffect(SkillEffectContext context)
    {
        if (context.Caster == null || context.World == null) return null;
        return new SwordForceRushEffect(context.Caster, true);
    }
}
