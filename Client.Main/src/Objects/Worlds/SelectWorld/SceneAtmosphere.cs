using Client.Main.Objects.Effects.Particles;
using Client.Main.Objects.Effects.Scene;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Client.Main.Objects.Worlds.SelectWorld;

/// <summary>
/// Fireflies and sparks share one pool of 230 particles. SubType tells them apart.
/// </summary>
internal sealed class SceneAtmosphere : SourceParticleSystem
{
    private const int Fireflies = 0;
    private const int Sparks = 1;

    // A count, not a rate: the fireflies are topped up to this many alive.
    private const int FireflyCount = 110;

    private static readonly Vector3[] FireflyColors =
    {
        new Vector3(1.0f, 0.45f, 0.85f),
        new Vector3(0.45f, 0.85f, 1.0f),
        new Vector3(1.0f, 0.82f, 0.5f),
        new Vector3(0.75f, 0.55f, 1.0f),
    };

    private readonly Vector3 _pedestal;
    private readonly Vector3 _areaCenter;
    private readonly Vector3 _areaHalf;
    private float _time;
    private float _sparkCarry;
    private int _fireflies;

    /// <param name="areaHalfSize">
    /// Half the volume the fireflies fill, centered on <paramref name="areaCenter"/>.
    /// </param>
    public SceneAtmosphere(Vector3 pedestal, Vector3 areaCenter, Vector3 areaHalfSize)
        : base(230)
    {
        _pedestal = pedestal;
        _areaCenter = areaCenter;
        _areaHalf = areaHalfSize;
        this.Position = areaCenter;
        this.BlendState = SceneFxTextures.AddPremultiplied;
        this.MaxDistance = 9000f;
        this.ReferenceDistance = 800f;
        this.MinDistanceScale = 1f;
        this.ScaleGrowth = 0f;
    }

    protected override Texture2D ParticleTexture => SceneFxTextures.Glow;
    protected override Vector2 ParticleTextureCenter => new Vector2(32f, 32f);

    protected override void OnBeforeParticlesUpdated(float dt)
    {
        _time += dt;

        // Count where each kind stands, not a per-kind cursor: a rate that only ever fills its own bank
        // steals capacity from the other the moment one bank is mostly dead, which is exactly what the
        // sparks' short lives do.
        _fireflies = 0;
        for (var i = 0; i < this.ActiveCount; i++)
        {
            if (this.Particles[i].SubType == Fireflies)
            {
                _fireflies++;
            }
        }

        var needed = FireflyCount - _fireflies;
        // No more than 6 new fireflies per update. In the first 0.2 seconds the cap rises by the
        // full count, so the swarm appears at once.
        for (var i = 0; i < needed && i < 6 + (_time < 0.2f ? FireflyCount : 0); i++)
        {
            // Anywhere in the volume, on every axis.
            var origin = _areaCenter + new Vector3(
                RandomRange(-_areaHalf.X, _areaHalf.X),
                RandomRange(-_areaHalf.Y, _areaHalf.Y),
                RandomRange(-_areaHalf.Z, _areaHalf.Z));
            this.CreateParticle(0, origin, Vector3.Zero, FireflyColors[MuGame.Random.Next(FireflyColors.Length)], Fireflies);
        }

        // The carry keeps the fraction between updates. At 60 updates a second it gains 0.2, so
        // one spark spawns every fifth update.
        _sparkCarry += 12f * dt;
        while (_sparkCarry >= 1.0f)
        {
            _sparkCarry -= 1.0f;
            var angle = RandomRange(0f, MathHelper.TwoPi);
            var radius = RandomRange(55f, 105f);
            // Sparks start on a ring 55 to 105 units from the pedestal, up to 20 units above it.
            var origin = _pedestal + new Vector3(MathF.Cos(angle) * radius, MathF.Sin(angle) * radius, RandomRange(0f, 20f));
            // One spark in three is violet.
            var color = MuGame.Random.Next(3) == 0
                ? new Vector3(0.85f, 0.55f, 1.0f)
                : new Vector3(0.45f, 0.85f, 1.0f);
            this.CreateParticle(0, origin, new Vector3(0f, 0f, angle), color, Sparks);
        }
    }

