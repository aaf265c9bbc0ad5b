/*
 * Handlers for three summoner spells that differ only in the effect class they create. Each takes
 * the explicit target position, or the caster's position when there is none, and snaps X and Y
 * down to a multiple of 100 while leaving Z unchanged. Each returns null when the caster or world
 * is missing.
 */
using Client.Main.Core.Utilities;
using Client.Main.Objects.Effects.Summoner;

namespace Client.Main.Objects.Effects.Skills;

[SkillVisualEffect(223)]
public sealed class SummonExplosionSkillEffect : ISkillVisualEffect
{
    public WorldObject? CreateEffect(SkillEffectContext context)
    {
        if (context.Caster == null || context.World == null) return null;
        var raw = context.TargetPosition ?? context.Caster.WorldPosition.Translation;
        // Floor rounds toward negative infinity, so (1234.5, -50, 300) becomes (1200, -100, 300).
        var target = new Microsoft.Xna.Framework.Vector3(
            System.MathF.Floor(raw.X / 100f) * 100f,
            System.MathF.Floor(raw.Y / 100f) * 100f,
            raw.Z);
        return new SahamuttEffect(context.Caster, target);
    }
}

[SkillVisualEffect(224)]
public sealed class SummonRequiemSkillEffect : ISkillVisualEffect
{
    public WorldObject? CreateEffect(SkillEffectContext context)
    {
        if (context.Caster == null || context.World == null) return null;
        var raw = context.TargetPosition ?? context.Caster.WorldPosition.Translation;
        var target = new Microsoft.Xna.Framework.Vector3(
            System.MathF.Floor(raw.X / 100f) * 100f,
            System.MathF.Floor(raw.Y / 100f) * 100f,
            raw.Z);
        return new NeilEffect(context.Caster, target);
    }
}

[SkillVisualEffect(225)]
public sealed class SummonPollutionSkillEffect : ISkillVisualEffect
{
    public WorldObject? CreateEffect(SkillEffectContext context)
    {
        if (context.Caster == null || context.World == null) return null;
        var raw = context.TargetPosition ?? context.Caster.WorldPosition.Translation;
        var target = new Microsoft.Xna.Framework.Vector3(
            System.MathF.Floor(raw.X / 100f) * 100f,
            System.MathF.Floor(raw.Y / 100f) * 100f,
            raw.Z);
        return new LagulEffect(context.Caster, target);
    }
}
