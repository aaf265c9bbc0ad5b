/*
 * Draws the flash strike for Canceling Magic and the second spell id registered here. The effect
 * is skipped when the skill context is unusable or no target other than the caster resolves.
 */
using Client.Main.Controllers;
using Client.Main.Core.Utilities;
using Client.Main.Objects;
using Client.Main.Objects.Player;

namespace Client.Main.Objects.Effects.Skills;

[SkillVisualEffect(SpellId.CancelingMagic)]
[SkillVisualEffect(SpellId.LightningShockWincKm)]
public sealed class CancelFlashSkillEffect : ISkillVisualEffect
{
    public WorldObject CreateEffect(SkillEffectContext context)
    {
        if (!SupportSkillTargets.IsUsable(context)) return null;
        var target = SupportSkillTargets.ResolveTarget(context);
        // A missing target, or the caster targeting itself, gives no effect, so the flash never
        // runs from the caster to itself.
        if (target == null || ReferenceEquals(target, context.Caster)) return null;
        return new FlashStrikeEffect(context.Caster, target);
    }
}
