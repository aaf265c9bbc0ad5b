/*
 * Plays a Rage Fighter strike. OnStart looks up the target by id, aims the strike at it or along
 * the caster's yaw, and sizes the head's life from the caster's action speed. Each tick then runs
 * five steps in order: the head re-poses at the fist bone and spawns pins and trailing head copies
 * while enough life remains; copies drift along a fixed step; pins fly and extend their trails; a
 * separate 20-unit clock spawns bursts over the target and plays the swing sound; and bursts count
 * down their frames. Pins, copies and bursts sit in fixed pools whose slots are reused through a
 * Live flag, and the shared _liveCount lets HasActiveContent keep the effect running until every
 * slot has expired.
 */
namespace Client.Main.Objects.Effects.RageFighter;

using Client.Main.Controllers;
using Client.Main.Controls;
using Client.Main.Graphics;
using Client.Main.Models;
using Client.Main.Objects.Effects.Joints;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

/// <summary>
/// Killing Blow: a wolf head lunges from the upheld fist while metallic pins
/// fly from it, and bursts rise over the target.
/// </summary>
internal sealed class KillingBlowEffect : SourceSkillEffectBase
{
    private const string WolfHeadModelPath = "Effect/wolf_head_effect.bmd";
    private const string PinLightTexturePath = "Effect/pin_lights.jpg";
    private const string SbumbTexturePath = "Effect/sbumb.jpg";
    private const string AttackSoundPath = "Sound/Ragefighter/Rage_Thrust_Att.wav";

    /// <summary>The fist the wolf head strikes out of.</summary>
    private const int FistBone = 27;

    /// <summary>The caster action whose play speed sets the head's life.</summary>
    private const int CastActionIndex = 247;

    /// <summary>
    /// The constructor stores the id with its high bit cleared, so 0x8005 becomes 5; zero means no
    /// target is looked up.
    /// </summary>
    private readonly ushort _targetId;

    /// <summary>
    /// Stays null when the id is zero, the world is not walkable or no walker has the id;
    /// TargetAlive then reads false.
    /// </summary>
    private WalkerObject? _target;
    private SourceModelRenderer? _wolfRenderer;
    private Texture2D? _pinTexture;
    private Texture2D? _sbumbTexture;
    private Vector3 _angle;
    private Vector3 _headPosition;
    /// <summary>
    /// Set to 1.5 on the first re-pose and kept there.
    /// </summary>
    private float _headScale = 1f;
    /// <summary>
    /// Counts down by factor each tick; the head is drawn while this is above zero and re-posed
    /// only while it is at least 3.
    /// </summary>
    private float _headLife;
    /// <summary>
    /// Clock for the bursts and the sound, counting down from 20 whether or not a target exists.
    /// </summary>
    private float _sbumbLife = 20f;
    /// <summary>
    /// Starts at -1 so the first truncated mark always counts as new.
    /// </summary>
    private int _lastSoundMark = -1;
    /// <summary>
    /// Live slots summed over pins, copies and bursts; each spawn adds one and each expiry removes
    /// one.
    /// </summary>
    private int _liveCount;

    /// <summary>
    /// Pin i always uses trail i, so these two arrays must keep the same length.
    /// </summary>
    private readonly Pin[] _pins = new Pin[24];
    private readonly SourceTrail[] _pinTrails = new SourceTrail[24];
    private readonly Copy[] _copies = new Copy[12];
    private readonly Burst[] _bursts = new Burst[8];

    public KillingBlowEffect(WalkerObject caster, ushort targetId)
        : base(caster, 0f, 0f, 512)
    {
        // The high bit is masked off the target id.
        this._targetId = (ushort)(targetId & 0x7FFF);
    }

    /// <inheritdoc />
    protected override async Task LoadEffectContent()
    {
        this._wolfRenderer = await this.LoadModel(WolfHeadModelPath);
        // A failed load leaves the renderer null; OnDraw then skips the head and its copies, while
        // pins and bursts still run.
        if (this._wolfRenderer is not null)
        {
            // The head is posed statically.
            this._wolfRenderer.AnimationSpeed = 0f;
        }

        this._pinTexture = await LoadTexture(PinLightTexturePath);
        this._sbumbTexture = await LoadTexture(SbumbTexturePath);

        await SoundController.Instance.PreloadSoundAsync(AttackSoundPath);
    }

