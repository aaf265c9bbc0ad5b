/*
 * Plays a skill effect built from pooled particle stages. For player casters, a timed attack stage
 * counts _attackTime from 1 to 15. At set integer ticks it plays the sound, places gatherer and
 * cone emitters and throws spears ahead of the caster. Each OnTick first advances that stage, then
 * lets live gatherers spawn converging healing trails and live cones spawn spiralling flare
 * trails, moves spears, and finally moves healings and flares. Every pool is a fixed array whose
 * spawn method fills the first dead slot and drops the request when none is free; OnDraw reads the
 * same pools.
 */
using System;
using Client.Main.Content;
using Client.Main.Controllers;
using Client.Main.Graphics;
using Client.Main.Objects.Effects.Joints;
using Client.Main.Objects.Player;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Threading.Tasks;

namespace Client.Main.Objects.Effects;

/// <summary>source-port <c>ZzzEffectDeathSword::Impale</c> — skill id 47.</summary>
internal sealed class ImpaleEffect : SourceSkillEffectBase
{
    private const string HealingTexturePath = "Effect/JointEnergy01.jpg";
    private const string ShinyTexturePath = "Effect/Shiny02.jpg";
    private const string FlareTexturePath = "Effect/Flare.jpg";
    private const string SpearModelPath = "Skill/RidingSpear01.bmd";
    private const string SoundPath = "Sound/eRidingSpear.wav";
    private const int SkillId = 47;
    /// <summary>
    /// Bone index passed to GetCasterBonePosition when the gatherer emitter is placed.
    /// </summary>
    private const int WeaponBone = 33;
    /// <summary>
    /// The stage ends once the integer part of _attackTime reaches this, so with _attackTime
    /// starting at 1 it lasts about 14 units of factor.
    /// </summary>
    private const float LimitAttackTime = 15f;
    /// <summary>
    /// Frames added per unit of factor to the spear model's shared frame while any spear is live.
    /// </summary>
    private const float ModelVelocity = 0.3f;

    private Texture2D? _healingTexture;
    private Texture2D? _shinyTexture;
    private Texture2D? _flareTexture;
    private SourceModelRenderer? _spearModel;
    /// <summary>
    /// Set only for player casters in OnStart and cleared by TickAttackStage when the stage ends;
    /// while true the effect counts as active.
    /// </summary>
    private bool _stageActive;
    /// <summary>
    /// One animation frame shared by every spear: reset to 0 when a spear spawns into an empty pool
    /// and applied once per draw to the single spear model.
    /// </summary>
    private float _spearFrame;

    /// <summary>
    /// Fixed pools; a slot is in use only while its Live flag is set, and spawns beyond capacity
    /// are dropped.
    /// </summary>
    private readonly Emitter[] _gatherers = new Emitter[4];
    private readonly Emitter[] _cones = new Emitter[8];
    private readonly Healing[] _healings = new Healing[48];
    private readonly Flare[] _flares = new Flare[64];
    private readonly Spear[] _spears = new Spear[32];

    /// <summary>
    /// Stage clock in factor units; its integer part selects which one-shot step fires.
    /// </summary>
    private float _attackTime = 1f;
    /// <summary>
    /// Integer tick whose one-shot step already fired, so a tick value that spans several frames
    /// (for example 4.2, 4.6, 4.9) triggers its step only once.
    /// </summary>
    private int _lastAttackEffectTime = -1;

    public ImpaleEffect(WalkerObject caster)
        : base(caster, 0f, 0f, 1024)
    {
    }

    protected override async Task LoadEffectContent()
    {
        _healingTexture = await LoadTexture(HealingTexturePath);
        _shinyTexture = await LoadTexture(ShinyTexturePath);
        _flareTexture = await LoadTexture(FlareTexturePath);
        _spearModel = await LoadModel(SpearModelPath, -2, -1);
        if (_spearModel != null)
        {
            // A zero speed leaves the pose to the explicit _spearFrame set in OnDraw.
            _spearModel.AnimationSpeed = 0f;
        }
    }

    protected override void OnStart()
    {
        // The attack stage only runs for player casters.
        _stageActive = Caster is PlayerObject;
    }

