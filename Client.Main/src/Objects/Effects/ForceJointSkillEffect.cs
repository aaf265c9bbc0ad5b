/*
 * Runs one of two particle effects, chosen by the fireBlast flag passed to the constructor, using
 * fixed-size pools of value-type particles that are marked Live and reused. In the plain mode,
 * OnStart places one force above the caster; each tick it moves forward and can emit a flare, and
 * each flare spirals along a drifting centre line. In the fire blast mode, OnStart launches a
 * homing projectile when the target is alive; the projectile spawns forces, and each force leaves
 * inferno rings at its starting point. OnTick advances the projectile, forces, flares and rings in
 * that order, and OnDraw renders the same pools. _liveCount and the projectile flag together
 * decide whether the effect still has content.
 */
namespace Client.Main.Objects.Effects;

using Client.Main.Controls;
using Client.Main.Controllers;
using Client.Main.Graphics;
using Client.Main.Models;
using Client.Main.Objects;
using Client.Main.Objects.Effects.Joints;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

/// <summary>
/// Dark wizard magic power wall effect. Wall segments rise from the caster and thrust outward, leaving
/// ribbon trails and spiralling flare puffs. The fire blast variant launches a piercing projectile that
/// homes in on the target, spawns fire wall segments along its way and leaves inferno rings behind them.
/// </summary>
internal sealed class ForceJointSkillEffect : SourceSkillEffectBase
{
    private const string HoleTexturePath = "Effect/Hole.jpg";
    private const string InfernoTexturePath = "Effect/Inferno.jpg";
    private const string FlareBlueTexturePath = "Effect/flareBlue.jpg";
    private const string LightTexturePath = "Effect/flare01.jpg";
    private const string ShinyTexturePath = "Effect/Shiny02.jpg";
    private const string InfernoModelPath = "Skill/Inferno01.bmd";
    private const string ManaRaysSoundPath = "Sound/battlecastle/sCMW.wav";
    private const string FireBlastSoundPath = "Sound/battlecastle/sCDarkAttack.wav";

    /// <summary>
    /// Blue-tinted colour for the glare and shine sprites, which are drawn only in the plain mode.
    /// </summary>
    private static readonly Vector3 RayLight = new Vector3(0.1f, 0.6f, 1f);

    private readonly bool _fireBlast;
    private readonly WalkerObject? _target;

    // Inferno ring model for the fire blast swirl.
    private SourceModelRenderer? _ringRenderer;

    /// <summary>
    /// Set in both branches of LoadEffectContent, so it is the one texture that both modes draw
    /// with.
    /// </summary>
    private Texture2D _forceTexture = null!;
    /// <summary>
    /// The flare, light and shiny textures are loaded only in the plain mode; OnDraw uses them only
    /// after the fire blast branch has returned.
    /// </summary>
    private Texture2D? _flareTexture;
    private Texture2D? _lightTexture;
    private Texture2D? _shinyTexture;

    // Piercing projectile: homes in on the target.
    private bool _pierLive;
    private Vector3 _pierPosition;
    private Vector3 _pierAngle;
    private float _pierVelocity;
    /// <summary>
    /// Counts down by factor each tick; the projectile ends once it reaches zero or below.
    /// </summary>
    private float _pierLife;

    /// <summary>
    /// Slot i of _forces owns _forceTrails[i], and slot i of _flares owns _flareTrails[i]. When
    /// every slot is live, a new spawn is dropped without notice.
    /// </summary>
    private readonly Force[] _forces = new Force[12];
    private readonly SourceTrail[] _forceTrails = new SourceTrail[12];
    private readonly Flare[] _flares = new Flare[24];
    private readonly SourceTrail[] _flareTrails = new SourceTrail[24];
    private readonly Ring[] _rings = new Ring[32];

    /// <summary>
    /// Number of live forces, flares and rings together; it rises on each spawn and falls on each
    /// expiry.
    /// </summary>
    private int _liveCount;

    /// <summary>
    /// A null target means the fire blast mode launches no projectile, because TargetAlive is
    /// false.
    /// </summary>
    public ForceJointSkillEffect(WalkerObject caster, WalkerObject? target, bool fireBlast)
        : base(caster, 3f, 0.56f, 512)
    {
        this._fireBlast = fireBlast;
        this._target = target;
    }