    /// <inheritdoc />
    protected override void OnStart()
    {
        // The lookup needs a nonzero id and a walkable world; otherwise the strike falls back to
        // the caster's yaw.
        if (this._targetId != 0 &&
            this.World is WalkableWorldControl walkable &&
            walkable.TryGetWalkerById(this._targetId, out var target))
        {
            this._target = target;
        }

        // The strike faces the target when the client knows it; the caster's
        // yaw is the fallback.
        float yaw = this._target is not null
            ? SourceJointMath.CreateAngle2D(this.CasterPosition, this._target.WorldPosition.Translation)
            : this.CasterYawDegrees;

        // Pitch and roll come from the caster's Angle converted to degrees, and only the yaw is
        // replaced. The head keeps this angle for its whole life.
        this._angle = new Vector3(
            MathHelper.ToDegrees(this.Caster.Angle.X),
            MathHelper.ToDegrees(this.Caster.Angle.Y),
            yaw);

        // The head lives ten frames of the caster's action.
        var actionSpeed = 0.4f;
        var casterModel = this.Caster?.Model;
        if (casterModel?.Actions is { } actions &&
            CastActionIndex < actions.Length &&
            actions[CastActionIndex] is { PlaySpeed: > 0 } action)
        {
            // Only a positive play speed replaces the 0.4 default, which keeps the division below
            // away from zero.
            actionSpeed = action.PlaySpeed;
        }

        // The default 0.4 gives 10 / 0.4 = 25 units of life; a play speed of 0.5 gives 20.
        this._headLife = 10f / actionSpeed;
        this._headPosition = this.GetCasterBonePosition(FistBone, 100f);

        // All 24 trails are built up front with the same tail count that SpawnPin later resets
        // them to.
        int maxTails = SourceJointMath.ScaledMaxTails(5);
        for (int i = 0; i < this._pinTrails.Length; i++)
        {
            this._pinTrails[i] = new SourceTrail(maxTails);
        }
    }

    /// <summary>
    /// False when _target is null, disposed or detached from a world.
    /// </summary>
    private bool TargetAlive =>
        this._target is { Status: not GameControlStatus.Disposed, World: not null };

    /// <inheritdoc />
    protected override void OnTick(float factor)
    {
        // Pins and copies spawned by TickHead are advanced by the later steps in the same tick, so
        // they move once before they are first drawn.
        this.TickHead(factor);
        this.TickCopies(factor);
        this.TickPins(factor);
        this.TickSbumb(factor);
        this.TickBursts(factor);
    }

