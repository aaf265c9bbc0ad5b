/*
 * Registers the Rage Fighter skills. Each returns null unless SupportSkillTargets.IsUsable accepts
 * the context, then hands its effect the raw target ID, the target position or the skill ID.
 */
using Client.Main.Objects.Effects.RageFighter;

namespace Client.Main.Objects.Effects.Skills;

// The Rage Fighter's skills beside the ones registered on their own.

[SkillVisualEffect(260)]
public sealed class KillingBlowSkillEffect : ISkillVisualEffect
{
    /// <summary>
    /// The target ID is passed without a lookup here, so creating the effect does not depend on the
    /// walker being loaded.
    /// </summary>
    public WorldObject? CreateEffect(SkillEffectContext context)
        => SupportSkillTargets.IsUsable(context) ? new KillingBlowEffect(context.Caster!, context.TargetId) : null;
}

[SkillVisualEffect(264)]
public sealed class DragonRoarSkillEffect : ISkillVisualEffect
{
    public WorldObject? CreateEffect(SkillEffectContext context)
        => SupportSkillTargets.IsUsable(context) ? new DragonRoarEffect(context.Caster!, context.TargetPosition) : null;
}

[SkillVisualEffect(265)]
public sealed class DragonSlasherSkillEffect : ISkillVisualEffect
{
    public WorldObject? CreateEffect(SkillEffectContext context)
        => SupportSkillTargets.IsUsable(context) ? new DragonSlasherEffect(context.Caster!, context.TargetId) : null;
}

/// <summary>
/// Three IDs share one buff effect, which tells them apart by the skill ID it receives.
/// </summary>
[SkillVisualEffect(266)]
[SkillVisualEffect(267)]
[SkillVisualEffect(268)]
public sealed class RageBuffSkillEffect : ISkillVisualEffect
{
    public WorldObject? CreateEffect(SkillEffectContext context)
        => SupportSkillTargets.IsUsable(context) ? new RageBuffEffect(context.Caster!, context.SkillId) : null;
}

[SkillVisualEffect(271)]
public sealed class DragonRoarHitSkillEffect : ISkillVisualEffect
{
    /// <summary>The eruption under one walker the roar struck.</summary>
    public WorldObject? CreateEffect(SkillEffectContext context)
        => SupportSkillTargets.IsUsable(context) ? new DragonRoarHitEffect(context.Caster!, context.TargetId, 0) : null;
}