    protected override async Task LoadEffectContent()
    {
        if (this._fireBlast)
        {
            this._forceTexture = await LoadTexture(InfernoTexturePath);
            // Animation speed is set to zero so that OnDraw can drive each ring's frame by hand
            // through SetAnimationTime.
            this._ringRenderer = await this.LoadModel(InfernoModelPath, -2, 0);
            if (this._ringRenderer != null)
            {
                this._ringRenderer.AnimationSpeed = 0f;
            }

            await SoundController.Instance.PreloadSoundAsync(FireBlastSoundPath);
        }
        else
        {
            this._forceTexture = await LoadTexture(HoleTexturePath);
            this._flareTexture = await LoadTexture(FlareBlueTexturePath);
            this._lightTexture = await LoadTexture(LightTexturePath);
            this._shinyTexture = await LoadTexture(ShinyTexturePath);
            await SoundController.Instance.PreloadSoundAsync(ManaRaysSoundPath);
        }
    }

    protected override void OnStart()
    {
        // Force trails hold 13 tails, flare trails 15.
        var forceTails = SourceJointMath.ScaledMaxTails(13);
        for (int i = 0; i < this._forceTrails.Length; i++)
        {
            // Force trails are built in both modes. Flare trails are built only below the fire
            // blast return, which matches SpawnFlare being reachable only from the plain branch of
            // TickForces.
            this._forceTrails[i] = new SourceTrail(forceTails);
        }

        if (this._fireBlast)
        {
            SoundController.Instance.PlayBuffer(FireBlastSoundPath);
            // The sound still plays, but with no projectile and no forces HasActiveContent reports
            // nothing active.
            if (!this.TargetAlive)
            {
                return;
            }

            this._pierLive = true;
            this._pierPosition = this.CasterPosition;
            // The projectile starts 20 units below the caster, facing the caster's yaw, with speed
            // 50 and 20 units of life.
            this._pierPosition.Z -= 20f;
            this._pierAngle = new Vector3(0f, 0f, this.CasterYawDegrees);
            this._pierVelocity = 50f;
            this._pierLife = 20f;
            return;
        }

        var flareTails = SourceJointMath.ScaledMaxTails(15);
        for (int i = 0; i < this._flareTrails.Length; i++)
        {
            this._flareTrails[i] = new SourceTrail(flareTails);
        }

        var position = this.CasterPosition;
        // The single plain-mode force starts 130 units above the caster.
        position.Z += 130f;
        this.SpawnForce(position, new Vector3(0f, 0f, this.CasterYawDegrees));

        SoundController.Instance.PlayBuffer(ManaRaysSoundPath);
    }

    private bool TargetAlive => this._target is not null
        && this._target.Status != GameControlStatus.Disposed
        && this._target.World is not null;

    /// <summary>
    /// Takes the first free slot of 12. Forward is the negated basis vector from AngleBasis. In the
    /// fire blast mode the position copy is raised 10 units and LastMark starts at -1, so the first
    /// ring check can fire. Example at factor 1: lifetime 15 gives marks 15, 10, 5 and 0, which is
    /// four rings per force.
    /// </summary>
    private void SpawnForce(Vector3 position, Vector3 angleDeg)
    {
        for (int i = 0; i < this._forces.Length; i++)
        {
            ref var force = ref this._forces[i];
            if (!force.Live)
            {
                SourceJointMath.AngleBasis(angleDeg, out force.Right, out var forward, out force.Up);
                force.Live = true;
                force.CreateTails = true;
                force.Forward = -forward;
                force.Yaw = angleDeg.Z;
                force.Velocity = 8f;
                force.Light = Vector3.One;
                force.LastMark = -1;
                if (this._fireBlast)
                {
                    position.Z += 10f;
                    force.LifeTime = 15f;
                    force.DirectionX = 5f;
                    force.DirectionZ = 5f;
                    force.MaxTails = SourceJointMath.ScaledMaxTails(12);
                }
                else
                {
                    force.LifeTime = 20f;
                    force.DirectionX = 15.5f;
                    force.DirectionZ = 3f;
                    force.MaxTails = SourceJointMath.ScaledMaxTails(13);
                }

                force.Position = position;
                force.StartPosition = position;

                // Clears the slot's paired trail to the new force's tail count before the force
                // starts pushing points.
                this._forceTrails[i].Reset(force.MaxTails);
                this._liveCount++;
                return;
            }
        }
    }

