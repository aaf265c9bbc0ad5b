using Client.Main.Controllers;
using Client.Main.Graphics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Client.Main.Objects.Effects.Particles;

/// <summary>One particle of a <see cref="SourceParticleSystem"/>; times are in seconds.</summary>
public struct SourceParticle
{
    public int Type;
    public int SubType;
    public float LifeTime;
    public float MaxLifeTime;
    public Vector3 Position;
    public Vector3 StartPosition;
    public Vector3 Velocity;
    public Vector3 Angle;
    public Vector3 Light;
    public float Scale;
    public float Alpha;
    public float Rotation;
    public float Gravity;
    public Vector3 TurningForce;

    /// <summary>Whether the particle follows the system when its <see cref="WorldObject.Position"/> moves.</summary>
    public bool EnableMove;
}

/// <summary>
/// A pool of camera-facing sprite particles. Subclasses spawn them (<see cref="CreateParticle"/>),
/// move them and choose their colour, size and rotation; the base ages them (a particle dies when
/// its <see cref="SourceParticle.LifeTime"/> runs out), keeps the live ones packed at the front of
/// <see cref="Particles"/>, and draws them.
/// </summary>
public abstract class SourceParticleSystem : EffectObject
{
    private VertexPositionColorTexture[] _vertices = Array.Empty<VertexPositionColorTexture>();
    private Vector3 _lastPosition;
    private bool _positioned;

    protected SourceParticleSystem(int maxCount)
    {
        Particles = new SourceParticle[Math.Max(1, maxCount)];
        BlendState = BlendState.Additive;
        DepthState = DepthStencilState.DepthRead;
        BoundingBoxLocal = new BoundingBox(new Vector3(-2000), new Vector3(2000));
    }

    protected SourceParticle[] Particles { get; }

    /// <summary>The live particles are Particles[0 .. ActiveCount).</summary>
    protected int ActiveCount { get; private set; }

    public bool HasActiveParticles => ActiveCount > 0;

    /// <summary>Particles farther from the camera are not drawn; 0 draws all.</summary>
    public float MaxDistance { get; set; }

    /// <summary>The camera distance at which a particle has its own size (perspective scale 1).</summary>
    public float ReferenceDistance { get; set; } = 800f;

    /// <summary>The least factor a particle keeps when it is far away (distant particles grow to stay visible).</summary>
    public float MinDistanceScale { get; set; } = 1f;

    /// <summary>How much a particle grows over its life (0.5: half again by the end).</summary>
    public float ScaleGrowth { get; set; }

    /// <summary>Moves each sprite this far toward the camera, so it is not cut by nearby surfaces.</summary>
    public float DepthTowardCamera { get; set; }

    public override WorldObjectRenderPolicy RenderPolicy => base.RenderPolicy.With(keepSceneDraw: true, forceTransparent: true);

    protected abstract Texture2D ParticleTexture { get; }

    /// <summary>The sprite's centre in texture pixels.</summary>
    protected abstract Vector2 ParticleTextureCenter { get; }

    protected float RandomRange(float min, float max) => min + (float)MuGame.Random.NextDouble() * (max - min);

    /// <summary>Spawns a particle (dropped when the pool is full) and lets the subclass set it up.</summary>
    protected void CreateParticle(int type, Vector3 position, Vector3 angle, Vector3 light, int subType = 0)
    {
        if (ActiveCount >= Particles.Length)
            return;

        ref var p = ref Particles[ActiveCount++];
        p = new SourceParticle
        {
            Type = type,
            SubType = subType,
            Position = position,
            StartPosition = position,
            Angle = angle,
            Light = light,
            Scale = 1f,
            Alpha = 1f,
            LifeTime = 1f,
            MaxLifeTime = 1f,
            EnableMove = true,
        };
        OnParticleCreated(ref p);
    }

    protected virtual void OnBeforeParticlesUpdated(float dt) { }
    protected virtual void OnParticleCreated(ref SourceParticle p) { }
    protected virtual void UpdateLiveParticle(ref SourceParticle p, float dt) { }

    /// <summary><paramref name="lifeRatio"/> is the life left: 1 at birth, 0 at death.</summary>
    protected virtual Color GetParticleColor(in SourceParticle p, float lifeRatio)
        => new(new Vector4(p.Light * p.Alpha, p.Alpha));

