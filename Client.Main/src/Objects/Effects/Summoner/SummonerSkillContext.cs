/*
 * Resolves a summoner skill's target walker and aim point from the skill context.
 */
using Client.Main.Objects.Effects.Skills;
using Microsoft.Xna.Framework;

namespace Client.Main.Objects.Effects.Summoner;

internal static class SummonerSkillContext
{
    public static WalkerObject ResolveTarget(in SkillEffectContext context)
    {
        // Only the low 15 bits are used as the walker id. For example, 0x8012 becomes 0x0012,
        // which is 18. A masked id of zero, a missing world or a failed lookup gives null.
        ushort targetId = (ushort)(context.TargetId & 0x7FFF);
        return targetId == 0 || context.World == null
            || !context.World.TryGetWalkerById(targetId, out WalkerObject target)
                ? null
                : target;
    }

    /// <summary>
    /// Priority order: the explicit position, then the target's position, then the caster's
    /// position. The caster must be non-null when both of the others are absent.
    /// </summary>
    public static Vector3 ResolvePoint(in SkillEffectContext context, WalkerObject target)
    {
        return context.TargetPosition
            ?? target?.WorldPosition.Translation
            ?? context.Caster.WorldPosition.Translation;
    }
}
