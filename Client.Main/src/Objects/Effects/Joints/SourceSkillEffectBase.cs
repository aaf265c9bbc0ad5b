/*
 * Provides an abstract base for skill effects anchored to a caster, plus three fixed-size pools
 * (joints with sparks, bolts, point particles) that derived effects advance and draw. On its first
 * update the base loads itself, then waits until the caster's animation reaches a trigger frame or
 * a timeout passes. It then snaps to the caster's position, calls OnStart, and on each later
 * update calls OnTick, removing itself once HasActiveContent reports nothing left or the caster is
 * gone. DrawAfter forwards to OnDraw only after the start. Each pool keeps structs in an array
 * flagged live or active, and spawning fills the first free slot; when every slot is taken the
 * spawn is dropped.
 */
using Client.Data.BMD;
using Client.Main.Content;
using Client.Main.Controllers;
using Client.Main.Controls;
using Client.Main.Graphics;
using Client.Main.Models;
using Client.Main.Objects.Player;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Client.Main.Objects.Effects.Joints;

/// <summary>
/// Derived effects fill in hooks called in this order: LoadEffectContent during LoadContent after
/// the batch is initialized, OnStart once, then OnTick and HasActiveContent on every ready update,
/// and OnDraw on each DrawAfter after the start.
/// </summary>
internal abstract class SourceSkillEffectBase : EffectObject
{
    /// <summary>
    /// Caster animation frame that starts the effect; zero or less starts it on the first ready
    /// update.
    /// </summary>
    private readonly float _triggerFrame;
    /// <summary>
    /// With the default of 0 and a positive trigger frame, the wait (never below 0) is never under
    /// the timeout, so the effect starts at once.
    /// </summary>
    private readonly float _triggerTimeoutSeconds;
    /// <summary>
    /// Null when no game time was available at construction; the wait then accumulates elapsed
    /// frame time instead.
    /// </summary>
    private readonly double? _createdAtSeconds;
    private float _waitSeconds;
    private bool _started;
    private bool _disposed;
    private bool _releaseImmediately;

    protected abstract Task LoadEffectContent();

    protected abstract void OnStart();

    protected abstract void OnTick(float factor);

    /// <summary>
    /// Returning false right after a tick makes Update remove and dispose the effect.
    /// </summary>
    protected abstract bool HasActiveContent();

    protected abstract void OnDraw();

    /// <summary>
    /// Sets additive blending with depth read and fixed local bounds of 3000 by 3000 units across
    /// and from -400 to 1200 in Z, whatever the content; maxQuads is the batch capacity.
    /// </summary>
    protected SourceSkillEffectBase(WalkerObject caster, float triggerFrame = 0f, float triggerTimeoutSeconds = 0f, int maxQuads = 64)
    {
        Caster = caster ?? throw new ArgumentNullException(nameof(caster));
        _triggerFrame = triggerFrame;
        _triggerTimeoutSeconds = triggerTimeoutSeconds;
        _createdAtSeconds = MuGame.Instance?.GameTime?.TotalGameTime.TotalSeconds;
        this.Batch = new SourceQuadBatch(maxQuads);
        this.IsTransparent = true;
        this.AffectedByTransparency = true;
        this.BlendState = Blendings.OneOneAdditive;
        this.DepthState = DepthStencilState.DepthRead;
        this.BoundingBoxLocal = new BoundingBox(
            new Vector3(-1500f, -1500f, -400f),
            new Vector3(1500f, 1500f, 1200f));
    }

    protected WalkerObject Caster { get; }

    protected SourceQuadBatch Batch { get; }

    protected bool Started => _started;

    /// <summary>
    /// Makes the next ready update start the effect whatever the trigger frame or timeout; derived
    /// code can read this through IsReleasedImmediately.
    /// </summary>
    internal void ReleaseImmediately()
    {
        _releaseImmediately = true;
    }

    protected bool IsReleasedImmediately => _releaseImmediately;

    /// <summary>
    /// Starts as an empty GameTime so derived code can read it before the first update.
    /// </summary>
    protected GameTime LastGameTime { get; private set; } = new GameTime();

    /// <summary>
    /// The batch needs GraphicsDevice from the base load, so derived content is loaded only after
    /// both.
    /// </summary>
    public override async Task LoadContent()
    {
        await base.LoadContent();
        this.Batch.Initialize(this.GraphicsDevice);
        await LoadEffectContent();
    }

