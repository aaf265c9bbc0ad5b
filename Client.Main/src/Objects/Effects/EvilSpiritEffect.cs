/*
 * Drives the evil-spirits skill visual. OnStart seeds eight spirits in four pairs 100 units above
 * the caster. Each OnTick moves them forward, homes them toward a point 80 above the caster's
 * current position, adds a random decaying weave, keeps them in a height band over the terrain and
 * records the path in a trail. The large spirits leave short-lived laser particles in a fixed
 * pool. OnDraw renders the trails with the bloom texture and the lasers with the loaded model.
 * HasActiveContent stays true until every spirit and laser slot has expired.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using MUnique.OpenMU.Network.Packets.ServerToClient;

namespace Client.Main.Objects.Effects;

using Client.Main.Graphics;
using Client.Main.Objects.Effects.Joints;
using Client.Main.Controls;

/// <summary>
/// "Evil spirits" skill effect: four pairs of bloom sprites (Effect/JointSpirit01.jpg) flying on
/// trails around the caster, plus Skill/Laser01 spark particles behind the larger sprites.
/// </summary>
internal sealed class EvilSpiritEffect : SourceSkillEffectBase
{
    private const string SpiritTexturePath = "Effect/JointSpirit01.jpg";
    private const string LaserModelPath = "Skill/Laser01.bmd";
    private const string SoundPath = "Sound/sEvil.wav";
    /// <summary>
    /// Passed to PlayUnmappedSound together with SoundPath when the effect starts.
    /// </summary>
    private const int SkillId = 9;
    private const float ReleaseDelaySeconds = 0.56f;    // EvilSpirit SkillReleaseTime
    /// <summary>
    /// OnTick moves a spirit Velocity * factor units along its -forward axis, so 70 units per tick
    /// at factor 1.
    /// </summary>
    private const float Velocity = 70f;                 // EvilSpiritVelocity

    /// <summary>
    /// Per-spirit state. Angle holds degrees: the lasers copy it and OnDraw converts it with
    /// ToRadians.
    /// </summary>
    private struct Spirit
    {
        public bool Live;
        public Vector3 Position;
        public Vector3 Angle;
        public Vector3 TargetPosition;
        /// <summary>
        /// Angular drift added to Angle.X each tick and then damped by 0.6. It is cleared whenever
        /// the spirit hits the height limits.
        /// </summary>
        public float DirectionX;
        /// <summary>
        /// Angular drift for Angle.Z, damped by 0.8 each tick.
        /// </summary>
        public float DirectionZ;
        public float Scale;
        public float Light;      // LifeTime * 0.1
        public float LifeTime;
        public SourceTrail Trail;
    }

    private Texture2D _spiritTexture;
    private SourceModelRenderer _laserModel;

    /// <summary>
    /// Eight slots filled by OnStart. Even indices hold the large sprites (scale 80) and odd
    /// indices the small ones (scale 20).
    /// </summary>
    private readonly Spirit[] _spirits = new Spirit[8];
    /// <summary>
    /// Fixed pool of spark particles. SpawnLaser takes the first dead slot and drops the spawn when
    /// all 32 are live.
    /// </summary>
    private readonly Laser[] _lasers = new Laser[32];

    /// <summary>Creates the evil-spirits controller for <paramref name="caster" />; load and start wait for <see cref="SourceSkillEffectBase.Play" />.</summary>
    public EvilSpiritEffect(WalkerObject caster)
        : base(caster, 5f, ReleaseDelaySeconds, 512)
    {
    }

    protected override async Task LoadEffectContent()
    {
        this._spiritTexture = await LoadTexture(SpiritTexturePath);

        // A null model is tolerated. Lasers are still simulated, but OnDraw skips drawing them.
        this._laserModel = await LoadModel(LaserModelPath, -2, -1);
        if (this._laserModel != null)
        {
            this._laserModel.AnimationSpeed = 0f;
            this._laserModel.BlendState = Graphics.Blendings.Negative;
            this._laserModel.BlendMeshState = Graphics.Blendings.Negative;
        }
    }

    protected override void OnStart()
    {
        // Spirits start 100 units above the caster with the caster as their first target. OnTick
        // replaces that target with a point 80 above the caster on the first tick.
        var casterPosition = this.CasterPosition;
        var targetPosition = casterPosition + new Vector3(0f, 0f, 100f);

        // One trail length from ScaledMaxTails(6), shared by all eight spirits.
        var tails = SourceJointMath.ScaledMaxTails(6);
        for (var i = 0; i < 4; i++)
        {
            // The yaws 0, 90, 180 and 270 degrees send the pairs out in four directions. The two
            // spirits of a pair differ only in scale.
            var spawnAngle = new Vector3(0f, 0f, i * 90f);
            this.InitSpirit(ref this._spirits[i * 2], targetPosition, casterPosition, spawnAngle, scale: 80f, maxTails: tails);
            this.InitSpirit(ref this._spirits[(i * 2) + 1], targetPosition, casterPosition, spawnAngle, scale: 20f, maxTails: tails);
        }

        PlayUnmappedSound(SkillId, SoundPath);
    }

    /// <summary>
    /// Fills every field a spirit needs to fly. It gives the spirit a new trail seeded with the
    /// start point, so no path points from earlier use remain.
    /// </summary>
    private void InitSpirit(ref Spirit s, Vector3 start, Vector3 target, Vector3 angle, float scale, int maxTails)
    {
        s.Live = true;
        s.Position = start;
        s.TargetPosition = target;
        s.Angle = angle;
        s.Scale = scale;
        s.Light = 1f;
        // At factor 1 a spirit lives 50 ticks, because OnTick kills it only after LifeTime falls
        // below 0, on the tick that starts at 0.
        s.LifeTime = 49f; // EvilSpiritLifeTime

        s.Trail = new SourceTrail(maxTails);
        s.Trail.Push(start, angle, scale);
    }

    protected override void OnTick(float factor)
    {
        // Age the spark particles.
        for (var i = 0; i < this._lasers.Length; i++)
        {
            ref var l = ref this._lasers[i];
            if (!l.Live)
            {
                continue;
            }

            // Lasers are aged before the spirits move, so a laser spawned later in this tick
            // survives into OnDraw. At factor 1 its LifeTime of 1 reaches 0 on the next tick, so
            // it is drawn once.
            l.LifeTime -= factor;
            if (l.LifeTime <= 0f)
            {
                l.Live = false;
            }
        }

        var casterPosition = this.CasterPosition; // the script reads the current object position

        for (var i = 0; i < this._spirits.Length; i++)
        {
            ref var s = ref this._spirits[i];
            if (!s.Live)
            {
                continue;
            }

            // Fly along the own -Y axis.
            SourceJointMath.AngleBasis(s.Angle, out var right, out var forward, out var up);
            // The basis is taken before homing and weaving change Angle. The trail point pushed
            // below therefore uses the orientation this tick started with.
            s.Position += -forward * (Velocity * factor);

            // The large sprites leave a spark particle behind.
            if (s.Scale == 80f && FpsCheck(1, factor))
            {
                // Only the scale-80 spirits get here. The laser takes the Light left from the
                // previous tick: 1 on the first tick, then 4.9.
                this.SpawnLaser(s.Position, s.Angle, s.Light);
            }

            // Horizontal tracking target: 80 above the caster.
            s.TargetPosition = casterPosition + new Vector3(0f, 0f, 80f);

            // Steers toward the point 80 above the caster, updating Position and Angle in place
            // through the refs.
            SourceJointMath.MoveHoming(
                ref s.Position,
                ref s.Angle,
                s.TargetPosition,
                speed: 10f,
                factor);

            // Lateral weave: random(32) - 16 scaled by 0.2/0.8, applied
            // to the Angle X/Z.
            s.DirectionX += (MuGame.Random.Next(32) - 16) * 0.2f;
            // Next(32) - 16 gives -16 to 15, so X gains -3.2 to 3.0 and Z gains -12.8 to 12.0 per
            // tick. The damping multipliers below are not scaled by factor.
            s.DirectionZ += (MuGame.Random.Next(32) - 16) * 0.8f;
            s.Angle.X += s.DirectionX * factor;
            s.Angle.Z += s.DirectionZ * factor;
            s.DirectionX *= 0.6f;
            s.DirectionZ *= 0.8f;

            // Floor/ceiling snap bounce.
            var ground = this.TerrainHeight(s.Position);
            // Keeps the spirit 100 to 400 units above the terrain under it. Below the band the
            // pitch is forced to -5 degrees and above it to 5, and X drift is cleared so the weave
            // cannot undo the correction at once.
            if (s.Position.Z < ground + 100f)
            {
                s.DirectionX = 0f;
                s.Angle.X = -5f;
            }

            if (s.Position.Z > ground + 400f)
            {
                s.DirectionX = 0f;
                s.Angle.X = 5f;
            }

            // Taken before LifeTime is decremented: 4.9 at LifeTime 49, 1.0 at 10 and near 0 at
            // the end. OnDraw uses it as the grey trail colour.
            s.Light = s.LifeTime * 0.1f;
            // Unlike the seed point in InitSpirit, this push uses the right/up basis instead of
            // the angle.
            s.Trail.Push(s.Position, right, up, s.Scale);

            s.LifeTime -= factor;
            if (s.LifeTime < 0f)
            {
                s.Live = false;
            }
        }
    }

    /// <summary>
    /// Copies the spirit's pose. The angle stays in degrees until OnDraw converts it.
    /// </summary>
    private void SpawnLaser(Vector3 position, Vector3 angle, float light)
    {
        for (var i = 0; i < this._lasers.Length; i++)
        {
            ref var l = ref this._lasers[i];
            if (!l.Live)
            {
                l.Live = true;
                l.Position = position;
                l.Angle = angle;
                l.BlendMeshLight = light;
                l.LifeTime = 1f;
                return;
            }
        }
    }

    /// <summary>
    /// True while any spirit slot or laser slot is live.
    /// </summary>
    protected override bool HasActiveContent()
    {
        for (var i = 0; i < this._spirits.Length; i++)
        {
            if (this._spirits[i].Live)
            {
                return true;
            }
        }

        for (var i = 0; i < this._lasers.Length; i++)
        {
            if (this._lasers[i].Live)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Draws all spirit trails in one batch, then each live laser as a model instance. When
    /// Batch.Begin returns false the trails are skipped for that frame, but the lasers still draw.
    /// </summary>
    protected override void OnDraw()
    {
        // The bloom trails.
        if (this.Batch.Begin(this._spiritTexture, Graphics.Blendings.Negative, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            for (var i = 0; i < this._spirits.Length; i++)
            {
                ref var s = ref this._spirits[i];
                if (!s.Live)
                {
                    continue;
                }

                // Light fills all three colour channels, so each trail darkens toward black as its
                // LifeTime runs down.
                this.Batch.AddTrail(
                    s.Trail,
                    SourceQuadBatch.TrailFaces.Both,
                    new Vector3(s.Light),
                    SourceQuadBatch.TrailShade.Flat,
                    s.Trail.MaxTails - 1,
                    0f,
                    false,
                    0f,
                    0);
            }

            this.Batch.End();
        }

        // Spark particles (Skill/Laser01).
        if (this._laserModel != null)
        {
            for (var i = 0; i < this._lasers.Length; i++)
            {
                ref var l = ref this._lasers[i];
                if (!l.Live)
                {
                    continue;
                }

                // Rounds the alpha to steps of 0.02; for example 0.013 * 50 = 0.65 rounds to 1,
                // giving 0.02. The Max below keeps the value at least 0.003.
                var alpha = MathF.Round(l.BlendMeshLight * 50f) / 50f;
                // Every instance uses scale 1.3 and white light, and each angle axis is converted
                // from degrees separately.
                this._laserModel.DrawInstance(
                    l.Position,
                    new Vector3(
                        MathHelper.ToRadians(l.Angle.X),
                        MathHelper.ToRadians(l.Angle.Y),
                        MathHelper.ToRadians(l.Angle.Z)),
                    1.3f,
                    Vector3.One,
                    MathF.Max(alpha, 0.003f),
                    1f);
            }
        }
    }

    protected override void DisposeEffect()
    {
        // The null check covers a laser model that LoadModel did not supply.
        this._laserModel?.Dispose();
    }

    // Skill/Laser01 spark particle; BlendMeshLight doubles as the alpha.
    private struct Laser
    {
        public bool Live;
        public Vector3 Position;
        public Vector3 Angle;
        public float BlendMeshLight;
        public float LifeTime;
    }
}
