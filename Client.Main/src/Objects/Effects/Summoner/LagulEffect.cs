/*
 * Runs a summon-book effect that sends one, two or four spirits toward a point raised above the
 * target. A bone-animated creature model is drawn at each spirit's position and stays in step with
 * it. Each tick moves the particles and clouds, then the spawning controller, then every spirit,
 * in that order. Drawing reads the same state: cloud decals, spirit trails, energy trails, the
 * models with their bone sprites, then smoke and water particles. Particles and clouds live in
 * fixed pools, and their live counters let the effect skip empty passes and decide when it has
 * finished.
 */
using Client.Data.BMD;
using Client.Main.Controllers;
using Client.Main.Core.Utilities;
using Client.Main.Graphics;
using Client.Main.Objects.Effects.Joints;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Client.Main.Objects.Effects.Summoner;

internal sealed class LagulEffect : SummonBookEffectBase
{
    private const string LagulPath = "Skill/summon_lagul.bmd";
    private const string SpiritTexturePath = "Effect/JointSpirit01.jpg";
    private const string EnergyTexturePath = "Effect/JointLaser01.jpg";
    private const string SmokeTexturePath = "Effect/smoke01.jpg";
    private const string WaterTexturePath = "Effect/water.jpg";
    private const string CloudTexturePath = "Effect/clouds.jpg";
    private const string ShinyTexturePath = "Effect/shiny05.jpg";
    private const string SummonSound = "Sound/Rargle.wav";
    /// <summary>
    /// Matches the largest SpiritCount entry, so every summon level fits in the preallocated
    /// spirits.
    /// </summary>
    private const int MaxSpirits = 4;
    private const int MaxParticles = 384;
    private const int MaxClouds = 64;
    /// <summary>
    /// Indexed by SummonLevel. The controller spawns on a 1-in-n roll, so level 0 spawns on about
    /// one tick in five and level 2 on about one in three.
    /// </summary>
    private static readonly int[] EffectVolume = [5, 4, 3];
    private static readonly int[] SpiritCount = [1, 2, 4];
    /// <summary>
    /// Six bone indices, one for each of a spirit's six energy trails.
    /// </summary>
    private static readonly int[] EnergyBones = [24, 28, 32, 44, 48, 52];
    private static readonly Vector3[] Palette =
    [
        new Vector3(0.6f, 0.6f, 0.9f),
        new Vector3(0.6f, 0.3f, 0.9f),
        new Vector3(0.8f, 0.1f, 0.6f),
        new Vector3(0.9f, 0.1f, 1f),
    ];

    private readonly Spirit[] _spirits = new Spirit[MaxSpirits];
    private readonly Particle[] _particles = new Particle[MaxParticles];
    private readonly Cloud[] _clouds = new Cloud[MaxClouds];
    /// <summary>
    /// Sized for six bone sprites (bones 54 to 59) for each of the four spirits. It is refilled on
    /// every draw.
    /// </summary>
    private readonly Vector3[] _shinySprites = new Vector3[6 * MaxSpirits];
    private int _shinyCount;
    private SourceModelRenderer _lagul;
    private Texture2D _spiritTexture, _energyTexture, _smokeTexture, _waterTexture, _cloudTexture, _shinyTexture;
    private float _controllerLife;
    private int _particleCount;
    private int _cloudCount;
    /// <summary>
    /// Fallback key count, replaced by the first action's key count once the model loads. The
    /// creature's frame wraps at this value.
    /// </summary>
    private int _lagulKeys = 13;

    /// <summary>
    /// All trails are allocated here, so a summon only resets them and never allocates.
    /// </summary>
    public LagulEffect(WalkerObject caster, Vector3 targetTileCorner)
        : base(caster, targetTileCorner, 2048)
    {
        for (int i = 0; i < _spirits.Length; i++)
        {
            var spirit = new Spirit { Trail = new SourceTrail(200), Energy = new SourceTrail[6] };
            for (int e = 0; e < spirit.Energy.Length; e++)
            {
                spirit.Energy[e] = new SourceTrail(200);
            }

            _spirits[i] = spirit;
        }
    }

    protected override Vector3[] CastingPalette => Palette;

