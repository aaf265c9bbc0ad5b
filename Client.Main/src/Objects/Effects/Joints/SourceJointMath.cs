using Client.Main.Controllers;
using Client.Main.Objects.Effects.Support;
using Microsoft.Xna.Framework;

namespace Client.Main.Objects.Effects.Joints;

/// <summary>
/// Angle helpers of the joint effects, in degrees with the game's angle basis (heading in Z,
/// forward is −Y at heading 0); rotations delegate to <see cref="SourceMath"/>.
/// </summary>
public static class SourceJointMath
{
    /// <summary>Reference frames that passed in the last frame (see <see cref="FPSCounter.FPS_ANIMATION_FACTOR"/>).</summary>
    public static float FrameFactor => FPSCounter.Instance.FPS_ANIMATION_FACTOR;

    public static Vector3 Rotate(Vector3 vector, Vector3 angleDegrees) => SourceMath.Rotate(vector, angleDegrees);

    public static void AngleBasis(Vector3 angleDegrees, out Vector3 right, out Vector3 forward, out Vector3 up)
        => SourceMath.Basis(angleDegrees, out right, out forward, out up);

    /// <summary>The heading (0–360°) that faces from (x1, y1) toward (x2, y2).</summary>
    public static float CreateAngle(float x1, float y1, float x2, float y2)
    {
        float degrees = MathHelper.ToDegrees(MathF.Atan2(x2 - x1, -(y2 - y1)));
        return degrees < 0 ? degrees + 360f : degrees;
    }

    public static float CreateAngle2D(Vector3 from, Vector3 to) => CreateAngle(from.X, from.Y, to.X, to.Y);

    /// <summary>
    /// Turns <paramref name="angle"/> toward <paramref name="target"/> the short way round, by at most the size of
    /// <paramref name="speed"/> in degrees (the stun's thunder passes a negative one).
    /// </summary>
    public static float TurnAngle2(float angle, float target, float speed)
    {
        float delta = ((target - angle) % 360f + 540f) % 360f - 180f;
        float result = angle + Math.Clamp(delta, -MathF.Abs(speed), MathF.Abs(speed));
        return (result % 360f + 360f) % 360f;
    }

    /// <summary>
    /// Steers a joint toward <paramref name="target"/>: turns its heading (Z) and pitch (X) by at
    /// most <paramref name="speed"/> × <paramref name="factor"/> degrees and returns the distance
    /// left. Callers move the position along the new angle themselves.
    /// </summary>
    public static float MoveHoming(ref Vector3 position, ref Vector3 angle, Vector3 target, float speed, float factor)
    {
        var delta = target - position;
        float flat = new Vector2(delta.X, delta.Y).Length();
        float step = speed * factor;
        angle.Z = TurnAngle2(angle.Z, CreateAngle(position.X, position.Y, target.X, target.Y), step);
        float pitch = MathHelper.ToDegrees(MathF.Atan2(-delta.Z, flat));
        angle.X = TurnAngle2(angle.X, (pitch + 360f) % 360f, step);
        return delta.Length();
    }

    /// <summary>A trail's tail count; the trails keep their length at every frame rate.</summary>
    public static int ScaledMaxTails(int maxTails) => Math.Max(2, maxTails);

    /// <summary>A point on a slowly turning screw around the origin; each seed follows its own path.</summary>
    public static Vector3 MagicScrew(int seed, float scale)
    {
        float t = (float)(FPSCounter.Instance.WorldTime * 0.004) + seed * 0.001f;
        return new Vector3(MathF.Cos(t), MathF.Sin(t), MathF.Sin(t * 2f) * 0.5f) * (40f * scale);
    }
}
