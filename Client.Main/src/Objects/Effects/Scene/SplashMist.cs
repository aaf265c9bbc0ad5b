/*
 * Spawns mist puffs in a disc around a fixed point at a steady rate. Each puff gets a random life,
 * speed, size, spin and alpha. Each tick a puff drifts with slowing speed, grows and turns. Its
 * color fades in and out by life ratio and is premultiplied to match the additive premultiplied
 * blend.
 */
using Client.Main.Models;
using Client.Main.Objects.Effects.Joints;
using Client.Main.Objects.Effects.Particles;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Client.Main.Objects.Effects.Scene;

/// <summary>
/// Soft mist puffs gathered about a splash point, which drift, turn, expand
/// and fade out. Each puff lives a short random time drawing a bright/blur puff.
/// </summary>
internal sealed class SplashMist : SourceParticleSystem
{
    private readonly float _rate;
    private readonly float _radius;
    private readonly float _alpha;
    private readonly float _size;
    private readonly float _rise;
    private float _carry;

    public SplashMist(Vector3 position, float rate, float radius, float alpha, float size, float rise)
        : base(64)
    {
        Position = position;
        _rate = rate;
        _radius = radius;
        _alpha = alpha;
        _size = size;
        _rise = rise;
        BlendState = SceneFxTextures.AddPremultiplied;
        DepthTowardCamera = 150f; // just in front of the surface
        MaxDistance = 9000f;
        ReferenceDistance = 800f;
        MinDistanceScale = 1f;
        ScaleGrowth = 0f;
    }

    protected override Texture2D ParticleTexture => SceneFxTextures.Puff;
    protected override Vector2 ParticleTextureCenter => new(64f, 64f);

    protected override void OnBeforeParticlesUpdated(float dt)
    {
        // Keeps fractional spawns between frames. At rate 30 and dt 0.05, carry gains 1.5, one
        // puff spawns and 0.5 carries over.
        _carry += _rate * dt;
        while (_carry >= 1f)
        {
            _carry -= 1f;
            var angle = RandomRange(0f, MathHelper.TwoPi);
            var r = RandomRange(0f, _radius);
            // Uniform angle and radius, so puffs gather toward the centre, with a vertical offset
            // of -10 to 15.
            var offset = new Vector3(MathF.Cos(angle) * r, MathF.Sin(angle) * r, RandomRange(-10f, 15f));
            CreateParticle(0, Position + offset, Vector3.Zero, new Vector3(0.6f, 0.78f, 0.95f));
        }
    }

    protected override void OnParticleCreated(ref SourceParticle p)
    {
        p.LifeTime = p.MaxLifeTime = RandomRange(1.3f, 2.4f);
        p.Velocity = new Vector3(RandomRange(-25f, 25f), RandomRange(-25f, 25f), _rise * RandomRange(0.5f, 1.2f));
        p.Scale = _size * RandomRange(0.5f, 0.9f);
        p.Rotation = RandomRange(0f, MathHelper.TwoPi);
        p.Alpha = _alpha * RandomRange(0.7f, 1.2f);
        // X holds the spin rate in radians per second, read by UpdateLiveParticle.
        p.TurningForce = new Vector3(RandomRange(-0.4f, 0.4f), 0f, 0f);
    }

    protected override void UpdateLiveParticle(ref SourceParticle p, float dt)
    {
        p.Position += p.Velocity * dt;
        // Damping per tick; at dt 0.05 a puff keeps 96% of its speed.
        p.Velocity *= 1f - (0.8f * dt);
        p.Scale += _size * 0.6f * dt; // dissipate outward
        p.Rotation += p.TurningForce.X * dt;
    }

    protected override Color GetParticleColor(in SourceParticle p, float lifeRatio)
    {
        var life = 1f - lifeRatio;
        // At lifeRatio 0.9, life is 0.1: the ramp gives 0.5 and the power gives about 0.87, so
        // intensity is about 0.44 times alpha.
        var intensity = p.Alpha * MathF.Min(life / 0.2f, 1f) * MathF.Pow(lifeRatio, 1.3f); // swell then fade
        return new Color(new Vector4(p.Light * intensity, intensity));
    }
}