    protected override async Task LoadCreatureContent()
    {
        _spiritTexture = await LoadTexture(SpiritTexturePath);
        _energyTexture = await LoadTexture(EnergyTexturePath);
        _smokeTexture = await LoadTexture(SmokeTexturePath);
        _waterTexture = await LoadTexture(WaterTexturePath);
        _cloudTexture = await LoadTexture(CloudTexturePath);
        _shinyTexture = await LoadTexture(ShinyTexturePath);
        var lagul = new SourceModelRenderer(LagulPath, -2, -1, true);
        lagul.VisibleMeshMask = 0b11;
        // Playback is driven by hand: DrawCreature sets each spirit's animation time before
        // drawing.
        lagul.AnimationSpeed = 0f;
        // A failed load leaves _lagul null, and every later use checks for that.
        _lagul = await lagul.LoadInto(World) ? lagul : null;

        var actions = _lagul?.Model?.Actions;
        if (actions is { Length: > 0 })
        {
            _lagulKeys = actions[0].NumAnimationKeys;
        }
    }

    protected override void OnSummon()
    {
        _controllerLife = 160f;
        var target = TargetCorner;
        // SummonLevel indexes three-entry arrays, so it must be 0, 1 or 2.
        int count = SpiritCount[SummonLevel];
        for (int i = 0; i < count; i++)
        {
            ref var s = ref _spirits[i];
            s.Live = true;
            // Next(300) - 150 scatters each spirit between -150 and 149 units on X and Y around
            // the target.
            s.Position = target + new Vector3(
                MuGame.Random.Next(300) - 150,
                MuGame.Random.Next(300) - 150,
                0f);
            // Spirits start 90 degrees apart in yaw: 0, 90, 180 and 270.
            s.Angle = new Vector3(0f, 0f, i * 90f);
            s.Direction = Vector3.Zero;
            s.Light = Vector3.Zero;
            s.LifeTime = 160f;

            // The trail is seeded with the start point after the reset, so it has a point before
            // the first tick.
            s.Trail.Reset(SourceJointMath.ScaledMaxTails(40));
            s.Trail.Push(s.Position, s.Angle, 100f);

            s.LagulLive = true;
            s.LagulLife = 160f;
            s.LagulAlpha = 0f;
            s.LagulFrame = 0f;
            s.LagulScale = 1.4285715f;
            s.EnergyAngle = s.Angle;
            for (int e = 0; e < 6; e++)
            {
                s.Energy[e].Reset(SourceJointMath.ScaledMaxTails(3));
                s.Energy[e].Push(s.Position, s.Angle, 10f);
            }
        }

        SoundController.Instance.PlayBuffer(SummonSound);
    }

    /// <summary>
    /// Pools move before the controller spawns, so anything new first ages on the next tick.
    /// </summary>
    protected override void TickCreature(float factor)
    {
        MoveParticles(factor);
        MoveClouds(factor);
        TickController(factor);
        for (int i = 0; i < _spirits.Length; i++)
        {
            TickSpirit(ref _spirits[i], factor);
        }
    }

    private void TickController(float factor)
    {
        if (_controllerLife <= 0f)
        {
            return;
        }

        // All three spawns below share this one roll, and each is then gated on its own by the
        // frame check.
        if (MuGame.Random.Next(EffectVolume[SummonLevel]) == 0)
        {
            var target = TargetCorner;
            var smokePosition = target + new Vector3(
                MuGame.Random.Next(500) - 250,
                MuGame.Random.Next(500) - 250,
                0f);
            if (FPSCounter.Instance.RandFPSCheck(1))
            {
                SpawnSmoke57(smokePosition, 3.5f);
            }

            var aura = new Vector3(0.6f, 0.1f, 1f);
            // Water uses the same position and colour as the cloud, so it rises from the cloud's
            // spot.
            var cloudPosition = target + new Vector3(
                MuGame.Random.Next(400) - 200,
                MuGame.Random.Next(400) - 200,
                0f);
            if (FPSCounter.Instance.RandFPSCheck(1))
            {
                SpawnCloud(cloudPosition, aura, 2f);
            }

            if (FPSCounter.Instance.RandFPSCheck(1))
            {
                SpawnWater(cloudPosition, aura, factor);
            }
        }

        // After about 160 ticks at factor 1, spawning stops for good.
        _controllerLife -= factor;
    }

