/*
 * Building blocks for the tick-driven skill effects: rotation and random helpers, a model renderer
 * that draws one loaded model at any pose, and fixed-size pools of billboard particles and
 * trailing streaks. Each pool keeps structs in an array. Spawn fills the first inactive slot and
 * drops the request when the pool is full. Tick advances each active item by one step and retires
 * it when its life or scale runs out. Draw sends the active items through SkillFxQuadBatch,
 * opening the batch only when something matches and closing it afterwards.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Client.Main.Content;
using Client.Main.Controls;
using Client.Main.Controllers;
using Client.Main.Models;
using Client.Main.Graphics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using XnaVector3 = Microsoft.Xna.Framework.Vector3;

namespace Client.Main.Objects.Effects.SkillFx;

public static class SkillFxMath
{
    /// <summary>
    /// Takes angles in degrees and applies the X rotation first, then Y, then Z. Example: local
    /// (1,0,0) with Z = 90 gives cy*cz = 0, cy*sz = 1 and -sy = 0, which is (0,1,0).
    /// </summary>
    public static XnaVector3 Rotate(XnaVector3 local, XnaVector3 angleDeg)
    {
        float sz = MathF.Sin(MathHelper.ToRadians(angleDeg.Z));
        float cz = MathF.Cos(MathHelper.ToRadians(angleDeg.Z));
        float sy = MathF.Sin(MathHelper.ToRadians(angleDeg.Y));
        float cy = MathF.Cos(MathHelper.ToRadians(angleDeg.Y));
        float sx = MathF.Sin(MathHelper.ToRadians(angleDeg.X));
        float cx = MathF.Cos(MathHelper.ToRadians(angleDeg.X));
        return new XnaVector3(
            local.X * (cy * cz) + local.Y * (sx * sy * cz - cx * sz) + local.Z * (cx * sy * cz + sx * sz),
            local.X * (cy * sz) + local.Y * (sx * sy * sz + cx * cz) + local.Z * (cx * sy * sz - sx * cz),
            local.X * -sy + local.Y * (sx * cy) + local.Z * (cx * cy));
    }

    /// <summary>
    /// Rotates about the vertical Z axis only.
    /// </summary>
    public static XnaVector3 RotateYaw(XnaVector3 local, float yawDeg) =>
        Rotate(local, new XnaVector3(0f, 0f, yawDeg));

    /// <summary>
    /// Owner.Angle is in radians; it is converted here so the result can be passed to Rotate.
    /// </summary>
    public static float YawDeg(WorldObject owner) => MathHelper.ToDegrees(owner.Angle.Z);

    /// <summary>
    /// Returns 0..range-1, or 0 when range is zero or negative.
    /// </summary>
    public static int Rand(int range) => range > 0 ? MuGame.Random.Next(range) : 0;

    /// <summary>
    /// Uniform over [min, max); with the bounds swapped the result still lies between them.
    /// </summary>
    public static float RandRange(float min, float max) => min + (float)MuGame.Random.NextDouble() * (max - min);
}

/// <summary>
/// Its position, angle, scale and light are set on each DrawInstance call, so one loaded model can
/// be drawn several times in a frame.
/// </summary>
public sealed class SkillFxModelRenderer : ModelObject
{
    private readonly string _modelPath;

    public SkillFxModelRenderer(string modelPath, bool bright, int blendMesh = -1, int hiddenMesh = -1)
    {
        _modelPath = modelPath;
        HiddenMesh = hiddenMesh;
        BlendMesh = blendMesh;
        ContinuousAnimation = true;
        AnimationSpeed = 1f;
        LightEnabled = false;
        RenderShadow = false;
        IsTransparent = true;
        AffectedByTransparency = true;
        DepthState = DepthStencilState.DepthRead;
        // Bright models are added onto the scene and others are alpha-blended; blend meshes are
        // always added.
        BlendState = bright ? Blendings.OneOneAdditive : BlendState.AlphaBlend;
        BlendMeshState = Blendings.OneOneAdditive;
        BlendMeshLight = 1f;
    }

    public override async Task Load()
    {
        // The model is set before base.Load runs, so the base load works on this model.
        Model = await BMDLoader.Instance.Prepare(_modelPath);
        await base.Load();
    }

    /// <summary>
    /// Sets the pose and light and draws at once; the angle here is in radians, unlike SkillFxMath.
    /// It does nothing when not Ready, when there is no model, or when scale is 0.001 or below, and
    /// it clamps alpha to 0..1.
    /// </summary>
    public void DrawInstance(XnaVector3 position, XnaVector3 angleRadians, float scale, XnaVector3 light, float blendMeshLight = 1f, float alpha = 1f)
    {
        if (Status != GameControlStatus.Ready || Model == null || scale <= 0.001f)
        {
            return;
        }

        Position = position;
        Angle = angleRadians;
        Scale = scale;
        Light = light;
        Alpha = MathHelper.Clamp(alpha, 0f, 1f);
        BlendMeshLight = blendMeshLight;
        var device = GraphicsDevice;
        // Back-face culling is off for this draw so both faces show, and the finally block
        // restores the old rasterizer state even if DrawModel throws.
        var oldRasterizer = device.RasterizerState;
        try
        {
            device.RasterizerState = RasterizerState.CullNone;
            // The shared alpha-test effect gets the camera matrices and this instance's world
            // matrix before the model is drawn.
            GraphicsManager.Instance.AlphaTestEffect3D.View = Camera.Instance.View;
            GraphicsManager.Instance.AlphaTestEffect3D.Projection = Camera.Instance.Projection;
            GraphicsManager.Instance.AlphaTestEffect3D.World = WorldPosition;
            DrawModel(true);
        }
        finally
        {
            device.RasterizerState = oldRasterizer;
        }
    }
}

public sealed class SkillFxParticlePool
{
    private readonly SkillFxParticle[] _items;

    public SkillFxParticlePool(int capacity)
    {
        _items = new SkillFxParticle[capacity];
    }

    /// <summary>
    /// Linear scan over every slot; owning effects can poll it to wait until the particles have
    /// died out.
    /// </summary>
    public bool HasActive
    {
        get
        {
            for (int i = 0; i < _items.Length; i++)
            {
                if (_items[i].Active)
                {
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>
    /// The multipliers (scale, light, damping, frame speed) start at 1, so the particle stays still
    /// until the caller sets motion fields. MaxLife keeps the starting life for fading and frame
    /// selection.
    /// </summary>
    public static SkillFxParticle Create(byte texture, XnaVector3 position, float life, float scale, XnaVector3 light) => new()
    {
        Active = true,
        Texture = texture,
        Position = position,
        Life = life,
        MaxLife = life,
        Scale = scale,
        ScaleMul = 1f,
        Light = light,
        LightMul = 1f,
        VelocityDamping = 1f,
        FrameSpeed = 1f
    };

    /// <summary>
    /// The first free slot wins, and when every slot is active the particle is dropped without
    /// notice. Active is set true even if the caller's copy had it false.
    /// </summary>
    public void Spawn(in SkillFxParticle particle)
    {
        for (int i = 0; i < _items.Length; i++)
        {
            if (!_items[i].Active)
            {
                _items[i] = particle;
                _items[i].Active = true;
                return;
            }
        }
    }

    /// <summary>
    /// Life counts ticks and drops first, so a particle with life 1 goes inactive on this tick
    /// without moving.
    /// </summary>
    public void Tick(TerrainControl? terrain)
    {
        for (int i = 0; i < _items.Length; i++)
        {
            ref var item = ref _items[i];
            if (!item.Active)
            {
                continue;
            }
            item.Life--;
            if (item.Life <= 0f)
            {
                item.Active = false;
                continue;
            }

            // Gravity is a speed that grows by GravityAccel each tick. It moves Z through
            // GravityToPosition and changes scale through GravityToScale.
            item.Gravity += item.GravityAccel;
            item.Position.Z += item.Gravity * item.GravityToPosition;
            item.Scale = item.Scale * item.ScaleMul + item.ScaleAdd + item.Gravity * item.GravityToScale;
            item.Position += item.Velocity;
            item.Velocity *= item.VelocityDamping;
            item.Rotation += item.RotationSpeed;
            item.Light *= item.LightMul;

            // A bounce clamps the particle to the ground, flips gravity at 60 percent strength and
            // takes 4 ticks off its life; for example, gravity -10 becomes 6.
            if (item.GroundBounce && terrain != null)
            {
                float ground = terrain.RequestTerrainHeight(item.Position.X, item.Position.Y);
                if (item.Position.Z < ground)
                {
                    item.Position.Z = ground;
                    item.Gravity = -item.Gravity * 0.6f;
                    item.Life -= 4f;
                }
            }

            // A particle that shrinks to 0.01 or less is retired.
            if (item.Scale <= 0.01f)
            {
                item.Active = false;
            }
        }
    }

    /// <summary>
    /// Draws only particles whose Texture byte equals textureSlot, so one pool can hold several
    /// textures drawn by separate calls. The batch opens at the first match, so nothing is opened
    /// when no particle matches, and nothing is drawn if Begin fails.
    /// </summary>
    public void Draw(byte textureSlot, Texture2D? texture, BlendState? blend = null)
    {
        if (texture == null)
        {
            return;
        }

        bool started = false;
        for (int i = 0; i < _items.Length; i++)
        {
            ref readonly var p = ref _items[i];
            if (!p.Active || p.Texture != textureSlot)
            {
                continue;
            }
            if (!started)
            {
                if (!SkillFxQuadBatch.Begin(texture, blend))
                {
                    return;
                }
                started = true;
            }

            // With FadeWithLife the colour falls toward 0 as life runs out; MaxLife is floored at
            // 1 so the division stays defined.
            float fade = p.FadeWithLife ? p.Life / MathF.Max(p.MaxLife, 1f) : 1f;
            var color = SkillFxQuadBatch.Light(p.Light, fade);
            // Half the quad size in world units: texture pixels times scale.
            float half = texture.Width * p.Scale * 0.5f;
            float halfH = texture.Height * p.Scale * 0.5f;
            // Ticks elapsed since spawn, scaled by FrameSpeed.
            float frame = (p.MaxLife - p.Life) * p.FrameSpeed;
            switch (p.Sheet)
            {
                // Four frames sit side by side and are spread evenly over the particle's life, and
                // the quad is narrowed to one frame's width. Example: MaxLife 20, FrameSpeed 1, 10
                // ticks gone gives 10*4/20 = 2, so u = 0.5.
                case SkillFxSheet.Strip4:
                {
                    float u = Math.Clamp((int)(frame * 4f / MathF.Max(p.MaxLife, 1f)), 0, 3) * 0.25f;
                    SkillFxQuadBatch.Billboard(p.Position, half * 0.25f, halfH, p.Rotation, color, u, 0f, u + 0.25f, 1f);
                    break;
                }
                // Sixteen cells, one more every 2 frame units, held on the last cell. Each cell is
                // inset by 0.005 and 0.24 wide so it does not pick up its neighbours. Example:
                // frame 11 gives cell 5, so u = v = 0.255.
                case SkillFxSheet.Grid4x4:
                {
                    int cell = Math.Clamp((int)(frame / 2f), 0, 15);
                    float u = cell % 4 * 0.25f + 0.005f;
                    float v = cell / 4 * 0.25f + 0.005f;
                    SkillFxQuadBatch.Billboard(p.Position, half, halfH, p.Rotation, color, u, v, u + 0.24f, v + 0.24f);
                    break;
                }
                default:
                    SkillFxQuadBatch.Billboard(p.Position, half, halfH, p.Rotation, color, 0f, 0f, 1f, 1f);
                    break;
            }
        }
        if (started)
        {
            SkillFxQuadBatch.End();
        }
    }
}

/// <summary>
/// Each streak keeps its recent positions in Tail and is drawn as a chain of segments through them.
/// </summary>
public sealed class SkillFxStreakPool
{
    private readonly SkillFxStreak[] _items;

    public SkillFxStreakPool(int capacity)
    {
        _items = new SkillFxStreak[capacity];
    }

    public bool HasActive
    {
        get
        {
            for (int i = 0; i < _items.Length; i++)
            {
                if (_items[i].Active)
                {
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>
    /// Returns the slot index, or -1 when the pool is full. Tails is clamped to 2..8 history
    /// points, and the tail starts with the spawn position alone.
    /// </summary>
    public int Spawn(XnaVector3 position, XnaVector3 angleDeg, float velocity, float life, float width, int tails, XnaVector3 light, float velocityAdd = 0f, float lightMul = 1f)
    {
        for (int i = 0; i < _items.Length; i++)
        {
            if (_items[i].Active)
            {
                continue;
            }
            _items[i] = new SkillFxStreak
            {
                Active = true,
                Position = position,
                AngleDeg = angleDeg,
                Velocity = velocity,
                VelocityAdd = velocityAdd,
                Light = light,
                LightMul = lightMul,
                Life = life,
                MaxLife = life,
                Width = width,
                TailLimit = Math.Clamp(tails, 2, 8),
                TailCount = 1
            };
            _items[i].Tail[0] = position;
            return i;
        }
        return -1;
    }

    /// <summary>
    /// Adds a streak with no heading that moves toward target; when the pool is full nothing is
    /// spawned.
    /// </summary>
    public void SpawnToward(XnaVector3 position, XnaVector3 target, float life, float width, int tails, XnaVector3 light)
    {
        int index = Spawn(position, XnaVector3.Zero, 0f, life, width, tails, light);
        if (index < 0)
        {
            return;
        }
        _items[index].HasTarget = true;
        _items[index].Target = target;
    }

    public void Tick()
    {
        for (int i = 0; i < _items.Length; i++)
        {
            ref var item = ref _items[i];
            if (!item.Active)
            {
                continue;
            }
            item.Life--;
            if (item.Life <= 0f)
            {
                item.Active = false;
                continue;
            }

            if (item.HasTarget)
            {
                // Moves 1/(Life+1) of the remaining distance each tick; for a streak spawned with
                // life 5, the first tick covers a fifth of the way and the next a quarter of what
                // is left.
                item.Position += (item.Target - item.Position) / MathF.Max(item.Life + 1f, 1f);
            }
            else
            {
                // Without a target the streak moves Velocity units along local -Y, turned by
                // AngleDeg.
                item.Position += SkillFxMath.Rotate(new XnaVector3(0f, -item.Velocity, 0f), item.AngleDeg);
            }
            item.Velocity += item.VelocityAdd;
            item.Light *= item.LightMul;

            // The tail gains one point per tick up to TailLimit. Older points shift back, the
            // oldest drops off, and the newest position sits at index 0.
            int count = Math.Min(item.TailCount + 1, item.TailLimit);
            for (int t = count - 1; t > 0; t--)
            {
                item.Tail[t] = item.Tail[t - 1];
            }
            item.Tail[0] = item.Position;
            item.TailCount = count;
        }
    }

    public void Draw(Texture2D? texture, BlendState? blend = null)
    {
        if (texture == null)
        {
            return;
        }

        bool started = false;
        for (int i = 0; i < _items.Length; i++)
        {
            ref readonly var item = ref _items[i];
            // A streak needs two points to make a segment; the batch opens lazily as for
            // particles.
            if (!item.Active || item.TailCount < 2)
            {
                continue;
            }
            if (!started)
            {
                if (!SkillFxQuadBatch.Begin(texture, blend))
                {
                    return;
                }
                started = true;
            }

            // Texture U is spread over TailLimit - 1 segments from the head, so a tail still
            // growing uses only the head end of the texture; with TailLimit 5 the segments span
            // 0-0.25, 0.25-0.5 and so on.
            float span = MathF.Max(item.TailLimit - 1, 1f);
            var color = SkillFxQuadBatch.Light(item.Light, 1f);
            float half = item.Width * 0.5f;
            for (int s = 0; s < item.TailCount - 1; s++)
            {
                SkillFxQuadBatch.Segment(item.Tail[s], item.Tail[s + 1], half, half, color, color, s / span, (s + 1) / span);
            }
        }
        if (started)
        {
            SkillFxQuadBatch.End();
        }
    }
}