    protected virtual float GetParticleScale(in SourceParticle p, float lifeRatio, float distanceScale, float perspectiveScale)
        => p.Scale * distanceScale * (1f + ScaleGrowth * (1f - lifeRatio));

    protected virtual float GetParticleRotation(in SourceParticle p) => p.Rotation;

    public override void Update(GameTime gameTime)
    {
        base.Update(gameTime);
        if (Status != GameControlStatus.Ready)
            return;

        // Particles that follow the system move with it.
        if (_positioned && Position != _lastPosition)
        {
            var delta = Position - _lastPosition;
            for (int i = 0; i < ActiveCount; i++)
            {
                if (Particles[i].EnableMove)
                    Particles[i].Position += delta;
            }
        }

        _lastPosition = Position;
        _positioned = true;

        float dt = (float)gameTime.ElapsedGameTime.TotalSeconds;
        OnBeforeParticlesUpdated(dt);
        for (int i = 0; i < ActiveCount; i++)
        {
            UpdateLiveParticle(ref Particles[i], dt);
            Particles[i].LifeTime -= dt;
            if (Particles[i].LifeTime <= 0f)
            {
                Particles[i] = Particles[--ActiveCount];
                i--;
            }
        }
    }

    public override void Draw(GameTime gameTime)
    {
        base.Draw(gameTime);
        var texture = ParticleTexture;
        var effect = GraphicsManager.Instance.BasicEffect3D;
        if (!Visible || ActiveCount == 0 || texture == null || effect == null)
            return;

        var camera = Camera.Instance;
        var forward = Vector3.Normalize(camera.Target - camera.Position);
        var right = camera.Right;
        var up = Vector3.Cross(right, forward);
        var center = ParticleTextureCenter;
        if (_vertices.Length < ActiveCount * 6)
            _vertices = new VertexPositionColorTexture[Particles.Length * 6];

        int count = 0;
        for (int i = 0; i < ActiveCount; i++)
        {
            ref var p = ref Particles[i];
            float distance = Vector3.Distance(camera.Position, p.Position);
            if (MaxDistance > 0 && distance > MaxDistance)
                continue;

            float lifeRatio = p.MaxLifeTime > 0 ? Math.Clamp(p.LifeTime / p.MaxLifeTime, 0f, 1f) : 0f;
            float perspective = ReferenceDistance / Math.Max(distance, 1f);
            float distanceScale = Math.Max(MinDistanceScale, 1f / perspective);
            float scale = GetParticleScale(p, lifeRatio, distanceScale, perspective);
            var color = GetParticleColor(p, lifeRatio);
            float rotation = GetParticleRotation(p);
            float cos = MathF.Cos(rotation), sin = MathF.Sin(rotation);
            var axisX = (right * cos + up * sin) * scale;
            var axisY = (up * cos - right * sin) * scale;
            var origin = p.Position - forward * DepthTowardCamera;

            Vector3 Corner(float u, float v) => origin + axisX * (u * texture.Width - center.X) - axisY * (v * texture.Height - center.Y);
            var a = new VertexPositionColorTexture(Corner(0, 0), color, new Vector2(0, 0));
            var b = new VertexPositionColorTexture(Corner(1, 0), color, new Vector2(1, 0));
            var c = new VertexPositionColorTexture(Corner(1, 1), color, new Vector2(1, 1));
            var d = new VertexPositionColorTexture(Corner(0, 1), color, new Vector2(0, 1));
            _vertices[count++] = a; _vertices[count++] = b; _vertices[count++] = c;
            _vertices[count++] = a; _vertices[count++] = c; _vertices[count++] = d;
        }

        if (count == 0)
            return;

        var device = GraphicsDevice;
        device.BlendState = BlendState;
        device.DepthStencilState = DepthState;
        device.RasterizerState = RasterizerState.CullNone;
        device.SamplerStates[0] = SamplerState.LinearClamp;
        effect.World = Matrix.Identity;
        effect.View = camera.View;
        effect.Projection = camera.Projection;
        effect.TextureEnabled = true;
        effect.VertexColorEnabled = true;
        effect.LightingEnabled = false;
        effect.Texture = texture;
        effect.Alpha = 1f;
        foreach (var pass in effect.CurrentTechnique.Passes)
        {
            pass.Apply();
            device.DrawUserPrimitives(PrimitiveType.TriangleList, _vertices, 0, count / 3);
        }
    }
}
