/*
 * Strike of Destruction handler: gives the caster and an optional target point to
 * StrikeOfDestructionEffect.
 */
using Client.Main.Core.Utilities;

namespace Client.Main.Objects.Effects.Skills;

[SkillVisualEffect(232)]
public sealed class StrikeOfDestructionSkillEffect : ISkillVisualEffect
{
    public WorldObject? CreateEffect(SkillEffectContext context)
    {
        if (context.Caster == null || context.World == null) return null;
        Microsoft.Xna.Framework.Vector3? target = context.TargetPosition;

        // An explicit target position takes priority. Otherwise a nonzero target id is looked up
        // and that walker's position used; if both fail, the effect is still created with a null
        // target.
        if (!target.HasValue && context.TargetId != 0 &&
            context.World.TryGetWalkerById(context.TargetId, out var targetWalker))
        {
            target = targetWalker.WorldPosition.Translation;
        }

        return new StrikeOfDestructionEffect(context.Caster, target);
    }
}