    private void TickHead(float factor)
    {
        if (this._headLife <= 0f)
        {
            return;
        }

        // New poses and spawns happen only while at least 3 frames remain. The head itself is
        // always drawn with _angle, which never changes; the random spawnAngle below steers only the
        // pins and copies.
        if (this._headLife >= 3f)
        {
            // mode % 3 picks the multiplier 1, 3 or 5, and mode / 3 picks the sign of the yaw
            // offset. With mode 4 and Next(3) = 1, shift is 8 × 3 = 24 and is added to the yaw;
            // mode 1 would subtract it.
            int mode = MuGame.Random.Next(6);
            var shift = (7f + MuGame.Random.Next(3)) * ((mode % 3 * 2) + 1);

            var spawnAngle = this._angle;
            spawnAngle.Z += mode / 3 != 0 ? shift : -shift;

            // Case 0 leaves the pitch unchanged.
            switch (MuGame.Random.Next(3))
            {
                case 1:
                    spawnAngle.X += shift;
                    break;
                case 2:
                    spawnAngle.X -= shift;
                    break;
            }

            // Read each tick so the head follows the moving fist.
            var origin = this.GetCasterBonePosition(FistBone, 100f);
            this._headPosition = origin;
            this._headScale = 1.5f;

            // The metallic pins burst out of the head.
            for (int i = 0; i < 3; i++)
            {
                // Pins start up to 10 units to either side in Y and 6 to 33 units above the fist.
                var pinPosition = origin;
                pinPosition.Y += MuGame.Random.Next(20) - 10;
                pinPosition.Z += MuGame.Random.Next(28) + 6;

                if (FpsCheck(1, factor))
                {
                    this.SpawnPin(pinPosition, spawnAngle);
                }
            }

            // Two copies of the head trailing the new pose.
            if (FpsCheck(1, factor))
            {
                // The faster, larger copy: step -50 per frame unit, scale 1.2 to 1.6, life 2 or 3.
                this.SpawnCopy(origin, spawnAngle, -50f, 1.2f + (MuGame.Random.Next(5) * 0.1f), 2 + MuGame.Random.Next(2));
            }

            if (FpsCheck(1, factor))
            {
                // The slower, smaller copy gets a yaw jitter of -5 to 4 degrees scaled by factor:
                // step -40, scale 0.8 to 1.0, life 3 to 5.
                var copyAngle = spawnAngle;
                copyAngle.Z += (MuGame.Random.Next(10) - 5f) * factor;
                this.SpawnCopy(origin, copyAngle, -40f, 0.8f + (MuGame.Random.Next(3) * 0.1f), 3 + MuGame.Random.Next(3));
            }
        }

        // Decremented even below 3, so the head keeps drawing at its last pose for its final
        // frames without spawning anything.
        this._headLife -= factor;
    }

    private void SpawnPin(Vector3 position, Vector3 angleDeg)
    {
        // Takes the first free slot; when all 24 are live the pin is dropped and the count stays
        // unchanged.
        for (int i = 0; i < this._pins.Length; i++)
        {
            ref var pin = ref this._pins[i];
            if (pin.Live)
            {
                continue;
            }

            // A pin flies against the basis' forward vector and streaks on its right.
            SourceJointMath.AngleBasis(angleDeg, out pin.Right, out var forward, out pin.Up);

            pin.Live = true;
            pin.Position = position;
            pin.Forward = -forward;
            pin.Light = Vector3.One;
            // Speed is 15 to 74 units per frame unit, and life is 1 to 3.
            pin.Velocity = MuGame.Random.Next(60) + 15;
            pin.LifeTime = MuGame.Random.Next(3) + 1;

            // The reset clears the previous pin's points so the new trail does not join them.
            var trail = this._pinTrails[i];
            trail.Reset(SourceJointMath.ScaledMaxTails(5));
            trail.Push(position, pin.Right, pin.Up, 5f);

            this._liveCount++;
            break;
        }
    }

    private void SpawnCopy(Vector3 position, Vector3 angleDeg, float direction, float scale, float lifeTime)
    {
        // Takes the first free slot of 12; with none free, no copy is made.
        for (int i = 0; i < this._copies.Length; i++)
        {
            ref var copy = ref this._copies[i];
            if (copy.Live)
            {
                continue;
            }

            copy.Live = true;
            copy.Position = position;
            copy.AngleRadians = ToRadians(angleDeg);
            // The local offset (0, direction, 0) is rotated by the spawn angle, and the copy moves
            // by Step times factor each tick, so it drifts in a straight line for its whole life.
            copy.Step = SourceJointMath.Rotate(new Vector3(0f, direction, 0f), angleDeg);
            copy.Scale = scale;
            copy.LifeTime = lifeTime;

            this._liveCount++;
            break;
        }
    }

    private void TickCopies(float factor)
    {
        for (int i = 0; i < this._copies.Length; i++)
        {
            ref var copy = ref this._copies[i];
            if (!copy.Live)
            {
                continue;
            }

            copy.Position += copy.Step * factor;
            copy.LifeTime -= factor;

            if (copy.LifeTime <= 0f)
            {
                copy.Live = false;
                this._liveCount--;
            }
        }
    }

