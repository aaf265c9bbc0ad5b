using System;
using Microsoft.Xna.Framework;

namespace Client.Main.Objects.Effects.Support;

/// <summary>
/// Port of CTrail + CZzzTrail (KeyTrail/ScaleTrail/Trail3D): a ribbon
/// emitting quads between consecutive samples like CZzzTrail::Render.
/// </summary>
public sealed class SourceFxTrail
{
    /// <summary>
    /// Upper bound for MaxTails, the number of stored samples.
    /// </summary>
    public const int MaxCapacity = 51;

    /// <summary>Trail.Active.</summary>
    public bool Active;

    /// <summary>Trail.Type — the source texture slot index.</summary>
    public int Slot;

    /// <summary>Trail.NumTails (number of segments = samples - 1).</summary>
    public int NumTails;

    /// <summary>Trail.MaxTails.</summary>
    public int MaxTails = 2;

    /// <summary>Trail.Light.</summary>
    public Vector3 Light = Vector3.One;

    /// <summary>Trail.Scale.</summary>
    public float Scale;

    /// <summary>Trail.FaceOne (dual-plane vs lone quad).</summary>
    public bool FaceOne = true;

    /// <summary>Trail.FaceTwo.</summary>
    public bool FaceTwo = true;

    /// <summary>Trail.UVMode.</summary>
    public TrailUvMode UvMode;

    /// <summary>
    /// When set, every segment, not only the tail one, ramps its light.
    /// </summary>
    public bool FlareForceRamp;

    /// <summary>End (skill) position.</summary>
    public Vector3 Position;

    /// <summary>Rotation in degrees (CTrail::SetStartTail).</summary>
    public Vector3 Angle;

    /// <summary>Direction (used by Angle3D).</summary>
    public Vector3 Direction;

    /// <summary>StartPosition (Angle3D/SpearSpace math).</summary>
    public Vector3 StartPosition;

    /// <summary>TargetPosition / Start (Angle3D target).</summary>
    public Vector3 TargetPosition;

    /// <summary>Velocity.</summary>
    public float Velocity;

    /// <summary>LifeTime.</summary>
    public float LifeTime;

    /// <summary>TW_WEAPON1 (TRAIL_LASTATTACK2: trail-system time of creation).</summary>
    public float Weapon;

    /// <summary>Trail.m_fMultiUse (start→target segment count).</summary>
    public float MultiUse;

    /// <summary>Trail.nSubType.</summary>
    public int SubType;

    /// <summary>Trail.Collision.</summary>
    public bool Collision;

    /// <summary>Trail.Target (seeker).</summary>
    public WalkerObject? Target;

    /// <summary>
    /// Four corners per sample, with sample k at [4k..4k+3]. Indices 0 and 1 are ±Scale/2 along the
    /// X axis; 2 and 3 are ±Scale/2 along the forward axis (Y or Z). There is room for one sample
    /// beyond MaxCapacity.
    /// </summary>
    private readonly Vector3[] _tails = new Vector3[(MaxCapacity + 1) * 4];

    public void Begin(int slot, int maxTails, float scale)
    {
        Active = true;
        Slot = slot;
        // NumTails never exceeds MaxTails - 1, so maxTails 10 allows at most 9 segments between 10
        // samples.
        MaxTails = Math.Clamp(maxTails, 2, MaxCapacity);
        // Old corner data is left in place but ignored, because only NumTails + 1 samples are
        // read.
        NumTails = 0;
        Scale = scale;
        Light = Vector3.One;
        FaceOne = true;
        FaceTwo = true;
        UvMode = TrailUvMode.Normal;
        FlareForceRamp = false;
        Direction = Vector3.Zero;
        StartPosition = Vector3.Zero;
        TargetPosition = Vector3.Zero;
        Velocity = 0f;
        LifeTime = 0f;
        Weapon = 0f;
        MultiUse = 0f;
        SubType = 0;
        Collision = false;
        Target = null;
    }

    /// <summary>CTrail::SetStartTail at the trail's own position/angle.</summary>
    public void SetStartTail(Vector3 position, Vector3 angleDeg, bool axisY = false)
        => Write(0, position, angleDeg, axisY);