    /// <summary>
    /// The order matters. Forces spawned by the projectile move within the same tick, and flares
    /// and rings spawned by TickForces are advanced before the tick ends.
    /// </summary>
    protected override void OnTick(float factor)
    {
        this.TickPier(factor);
        this.TickForces(factor);
        this.TickFlares(factor);
        this.TickRings(factor);
    }

    private void TickPier(float factor)
    {
        if (!this._pierLive)
        {
            return;
        }

        if (this.TargetAlive)
        {
            // Steers toward the target's current position, then accelerates by 2.4 per unit of
            // factor and adds a rotated offset of -40 on Y.
            SourceJointMath.MoveHoming(ref this._pierPosition, ref this._pierAngle, this._target!.WorldPosition.Translation, this._pierVelocity, factor);
            this._pierVelocity += 2.4f * factor;
            this._pierPosition += SourceJointMath.Rotate(new Vector3(0f, -40f, 0f), this._pierAngle) * factor;
            // Example at factor 1: life passes 20 down to 1, so the whole-number check matches 18,
            // 15, 12, 9, 6 and 3, giving at most six forces, each pitched by -90.
            if ((int)this._pierLife % 3 == 0 && FpsCheck(1, factor))
            {
                this.SpawnForce(this._pierPosition, new Vector3(-90f, 0f, this._pierAngle.Z));
            }
        }

        // Life runs down even when the target is gone, so the projectile then stops moving and
        // expires in place.
        this._pierLife -= factor;
        if (this._pierLife <= 0f)
        {
            this._pierLive = false;
        }
    }

    private void TickForces(float factor)
    {
        // (1/1.3)^factor, about 0.769 per unit of factor, so two half-steps fade the same as one
        // full step.
        float fade = MathF.Pow(1f - (0.3f / 1.3f), factor);
        // Last argument for trail.Push: 150 in the fire blast mode, 40 in the plain mode.
        float direction = this._fireBlast ? 150f : 40f;
        for (int i = 0; i < this._forces.Length; i++)
        {
            ref var force = ref this._forces[i];
            if (!force.Live)
            {
                continue;
            }

            // Position is updated with the old velocity first, so the first step moves 8 units.
            force.Position += force.Forward * (force.Velocity * factor);
            force.Velocity += factor * force.DirectionZ;
            // DirectionZ grows by DirectionX only while LifeTime is at least 15, and by 0.5 after
            // that. In the plain mode (life 20, factor 1) the first five ticks add 15.5 each. In
            // the fire blast mode (life 15) only the first tick adds 5.
            force.DirectionZ += (force.LifeTime < 15f ? 0.5f : force.DirectionX) * factor;

            var trail = this._forceTrails[i];
            // Once the fire blast trail holds MaxTails - 1 segments, no more points are pushed,
            // while the force itself keeps moving.
            if (this._fireBlast && trail.SegmentCount >= force.MaxTails - 1)
            {
                force.CreateTails = false;
            }

            // Light starts fading below 5 remaining life in the fire blast mode and below 10 in
            // the plain mode.
            if (force.LifeTime < (this._fireBlast ? 5f : 10f))
            {
                force.Light *= fade;
            }

            if (this._fireBlast)
            {
                // Inferno rings at every whole lifetime that is a multiple of five.
                int mark = (int)force.LifeTime;
                // LastMark stops a ring from being spawned twice when a small factor keeps the
                // same whole lifetime over several ticks.
                if (mark % 5 == 0 && mark != force.LastMark)
                {
                    // Rings appear at the force's start point, tinted by its current, possibly
                    // faded, light.
                    this.SpawnRing(force.StartPosition, force.Yaw, force.Light);
                }

                force.LastMark = mark;
            }
            else if (FpsCheck(1, factor))
            {
                this.SpawnFlare(force.Position, force.Yaw);
            }

            if (force.CreateTails)
            {
                trail.Push(force.Position, force.Right, force.Up, direction);
            }

            force.LifeTime -= factor;
            // A force expires only once its life is strictly below zero, so the tick at 0 still
            // runs.
            if (force.LifeTime < 0f)
            {
                force.Live = false;
                this._liveCount--;
            }
        }
    }