    protected override void OnTick(float factor)
    {
        if (_stageActive)
        {
            TickAttackStage(factor);
        }

        for (var i = 0; i < _gatherers.Length; i++)
        {
            ref var gatherer = ref _gatherers[i];
            if (!gatherer.Live)
            {
                continue;
            }

            // Up to three healing spawns per gatherer per tick, each gated separately by FpsCheck.
            for (var j = 0; j < 3; j++)
            {
                if (FpsCheck(1, factor))
                {
                    // Random pitch 0..89 and yaw 0..359 degrees, so each healing starts from a
                    // different direction.
                    var angle = new Vector3(MuGame.Random.Next(90), 0, MuGame.Random.Next(360));
                    // The origin is the gatherer minus the rotated (0,-100,0) offset, a point 100
                    // units from the gatherer position, which becomes the healing's target.
                    var origin = gatherer.Position - SourceJointMath.Rotate(new Vector3(0, -100f, 0), angle);
                    this.SpawnHealing(origin, gatherer.Position, angle);
                }
            }

            gatherer.LifeTime -= factor;
            if (gatherer.LifeTime <= 0f)
            {
                gatherer.Live = false;
            }
        }

        for (var i = 0; i < _cones.Length; i++)
        {
            ref var cone = ref _cones[i];
            if (!cone.Live)
            {
                continue;
            }

            if (FpsCheck(1, factor))
            {
                // Each live cone adds at most one flare per tick, oriented by the yaw the cone was
                // given at spawn.
                this.SpawnFlare(cone.Position, cone.Yaw);
            }

            cone.LifeTime -= factor;
            if (cone.LifeTime <= 0f)
            {
                cone.Live = false;
            }
        }

        // Tracks whether any spear lived this tick so the shared frame only advances while spears
        // are shown.
        var activeSpear = false;
        for (var i = 0; i < _spears.Length; i++)
        {
            ref var spear = ref _spears[i];
            if (!spear.Live)
            {
                continue;
            }

            activeSpear = true;
            // Direction is 5 units per factor, so a 20-unit life carries a spear 100 units
            // forward.
            spear.Position += spear.Direction * factor;
            spear.LifeTime -= factor;
            if (spear.LifeTime <= 0f)
            {
                spear.Live = false;
            }
        }

        if (activeSpear)
        {
            _spearFrame += ModelVelocity * factor;
        }

        // Healings and flares move after the spawn loops, so one spawned this tick also takes its
        // first step now.
        this.MoveHealings(factor);
        this.MoveFlares(factor);
    }

    private void TickAttackStage(float factor)
    {
        // sin and cos of the yaw give the forward vector (sin, -cos) used for the cone origin, the
        // spear origin and, through SpawnSpear, the spear direction.
        var yaw = this.CasterYawDegrees;
        var yawRadians = MathHelper.ToRadians(yaw);
        var sin = MathF.Sin(yawRadians);
        var cos = MathF.Cos(yawRadians);

        // Truncated so each step matches a whole tick; e.g. _attackTime 4.0 to 4.99 all read 4.
        var attackTime = (int)_attackTime;
        if (attackTime == 10 && _lastAttackEffectTime != 10)
        {
            PlayUnmappedSound(SkillId, SoundPath);
            _lastAttackEffectTime = 10;
        }
        else if (attackTime == 4 && _lastAttackEffectTime != 4)
        {
            // The gatherer lives 5 factor units, spawning healings for that long.
            SpawnEmitter(_gatherers, this.GetCasterBonePosition(WeaponBone, 100f), yaw, 5f);
            _lastAttackEffectTime = 4;
        }
        else if (attackTime == 8 && _lastAttackEffectTime != 8)
        {
            // Cone origin sits 50 units ahead of the caster at height 110; e.g. yaw 0 gives offset
            // (0, -50, 110).
            var origin = this.CasterPosition + new Vector3(50f * sin, -50f * cos, 110f);
            // Two cones at the same spot each spawn their own flares, taking two slots of the
            // 8-slot pool.
            SpawnEmitter(_cones, origin, yaw, 10f);
            SpawnEmitter(_cones, origin, yaw, 10f);
            _lastAttackEffectTime = 8;
        }

        // Spears are thrown while _attackTime is within [13, 14], three per passing FpsCheck.
        if (_attackTime is >= 13f and <= 14f && FpsCheck(1, factor))
        {
            for (var i = 0; i < 3; i++)
            {
                // 145 units ahead at height 110, then jittered by -30..29 on each axis.
                var origin = this.CasterPosition + new Vector3(145f * sin, -145f * cos, 110f);
                origin.X += MuGame.Random.Next(60) - 30;
                origin.Y += MuGame.Random.Next(60) - 30;
                origin.Z += MuGame.Random.Next(60) - 30;
                this.SpawnSpear(origin, yaw, sin, cos);
            }
        }

        _attackTime += factor;
        if ((int)_attackTime >= LimitAttackTime)
        {
            _stageActive = false;
        }
    }