    public override void Update(GameTime gameTime)
    {
        base.Update(gameTime);
        this.LastGameTime = gameTime;

        // Loading starts lazily on the first update; until Status becomes Ready every update
        // returns early.
        if (this.Status == GameControlStatus.NonInitialized)
        {
            this.Load();
        }

        if (this.Status != GameControlStatus.Ready || _disposed)
        {
            return;
        }

        // Removal happens even before the start, so an effect whose caster vanished never fires.
        if (this.Caster.Status == GameControlStatus.Disposed || this.Caster.World == null)
        {
            this.RemoveSelf();
            return;
        }

        if (!_started)
        {
            // Example: created at 10.0 s and now 10.4 s gives a wait of 0.4; the Max guards
            // against a clock reading earlier than creation.
            _waitSeconds = _createdAtSeconds.HasValue
                ? (float)Math.Max(0d, gameTime.TotalGameTime.TotalSeconds - _createdAtSeconds.Value)
                : _waitSeconds + (float)gameTime.ElapsedGameTime.TotalSeconds;
            // Example: trigger 5, caster frame 3.2, timeout 0.5 and wait 0.4 keeps waiting; at a
            // wait of 0.5 it starts even if the frame is still below 5.
            if (!_releaseImmediately && _triggerFrame > 0f && this.CasterFrame < _triggerFrame && _waitSeconds < _triggerTimeoutSeconds)
            {
                return;
            }

            _started = true;
            // Position is taken once here; the base does not follow the caster afterwards.
            this.Position = this.Caster.WorldPosition.Translation;
            OnStart();
        }

        // Runs in the same update as OnStart, so the first tick comes immediately after the start.
        OnTick(FPSCounter.Instance.FPS_ANIMATION_FACTOR);
        if (!HasActiveContent())
        {
            this.RemoveSelf();
        }
    }

    public override void DrawAfter(GameTime gameTime)
    {
        base.DrawAfter(gameTime);
        if (!this.Visible || this.Status != GameControlStatus.Ready || !_started || _disposed)
        {
            return;
        }

        OnDraw();
    }

    /// <summary>
    /// Falls back to the one-pixel texture when the path isn't loaded yet, so draws never get null.
    /// </summary>
    protected static Texture2D GetTexture(string path)
    {
        return TextureLoader.Instance.GetTexture2D(path) ?? GraphicsManager.Instance.Pixel;
    }

    protected static async Task<Texture2D> LoadTexture(string path)
    {
        await TextureLoader.Instance.Prepare(path);
        return await TextureLoader.Instance.PrepareAndGetTexture(path) ?? GraphicsManager.Instance.Pixel;
    }

    /// <summary>
    /// Returns null when the asset does not exist or loading into the world fails; callers must
    /// handle null.
    /// </summary>
    protected async Task<SourceModelRenderer?> LoadModel(string path, int blendMesh = -2, int hiddenMesh = -1)
    {
        if (!await BMDLoader.Instance.AssetExist(path))
        {
            return null;
        }

        var renderer = new SourceModelRenderer(path, blendMesh, hiddenMesh, true);
        return await renderer.LoadInto(this.World) ? renderer : null;
    }

    /// <summary>
    /// Plays the given path only when SkillDefinitions has no sound for the skill id.
    /// </summary>
    protected static void PlayUnmappedSound(int skillId, string path)
    {
        if (string.IsNullOrEmpty(SkillDefinitions.GetSkillSound(skillId)))
        {
            SoundController.Instance.PlayBuffer(path);
        }
    }

    protected Vector3 CasterPosition => this.Caster.WorldPosition.Translation;

    protected float CasterFrame => (float)this.Caster.AnimationFramePosition;

    /// <summary>
    /// MathHelper.ToDegrees treats Angle.Z as radians.
    /// </summary>
    protected float CasterYawDegrees => MathHelper.ToDegrees(this.Caster.Angle.Z);

