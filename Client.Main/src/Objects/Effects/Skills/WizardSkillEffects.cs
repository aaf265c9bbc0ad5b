/*
 * Registers the Dark Wizard spells by skill ID. Targeted spells need both a resolved target and
 * IsUsable, while area spells need only IsUsable and draw from the caster. Ice storm falls back
 * from the target position to the target to the caster. Nova ties its release to a charge that is
 * already running.
 */
using Microsoft.Xna.Framework;

namespace Client.Main.Objects.Effects.Skills;

// The Dark Wizard's spells. A targeted spell shows nothing without a live target.

[SkillVisualEffect(1)]
public sealed class PoisonSkillEffect : ISkillVisualEffect
{
    /// <summary>
    /// ResolveTarget runs before IsUsable, so the target is looked up even for a cast that is then
    /// rejected.
    /// </summary>
    public WorldObject? CreateEffect(SkillEffectContext context)
        => SupportSkillTargets.ResolveTarget(context) is { } target && SupportSkillTargets.IsUsable(context) ? new PoisonEffect(context.Caster!, target) : null;
}

[SkillVisualEffect(2)]
[SkillVisualEffect(4)]
public sealed class FireBallSkillEffect : ISkillVisualEffect
{
    /// <summary>Skill 2 drops the ball from above (meteorite); 4 throws it.</summary>
    public WorldObject? CreateEffect(SkillEffectContext context)
        => SupportSkillTargets.ResolveTarget(context) is { } target && SupportSkillTargets.IsUsable(context)
            ? new FireBallEffect(context.Caster!, target, meteor: context.SkillId == 2) : null;
}

[SkillVisualEffect(3)]
public sealed class LightningSkillEffect : ISkillVisualEffect
{
    public WorldObject? CreateEffect(SkillEffectContext context)
        => SupportSkillTargets.ResolveTarget(context) is { } target && SupportSkillTargets.IsUsable(context) ? new LightningEffect(context.Caster!, target) : null;
}

[SkillVisualEffect(7)]
public sealed class IceSkillEffect : ISkillVisualEffect
{
    public WorldObject? CreateEffect(SkillEffectContext context)
        => SupportSkillTargets.ResolveTarget(context) is { } target && SupportSkillTargets.IsUsable(context) ? new IceEffect(context.Caster!, target) : null;
}

[SkillVisualEffect(17)]
public sealed class EnergyBallSkillEffect : ISkillVisualEffect
{
    public WorldObject? CreateEffect(SkillEffectContext context)
        => SupportSkillTargets.ResolveTarget(context) is { } target && SupportSkillTargets.IsUsable(context) ? new EnergyBallEffect(context.Caster!, target) : null;
}

/// <summary>
/// The area spells from here on draw around the caster and need no target.
/// </summary>
[SkillVisualEffect(9)]
public sealed class EvilSpiritSkillEffect : ISkillVisualEffect
{
    public WorldObject? CreateEffect(SkillEffectContext context)
        => SupportSkillTargets.IsUsable(context) ? new EvilSpiritEffect(context.Caster!) : null;
}

[SkillVisualEffect(10)]
public sealed class HellFireSkillEffect : ISkillVisualEffect
{
    public WorldObject? CreateEffect(SkillEffectContext context)
        => SupportSkillTargets.IsUsable(context) ? new HellFireEffect(context.Caster!) : null;
}

[SkillVisualEffect(14)]
public sealed class InfernoSkillEffect : ISkillVisualEffect
{
    public WorldObject? CreateEffect(SkillEffectContext context)
        => SupportSkillTargets.IsUsable(context) ? new InfernoEffect(context.Caster!) : null;
}

[SkillVisualEffect(39)]
public sealed class IceStormSkillEffect : ISkillVisualEffect
{
    /// <summary>On the target position, else on the target, else around the caster.</summary>
    public WorldObject? CreateEffect(SkillEffectContext context)
        => SupportSkillTargets.IsUsable(context)
            ? new IceStormEffect(context.Caster!, context.TargetPosition ?? SupportSkillTargets.Feet(SupportSkillTargets.ResolveTargetOrCaster(context)!))
            : null;
}

[SkillVisualEffect(233)]
public sealed class ExpansionOfWizardrySkillEffect : ISkillVisualEffect
{
    public WorldObject? CreateEffect(SkillEffectContext context)
        => SupportSkillTargets.IsUsable(context) ? new ExpansionOfWizardryEffect(context.Caster!) : null;
}

[SkillVisualEffect(237)]
public sealed class GiganticStormSkillEffect : ISkillVisualEffect
{
    public WorldObject? CreateEffect(SkillEffectContext context)
        => SupportSkillTargets.IsUsable(context) ? new GiganticStormEffect(context.Caster!) : null;
}

[SkillVisualEffect(40)]
public sealed class NovaSkillEffect : ISkillVisualEffect
{
    /// <summary>Releases the nova at the stage its charge reached (the charge stops).</summary>
    public WorldObject? CreateEffect(SkillEffectContext context)
        => SupportSkillTargets.IsUsable(context)
            ? new NovaReleaseEffect(context.Caster!, NovaChargeEffect.ConsumeStageAndStop(context.World!, context.Caster!.NetworkId))
            : null;
}
