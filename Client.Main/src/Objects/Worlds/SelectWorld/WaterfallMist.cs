using Client.Main.Content;
using Client.Main.Graphics;
using Client.Main.Objects.Effects.Particles;
using Client.Main.Objects.Effects.Scene;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Client.Data;

namespace Client.Main.Objects.Worlds.SelectWorld;

/// <summary>
/// What a waterfall leaves behind: spray along its lip and mist rising along its edge.
/// </summary>
/// <remarks>
/// The emission point is sampled along the edge at spawn time, and the particles move in world space from
/// there on. The spray is a separate droplet object added to the world beside this one.
/// </remarks>
internal sealed class WaterfallMist : SourceParticleSystem
{
    private readonly Vector3 _edgeStart;
    private readonly Vector3 _edgeEnd;
    private readonly Vector3 _lipStart;
    private readonly Vector3 _lipEnd;
    private readonly float _rate;
    private float _carry;
    private WaterDroplets _spray;

    public WaterfallMist(Vector3 min, Vector3 max, Vector3 lipMin, Vector3 lipMax, float fallHeight)
        : base(maxCount: 160)
    {
        _edgeStart = min;
        // The edge is level at min's height and runs from min to max across the horizontal plane.
        _edgeEnd = new Vector3(max.X, max.Y, min.Z);
        _lipStart = lipMin;
        _lipEnd = new Vector3(lipMax.X, lipMax.Y, lipMin.Z);

        // The rate grows with the horizontal width of the fall and, within limits, with its height.
        var span = Vector2.Distance(new Vector2(min.X, min.Y), new Vector2(max.X, max.Y));
        // A 450-unit-wide fall 500 units high gives 10 puffs a second. The limits hold the rate
        // between 2.4 and 33 a second.
        _rate = Math.Clamp(span / 45f, 4f, 22f) * Math.Clamp(fallHeight / 500f, 0.6f, 1.5f);

        this.Position = (min + max) * 0.5f;
        this.BlendState = SceneFxTextures.AddPremultiplied;
        this.DepthTowardCamera = 150f;
        this.MaxDistance = 9000f;
        this.ReferenceDistance = 800f;
        this.MinDistanceScale = 1f;
        this.ScaleGrowth = 0f;
    }

    protected override Texture2D ParticleTexture => SceneFxTextures.Puff;
    protected override Vector2 ParticleTextureCenter => new Vector2(64f, 64f);

    public override async Task LoadContent()
    {
        // The spray is its own object along the lip of the fall, added to the world once.
        if (this.World != null && _spray == null)
        {
            var spec = new DropletSpec(
                Rate: _rate * 1.5f,
                8f,
                new Vector2(15f, 70f),
                new Vector2(10f, 80f),
                650f,
                new Vector2(0.5f, 1.0f),
                new Vector2(0.32f, 0.6f),
                300f);
            _spray = new WaterDroplets(_lipStart, _lipEnd, spec) { World = this.World };
            this.World.Objects.Add(_spray);
            await _spray.Load();
        }

        await base.LoadContent();
    }

    protected override void OnBeforeParticlesUpdated(float dt)
    {
        _carry += _rate * dt;
        while (_carry >= 1f)
        {
            _carry -= 1f;

            var position = Vector3.Lerp(_edgeStart, _edgeEnd, this.RandomRange(0f, 1f));
            // Puffs start from 120 units below the edge to 60 units above it.
            position.Z += this.RandomRange(-120f, 60f);

            this.CreateParticle(0, position, Vector3.Zero, new Vector3(0.55f, 0.72f, 0.95f));
        }
    }

    protected override void OnParticleCreated(ref SourceParticle p)
    {
        p.LifeTime = p.MaxLifeTime = this.RandomRange(2.6f, 4.4f);
        p.Velocity = new Vector3(this.RandomRange(-22f, 22f), this.RandomRange(-22f, 22f), this.RandomRange(12f, 40f));
        p.Scale = this.RandomRange(0.9f, 1.6f);
        p.Rotation = this.RandomRange(0f, MathF.Tau);
        p.Alpha = this.RandomRange(0.30f, 0.45f);
        p.TurningForce = new Vector3(this.RandomRange(-0.25f, 0.25f), 0f, 0f);
    }

    protected override void UpdateLiveParticle(ref SourceParticle p, float dt)
    {
        p.Position += p.Velocity * dt;
        // Drag takes about 25% of the speed each second, while the puff keeps growing.
        p.Velocity *= 1f - (0.25f * dt);
        p.Scale += 0.45f * dt;
        p.Rotation += p.TurningForce.X * dt;
    }

    protected override Color GetParticleColor(in SourceParticle p, float lifeRatio)
    {
        var fadeIn = 1f - lifeRatio;
        // Fades in over the first 25% of its life and out over the last 55%.
        var alpha = p.Alpha * MathF.Min(fadeIn / 0.25f, 1f) * MathF.Min(lifeRatio / 0.55f, 1f);
        return new Color(new Vector4(p.Light * alpha, alpha));
    }

    public override void Dispose()
    {
        // The spray was added to the world by this object, so this object removes and disposes it
        // too.
        if (_spray != null)
        {
            this.World?.Objects.Remove(_spray);
            _spray.Dispose();
            _spray = null;
        }

        base.Dispose();
    }
}
