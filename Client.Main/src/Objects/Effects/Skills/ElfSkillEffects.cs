namespace Client.Main.Objects.Effects.Skills;

// The Fairy Elf's support spells and arrows.

[SkillVisualEffect(26)]
public sealed class RecoverySkillEffect : ISkillVisualEffect
{
    /// <summary>Heals the target (the caster when none); a cast by another walker is shown as remote.</summary>
    public WorldObject? CreateEffect(SkillEffectContext context)
        => SupportSkillTargets.IsUsable(context)
            ? new RecoveryEffect(context.Caster!, SupportSkillTargets.ResolveTargetOrCaster(context)!, remoteCaster: !context.Caster!.IsMainWalker)
            : null;
}

[SkillVisualEffect(27)]
[SkillVisualEffect(28)]
public sealed class HealingCircleSkillEffect : ISkillVisualEffect
{
    /// <summary>Greater defense (27) and greater damage (28) ring the target in their own colour.</summary>
    public WorldObject? CreateEffect(SkillEffectContext context)
        => SupportSkillTargets.IsUsable(context)
            ? new HealingCircleEffect(context.Caster!, SupportSkillTargets.ResolveTargetOrCaster(context)!, context.SkillId == 27 ? 1 : 2, "Sound/eHeal.wav")
            : null;
}

[SkillVisualEffect(77)]
public sealed class InfinityArrowSkillEffect : ISkillVisualEffect
{
    public WorldObject? CreateEffect(SkillEffectContext context)
        => SupportSkillTargets.IsUsable(context) ? new InfinityArrowEffect(context.Caster!) : null;
}

[SkillVisualEffect(78)]
public sealed class LanceSkillEffect : ISkillVisualEffect
{
    public WorldObject? CreateEffect(SkillEffectContext context)
        => SupportSkillTargets.ResolveTarget(context) is { } target && SupportSkillTargets.IsUsable(context) ? new LanceEffect(context.Caster!, target) : null;
}
