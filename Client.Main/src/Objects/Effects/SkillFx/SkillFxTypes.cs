using Microsoft.Xna.Framework;

namespace Client.Main.Objects.Effects.SkillFx;

/// <summary>How a particle's texture is divided into animation frames.</summary>
public enum SkillFxSheet
{
    Single,
    Strip4,
    Grid4x4,
}

/// <summary>One particle of a <see cref="SkillFxParticlePool"/>; life counts ticks.</summary>
public struct SkillFxParticle
{
    public bool Active;
    public bool FadeWithLife;
    public bool GroundBounce;
    public byte Texture;
    public SkillFxSheet Sheet;
    public Vector3 Position;
    public Vector3 Velocity;
    public Vector3 Light;
    public float Life;
    public float MaxLife;
    public float Scale;
    public float ScaleMul;
    public float ScaleAdd;
    public float LightMul;
    public float VelocityDamping;
    public float FrameSpeed;
    public float Gravity;
    public float GravityAccel;
    public float GravityToPosition;
    public float GravityToScale;
    public float Rotation;
    public float RotationSpeed;
}

/// <summary>One line trail of a <see cref="SkillFxStreakPool"/>: its head and up to eight tail points.</summary>
public struct SkillFxStreak
{
    public bool Active;
    public bool HasTarget;
    public Vector3 Position;
    public Vector3 AngleDeg;
    public Vector3 Light;
    public Vector3 Target;
    public float Velocity;
    public float VelocityAdd;
    public float LightMul;
    public float Life;
    public float MaxLife;
    public float Width;
    public int TailLimit;
    public int TailCount;
    public TailPoints Tail;

    [System.Runtime.CompilerServices.InlineArray(8)]
    public struct TailPoints
    {
        private Vector3 _point;
    }
}