    private void TickPins(float factor)
    {
        // Light decay, evaluated over the whole frame.
        var decay = MathF.Pow(0.9f, factor);

        for (int i = 0; i < this._pins.Length; i++)
        {
            ref var pin = ref this._pins[i];
            if (!pin.Live)
            {
                continue;
            }

            pin.Position += pin.Forward * (pin.Velocity * factor);
            // Pins accelerate by 0.1 per frame unit, so one spawned at 15 reaches 15.2 after two
            // unit ticks.
            pin.Velocity += factor * 0.1f;
            // Raising 0.9 to factor keeps the fade independent of tick size: two ticks of 0.5
            // multiply by 0.9^0.5 twice, the same 0.9 as one full tick.
            pin.Light *= decay;

            this._pinTrails[i].Push(pin.Position, pin.Right, pin.Up, 5f);

            pin.LifeTime -= factor;
            // A pin ends only once its life drops below zero, so with life 1 and factor 1 it moves
            // on two ticks.
            if (pin.LifeTime < 0f)
            {
                pin.Live = false;
                this._liveCount--;
            }
        }
    }

    private void TickSbumb(float factor)
    {
        if (this._sbumbLife <= 0f)
        {
            return;
        }

        // Bursts wait until the clock falls below 17, three units in. A missing or dead target
        // sets ended, which also silences the sound, while the clock still runs out.
        bool ended = false;

        // No new bursts once the target is gone.
        if (this._sbumbLife < 17f && !this.TargetAlive)
        {
            ended = true;
        }
        else if (this._sbumbLife < 17f)
        {
            // TargetAlive was true to reach here, so _target is not null.
            var origin = this._target!.WorldPosition.Translation;
            // Bursts scatter -40 to 39 units in X and Y and rise 30 to 149 units above the target.
            var position = new Vector3(
                origin.X + MuGame.Random.Next(80) - 40f,
                origin.Y + MuGame.Random.Next(80) - 40f,
                origin.Z + MuGame.Random.Next(120) + 30f);

            float scale = 1.5f + (MuGame.Random.Next(10) * 0.02f);

            if (FpsCheck(1, factor))
            {
                // The final scale is 3.15 to about 3.53.
                this.SpawnBurst(position, scale * 2.1f);
            }
        }

        if (!ended)
        {
            // The swing plays at the 15, 9 and 6 marks of life.
            int mark = (int)this._sbumbLife;

            // The sound plays once when the truncated life first enters 15, 9 or 6; staying within
            // the same whole number does not replay it.
            if (mark != this._lastSoundMark)
            {
                switch (mark)
                {
                    case 15:
                    case 9:
                    case 6:
                        SoundController.Instance.PlayBuffer(AttackSoundPath);
                        break;
                }
            }

            this._lastSoundMark = mark;
        }

        this._sbumbLife -= factor;
    }

    private void SpawnBurst(Vector3 position, float scale)
    {
        // Takes the first free slot of 8; when all are live the burst is dropped.
        for (int i = 0; i < this._bursts.Length; i++)
        {
            ref var burst = ref this._bursts[i];
            if (burst.Live)
            {
                continue;
            }

            burst.Live = true;
            burst.Position = position;
            burst.Scale = scale;
            burst.LifeTime = 4f; // four frames of the ring animation

            this._liveCount++;
            break;
        }
    }

    private void TickBursts(float factor)
    {
        for (int i = 0; i < this._bursts.Length; i++)
        {
            ref var burst = ref this._bursts[i];
            if (!burst.Live)
            {
                continue;
            }

            burst.LifeTime -= factor;
            if (burst.LifeTime <= 0f)
            {
                burst.Live = false;
                this._liveCount--;
            }
        }
    }

    /// <inheritdoc />
    protected override bool HasActiveContent()
    {
        // The burst clock counts as well, so the effect lasts at least 20 frame units even with no
        // target.
        return this._headLife > 0f || this._sbumbLife > 0f || this._liveCount > 0;
    }

