using Client.Main.Graphics;
using Client.Main.Models;
using Client.Main.Objects.Effects.Joints;
using Client.Main.Objects.Effects.Particles;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Client.Main.Objects.Effects.Scene;

/// <summary>
/// Falling water drops. Many "bright/blur dot" particles spawned along the line
/// between the emitter and its target, with a downward speed plus a small
/// outward spray and a per-drop shimmer phase.
/// </summary>
internal readonly record struct DropletSpec(
    float Rate,          // drops per second per emitter segment
    float Jitter,        // position jitter around the emitter line
    Vector2 OutSpeed,    // outward (XY) speed range
    Vector2 UpSpeed,     // upward Z speed range (negative = downward)
    float Gravity,       // downward acceleration (units/s²)
    Vector2 Life,        // drop lifetime range
    Vector2 Size,        // scale range
    float FallDepth);    // vanish once this far below the start

internal sealed class WaterDroplets : SourceParticleSystem
{
    private readonly Vector3 _from;
    private readonly Vector3 _to;
    private readonly DropletSpec _spec;
    private float _carry;
    private float _time;

    /// <summary>
    /// Capacity covers Rate × the longest life, plus 30% and 8 more, clamped to 16–400. Rate 40
    /// with Life.Y 2 gives 40·2·1.3 + 8 = 112.
    /// </summary>
    public WaterDroplets(Vector3 from, Vector3 to, DropletSpec spec)
        : base(Math.Clamp((int)(spec.Rate * spec.Life.Y * 1.30f) + 8, 16, 400))
    {
        _from = from;
        _to = to;
        _spec = spec;
        Position = (from + to) * 0.5f;
        BlendState = SceneFxTextures.AddPremultiplied;
        MaxDistance = 9000f;
        ReferenceDistance = 800f;
        MinDistanceScale = 1f;
        ScaleGrowth = 0f; // a fixed-size drop, never grows
    }

    protected override Texture2D ParticleTexture => SceneFxTextures.Drop;
    protected override Vector2 ParticleTextureCenter => new(SceneFxTextures.Drop.Width * 0.5f, SceneFxTextures.Drop.Height * 0.5f);

    protected override void OnBeforeParticlesUpdated(float dt)
    {
        _time += dt;
        // Gentle surge cycle: the stream is mostly a steady trickle with short,
        // soft pulses in volume rather than a showy waterfall.
        var fill = 0.65f + (0.35f * MathF.Sin((_time * 2.7f) + (Position.X * 0.01f)) * MathF.Sin(_time * 1.3f));
        // fill swings between 0.3 and 1.0, so Rate is the peak. The Position.X term keeps emitters
        // at different X out of step. Fractional drops carry over, so Rate 10 at 60 fps emits
        // about one drop every six frames.
        _carry += _spec.Rate * fill * dt;
        while (_carry >= 1f)
        {
            _carry -= 1f;
            // Z jitter only raises the start point, by at most half of Jitter.
            var point = Vector3.Lerp(_from, _to, RandomRange(0f, 1f))
                      + new Vector3(RandomRange(-_spec.Jitter, _spec.Jitter), RandomRange(-_spec.Jitter, _spec.Jitter), RandomRange(0f, _spec.Jitter * 0.5f));
            CreateParticle(0, point, Vector3.Zero, new Vector3(0.78f, 0.92f, 1f));
        }
    }

    protected override void OnParticleCreated(ref SourceParticle p)
    {
        p.LifeTime = p.MaxLifeTime = RandomRange(_spec.Life.X, _spec.Life.Y);
        var angle = RandomRange(0f, MathHelper.TwoPi);
        // The 0.7 power skews outward speed toward OutSpeed.Y.
        var outward = MathHelper.Lerp(_spec.OutSpeed.X, _spec.OutSpeed.Y, MathF.Pow(RandomRange(0f, 1f), 0.7f));
        p.Velocity = new Vector3(MathF.Cos(angle) * outward, MathF.Sin(angle) * outward, RandomRange(_spec.UpSpeed.X, _spec.UpSpeed.Y));
        p.Gravity = -_spec.Gravity; // downward acceleration
        p.Scale = RandomRange(_spec.Size.X, _spec.Size.Y);
        p.Alpha = RandomRange(0.55f, 1.00f);
        // Each drop shimmers with its own phase and frequency so a long stream
        // never pulses in unison.
        p.TurningForce = new Vector3(RandomRange(0f, 6.28f), RandomRange(14f, 26f), 0f);
    }

    protected override void UpdateLiveParticle(ref SourceParticle p, float dt)
    {
        p.Velocity *= 1f - (6f * 0.1f * dt); // light air drag
        p.Position += p.Velocity * dt;
        p.Velocity.Z += p.Gravity * dt;
        // A drop that falls FallDepth below its start dies early, whatever life it has left.
        if (p.Position.Z < p.StartPosition.Z - _spec.FallDepth)
        {
            p.LifeTime = 0f;
        }
    }

    protected override Color GetParticleColor(in SourceParticle p, float lifeRatio)
    {
        // Shimmer runs 0.4–1.0. TurningForce holds the phase in X and the rate in Y, 14–26 rad/s.
        var shimmer = 0.7f + (0.3f * MathF.Sin(_time * p.TurningForce.Y + p.TurningForce.X));
        // Both ends of the life ramp to zero: over 0.35 of lifeRatio from 0, and over 0.05 from 1.
        // lifeRatio 0.1 gives 0.29.
        var fade = MathF.Min(lifeRatio / 0.35f, 1f) * MathF.Min((1f - lifeRatio) / 0.05f, 1f);
        var intensity = p.Alpha * shimmer * fade;
        // Colour and alpha share one intensity, which is the premultiplied form AddPremultiplied
        // expects.
        return new Color(new Vector4(p.Light * intensity, intensity));
    }

    protected override float GetParticleScale(in SourceParticle p, float lifeRatio, float distanceScale, float perspectiveScale)
        => p.Scale * perspectiveScale;

    protected override float GetParticleRotation(in SourceParticle p)
    {
        var viewProjection = Camera.Instance.ViewProjection;
        var projected = Vector4.Transform(p.Position, viewProjection);
        // A point 0.02 s ahead is projected so the sprite lines up with the drop's motion on
        // screen.
        var next = Vector4.Transform(p.Position + (p.Velocity * 0.02f), viewProjection);

        // A W at or near zero puts the point at or behind the camera plane, where dividing by W is
        // meaningless.
        if (projected.W <= 0.001f || next.W <= 0.001f)
        {
            return 0f;
        }

        var sx = projected.X / projected.W;
        var sy = projected.Y / projected.W;
        var nx = next.X / next.W;
        var ny = next.Y / next.W;
        return MathF.Atan2(-(ny - sy), nx - sx);
    }
}