    private void TickSpirit(ref Spirit s, float factor)
    {
        // The creature fades in while life falls from 160 to 144, reaching 0.8 at 144. It keeps
        // that alpha through the middle and fades out below 30, from 0.75 down to 0. For example,
        // life 150 gives 0.5 and life 20 gives 0.5.
        if (s.LagulLive)
        {
            if (s.LagulLife < 30f)
            {
                s.LagulAlpha = s.LagulLife / 40f;
            }
            else if (s.LagulLife > 144f)
            {
                s.LagulAlpha = (160f - s.LagulLife) / 20f;
            }
        }

        if (s.Live)
        {
            // A spirit never outlives its creature.
            if (!s.LagulLive)
            {
                s.Live = false;
            }
            else
            {
                SourceJointMath.AngleBasis(s.Angle, out _, out var forward, out _);
                // Steps 10 units per tick along the negative forward axis. MoveHoming then turns
                // the spirit toward a point raised above the target.
                s.Position += -forward * (10f * factor);
                var target = TargetCorner + new Vector3(0f, 0f, 80f);
                SourceJointMath.MoveHoming(ref s.Position, ref s.Angle, target, 5f, factor);

                // Next(32) - 16 gives -16 to 15, so X jitter is -3.2 to 3.0 and Z jitter is -12.8
                // to 12.0 per tick. The jitter then decays by 0.6 and 0.8 raised to factor, so it
                // damps the same way at any frame rate.
                s.Direction.X += (MuGame.Random.Next(32) - 16) * 0.2f * factor;
                s.Direction.Z += (MuGame.Random.Next(32) - 16) * 0.8f * factor;
                s.Angle.X += s.Direction.X * factor;
                s.Angle.Z += s.Direction.Z * factor;
                s.Direction.X *= MathF.Pow(0.6f, factor);
                s.Direction.Z *= MathF.Pow(0.8f, factor);

                // Brightness ramps up over the first 16 ticks (life 150 gives 0.67), holds at 1,
                // then falls linearly over the last 30 ticks.
                float brightness = s.LifeTime < 30f ? s.LifeTime / 30f
                    : s.LifeTime > 144f ? (160f - s.LifeTime) / 15f
                    : 1f;
                s.Light = new Vector3(0.7f, 0.7f, 0.9f) * brightness;
                s.Trail.Push(s.Position, s.Angle, 100f);
                s.LifeTime -= factor;
                if (s.LifeTime < 0f)
                {
                    s.Live = false;
                }
            }
        }

        if (!s.LagulLive)
        {
            return;
        }

        // The energy trails follow bones in world space even when the spirit's own flight has
        // ended, for as long as the creature lives.
        var world = LagulWorld(in s);
        float lagulFrame = LagulFrame(in s);
        for (int e = 0; e < EnergyBones.Length; e++)
        {
            // When the model is missing or a bone cannot be computed, that trail gets no new point
            // this tick.
            if (_lagul != null && _lagul.TryComputeBoneAt(0, lagulFrame, EnergyBones[e], out var bone))
            {
                s.Energy[e].Push(Vector3.Transform(bone.Translation, world), s.EnergyAngle, 10f);
            }
        }

        // The frame advances 0.3 per tick and wraps to 0. With 13 keys, one loop takes about 43
        // ticks.
        s.LagulFrame += 0.3f * factor;
        if (s.LagulFrame >= _lagulKeys)
        {
            s.LagulFrame = 0f;
        }

        s.LagulLife -= factor;
        if (s.LagulLife <= 0f)
        {
            s.LagulLive = false;
        }
    }

    /// <summary>
    /// Frames between the last key and the wrap are clamped to the last key; with 13 keys, 12.6
    /// becomes 12. Max guards a key count of zero.
    /// </summary>
    private float LagulFrame(in Spirit s)
        => MathF.Min(s.LagulFrame, MathF.Max(0, _lagulKeys - 1));

