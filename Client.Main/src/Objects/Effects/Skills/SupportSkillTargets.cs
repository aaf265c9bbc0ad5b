/*
 * Helpers the support skill handlers use to check a skill context and find the walker the skill is
 * aimed at.
 */
using Client.Main.Content;
using Client.Main.Controllers;
using Client.Main.Controls;
using Client.Main.Core.Utilities;
using Client.Main.Models;
using Client.Main.Objects.Player;
using Client.Main.Objects.Effects.Joints;
using Client.Main.Graphics;
using Microsoft.Xna.Framework;

namespace Client.Main.Objects.Effects.Skills;

internal static class SupportSkillTargets
{
    public const float AttackStageDelayFrames = 14.0f;

    public static WalkerObject? ResolveTarget(in SkillEffectContext context)
    {
        // Only the low 15 bits of either id are compared, so caster id 0x8005 matches target
        // 0x0005. A target id of 0 means there is no target.
        var targetId = (ushort)(context.TargetId & 0x7FFF);
        if (targetId == 0 || context.World == null)
        {
            return null;
        }

        if (context.Caster != null && (context.Caster.NetworkId & 0x7FFF) == targetId)
        {
            return context.Caster;
        }

        return context.World.TryGetWalkerById(targetId, out var target) ? target : null;
    }

    /// <summary>
    /// Falls back to the caster when the id is 0, there is no world, or no walker has that id.
    /// </summary>
    public static WalkerObject? ResolveTargetOrCaster(in SkillEffectContext context)
        => ResolveTarget(context) ?? context.Caster;

    public static bool IsUsable(in SkillEffectContext context)
        => context.Caster != null && context.World != null;

    public static Vector3 Feet(WalkerObject walker) => walker.WorldPosition.Translation;
}
