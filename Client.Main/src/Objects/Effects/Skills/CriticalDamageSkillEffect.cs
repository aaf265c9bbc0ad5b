/*
 * Maps the IceArrowExplosion spell id to the Dark Lord critical damage visual on the caster.
 * Returns null without a caster or world.
 */
using Client.Main.Core.Utilities;

namespace Client.Main.Objects.Effects.Skills;

[SkillVisualEffect(SpellId.IceArrowExplosion)]
public sealed class CriticalDamageSkillEffect : ISkillVisualEffect
{
    public WorldObject CreateEffect(SkillEffectContext context)
    {
        if (context.Caster == null || context.World == null) return null;
        return new DarkLordCriticalDamageEffect(context.Caster);
    }
}