    /// <summary>
    /// Shared by both emitter pools: fills the first dead slot and returns, doing nothing when all
    /// are live.
    /// </summary>
    private static void SpawnEmitter(Emitter[] pool, Vector3 position, float yaw, float lifeTime)
    {
        for (var i = 0; i < pool.Length; i++)
        {
            ref var emitter = ref pool[i];
            if (emitter.Live)
            {
                continue;
            }

            emitter.Live = true;
            emitter.Position = position;
            emitter.Yaw = yaw;
            emitter.LifeTime = lifeTime;
            return;
        }
    }

    private void SpawnSpear(Vector3 position, float yaw, float sin, float cos)
    {
        for (var i = 0; i < _spears.Length; i++)
        {
            ref var spear = ref _spears[i];
            if (spear.Live)
            {
                continue;
            }

            // first stays true only when no other spear is live, since slot i itself is still dead
            // here; a new volley then restarts the shared frame at 0.
            var first = true;
            for (var j = 0; j < _spears.Length; j++)
            {
                if (_spears[j].Live)
                {
                    first = false;
                    break;
                }
            }

            if (first)
            {
                _spearFrame = 0f;
            }

            spear.Live = true;
            spear.Position = position;
            spear.Yaw = yaw;
            spear.LifeTime = 20f;
            // 5 units per factor along the caster's forward (sin, -cos), the same direction the
            // spear origin was offset.
            spear.Direction = new Vector3(5f * sin, -5f * cos, 0f);
            return;
        }
    }

    private void SpawnHealing(Vector3 position, Vector3 target, Vector3 angle)
    {
        for (var i = 0; i < _healings.Length; i++)
        {
            ref var healing = ref _healings[i];
            if (healing.Live)
            {
                continue;
            }

            // The basis from the spawn angle fixes the healing's travel axis (Forward) and the
            // trail's width axes (Right, Up) for its whole life.
            SourceJointMath.AngleBasis(angle, out healing.Right, out healing.Forward, out healing.Up);
            healing.Live = true;
            healing.Position = position;
            healing.TargetPosition = target;
            // Starts at rest; MoveHealings adds 2 per factor, so with factor 1 it has moved 0, 2,
            // 6, 12 ... n(n-1) units after n ticks, 90 after 10.
            healing.Velocity = 0f;
            healing.LifeTime = 12f;
            // The trail is reused when its capacity still matches the scaled tail count and
            // rebuilt otherwise, so a reused slot does not allocate on each spawn.
            var maxTails = SourceJointMath.ScaledMaxTails(4);
            if (healing.Trail == null || healing.Trail.MaxTails != maxTails)
            {
                healing.Trail = new SourceTrail(maxTails);
            }
            else
            {
                healing.Trail.Clear();
            }

            healing.Trail.Push(position, healing.Right, healing.Up, 5f);
            return;
        }
    }

    private void MoveHealings(float factor)
    {
        for (var i = 0; i < _healings.Length; i++)
        {
            ref var healing = ref _healings[i];
            if (!healing.Live)
            {
                continue;
            }

            // Position uses the velocity from before this tick's increase, which gives the n(n-1)
            // distance series.
            healing.Position += -healing.Forward * (healing.Velocity * factor);
            healing.Velocity += factor * 2f;
            healing.Trail!.Push(healing.Position, healing.Right, healing.Up, 5f);
            healing.LifeTime -= factor;
            // Strict < 0 means a healing that reaches exactly 0 lives one more tick.
            if (healing.LifeTime < 0f)
            {
                healing.Live = false;
            }
        }
    }