    protected override void OnParticleCreated(ref SourceParticle p)
    {
        if (p.SubType == Fireflies)
        {
            // Long-lived and carried on a slow weaving on top of its drift.
            p.LifeTime = p.MaxLifeTime = RandomRange(7f, 15f);
            p.Velocity = new Vector3(RandomRange(-20f, 20f), RandomRange(-20f, 20f), RandomRange(-8f, 12f));
            p.Scale = RandomRange(0.55f, 1.05f);
            p.Alpha = RandomRange(0.55f, 1.0f);
            // TurningForce holds the weave speed (X), a phase offset (Y) and the twinkle rate (Z).
            p.TurningForce = new Vector3(RandomRange(0.3f, 0.9f), RandomRange(0f, 6.28f), RandomRange(1.5f, 4f));
        }
        else
        {
            // The angle it was spawned at is its line around the pedestal; it turns along it while rising,
            // which gives a column of sparks its spiral.
            p.LifeTime = p.MaxLifeTime = RandomRange(1.4f, 2.6f);
            p.Velocity = new Vector3(0f, 0f, RandomRange(45f, 95f));
            p.Scale = RandomRange(0.16f, 0.28f);
            p.Alpha = RandomRange(0.7f, 1.0f);
            // For sparks, X alone is used, as the turning speed in radians per second.
            p.TurningForce = new Vector3(RandomRange(0.6f, 1.2f), 0f, 0f);
        }
    }

    protected override void UpdateLiveParticle(ref SourceParticle p, float dt)
    {
        if (p.SubType == Fireflies)
        {
            var phase = p.TurningForce.X;
            var offset = p.TurningForce.Y;
            var drift = new Vector3(
                MathF.Sin((_time * phase) + offset) * 18f,
                MathF.Cos(((_time * phase) * 0.8f) + offset) * 18f,
                MathF.Sin(((_time * phase) * 1.3f) + (offset * 2f)) * 9f);
            p.Position += (p.Velocity + drift) * dt;
            return;
        }

        // A spark turns around the upright axis through the pedestal and rises along it, at a radius that
        // slowly shrinks.
        var turn = p.Angle.Z + (p.TurningForce.X * dt);
        p.Angle.Z = turn;
        var fromPedestal = new Vector2(p.Position.X - _pedestal.X, p.Position.Y - _pedestal.Y);
        // The radius loses about 12% a second. Over 2 seconds, 100 units shrink to about 79.
        var radius = fromPedestal.Length() * (1f - (0.12f * dt));
        p.Position = new Vector3(
            _pedestal.X + (MathF.Cos(turn) * radius),
            _pedestal.Y + (MathF.Sin(turn) * radius),
            p.Position.Z + (p.Velocity.Z * dt));
    }

    protected override Color GetParticleColor(in SourceParticle p, float lifeRatio)
    {
        // lifeRatio is taken as life remaining, 1 at birth and 0 at death.
        var fadeIn = 1f - lifeRatio;
        float alpha;
        if (p.SubType == Fireflies)
        {
            // A slow twinkle, and a soft fade at both ends of its life.
            var gleam = 0.45f + (0.55f * ((0.5f + (0.5f * MathF.Sin((_time * p.TurningForce.Z) + (p.TurningForce.Y * 3f)))) ));
            // Fades in over the first 15% of its life and out over the last 20%.
            alpha = p.Alpha * gleam * MathF.Min(fadeIn / 0.15f, 1f) * MathF.Min(lifeRatio / 0.20f, 1f);
        }
        else
        {
            // Fades in over the first tenth of its life, then dims steadily as it rises.
            alpha = p.Alpha * MathF.Min(fadeIn / 0.10f, 1f) * lifeRatio;
        }

        // Color is scaled by alpha to match the premultiplied additive blend.
        return new Color(new Vector4(p.Light * alpha, alpha));
    }
}
