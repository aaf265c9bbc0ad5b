/*
 * Registers the blade skills by skill ID. Every one draws from the caster alone and returns null
 * when SupportSkillTargets.IsUsable rejects the context.
 */
namespace Client.Main.Objects.Effects.Skills;

// The Dark Knight's and Magic Gladiator's blade skills.

[SkillVisualEffect(42)]
public sealed class FuryStrikeSkillEffect : ISkillVisualEffect
{
    public WorldObject? CreateEffect(SkillEffectContext context)
        => SupportSkillTargets.IsUsable(context) ? new FuryStrikeEffect(context.Caster!) : null;
}

[SkillVisualEffect(47)]
public sealed class ImpaleSkillEffect : ISkillVisualEffect
{
    public WorldObject? CreateEffect(SkillEffectContext context)
        => SupportSkillTargets.IsUsable(context) ? new ImpaleEffect(context.Caster!) : null;
}

[SkillVisualEffect(49)]
public sealed class FireBreathSkillEffect : ISkillVisualEffect
{
    public WorldObject? CreateEffect(SkillEffectContext context)
        => SupportSkillTargets.IsUsable(context) ? new FireBreathEffect(context.Caster!) : null;
}

[SkillVisualEffect(55)]
public sealed class FireSlashSkillEffect : ISkillVisualEffect
{
    /// <summary>
    /// Fire slash passes the skill ID through, so FireSlashEffect receives the ID that launched it.
    /// </summary>
    public WorldObject? CreateEffect(SkillEffectContext context)
        => SupportSkillTargets.IsUsable(context) ? new FireSlashEffect(context.Caster!, context.SkillId) : null;
}

[SkillVisualEffect(56)]
public sealed class PowerSlashSkillEffect : ISkillVisualEffect
{
    public WorldObject? CreateEffect(SkillEffectContext context)
        => SupportSkillTargets.IsUsable(context) ? new PowerSlashEffect(context.Caster!) : null;
}
