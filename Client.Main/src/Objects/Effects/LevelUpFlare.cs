using System;
using System.Threading.Tasks;
using Client.Main.Content;
using Client.Main.Controllers;
using Client.Main.Graphics;
using Client.Main.Objects.Effects.Joints;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Client.Main.Objects.Effects;

/// <summary>
/// One rising flare of a level-up style ring (also spawned 19 times by the recovery skill): it
/// starts on a ground circle around a fixed point, at slot <c>subAngle</c> of the ring, and
/// spirals upward and inward leaving a glowing trail, then fades. Not tied to any caster; it
/// removes itself from the world when its life ends.
/// </summary>
internal sealed class LevelUpFlare : EffectObject
{
    private const string TexturePath = "Effect/Flare.jpg";
    private const int RingSlots = 19;
    private const float StartRadius = 120f;
    private const float LifeFrames = 40f;
    private const float TrailWidth = 40f;
    private static readonly Vector3 RecoveryLight = new(1f, 0.55f, 0.2f);

    private readonly SourceQuadBatch _batch = new(64);
    private readonly SourceTrail _trail = new(SourceJointMath.ScaledMaxTails(20));
    private readonly Vector3 _center;
    private readonly Vector3 _light;
    private Texture2D? _texture;
    private float _angle;
    private float _radius = StartRadius;
    private float _height;
    private float _rise;
    private float _life = LifeFrames;
    private bool _removed;

    public LevelUpFlare(Vector3 position, int skillId, int subAngle, Vector3 light)
    {
        _center = position;
        // A zero light picks the skill's colour: warm amber for recovery (47), white otherwise.
        _light = light != Vector3.Zero ? light : skillId == 47 ? RecoveryLight : Vector3.One;
        _angle = subAngle * (360f / RingSlots);
        // A little random start height and speed so the ring does not rise as a flat disc.
        _height = MuGame.Random.Next(20);
        _rise = 2f + MuGame.Random.Next(20) * 0.1f;
        Position = position;
        BlendState = Blendings.OneOneAdditive;
        DepthState = DepthStencilState.DepthRead;
        BoundingBoxLocal = new BoundingBox(new Vector3(-300f, -300f, -50f), new Vector3(300f, 300f, 500f));
    }

    public override async Task LoadContent()
    {
        await base.LoadContent();
        _batch.Initialize(GraphicsDevice);
        _texture = await TextureLoader.Instance.PrepareAndGetTexture(TexturePath) ?? GraphicsManager.Instance.Pixel;
        _trail.Push(Head, Vector3.UnitZ, Tangent, TrailWidth);
    }

    private Vector3 Head
    {
        get
        {
            var radians = MathHelper.ToRadians(_angle);
            return _center + new Vector3(MathF.Sin(radians) * _radius, -MathF.Cos(radians) * _radius, _height);
        }
    }

    // The ribbon is widened along the direction of travel around the ring.
    private Vector3 Tangent
    {
        get
        {
            var radians = MathHelper.ToRadians(_angle);
            return new Vector3(MathF.Cos(radians), MathF.Sin(radians), 0f);
        }
    }

    public override void Update(GameTime gameTime)
    {
        base.Update(gameTime);
        if (_removed)
        {
            return;
        }

        if (Status == GameControlStatus.NonInitialized)
        {
            _ = Load();
            return;
        }

        if (Status == GameControlStatus.Error)
        {
            RemoveSelf();
            return;
        }

        if (Status != GameControlStatus.Ready)
        {
            return;
        }

        var factor = FPSCounter.Instance.FPS_ANIMATION_FACTOR;
        _angle += 9f * factor;
        _radius = MathF.Max(20f, _radius - 2f * factor);
        _rise += 0.3f * factor;
        _height += _rise * factor;
        _trail.Push(Head, Vector3.UnitZ, Tangent, TrailWidth);
        _life -= factor;
        if (_life <= 0f)
        {
            RemoveSelf();
        }
    }

    public override void DrawAfter(GameTime gameTime)
    {
        base.DrawAfter(gameTime);
        if (_removed || !Visible || _texture == null)
        {
            return;
        }

        // Full strength for the first half of life, then a linear fade.
        var light = _light * MathHelper.Clamp(_life / LifeFrames * 2f, 0f, 1f);
        if (_batch.Begin(_texture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            _batch.AddTrail(_trail, SourceQuadBatch.TrailFaces.Both, light, SourceQuadBatch.TrailShade.FlareForce, _trail.MaxTails - 1);
            _batch.AddSprite(Head, 0.6f, light, (float)(FPSCounter.Instance.WorldTime * 0.2 % 360));
            _batch.End();
        }
    }

    private void RemoveSelf()
    {
        if (_removed)
        {
            return;
        }

        _removed = true;
        if (Parent != null)
        {
            Parent.Children.Remove(this);
        }
        else
        {
            World?.RemoveObject(this);
        }

        Dispose();
    }

    public override void Dispose()
    {
        _batch.Dispose();
        base.Dispose();
    }
}