    /// <inheritdoc />
    protected override void OnDraw()
    {
        // Pins: flat trails, OneOneAdditive over the pin light.
        if (this.Batch.Begin(this._pinTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            for (int i = 0; i < this._pins.Length; i++)
            {
                if (!this._pins[i].Live)
                {
                    continue;
                }

                var trail = this._pinTrails[i];
                // Each live pin's trail is tinted by its decaying light.
                this.Batch.AddTrail(
                    trail,
                    SourceQuadBatch.TrailFaces.Both,
                    this._pins[i].Light,
                    SourceQuadBatch.TrailShade.Flat,
                    trail.MaxTails - 1);
            }

            this.Batch.End();
        }

        // Wolf heads: the original and its copies, lit by the terrain light
        // raised by one.
        if (this._wolfRenderer is not null)
        {
            // Computed once at the head's position and reused for the copies. With no world or
            // terrain it falls back to zero, which gives plain one.
            var light = (this.World?.Terrain?.EvaluateTerrainLight(this._headPosition.X, this._headPosition.Y) ?? Vector3.Zero) + Vector3.One;

            if (this._headLife > 0f)
            {
                // Drawn with the fixed _angle, not the random spawn angle.
                this._wolfRenderer.DrawInstance(this._headPosition, ToRadians(this._angle), this._headScale, light);
            }

            for (int i = 0; i < this._copies.Length; i++)
            {
                if (!this._copies[i].Live)
                {
                    continue;
                }

                ref var copy = ref this._copies[i];
                this._wolfRenderer.DrawInstance(copy.Position, copy.AngleRadians, copy.Scale, light);
            }
        }

        // The bursts: a four-frame strip over the target.
        if (this._sbumbTexture is not null &&
            this.Batch.Begin(this._sbumbTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearWrap))
        {
            // The texture holds four frames side by side, so one frame is a quarter of its width.
            float width = this._sbumbTexture.Width * 0.25f;
            float height = this._sbumbTexture.Height;

            for (int i = 0; i < this._bursts.Length; i++)
            {
                if (!this._bursts[i].Live)
                {
                    continue;
                }

                ref var burst = ref this._bursts[i];

                // The frame counts up as the burst burns away.
                int frame = (int)(4f - burst.LifeTime);

                // LifeTime 2.5 gives frame 1, whose region starts at 0.255 and spans 0.24, inside
                // its quarter of the strip.
                this.Batch.AddSpriteRegion(
                    burst.Position,
                    width * burst.Scale,
                    height * burst.Scale,
                    Vector3.One,
                    0f,
                    ((frame % 4) * 0.25f) + 0.005f,
                    0f,
                    0.24f,
                    1f);
            }

            this.Batch.End();
        }
    }

    private static Vector3 ToRadians(Vector3 deg)
    {
        return new Vector3(
            MathHelper.ToRadians(deg.X),
            MathHelper.ToRadians(deg.Y),
            MathHelper.ToRadians(deg.Z));
    }

    /// <inheritdoc />
    protected override void DisposeEffect()
    {
        this._wolfRenderer?.Dispose();
        this._wolfRenderer = null;
    }

    /// <summary>
    /// One pooled pin: Forward and Velocity move it, Right and Up orient its trail ribbon, and
    /// Light fades that trail.
    /// </summary>
    private struct Pin
    {
        public bool Live;
        public Vector3 Position;
        public Vector3 Forward;
        public Vector3 Right;
        public Vector3 Up;
        public Vector3 Light;
        public float Velocity;
        public float LifeTime;
    }

    /// <summary>
    /// One pooled head copy, drawn at Position with AngleRadians and Scale and advanced by Step per
    /// frame unit.
    /// </summary>
    private struct Copy
    {
        public bool Live;
        public Vector3 Position;
        public Vector3 AngleRadians;
        public Vector3 Step;
        public float Scale;
        public float LifeTime;
    }

    /// <summary>
    /// One pooled burst; its LifeTime starts at 4 and also selects the sprite frame.
    /// </summary>
    private struct Burst
    {
        public bool Live;
        public Vector3 Position;
        public float Scale;
        public float LifeTime;
    }
}