    /// <summary>
    /// Scale, then rotation from degree angles, then translation: local bone positions come out in
    /// world space.
    /// </summary>
    private static Matrix LagulWorld(in Spirit s)
        => Matrix.CreateScale(s.LagulScale)
        * Matrix.CreateFromQuaternion(MathUtils.AngleQuaternion(new Vector3(
            MathHelper.ToRadians(s.Angle.X),
            MathHelper.ToRadians(s.Angle.Y),
            MathHelper.ToRadians(s.Angle.Z))))
        * Matrix.CreateTranslation(s.Position);

    /// <summary>
    /// Linear scan for the first free slot. It returns -1 when all 384 are live, and callers then
    /// drop the spawn.
    /// </summary>
    private int FreeParticle()
    {
        for (int i = 0; i < _particles.Length; i++)
        {
            if (!_particles[i].Live)
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Smoke size is scale times 1.48 to 1.79, so 3.5 gives about 5.18 to 6.27. Rotation follows
    /// world time modulo 360.
    /// </summary>
    private void SpawnSmoke57(Vector3 position, float scale)
    {
        int index = FreeParticle();
        if (index < 0)
        {
            return;
        }

        _particles[index] = new Particle
        {
            Live = true,
            Water = false,
            Position = position,
            LifeTime = 32f,
            Scale = scale + (MuGame.Random.Next(32) + 48) * 0.01f * scale,
            Rotation = (long)FPSCounter.Instance.WorldTime % 360,
        };
        // Must match the number of live particles. MoveParticles decrements it when one expires.
        _particleCount++;
    }

    private void SpawnWater(Vector3 position, Vector3 light, float factor)
    {
        int index = FreeParticle();
        if (index < 0)
        {
            return;
        }

        // The offset grows with factor: -40 to 39 on X and Y, and 0 to 79 upward only.
        position.X += (MuGame.Random.Next(80) - 40) * factor;
        position.Y += (MuGame.Random.Next(80) - 40) * factor;
        position.Z += MuGame.Random.Next(80) * factor;
        // Lifetime is 20 to 29 ticks, size 0.5 to 0.81, and rise speed 2.0 to 2.9 per tick.
        _particles[index] = new Particle
        {
            Live = true,
            Water = true,
            Position = position,
            Light = light,
            LifeTime = 20 + MuGame.Random.Next(10),
            Scale = (MuGame.Random.Next(32) + 50) * 0.01f,
            Gravity = (MuGame.Random.Next(10) + 20) * 0.1f,
        };
        _particleCount++;
    }

    /// <summary>
    /// When all 64 clouds are live, the spawn is silently dropped.
    /// </summary>
    private void SpawnCloud(Vector3 position, Vector3 light, float scale)
    {
        for (int i = 0; i < _clouds.Length; i++)
        {
            if (_clouds[i].Live)
            {
                continue;
            }

            _clouds[i] = new Cloud
            {
                Live = true,
                Position = position,
                Light = light,
                Scale = scale,
                Rotation = MuGame.Random.Next(360),
                LifeTime = 60f,
            };
            _cloudCount++;
            return;
        }
    }

    private void MoveParticles(float factor)
    {
        if (_particleCount == 0)
        {
            return;
        }

        // Light is divided by about 1.02 per unit of factor, which keeps the fade frame-rate
        // independent.
        float lightFade = MathF.Pow(0.98039216f, factor);
        for (int i = 0; i < _particles.Length; i++)
        {
            ref var p = ref _particles[i];
            if (!p.Live)
            {
                continue;
            }

            // Lifetime is checked before motion, so an expiring particle does not move on its last
            // tick.
            p.LifeTime -= factor;
            if (p.LifeTime <= 0f)
            {
                p.Live = false;
                _particleCount--;
                continue;
            }

            if (p.Water)
            {
                p.Scale -= factor * 0.013f;
                p.Position.Z += p.Gravity * factor;
                p.Light *= lightFade;
            }
            else
            {
                // Smoke colour fades with remaining life, from 1 at spawn to 0 at 32 ticks. Its
                // upward speed grows by 0.1 per tick, so it accelerates as it swells.
                float progress = p.LifeTime / 32f;
                p.Light = new Vector3(progress * 0.5f, progress * 0.1f, progress * 0.8f);
                p.Gravity += 0.1f * factor;
                p.Position.Z += p.Gravity * factor;
                p.Scale += factor * 0.05f;
            }
        }
    }

    private void MoveClouds(float factor)
    {
        if (_cloudCount == 0)
        {
            return;
        }

        // Cloud light is divided by about 1.05 per unit of factor.
        float lightFade = MathF.Pow(0.952381f, factor);
        for (int i = 0; i < _clouds.Length; i++)
        {
            ref var c = ref _clouds[i];
            if (!c.Live)
            {
                continue;
            }

            c.Light *= lightFade;
            c.Scale += 0.03f * factor;
            c.LifeTime -= factor;
            if (c.LifeTime <= 0f)
            {
                c.Live = false;
                _cloudCount--;
            }
        }
    }

    /// <summary>
    /// The effect stays alive while the controller, any pooled item or any spirit or creature is
    /// still live.
    /// </summary>
    protected override bool HasCreatureContent()
    {
        if (_controllerLife > 0f || _particleCount > 0 || _cloudCount > 0)
        {
            return true;
        }

        for (int i = 0; i < _spirits.Length; i++)
        {
            if (_spirits[i].Live || _spirits[i].LagulLive)
            {
                return true;
            }
        }

        return false;
    }

    protected override void DrawCreature()
    {
        var terrain = World?.Terrain;

        // End is called only when Begin succeeded. A failed Begin skips the whole pass.
        if (_cloudCount > 0 && Batch.Begin(
                _cloudTexture,
                Blendings.OneOneAdditive,
                DepthStencilState.DepthRead,
                SamplerState.LinearClamp))
        {
            for (int i = 0; i < _clouds.Length; i++)
            {
                ref var c = ref _clouds[i];
                if (!c.Live)
                {
                    continue;
                }

                // A per-draw flicker of 0.8 to 1.1 on each cloud.
                float light = (MuGame.Random.Next(4) + 8) * 0.1f;
                Batch.AddTerrainDecal(terrain, c.Position.X, c.Position.Y, c.Scale, c.Scale, c.Light * light, -c.Rotation, 1f, 5f);
            }

            Batch.End();
        }

        if (Batch.Begin(_spiritTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            for (int i = 0; i < _spirits.Length; i++)
            {
                ref var s = ref _spirits[i];
                if (s.Live)
                {
                    Batch.AddTrail(s.Trail, SourceQuadBatch.TrailFaces.Two, s.Light, SourceQuadBatch.TrailShade.Flat, s.Trail.MaxTails - 1, 0f, false, 0f, 0);
                }
            }

            Batch.End();
        }

        if (Batch.Begin(_energyTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            var color = new Vector3(0.5f, 0.5f, 0.9f);
            for (int i = 0; i < _spirits.Length; i++)
            {
                ref var s = ref _spirits[i];
                if (!s.LagulLive)
                {
                    continue;
                }

                for (int e = 0; e < 6; e++)
                {
                    Batch.AddTrail(s.Energy[e], SourceQuadBatch.TrailFaces.Both, color, SourceQuadBatch.TrailShade.Flat, s.Energy[e].MaxTails - 1, 0f, false, 0f, 0);
                }
            }

            Batch.End();
        }

        // Sprite positions are gathered inside the model loop and drawn in one batch after it.
        _shinyCount = 0;
        for (int i = 0; i < _spirits.Length; i++)
        {
            ref var s = ref _spirits[i];
            if (!s.LagulLive || _lagul == null)
            {
                continue;
            }

            float frame = LagulFrame(in s);
            var world = LagulWorld(in s);
            for (int bone = 54; bone <= 59; bone++)
            {
                if (_lagul.TryComputeBoneAt(0, frame, bone, out Matrix matrix))
                {
                    _shinySprites[_shinyCount++] = Vector3.Transform(matrix.Translation, world);
                }
            }

            // Random bones emit smoke and water from the draw path. FrameFactor stands in for the
            // tick factor, which is not available here.
            if (FPSCounter.Instance.RandFPSCheck(5))
            {
                var bones = _lagul.Model?.Bones;
                if (bones is { Length: > 0 }
                    && _lagul.TryComputeBoneAt(0, frame, MuGame.Random.Next(bones.Length), out Matrix boneMatrix))
                {
                    var bonePosition = Vector3.Transform(boneMatrix.Translation, world);
                    SpawnSmoke57(bonePosition, 2f);
                    SpawnWater(bonePosition, new Vector3(0.7f, 0.7f, 1f), SourceJointMath.FrameFactor);
                }
            }

            // Bone sprites and emissions above still run for a nearly invisible creature; only the
            // model draw is skipped.
            if (s.LagulAlpha < 0.01f)
            {
                continue;
            }

            // One renderer serves every spirit, so the time, update and draw must happen together
            // for each instance.
            _lagul.SetAnimationTime(frame);
            _lagul.Update(LastGameTime);
            // Terrain light plus a small blue lift. With no terrain, only the lift remains.
            var light = (terrain?.EvaluateTerrainLight(s.Position.X, s.Position.Y) ?? Vector3.Zero)
                + new Vector3(0f, 0f, 0.1f);
            // Alpha is clamped to 1 and snapped to steps of 1/50; 0.757 becomes 0.76.
            _lagul.DrawInstance(
                s.Position,
                new Vector3(
                    MathHelper.ToRadians(s.Angle.X),
                    MathHelper.ToRadians(s.Angle.Y),
                    MathHelper.ToRadians(s.Angle.Z)),
                s.LagulScale,
                light,
                MathF.Round(MathF.Min(s.LagulAlpha, 1f) * 50f) / 50f,
                1f);
        }

        if (_shinyCount > 0 && Batch.Begin(_shinyTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            var color = new Vector3(0.2f, 0.3f, 1f);
            for (int i = 0; i < _shinyCount; i++)
            {
                Batch.AddSprite(_shinySprites[i], 0.42857146f, color, 0f);
            }

            Batch.End();
        }

        // Smoke is drawn before water. Each pass picks its particles by the Water flag.
        DrawParticles(false, _smokeTexture);
        DrawParticles(true, _waterTexture);
    }

    private void DrawParticles(bool water, Texture2D texture)
    {
        // The pass is skipped when the pool is empty or the batch cannot start.
        if (_particleCount == 0
            || !Batch.Begin(texture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            return;
        }

        for (int i = 0; i < _particles.Length; i++)
        {
            ref var p = ref _particles[i];
            if (p.Live && p.Water == water)
            {
                Batch.AddSprite(p.Position, p.Scale, p.Light, p.Rotation);
            }
        }

        Batch.End();
    }

    /// <summary>
    /// Holds two lifetimes: the flight (Live, LifeTime) and the creature model (LagulLive,
    /// LagulLife). It is a mutable struct, so callers work on it by ref for changes to stick.
    /// </summary>
    private struct Spirit
    {
        public bool Live;
        public Vector3 Position;
        public Vector3 Angle;
        public Vector3 Direction;
        public Vector3 Light;
        public float LifeTime;
        public SourceTrail Trail;

        public bool LagulLive;
        public float LagulLife;
        public float LagulAlpha;
        public float LagulFrame;
        public float LagulScale;
        public SourceTrail[] Energy;
        /// <summary>
        /// Set to the start angle at summon and used for every energy trail point.
        /// </summary>
        public Vector3 EnergyAngle;
    }

    /// <summary>
    /// One pool holds both smoke and water. Water picks the motion, colour fade and texture.
    /// Gravity is upward speed for both.
    /// </summary>
    private struct Particle
    {
        public bool Live;
        public bool Water;
        public Vector3 Position;
        public Vector3 Light;
        public float Scale;
        public float Rotation;
        public float Gravity;
        public float LifeTime;
    }

    /// <summary>
    /// A cloud is drawn as a terrain decal that brightens less and grows over its 60-tick life.
    /// </summary>
    private struct Cloud
    {
        public bool Live;
        public Vector3 Position;
        public Vector3 Light;
        public float Scale;
        public float Rotation;
        public float LifeTime;
    }
}
