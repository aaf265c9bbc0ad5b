/*
 * Creates the Combo effect on the caster once SupportSkillTargets.IsUsable accepts the context. No
 * target is involved.
 */
using Client.Main.Controllers;
using Client.Main.Core.Utilities;
using Client.Main.Objects;
using Client.Main.Objects.Player;

namespace Client.Main.Objects.Effects.Skills;

[SkillVisualEffect(SpellId.Combo)]
public sealed class ComboSkillEffect : ISkillVisualEffect
{
    public WorldObject CreateEffect(SkillEffectContext context)
    {
        if (!SupportSkillTargets.IsUsable(context)) return null;
        return new ComboEffect(context.Caster);
    }
}
