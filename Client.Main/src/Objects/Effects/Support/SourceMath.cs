using System;
using Microsoft.Xna.Framework;

namespace Client.Main.Objects.Effects.Support;

/// <summary>
/// AngleMatrix basis (roll Z then pitch Y then yaw X), so effect code
/// can rotate/advance like the source's trail/effect matrix helpers.
/// </summary>
public static class SourceMath
{
    /// <summary>
    /// Angles are in degrees. Zero angles give the identity axes (1,0,0), (0,1,0) and (0,0,1).
    /// </summary>
    public static void Basis(Vector3 angleDeg, out Vector3 axisX, out Vector3 axisY, out Vector3 axisZ)
    {
        var roll = angleDeg.Z * MathF.PI / 180f;
        var pitch = angleDeg.Y * MathF.PI / 180f;
        var yaw = angleDeg.X * MathF.PI / 180f;
        var sinant = MathF.Sin(roll);
        var cosant = MathF.Cos(roll);
        var sinanp = MathF.Sin(pitch);
        var cosanp = MathF.Cos(pitch);
        var sinany = MathF.Sin(yaw);
        var cosany = MathF.Cos(yaw);
        axisX = new Vector3(cosanp * cosant, cosanp * sinant, -sinanp);
        axisY = new Vector3(sinany * sinanp * cosant - cosany * sinant, sinany * sinanp * sinant + cosany * cosant, sinany * cosanp);
        axisZ = new Vector3(cosany * sinanp * cosant + sinany * sinant, cosany * sinanp * sinant - sinany * cosant, cosany * cosanp);
    }

    /// <summary>Rotates a local vector by the angle basis.</summary>
    public static Vector3 Rotate(Vector3 local, Vector3 angleDeg)
    {
        Basis(angleDeg, out var x, out var y, out var z);
        // The local vector's components scale the basis axes. With angle (0,0,90), axisY becomes
        // (-1,0,0), so Forward(10, that angle) returns (10,0,0).
        return local.X * x + local.Y * y + local.Z * z;
    }

    /// <summary>Direction = (0,-1,0) * AngleMatrix(angle) * Velocity.</summary>
    public static Vector3 Forward(float velocity, Vector3 angleDeg)
        => Rotate(new Vector3(0f, -velocity, 0f), angleDeg);
}