    /// <summary>
    /// Takes the first free slot of 24. The random phase (0 to 359) is fed to Sin and Cos as
    /// radians. Drift is 2 units per factor; for yaw 0 it is (0, -2). The initial point is pushed
    /// immediately.
    /// </summary>
    private void SpawnFlare(Vector3 position, float yaw)
    {
        for (int i = 0; i < this._flares.Length; i++)
        {
            ref var flare = ref this._flares[i];
            if (!flare.Live)
            {
                float yawRadians = -yaw * MathF.PI / 180f;
                flare.Live = true;
                flare.Center = position;
                flare.Yaw = yaw;
                flare.Phase = MuGame.Random.Next(360);
                flare.DriftX = -2f * MathF.Sin(yawRadians);
                flare.DriftY = -2f * MathF.Cos(yawRadians);
                flare.LifeTime = 15f;
                flare.MaxTails = SourceJointMath.ScaledMaxTails(15);
                SourceJointMath.AngleBasis(new Vector3(0f, 0f, yaw), out flare.Right, out _, out flare.Up);
                this._flareTrails[i].Reset(flare.MaxTails);
                this._flareTrails[i].Push(position, flare.Right, flare.Up, 30f);
                this._liveCount++;
                return;
            }
        }
    }

    private void TickFlares(float factor)
    {
        for (int i = 0; i < this._flares.Length; i++)
        {
            ref var flare = ref this._flares[i];
            if (!flare.Live)
            {
                continue;
            }

            float theta = flare.Phase + (flare.LifeTime * 0.8f);
            // Radius shrinks with life, from 30 at life 15 to a floor of 2.
            float amplitude = MathF.Max(flare.LifeTime, 1f) * 2f;
            float scew = -MathF.Cos(theta) * amplitude;
            float zOffset = MathF.Sin(theta) * amplitude;
            flare.Center.X += flare.DriftX * factor;
            flare.Center.Y += flare.DriftY * factor;

            // The sideways offset is perpendicular to the drift. For yaw 0, heading is 90 degrees,
            // so the offset lies on X while the drift runs along -Y. Together with zOffset this
            // traces a helix around the drift line.
            float heading = (90f - flare.Yaw) * MathF.PI / 180f;
            var orbit = new Vector3(
                (scew * MathF.Sin(heading)) + flare.Center.X,
                (scew * MathF.Cos(heading)) + flare.Center.Y,
                zOffset + flare.Center.Z);
            this._flareTrails[i].Push(orbit, flare.Right, flare.Up, 30f);

            flare.LifeTime -= factor;
            if (flare.LifeTime < 0f)
            {
                flare.Live = false;
                this._liveCount--;
            }
        }
    }

    /// <summary>
    /// The whole struct is overwritten, so Frame restarts at 0. Scale grows from 0.2 to 0.25 over 5
    /// units of life.
    /// </summary>
    private void SpawnRing(Vector3 position, float yaw, Vector3 light)
    {
        for (int i = 0; i < this._rings.Length; i++)
        {
            ref var ring = ref this._rings[i];
            if (!ring.Live)
            {
                ring = new Ring
                {
                    Live = true,
                    Position = position,
                    Light = light,
                    Yaw = yaw,
                    Scale = 0.2f,
                    LifeTime = 5f,
                };
                this._liveCount++;
                return;
            }
        }
    }

    private void TickRings(float factor)
    {
        for (int i = 0; i < this._rings.Length; i++)
        {
            ref var ring = ref this._rings[i];
            if (!ring.Live)
            {
                continue;
            }

            // Frame advances 0.1 per factor and becomes the model's animation time in OnDraw.
            ring.Scale += 0.01f * factor;
            ring.Frame += 0.1f * factor;
            ring.LifeTime -= factor;
            // Unlike forces and flares, a ring expires when life is less than or equal to zero.
            if (ring.LifeTime <= 0f)
            {
                ring.Live = false;
                this._liveCount--;
            }
        }
    }

    /// <summary>
    /// The projectile counts separately because it is not included in _liveCount.
    /// </summary>
    protected override bool HasActiveContent() => this._pierLive || this._liveCount > 0;