    private void SpawnFlare(Vector3 position, float yaw)
    {
        for (var i = 0; i < _flares.Length; i++)
        {
            ref var flare = ref _flares[i];
            if (flare.Live)
            {
                continue;
            }

            var yawRadians = MathHelper.ToRadians(yaw);
            // SideX = sin(90 - yaw) = cos(yaw) and SideY = cos(90 - yaw) = sin(yaw): the horizontal
            // side axis that the spiral offset runs along.
            var complementRadians = MathHelper.ToRadians(90f - yaw);
            // Only the yaw feeds the basis; its forward axis is discarded.
            SourceJointMath.AngleBasis(new Vector3(0, 0, yaw), out flare.Right, out var forward, out flare.Up);
            flare.Live = true;
            flare.Position = position;
            // TargetPosition is the drifting centre of the spiral; Position is recomputed around
            // it on every step.
            flare.TargetPosition = position;
            flare.SideX = MathF.Sin(complementRadians);
            flare.SideY = MathF.Cos(complementRadians);
            // The life also sets the spiral radius (LifeTime + 40) * 0.65: 97.5 at spawn,
            // shrinking to 26 at 0.
            flare.LifeTime = 110f;
            // Random phase 0..359 added to the spiral angle, so flares from one cone start at
            // different points of the turn.
            flare.Direction0 = MuGame.Random.Next(360);
            // These simplify to 2 sin(yaw) and -2 cos(yaw): the centre drifts 2 units per factor
            // along the forward (sin, -cos).
            flare.Direction1 = -2f * MathF.Sin(-yawRadians);
            flare.Direction2 = -2f * MathF.Cos(-yawRadians);
            var maxTails = SourceJointMath.ScaledMaxTails(200);
            if (flare.Trail == null || flare.Trail.MaxTails != maxTails)
            {
                flare.Trail = new SourceTrail(maxTails);
            }
            else
            {
                flare.Trail.Clear();
            }

            flare.Trail.Push(position, flare.Right, flare.Up, 50f);
            return;
        }
    }

