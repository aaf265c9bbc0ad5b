/*
 * Maps the Dark Lord's command skill IDs to their effects. Each registration returns null, so
 * nothing is shown, when SupportSkillTargets.IsUsable rejects the context. Targeted ones resolve
 * their walker through SupportSkillTargets.
 */
namespace Client.Main.Objects.Effects.Skills;

// The Dark Lord's commands.

[SkillVisualEffect(63)]
public sealed class PartySummonSkillEffect : ISkillVisualEffect
{
    public WorldObject? CreateEffect(SkillEffectContext context)
        => SupportSkillTargets.IsUsable(context) ? new PartySummonEffect(context.Caster!) : null;
}

[SkillVisualEffect(65)]
public sealed class ElectricSpikeSkillEffect : ISkillVisualEffect
{
    public WorldObject? CreateEffect(SkillEffectContext context)
        => SupportSkillTargets.IsUsable(context) ? new ElectricSpikeEffect(context.Caster!) : null;
}

[SkillVisualEffect(73)]
[SkillVisualEffect(74)]
public sealed class ForceJointSkillEffectRegistration : ISkillVisualEffect
{
    /// <summary>Mana rays (73) and fire blast (74) send their joints at the target.</summary>
    public WorldObject? CreateEffect(SkillEffectContext context)
        => SupportSkillTargets.IsUsable(context) ? new ForceJointSkillEffect(context.Caster!, SupportSkillTargets.ResolveTarget(context), fireBlast: context.SkillId == 74) : null;
}

[SkillVisualEffect(76)]
public sealed class PlasmaStormSkillEffect : ISkillVisualEffect
{
    /// <summary>
    /// Needs a resolved target; without one no storm is created.
    /// </summary>
    public WorldObject? CreateEffect(SkillEffectContext context)
        => SupportSkillTargets.ResolveTarget(context) is { } target && SupportSkillTargets.IsUsable(context) ? new PlasmaStormEffect(context.Caster!, target, 0) : null;
}

[SkillVisualEffect(71)]
public sealed class RemoveBuffSkillEffect : ISkillVisualEffect
{
    /// <summary>Clears the caster's buffs (and those it names on its target) with its burst.</summary>
    public WorldObject? CreateEffect(SkillEffectContext context)
    {
        if (!SupportSkillTargets.IsUsable(context))
            return null;
        // Target buffs are cleared before the effect is built, and only when a target resolves.
        // Network state and the buff manager come through null-conditional access, so they are
        // null when MuGame.Network is.
        if (SupportSkillTargets.ResolveTarget(context) is { } target)
            RemoveBuffEffect.ClearTargetBuffs(MuGame.Network?.GetCharacterState(), MuGame.Network?.GetBuffManager(), target.NetworkId);
        return new RemoveBuffEffect(context.Caster!);
    }
}
