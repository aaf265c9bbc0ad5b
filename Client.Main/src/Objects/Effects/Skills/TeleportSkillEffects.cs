/*
 * Teleport handlers. Teleport puts a spark at the caster's position unless the caster is the game
 * scene's hero. Teleport Ally adds a spark at a found target other than the caster, and always
 * returns a spark at the caster. Both return null when the caster or world is missing.
 */
using Client.Main.Core.Utilities;

namespace Client.Main.Objects.Effects.Skills;

[SkillVisualEffect(6)]
public sealed class TeleportSkillEffect : ISkillVisualEffect
{
    public WorldObject? CreateEffect(SkillEffectContext context)
    {
        if (context.Caster == null || context.World == null) return null;

        // When the caster is the same object as the active game scene's hero, no effect is
        // created.
        if (MuGame.Instance?.ActiveScene is Scenes.GameScene { Hero: { } hero } && ReferenceEquals(hero, context.Caster))
        {
            return null;
        }

        return new TeleportSparkEffect(context.Caster, context.Caster.WorldPosition.Translation, true);
    }
}

[SkillVisualEffect(15)]
public sealed class TeleportAllySkillEffect : ISkillVisualEffect
{
    public WorldObject? CreateEffect(SkillEffectContext context)
    {
        if (context.Caster == null || context.World == null) return null;

        if (context.TargetId != 0 &&
            context.World.TryGetWalkerById(context.TargetId, out var target) &&
            !ReferenceEquals(target, context.Caster))
        {
            // The target's spark goes straight into the world through Spawn, because the handler
            // can return only one object.
            TeleportSparkEffect.Spawn(context.World, target.WorldPosition.Translation, target, true);
        }

        return new TeleportSparkEffect(context.Caster, context.Caster.WorldPosition.Translation, true);
    }
}