    private void MoveFlares(float factor)
    {
        for (var i = 0; i < _flares.Length; i++)
        {
            ref var flare = ref _flares[i];
            if (!flare.Live)
            {
                continue;
            }

            // Each tick runs steps until the truncated LifeTime lands on a multiple of 12, capped
            // at 256; with factor 1 a new flare steps 110 to 108 (2 steps), then 12 steps per tick
            // (108 to 96, 96 to 84 ...).
            for (var pass = 0; pass < 256; pass++)
            {
                // Angle in radians, turning 0.1 per LifeTime unit.
                var angle = (flare.Direction0 + flare.LifeTime) * 0.1f;
                var radius = MathF.Max(flare.LifeTime + 40f, 10f) * 0.65f;
                var dh = -MathF.Cos(angle) * radius;
                var dz = MathF.Sin(angle) * radius;
                flare.TargetPosition.X += flare.Direction1 * factor;
                flare.TargetPosition.Y += flare.Direction2 * factor;
                // dh runs along the side axis and dz vertically, tracing a circle across the drift
                // direction around the moving centre, so the trail forms a shrinking helix.
                flare.Position = new Vector3(dh * flare.SideX + flare.TargetPosition.X, dh * flare.SideY + flare.TargetPosition.Y, dz + flare.TargetPosition.Z);
                flare.Trail!.Push(flare.Position, flare.Right, flare.Up, 50f);
                flare.LifeTime -= factor;
                if (flare.LifeTime < 0f)
                {
                    flare.Live = false;
                    break;
                }

                // Stopping here makes the number of steps per tick depend on where LifeTime
                // crosses the next multiple of 12.
                if ((int)flare.LifeTime % 12 == 0)
                {
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Reports true while the stage runs or any pool still has a live entry.
    /// </summary>
    protected override bool HasActiveContent()
    {
        if (_stageActive)
        {
            return true;
        }

        for (var i = 0; i < _gatherers.Length; i++)
        {
            if (_gatherers[i].Live)
            {
                return true;
            }
        }

        for (var i = 0; i < _cones.Length; i++)
        {
            if (_cones[i].Live)
            {
                return true;
            }
        }

        for (var i = 0; i < _healings.Length; i++)
        {
            if (_healings[i].Live)
            {
                return true;
            }
        }

        for (var i = 0; i < _flares.Length; i++)
        {
            if (_flares[i].Live)
            {
                return true;
            }
        }

        for (var i = 0; i < _spears.Length; i++)
        {
            if (_spears[i].Live)
            {
                return true;
            }
        }

        return false;
    }

    protected override void OnDraw()
    {
        // Each pass runs only when Begin succeeds; all use additive blending with read-only depth,
        // so glows are hidden by scene geometry without writing depth themselves.
        if (Batch.Begin(_healingTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            var sparkLight = new Vector3(1f, 1f, 0.5f);
            for (var i = 0; i < _healings.Length; i++)
            {
                ref var healing = ref _healings[i];
                if (healing.Live)
                {
                    // Healing trails get a fixed yellowish light (1, 1, 0.5), flat shade, and both
                    // faces drawn.
                    Batch.AddTrail(healing.Trail!, SourceQuadBatch.TrailFaces.Both, sparkLight, SourceQuadBatch.TrailShade.Flat, healing.Trail!.MaxTails - 1, 0f, false);
                }
            }

            Batch.End();
        }

        if (Batch.Begin(_flareTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            for (var i = 0; i < _flares.Length; i++)
            {
                ref var flare = ref _flares[i];
                if (flare.Live)
                {
                    Batch.AddTrail(flare.Trail!, SourceQuadBatch.TrailFaces.Both, Vector3.One, SourceQuadBatch.TrailShade.Flat, flare.Trail!.MaxTails - 1, 0f, false);
                }
            }

            Batch.End();
        }

        if (_spearModel != null)
        {
            // The single model is posed once per draw with the shared frame, then drawn once per
            // live spear.
            var updatedSpear = false;
            for (var i = 0; i < _spears.Length; i++)
            {
                ref var spear = ref _spears[i];
                if (!spear.Live)
                {
                    continue;
                }

                if (!updatedSpear)
                {
                    _spearModel.SetAnimationTime(_spearFrame);
                    _spearModel.Update(LastGameTime);
                    updatedSpear = true;
                }

                // The light equals 0.015 * LifeTime: 0.3 at spawn, shrinking linearly to 0 at
                // death.
                var light = new Vector3(0.3f * spear.LifeTime * 0.05f);
                // Yaw degrees become a Z rotation in radians, at scale 1.5.
                _spearModel.DrawInstance(spear.Position, new Vector3(0, 0, MathHelper.ToRadians(spear.Yaw)), 1.5f, light, 1f, 1f);
            }
        }

        if (Batch.Begin(_shinyTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            for (var i = 0; i < _healings.Length; i++)
            {
                ref var healing = ref _healings[i];
                // Only healings in their last 10 units of life flash a sprite at their target.
                if (!healing.Live || healing.LifeTime > 10f)
                {
                    continue;
                }

                // Source: MakeSpark(TYPE_SHINY02, .., Lifetime=6 - |Lifetime-6|, ..) at fadein.
                var sparkLifeTime = 6f - MathF.Abs(healing.LifeTime - 6f);
                // 0.15 times the triangle 6 - |LifeTime - 6|: 0.6 at LifeTime 10, a peak of 0.9 at
                // 6, 0 at 0.
                var shinyLight = sparkLifeTime * 0.15f;
                // Random size 0.4..0.75 and rotation on every draw make the flash flicker.
                Batch.AddSprite(healing.TargetPosition, (MuGame.Random.Next(8) + 8) * 0.05f, new Vector3(shinyLight), MuGame.Random.Next(360));
            }

            Batch.End();
        }
    }

    protected override void DisposeEffect()
    {
        _spearModel?.Dispose();
    }

    /// <summary>
    /// Position and lifetime of a gatherer or cone; Yaw orients the flares a cone spawns.
    /// </summary>
    private struct Emitter
    {
        public bool Live;
        public Vector3 Position;
        public float Yaw;
        public float LifeTime;
    }

    /// <summary>
    /// Converging trail particle: Position moves along -Forward, while TargetPosition marks where
    /// its flash sprite is drawn.
    /// </summary>
    private struct Healing
    {
        public bool Live;
        public Vector3 Position;
        public Vector3 TargetPosition;
        public Vector3 Forward;
        public Vector3 Right;
        public Vector3 Up;
        public float Velocity;
        public float LifeTime;
        public SourceTrail? Trail;
    }

    /// <summary>
    /// Spiral trail particle: Position orbits TargetPosition in the plane of the side axis (SideX,
    /// SideY) and Z, with Direction0 the phase and Direction1/2 the per-factor drift of the centre.
    /// </summary>
    private struct Flare
    {
        public bool Live;
        public Vector3 Position;
        public Vector3 TargetPosition;
        public Vector3 Right;
        public Vector3 Up;
        public float SideX;
        public float SideY;
        public float Direction0;
        public float Direction1;
        public float Direction2;
        public float LifeTime;
        public SourceTrail? Trail;
    }

    /// <summary>
    /// Thrown spear: Direction is its per-factor step, and LifeTime both ends it and dims its
    /// light.
    /// </summary>
    private struct Spear
    {
        public bool Live;
        public Vector3 Position;
        public Vector3 Direction;
        public float Yaw;
        public float LifeTime;
    }
}