    /// <summary>
    /// Bone lookup works only for PlayerObject casters; other casters, or a failed lookup, get the
    /// caster origin raised by fallbackHeight.
    /// </summary>
    protected Vector3 GetCasterBonePosition(int bone, float fallbackHeight = 100f)
    {
        if (this.Caster is PlayerObject player && player.TryGetBoneWorldMatrix(bone, out Matrix matrix))
        {
            return matrix.Translation;
        }

        return this.CasterPosition + (Vector3.UnitZ * fallbackHeight);
    }

    /// <summary>
    /// Without a world or terrain, the position's own Z is returned.
    /// </summary>
    protected float TerrainHeight(Vector3 position)
    {
        return this.World?.Terrain?.RequestTerrainHeight(position.X, position.Y) ?? position.Z;
    }

    /// <summary>
    /// Random.Next gives an integer in [0, range), returned as a float.
    /// </summary>
    protected static float RandomRange(int range) => MuGame.Random.Next(range);

    /// <summary>
    /// Chance of true is factor / referenceFrames clamped to [0, 1]; example: factor 0.5 with 2
    /// reference frames gives 25%.
    /// </summary>
    protected static bool FpsCheck(int referenceFrames, float factor)
    {
        return MuGame.Random.NextDouble() < MathHelper.Clamp(factor / referenceFrames, 0f, 1f);
    }

    /// <summary>
    /// Detaches from the parent's children if there is a parent, otherwise from the world, then
    /// disposes; after disposal further calls do nothing.
    /// </summary>
    protected void RemoveSelf()
    {
        if (_disposed)
        {
            return;
        }

        if (this.Parent != null)
        {
            this.Parent.Children.Remove(this);
        }
        else
        {
            this.World?.RemoveObject(this);
        }

        this.Dispose();
    }

    /// <summary>
    /// Hook for derived cleanup, called once before the batch is disposed.
    /// </summary>
    protected virtual void DisposeEffect()
    {
    }

    public override void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // The flag is set first so re-entrant calls return at once.
        _disposed = true;
        DisposeEffect();
        this.Batch.Dispose();
        base.Dispose();
    }
}

/// <summary>
/// Joints are streaks that move backward along their forward axis and leave trails; sparks are
/// sprites that arc under gravity and bounce off terrain.
/// </summary>
internal sealed class SourceSparkPool
{
    /// <summary>
    /// The pool does not load these paths; callers pass a texture to DrawJoints and DrawSparks.
    /// </summary>
    public const string JointTexturePath = @"Effect/Spark01.jpg";

    public const string ParticleTexturePath = @"Effect/Spark02.jpg";

    public const string Spark1TexturePath = @"Effect/Spark03.jpg";

    private readonly Joint[] _joints;
    private readonly Spark[] _sparks;

    public SourceSparkPool(int maxJoints, int maxSparks)
    {
        _joints = new Joint[maxJoints];
        _sparks = new Spark[maxSparks];
    }

