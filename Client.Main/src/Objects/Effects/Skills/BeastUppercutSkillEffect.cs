/*
 * Creates the Beast Uppercut effect from the caster and the raw target id, or returns null if the
 * caster or world is missing.
 */
using Client.Main.Core.Utilities;
using Client.Main.Objects.Effects.RageFighter;

namespace Client.Main.Objects.Effects.Skills;

[SkillVisualEffect(SpellId.BeastUppercut)]
public sealed class BeastUppercutSkillEffect : ISkillVisualEffect
{
    public WorldObject CreateEffect(SkillEffectContext context)
    {
        if (context.Caster == null || context.World == null)
            return null;

        return new BeastUppercutEffect(context.Caster, context.TargetId);
    }
}