    protected override void OnDraw()
    {
        // Clamp for the inferno texture, wrap for the plain-mode texture.
        var wrap = this._fireBlast ? SamplerState.LinearClamp : SamplerState.LinearWrap;
        if (Batch.Begin(this._forceTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, wrap))
        {
            for (int i = 0; i < this._forces.Length; i++)
            {
                ref var force = ref this._forces[i];
                if (!force.Live)
                {
                    continue;
                }

                // Uses force.Light, so the fade applied in TickForces dims the trail.
                Batch.AddTrail(
                    this._forceTrails[i],
                    SourceQuadBatch.TrailFaces.Both,
                    force.Light,
                    SourceQuadBatch.TrailShade.Flat,
                    force.MaxTails - 1);
            }

            Batch.End();
        }

        if (this._fireBlast)
        {
            // If the model failed to load, the rings are ticked but never drawn.
            if (this._ringRenderer is null)
            {
                return;
            }

            var terrain = this.World?.Terrain;
            for (int i = 0; i < this._rings.Length; i++)
            {
                ref var ring = ref this._rings[i];
                if (!ring.Live)
                {
                    continue;
                }

                // The renderer is shared, so each ring sets its own frame and updates before it is
                // drawn.
                this._ringRenderer.SetAnimationTime(ring.Frame);
                this._ringRenderer.Update(this.LastGameTime);

                // Terrain light (zero when there is no world or terrain) plus the ring tint,
                // scaled by LifeTime/5*0.1. That factor is 0.1 at spawn and 0.05 at life 2.5.
                var light = (terrain?.EvaluateTerrainLight(ring.Position.X, ring.Position.Y) ?? Vector3.Zero) + ring.Light;
                this._ringRenderer.DrawInstance(
                    ring.Position,
                    new Vector3(0f, 0f, MathHelper.ToRadians(ring.Yaw)),
                    ring.Scale,
                    light * (ring.LifeTime / 5f * 0.1f),
                    1f,
                    1f);
            }

            return;
        }

        if (Batch.Begin(this._flareTexture!, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            for (int i = 0; i < this._flares.Length; i++)
            {
                ref var flare = ref this._flares[i];
                if (!flare.Live)
                {
                    continue;
                }

                Batch.AddTrail(
                    this._flareTrails[i],
                    SourceQuadBatch.TrailFaces.Both,
                    Vector3.One,
                    SourceQuadBatch.TrailShade.Flat,
                    flare.MaxTails - 1);
            }

            Batch.End();
        }

        // Glare sprite over every live force point, then a rotating shine sprite over the same points.
        if (Batch.Begin(this._lightTexture!, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            for (int i = 0; i < this._forces.Length; i++)
            {
                if (this._forces[i].Live)
                {
                    Batch.AddSprite(this._forces[i].Position, 1.6f, RayLight, 0f);
                }
            }

            Batch.End();
        }

        if (Batch.Begin(this._shinyTexture!, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            // The shine sprites roll with world time, wrapped at 360.
            float roll = (float)(FPSCounter.Instance.WorldTime * 0.1 % 360.0);
            for (int i = 0; i < this._forces.Length; i++)
            {
                if (this._forces[i].Live)
                {
                    Batch.AddSprite(this._forces[i].Position, 1.5f, RayLight, roll);
                }
            }

            Batch.End();
        }
    }

    /// <summary>
    /// Only the ring renderer is disposed here.
    /// </summary>
    protected override void DisposeEffect() => this._ringRenderer?.Dispose();

    private struct Flare
    {
        public bool Live;
        public Vector3 Center;
        public Vector3 Right;
        public Vector3 Up;
        public float Yaw;
        public float Phase;
        public float DriftX;
        public float DriftY;
        public float LifeTime;
        public int MaxTails;
    }

    /// <summary>
    /// LastMark holds the last whole lifetime that was checked for ring spawning, and StartPosition
    /// is where this force's rings are placed.
    /// </summary>
    private struct Force
    {
        public bool Live;
        public bool CreateTails;
        public Vector3 Position;
        public Vector3 StartPosition;
        public Vector3 Forward;
        public Vector3 Right;
        public Vector3 Up;
        public Vector3 Light;
        public float Yaw;
        public float Velocity;
        public float DirectionX;
        public float DirectionZ;
        public float LifeTime;
        public int MaxTails;
        public int LastMark;
    }

    private struct Ring
    {
        public bool Live;
        public Vector3 Position;
        public Vector3 Light;
        public float Yaw;
        public float Scale;
        public float Frame;
        public float LifeTime;
    }
}