    public bool HasLive
    {
        get
        {
            foreach (Joint joint in _joints)
            {
                if (joint.Live)
                {
                    return true;
                }
            }

            foreach (Spark spark in _sparks)
            {
                if (spark.Live)
                {
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>
    /// Subtype 1 gives velocity 16 to 35 and life 4 to 7; any other subtype gives velocity 6 to 25
    /// and life 8 to 15.
    /// </summary>
    public void SpawnJoint(Vector3 position, Vector3 angleDeg, int subType = 0)
    {
        for (int i = 0; i < _joints.Length; i++)
        {
            ref Joint joint = ref _joints[i];
            if (joint.Live)
            {
                continue;
            }

            // Builds the joint's right, forward and up axes from angles in degrees.
            SourceJointMath.AngleBasis(angleDeg, out joint.Right, out joint.Forward, out joint.Up);
            joint.Live = true;
            joint.Position = position;
            joint.SubType = subType;
            joint.Light = 1f;
            if (subType == 1)
            {
                joint.Velocity = MuGame.Random.Next(20) + 16;
                joint.LifeTime = MuGame.Random.Next(4) + 4;
            }
            else
            {
                joint.Velocity = MuGame.Random.Next(20) + 6;
                joint.LifeTime = MuGame.Random.Next(8) + 8;
            }

            int tailLength = SourceJointMath.ScaledMaxTails(2);
            // An existing trail is reused when its length matches the current scaled maximum,
            // otherwise it is replaced.
            if (joint.Trail == null || joint.Trail.MaxTails != tailLength)
            {
                joint.Trail = new SourceTrail(tailLength);
            }
            else
            {
                joint.Trail.Clear();
            }

            // Seeds the trail with the spawn point so it has a first segment.
            joint.Trail.Push(position, joint.Right, joint.Up, 2f);
            return;
        }
    }

    /// <summary>
    /// Base spark: scale 0.4 to 0.7, life 24 to 39, upward gravity 6 to 21, random Z angle and
    /// forward speed 2.0 to 3.9 along Y. Subtype 2 doubles scale and triples speed, 12 adds scale,
    /// 13 scales by 1.6 and speed by 1.5; scale is used only by 12.
    /// </summary>
    public void SpawnSpark(Vector3 position, Vector3 angleDeg, int subType = 0, float scale = 0f)
    {
        for (int i = 0; i < _sparks.Length; i++)
        {
            ref Spark spark = ref _sparks[i];
            if (spark.Live)
            {
                continue;
            }

            spark.Live = true;
            spark.Position = position;
            spark.Light = 1f;
            spark.Scale = ((MuGame.Random.Next(4) + 4) * 0.1f);
            spark.LifeTime = MuGame.Random.Next(16) + 24;
            spark.Angle = new Vector3(angleDeg.X, angleDeg.Y, MuGame.Random.Next(360));
            spark.Gravity = MuGame.Random.Next(16) + 6;
            var velocity = new Vector3(0f, ((MuGame.Random.Next(20) + 20) * 0.1f), 0f);
            if (subType == 2)
            {
                spark.Scale *= 2f;
                velocity *= 3f;
            }
            else if (subType == 12)
            {
                spark.Scale += scale;
            }
            else if (subType == 13)
            {
                spark.Scale *= 1.6f;
                velocity *= 1.5f;
            }

            // Velocity is stored already rotated by the spark's angle.
            spark.Velocity = SourceJointMath.Rotate(velocity, spark.Angle);
            return;
        }
    }

    public void Move(float factor, TerrainControl? terrain)
    {
        for (int i = 0; i < _joints.Length; i++)
        {
            ref Joint joint = ref _joints[i];
            if (!joint.Live)
            {
                continue;
            }

            // Joints travel opposite to their Forward axis.
            joint.Position += -joint.Forward * (joint.Velocity * factor);
            if (joint.SubType == 1)
            {
                joint.Velocity += factor * 0.3f;
                // Pow keeps the fade tied to frame count: factor 2 gives 0.714 squared, about
                // 0.51. Subtypes other than 1 and 3 keep full light and constant speed.
                joint.Light *= MathF.Pow(0.7142857f, factor);
            }
            else if (joint.SubType == 3)
            {
                joint.Velocity += factor * 0.1f;
                joint.Light *= MathF.Pow(0.9090909f, factor);
            }

            joint.Trail.Push(joint.Position, joint.Right, joint.Up, 2f);
            // Dies only once life drops below zero: life 8 at factor 1 survives 9 moves, each
            // adding a trail point.
            joint.LifeTime -= factor;
            if (joint.LifeTime < 0f)
            {
                joint.Live = false;
            }
        }

        for (int i = 0; i < _sparks.Length; i++)
        {
            ref Spark spark = ref _sparks[i];
            if (!spark.Live)
            {
                continue;
            }

            // Life counts down before moving, and a spark reaching zero stops without a final
            // move.
            spark.LifeTime -= factor;
            if (spark.LifeTime <= 0f)
            {
                spark.Live = false;
                continue;
            }

            spark.Position += SourceJointMath.Rotate(spark.Velocity, spark.Angle) * factor;
            // Example: life 8 gives light 0.5; life above 16 gives light above 1.
            spark.Light = spark.LifeTime / 16f;
            // Gravity acts as vertical speed that loses 2 per frame: starting at 10 the spark
            // rises 10, 8, 6 and then falls.
            spark.Position.Z += spark.Gravity * factor;
            spark.Gravity -= 2f * factor;
            float terrainZ = terrain?.RequestTerrainHeight(spark.Position.X, spark.Position.Y) ?? spark.Position.Z;
            // On hitting the ground the spark is clamped to it, its falling speed is flipped
            // upward at 60%, and it loses 4 more frames of life.
            if (spark.Position.Z < terrainZ)
            {
                spark.Position.Z = terrainZ;
                spark.Gravity = -spark.Gravity * 0.6f;
                spark.LifeTime -= 4f * factor;
            }

            spark.Position += spark.Velocity * factor;
        }
    }

    /// <summary>
    /// If Begin fails nothing is drawn; each live trail is added with both faces, flat shade and
    /// grey brightness equal to Light.
    /// </summary>
    public void DrawJoints(SourceQuadBatch batch, Texture2D texture)
    {
        if (!batch.Begin(texture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            return;
        }

        foreach (Joint joint in _joints)
        {
            if (joint.Live)
            {
                batch.AddTrail(joint.Trail, SourceQuadBatch.TrailFaces.Both, new Vector3(joint.Light), SourceQuadBatch.TrailShade.Flat, joint.Trail.MaxTails - 1);
            }
        }

        batch.End();
    }

    /// <summary>
    /// Same Begin/End bracket as joints, adding one sprite per live spark.
    /// </summary>
    public void DrawSparks(SourceQuadBatch batch, Texture2D texture)
    {
        if (!batch.Begin(texture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            return;
        }

        foreach (Spark spark in _sparks)
        {
            if (spark.Live)
            {
                batch.AddSprite(spark.Position, spark.Scale, new Vector3(spark.Light));
            }
        }

        batch.End();
    }

    /// <summary>
    /// Held in the array and changed through refs; the foreach loops only read copies.
    /// </summary>
    private struct Joint
    {
        public bool Live;
        public Vector3 Position;
        public Vector3 Forward;
        public Vector3 Right;
        public Vector3 Up;
        public int SubType;
        public float Light;
        public float Velocity;
        public float LifeTime;
        public SourceTrail Trail;
    }

    private struct Spark
    {
        public bool Live;
        public Vector3 Position;
        public Vector3 Angle;
        public Vector3 Velocity;
        public float Light;
        public float Scale;
        public float Gravity;
        public float LifeTime;
    }
}

/// <summary>Shared lightning renderer for the source bolt effects.</summary>
internal sealed class SourceBoltPool
{
    /// <summary>
    /// At least one slot even when capacity is zero or negative.
    /// </summary>
    private readonly Bolt[] _bolts;

    public SourceBoltPool(int capacity)
    {
        _bolts = new Bolt[Math.Max(1, capacity)];
    }

    public bool HasActive
    {
        get
        {
            foreach (Bolt bolt in _bolts)
            {
                if (bolt.Active)
                {
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>
    /// Default jitter is 60% of one segment: length 400 with 8 segments gives 30. MaxLife is
    /// floored at 0.01 so the fade division in Draw never divides by zero.
    /// </summary>
    public void Spawn(Vector3 start, Vector3 end, float width, float lifeFrames, Vector3 light, int segments = 8, float jitter = -1f)
    {
        for (int i = 0; i < _bolts.Length; i++)
        {
            if (_bolts[i].Active)
            {
                continue;
            }

            float length = Vector3.Distance(start, end);
            _bolts[i] = new Bolt
            {
                Active = true,
                Start = start,
                End = end,
                Light = light,
                Width = width,
                Life = lifeFrames,
                MaxLife = MathF.Max(lifeFrames, 0.01f),
                Segments = segments,
                Jitter = jitter >= 0f ? jitter : length / segments * 0.6f
            };
            return;
        }
    }

    /// <summary>
    /// Bolts do not move; only life counts down.
    /// </summary>
    public void Tick(float factor)
    {
        for (int i = 0; i < _bolts.Length; i++)
        {
            ref Bolt bolt = ref _bolts[i];
            if (!bolt.Active)
            {
                continue;
            }

            bolt.Life -= factor;
            if (bolt.Life <= 0f)
            {
                bolt.Active = false;
            }
        }
    }

    /// <summary>
    /// Does not call Begin or End, so the caller must have the batch open with a suitable texture.
    /// </summary>
    public void Draw(SourceQuadBatch batch)
    {
        // The seed changes only every 40 ms of Environment.TickCount, and i * 7919 gives each slot
        // its own value.
        int seed = Environment.TickCount / 40;
        for (int i = 0; i < _bolts.Length; i++)
        {
            ref Bolt bolt = ref _bolts[i];
            if (!bolt.Active)
            {
                continue;
            }

            // Alpha stays 1 while life is at least two thirds of MaxLife; example: max 12 and life
            // 4 give 0.5.
            float alpha = MathHelper.Clamp(bolt.Life / bolt.MaxLife * 1.5f, 0f, 1f);
            batch.AddBolt(
                bolt.Start,
                bolt.End,
                bolt.Segments,
                bolt.Jitter,
                bolt.Width,
                SourceQuadBatch.ToColor(bolt.Light * alpha),
                seed * 31 + i * 7919);
        }
    }

    private struct Bolt
    {
        public bool Active;
        public Vector3 Start;
        public Vector3 End;
        public Vector3 Light;
        public float Width;
        public float Life;
        public float MaxLife;
        public int Segments;
        public float Jitter;
    }
}

/// <summary>Generic point-particle pool used by several Source skills.</summary>
internal sealed class SourceParticlePool
{
    private readonly Particle[] _particles;

    public SourceParticlePool(int capacity)
    {
        // At least one slot even when capacity is zero or negative.
        _particles = new Particle[Math.Max(1, capacity)];
    }

    public bool HasActive
    {
        get
        {
            foreach (Particle particle in _particles)
            {
                if (particle.Active)
                {
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>
    /// Rotation is random from 0 to 359; lightFade multiplies light each frame, and lifeFade dims
    /// the particle in the second half of its life.
    /// </summary>
    public void Spawn(
        Vector3 position,
        Vector3 velocity,
        float scale,
        Vector3 light,
        float lifeFrames,
        float gravity = 0f,
        float scaleGrowth = 0f,
        float lightFade = 1f,
        bool lifeFade = true)
    {
        for (int i = 0; i < _particles.Length; i++)
        {
            if (_particles[i].Active)
            {
                continue;
            }

            _particles[i] = new Particle
            {
                Active = true,
                Position = position,
                Velocity = velocity,
                Light = light,
                Scale = scale,
                ScaleGrowth = scaleGrowth,
                Rotation = MuGame.Random.Next(360),
                Gravity = gravity,
                LightFade = lightFade,
                Life = lifeFrames,
                MaxLife = MathF.Max(lifeFrames, 0.01f),
                LifeFade = lifeFade
            };
            return;
        }
    }

    public void Tick(float factor)
    {
        for (int i = 0; i < _particles.Length; i++)
        {
            ref Particle particle = ref _particles[i];
            if (!particle.Active)
            {
                continue;
            }

            // Position moves before gravity changes velocity, so gravity takes effect from the
            // next tick; positive gravity pushes upward along Z.
            particle.Position += particle.Velocity * factor;
            particle.Velocity.Z += particle.Gravity * factor;
            // Scale never goes below zero, however negative the growth.
            particle.Scale = Math.Max(0f, particle.Scale + particle.ScaleGrowth * factor);
            // The default 1 skips the multiply; 0.9 at factor 2 gives 0.81.
            if (particle.LightFade != 1f)
            {
                particle.Light *= MathF.Pow(particle.LightFade, factor);
            }

            particle.Life -= factor;
            if (particle.Life <= 0f)
            {
                particle.Active = false;
            }
        }
    }

    public void Draw(SourceQuadBatch batch)
    {
        for (int i = 0; i < _particles.Length; i++)
        {
            ref Particle particle = ref _particles[i];
            if (!particle.Active)
            {
                continue;
            }

            // Life over MaxLife times 2 stays at full brightness for the first half of life, then
            // fades linearly: life 3 of 12 gives half light.
            Vector3 light = particle.LifeFade
                ? particle.Light * MathHelper.Clamp(particle.Life / particle.MaxLife * 2f, 0f, 1f)
                : particle.Light;
            // Like the bolt pool, this adds to a batch the caller has already begun and will end.
            batch.AddSprite(particle.Position, particle.Scale, light, particle.Rotation);
        }
    }

    private struct Particle
    {
        public bool Active;
        public Vector3 Position;
        public Vector3 Velocity;
        public Vector3 Light;
        public float Scale;
        public float ScaleGrowth;
        public float Rotation;
        public float Gravity;
        public float LightFade;
        public float Life;
        public float MaxLife;
        public bool LifeFade;
    }
}
