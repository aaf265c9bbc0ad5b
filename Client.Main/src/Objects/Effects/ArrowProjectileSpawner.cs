using System.Threading.Tasks;
using Client.Main.Controls;
using Client.Main.Controllers;
using Client.Main.Objects;
using Client.Main.Objects.Player;
using Microsoft.Xna.Framework;

namespace Client.Main.Objects.Effects;

/// <summary>
/// Entry points that decide when to spawn an <see cref="ArrowProjectileEffect"/>.
/// </summary>
public static class ArrowProjectileSpawner
{
    /// <summary>
    /// Shoots a normal bow arrow at <paramref name="targetId"/>. No-op unless the
    /// shooter is mid bow-attack.
    /// </summary>
    public static bool SpawnNormal(PlayerObject? shooter, ushort targetId)
    {
        // A null shooter and a world that is not walkable both end here, so callers get false and
        // no effect exists.
        if (shooter?.World is not WalkableWorldControl world)
        {
            return false;
        }

        // Arrows launch only while the shooter is in a bow-attack action. A false result tells the
        // caller that nothing was spawned.
        if (!ArrowProjectileEffect.IsBowAttackAction(shooter.CurrentAction))
        {
            return false;
        }

        var effect = new ArrowProjectileEffect(shooter, world, targetId, null, ArrowVolleyKind.Normal);
        world.Objects.Add(effect);
        QueueLoad(effect);
        return true;
    }

    /// <summary>
    /// True when the skill is rendered by the ranged projectile renderer.
    /// </summary>
    public static bool IsArrowSkill(ushort skillId) => skillId switch
    {
        24 => true,   // TripleShot
        25 => true,
        46 => true,   // DeepImpact
        51 => true,   // IceArrow
        52 => true,   // Penetration
        235 => true,  // MultiShot
        _ => false,
    };

    /// <summary>
    /// Any ID not listed falls back to Normal. That includes 25, which IsArrowSkill still accepts.
    /// </summary>
    public static ArrowVolleyKind GetVolleyKind(ushort skillId) => skillId switch
    {
        24 => ArrowVolleyKind.TripleShot,
        46 => ArrowVolleyKind.DeepImpact,
        51 => ArrowVolleyKind.IceArrow,
        52 => ArrowVolleyKind.Penetration,
        235 => ArrowVolleyKind.MultiShot,
        _ => ArrowVolleyKind.Normal,
    };

    private static void QueueLoad(WorldObject effect)
    {
        // Effects already loading or loaded are skipped, so a second call never queues another
        // Load.
        if (effect.Status != GameControlStatus.NonInitialized)
        {
            return;
        }

        // With no scheduler, nothing is queued and the effect stays NonInitialized.
        MuGame.TaskScheduler?.QueueTask(
            async () => await effect.Load(),
            Client.Main.Controllers.TaskScheduler.Priority.High,
            "ArrowProjectile.Load." + effect.GetType().Name);
    }
}
