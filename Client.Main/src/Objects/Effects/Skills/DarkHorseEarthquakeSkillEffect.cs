/*
 * Six different spell ids share the same dark horse earthquake effect, built from the caster
 * alone. Returns null when the caster or world is missing.
 */
using Client.Main.Core.Utilities;

namespace Client.Main.Objects.Effects.Skills;

[SkillVisualEffect(SpellId.DeatholyFear)]
[SkillVisualEffect(SpellId.Sapling)]
[SkillVisualEffect(SpellId.TripleSword)]
[SkillVisualEffect(SpellId.PhoenixShotDarkhorse)]
[SkillVisualEffect(SpellId.AncientWeaponRepair)]
[SkillVisualEffect(SpellId.HellBurstDarkhorse)]
public sealed class DarkHorseEarthquakeSkillEffect : ISkillVisualEffect
{
    public WorldObject CreateEffect(SkillEffectContext context)
    {
        if (context.Caster == null || context.World == null) return null;
        return new DarkHorseEarthquakeEffect(context.Caster);
    }
}
