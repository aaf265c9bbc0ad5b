/*
 * Spawns glowing motes at a fractional per-second rate over a flat disc around Position, then
 * spirals each one upward around the vertical through the center. OnBeforeParticlesUpdated
 * accumulates fractional spawns and passes each mote's spawn angle and a color picked from the
 * palette to CreateParticle. OnParticleCreated randomizes life, rise speed, size, alpha, spin
 * direction and twinkle phase. UpdateLiveParticle advances the orbit angle and rebuilds the
 * position from it each frame, and GetParticleColor applies twinkle and fades to output
 * premultiplied additive color.
 */
namespace Client.Main.Objects.Effects.Scene;

using System;
using Client.Main.Objects.Effects.Particles;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

/// <summary>
/// Twinkling motes drifting upward through a volume and winding around the vertical - the Gate of
/// Grace spring. Continuous emission over a horizontal disc; each mote rises, orbits the axis
/// and twinkles with its own phase.
/// </summary>
internal sealed class RisingSparks : SourceParticleSystem
{
    private readonly float _radius;
    private readonly float _rate;
    private readonly Vector2 _speed;
    private readonly float _size;
    private readonly Vector3[] _colors;
    private float _carry;

    public RisingSparks(Vector3 center, float radius, float rate, Vector2 riseSpeed, float size, params Vector3[] colors)
        : base(Math.Clamp((int)(rate * 4f) + 16, 32, 400))
    {
        Position = center;
        _radius = radius;
        _rate = rate;
        _speed = riseSpeed;
        _size = size;
        // An empty palette falls back to white, so the random index into the palette at spawn time
        // always has an entry to pick.
        _colors = colors.Length > 0 ? colors : [Vector3.One];
        BlendState = SceneFxTextures.AddPremultiplied;
        MaxDistance = 40000f;
        ReferenceDistance = 800f;
        MinDistanceScale = 1f;
        ScaleGrowth = 0f;
    }

    protected override Texture2D ParticleTexture => SceneFxTextures.Glow;

    protected override Vector2 ParticleTextureCenter => new(32, 32);

    protected override void OnBeforeParticlesUpdated(float dt)
    {
        // Fractional spawns carry over between frames; for example, at rate 10 and dt 0.016 each
        // frame adds 0.16, so one mote spawns about every seventh frame.
        _carry += _rate * dt;
        while (_carry >= 1f)
        {
            _carry -= 1f;
            var angle = RandomRange(0f, MathHelper.TwoPi);
            // Taking the square root of a uniform value spreads spawns evenly by area rather than
            // bunching them at the center.
            var distance = _radius * MathF.Sqrt(RandomRange(0f, 1f));
            var position = Position + new Vector3(MathF.Cos(angle) * distance, MathF.Sin(angle) * distance, RandomRange(0f, _radius * 0.3f));
            CreateParticle(0, position, new Vector3(0f, 0f, angle), _colors[MuGame.Random.Next(_colors.Length)]);
        }
    }

    protected override void OnParticleCreated(ref SourceParticle p)
    {
        p.LifeTime = p.MaxLifeTime = RandomRange(2f, 4f);
        p.Velocity = new Vector3(0, 0, RandomRange(_speed.X, _speed.Y));
        p.Scale = _size * RandomRange(0.6f, 1.2f);
        p.Alpha = RandomRange(0.6f, 1f);
        p.TurningForce = new Vector3(
            RandomRange(0.4f, 1f) * (MuGame.Random.Next(2) == 0 ? -1 : 1), // winding rate, rad/s
            RandomRange(0f, 6.28f),                                        // twinkle phase
            0);
    }

    protected override void UpdateLiveParticle(ref SourceParticle p, float dt)
    {
        // Wind around the spring's vertical axis, spreading slowly outward while rising.
        var angle = p.Angle.Z + (p.TurningForce.X * dt);
        p.Angle.Z = angle;
        var offset = new Vector2(p.Position.X - Position.X, p.Position.Y - Position.Y);
        // The distance from the axis grows by a factor of (1 + 0.08·dt) each frame, so the spiral
        // widens slowly as the mote climbs.
        var radius = offset.Length() * (1f + (0.08f * dt));
        p.Position = new Vector3(
            Position.X + (MathF.Cos(angle) * radius),
            Position.Y + (MathF.Sin(angle) * radius),
            p.Position.Z + (p.Velocity.Z * dt));
    }

    protected override Color GetParticleColor(in SourceParticle p, float lifeRatio)
    {
        var twinkle = 0.75f + (0.25f * MathF.Sin((p.LifeTime * 9f) + p.TurningForce.Y));
        // This factor is zero at lifeRatio 1 and at 0, ramping up over the top 0.15 of the ratio;
        // for example, lifeRatio 0.9 gives 0.667 × 0.9 = 0.6 before twinkle is applied.
        var alpha = p.Alpha * twinkle * MathF.Min((1f - lifeRatio) / 0.15f, 1f) * lifeRatio;
        return new Color(new Vector4(p.Light * alpha, alpha)); // additive: rgb is the emitted light
    }
}