    /// <summary>CTrail::Push: shift all samples, write the new one at index 0.</summary>
    public void Push(Vector3 position, Vector3 angleDeg, bool axisY = false)
    {
        NumTails++;
        if (NumTails > MaxTails - 1)
        {
            NumTails = MaxTails - 1;
        }

        // Copies from the back so no sample is overwritten before it moves. At the cap, the oldest
        // sample is dropped.
        for (var i = NumTails - 1; i >= 0; i--)
        {
            var dst = (i + 1) * 4;
            var src = i * 4;
            _tails[dst] = _tails[src];
            _tails[dst + 1] = _tails[src + 1];
            _tails[dst + 2] = _tails[src + 2];
            _tails[dst + 3] = _tails[src + 3];
        }

        Write(0, position, angleDeg, axisY);
    }

    /// <summary>CTrail::Translate: shift every sample corner by delta.</summary>
    public void Translate(Vector3 delta)
    {
        var count = (NumTails + 1) * 4;
        for (var i = 0; i < count; i++)
        {
            _tails[i] += delta;
        }
    }

    private void Write(int index, Vector3 p, Vector3 angleDeg, bool axisY)
    {
        SourceMath.Basis(angleDeg, out var vx, out var vy, out var vz);
        // A scale of 40 puts each corner pair 20 units either side of p.
        var half = Scale * 0.5f;
        var b = index * 4;
        _tails[b] = p - vx * half;
        _tails[b + 1] = p + vx * half;
        var fwd = axisY ? vy : vz;
        _tails[b + 2] = p - fwd * half;
        _tails[b + 3] = p + fwd * half;
    }

    /// <summary>CZzzTrail::Render (general path used by every trail effect with tails &gt; 2).</summary>
    internal void Emit(float scroll)
    {
        // With no segments there is only the start sample, so nothing is drawn.
        if (NumTails <= 0)
        {
            return;
        }

        // Integer division keeps MaxTails 2 from producing 0. MaxTails 11 gives 10 and 5.
        var uSpan = Math.Max(MaxTails - 1, 1);
        var halfUSpan = Math.Max((MaxTails - 1) / 2, 1);

        for (var i = 0; i < NumTails; i++)
        {
            float u0, u1;
            switch (UvMode)
            {
                case TrailUvMode.Reverse:
                    // Anchors u = 1 at the newest sample regardless of length. The default path
                    // instead anchors u = 0 at the oldest sample, so a growing trail stretches
                    // from there.
                    u0 = 1f - i / (float)uSpan;
                    u1 = 1f - (i + 1) / (float)uSpan;
                    break;
                case TrailUvMode.Tiled:
                    // Each segment covers 0.125 of u, so the texture repeats every 8 segments and
                    // scrolls two repeats per second. It only repeats if the slot uses
                    // UseWrapSampler.
                    u0 = (NumTails - i) / 16f * 2f - scroll * 2f;
                    u1 = (NumTails - i - 1) / 16f * 2f - scroll * 2f;
                    break;
                case TrailUvMode.FlareForce:
                    u0 = (NumTails - i) / (float)halfUSpan - scroll;
                    u1 = (NumTails - i - 1) / (float)halfUSpan - scroll;
                    break;
                default:
                    u0 = (NumTails - i) / (float)uSpan;
                    u1 = (NumTails - i - 1) / (float)uSpan;
                    break;
            }

            var light = Light;
            if (FlareForceRamp)
            {
                // The newest segment is brightest and the oldest is black. With NumTails 10 and
                // MaxTails 11, segment 0 gets about 1.64 and segment 9 gets 0. The Color
                // conversion clamps each channel to 1.
                light *= ((NumTails - 1 - i) / (float)MaxTails) * 2f;
            }

            var color = new Color(light);

            var a0 = i * 4;
            var a1 = a0 + 4;

            // FaceOne uses the forward-axis corners and FaceTwo the X-axis corners. Enabling both
            // gives a crossed ribbon.
            if (FaceOne)
            {
                SourceFxBatch.Quad(
                    _tails[a0 + 2], new Vector2(u0, 1), _tails[a0 + 3], new Vector2(u0, 0),
                    _tails[a1 + 3], new Vector2(u1, 0), _tails[a1 + 2], new Vector2(u1, 1),
                    color);
            }

            if (FaceTwo)
            {
                SourceFxBatch.Quad(
                    _tails[a0], new Vector2(u0, 0), _tails[a0 + 1], new Vector2(u0, 1),
                    _tails[a1 + 1], new Vector2(u1, 1), _tails[a1], new Vector2(u1, 0),
                    color);
            }
        }
    }
}
