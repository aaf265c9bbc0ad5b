/*
 * Places the Dark Lord explosion at a target walker's position when one is found. Otherwise it
 * uses the explicit target position. With neither, no effect is created.
 */
using Client.Main.Core.Utilities;

namespace Client.Main.Objects.Effects.Skills;

[SkillVisualEffect(SpellId.Destructio)]
public sealed class DarkLordExplosionSkillEffect : ISkillVisualEffect
{
    public WorldObject CreateEffect(SkillEffectContext context)
    {
        if (context.Caster == null || context.World == null) return null;
        if (context.TargetId != 0 && context.World.TryGetWalkerById(context.TargetId, out var target))
            return new DarkLordExplosionEffect(context.Caster, target.WorldPosition.Translation);
        return context.TargetPosition is { } point
            ? new DarkLordExplosionEffect(context.Caster, point) : null;
    }
}
