namespace Client.Main.Objects.Effects.Scene;

using System;
using Client.Main.Objects.Effects.Particles;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

/// <summary>
/// Shimmering glints along the Kantru II beam's lower edge — the beam rides the water surface,
/// so the sea carries the light. Spawns along the edge segment (progress raised to an exponent)
/// with a perpendicular spread that widens with distance; each glint swells and fades over a
/// short life and grows larger toward the far end.
/// </summary>
internal sealed class SeaGlitter : SourceParticleSystem
{
    private readonly Vector3 _near;
    private readonly Vector3 _far;
    private readonly float _nearWidth;
    private readonly float _farWidth;
    private readonly float _rate;
    private readonly Vector3 _side;
    private float _carry;

    public SeaGlitter(Vector3 near, Vector3 far, float nearWidth, float farWidth, float rate)
        : base(Math.Clamp((int)(rate * 1.2f) + 16, 32, 600))
    {
        _near = near;
        // The far end is dropped to the near end's height, so the edge stays level on the water.
        _far = new Vector3(far.X, far.Y, near.Z);
        _nearWidth = nearWidth;
        _farWidth = farWidth;
        _rate = rate;

        var axis = _far - _near;
        // near and far must differ in X or Y. Otherwise the axis is zero and the normalized side
        // vector is not a number.
        _side = Vector3.Normalize(new Vector3(-axis.Y, axis.X, 0));
        Position = (_near + _far) * 0.5f;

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
        // Fractional spawns carry over between frames. At rate 50 and dt 0.016, 0.8 accumulates,
        // so about one glint comes every 1.25 frames.
        _carry += _rate * dt;
        while (_carry >= 1f)
        {
            _carry -= 1f;
            // An exponent below 1 pushes t toward the far end, where glints are drawn larger.
            var t = MathF.Pow(RandomRange(0f, 1f), 0.8f);
            // Averaging three uniform values keeps the offset within ±1 but clusters it around the
            // center line.
            var offset = (RandomRange(-1f, 1f) + RandomRange(-1f, 1f) + RandomRange(-1f, 1f)) / 3f;
            var position = Vector3.Lerp(_near, _far, t) + (_side * offset * MathHelper.Lerp(_nearWidth, _farWidth, t));
            // Progress t travels in Angle.X and is read back when the particle is initialized.
            CreateParticle(0, position, new Vector3(t, 0, 0), new Vector3(0.85f, 0.92f, 1.0f));
        }
    }

    protected override void OnParticleCreated(ref SourceParticle p)
    {
        p.LifeTime = p.MaxLifeTime = RandomRange(0.18f, 0.6f);
        var progress = p.Angle.X; // stored progress along the beam
        // Scale grows from 1x at the near end to 8x at the far end.
        p.Scale = RandomRange(0.1f, 0.24f) * (1f + (progress * 7f));
        p.Alpha = RandomRange(0.45f, 1f);
        p.EnableMove = false; // Move() would drag every glint with Position
    }

    protected override void UpdateLiveParticle(ref SourceParticle p, float dt)
    {
    }

    protected override Color GetParticleColor(in SourceParticle p, float lifeRatio)
    {
        // sin(lifeRatio·π) is zero at both ends of life and peaks at the midpoint.
        var alpha = p.Alpha * MathF.Sin(lifeRatio * MathF.PI);
        return new Color(new Vector4(p.Light * alpha, alpha)); // additive: rgb is the emitted light
    }

    protected override float GetParticleScale(in SourceParticle p, float lifeRatio, float distanceScale, float perspectiveScale)
        => p.Scale * (0.5f + (0.5f * MathF.Sin(lifeRatio * MathF.PI))) * perspectiveScale;
}
