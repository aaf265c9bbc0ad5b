/*
 * Creates the sword rush effect with its flag false for the Lord Charge Crescent spell id. Returns
 * null without a caster or world.
 */
using Client.Main.Core.Utilities;

namespace Client.Main.Objects.Effects.Skills;

[SkillVisualEffect(SpellId.LordChargeCrescent)]
public sealed class CrescentMoonSlashSkillEffect : ISkillVisualEffect
{
    public WorldObject CreateEffect(SkillEffectContext context)
    {
        if (context.Caster == null || context.World == null) return null;
        return new SwordForceRushEffect(context.Caster, false);
    }
}
