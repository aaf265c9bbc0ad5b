/*
 * Gives the Magic Force Enhance and Mana Skill ids the same Dark Lord force effect on the caster.
 * Returns null without a caster or world.
 */
using Client.Main.Core.Utilities;

namespace Client.Main.Objects.Effects.Skills;

[SkillVisualEffect(SpellId.MagicForceEnhance)]
[SkillVisualEffect(SpellId.ManaSkill)]
public sealed class DarkLordForceSkillEffect : ISkillVisualEffect
{
    public WorldObject CreateEffect(SkillEffectContext context)
    {
        if (context.Caster == null || context.World == null) return null;
        return new DarkLordForceEffect(context.Caster);
    }
}
