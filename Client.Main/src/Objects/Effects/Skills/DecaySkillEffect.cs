/*
 * Creates the Decay effect aimed at the target position. With no target position, it aims at the
 * caster's own position, and it returns null without a world or caster.
 */
using Client.Main.Core.Utilities;

namespace Client.Main.Objects.Effects.Skills;

[SkillVisualEffect(SpellId.DarkScream)]
public sealed class DecaySkillEffect : ISkillVisualEffect
{
    public WorldObject CreateEffect(SkillEffectContext context)
    {
        if (context.World == null || context.Caster == null)
        {
            return null;
        }

        var target = context.TargetPosition ?? context.Caster.WorldPosition.Translation;
        return new DecayEffect(context.Caster, target);
    }
}
