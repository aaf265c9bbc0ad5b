namespace Client.Main.Objects.Effects.RageFighter;

using System;
using System.Threading.Tasks;
using Client.Main.Content;
using Client.Main.Controllers;
using Client.Main.Graphics;
using Client.Main.Models;
using Client.Main.Objects;
using Client.Main.Objects.Effects.Joints;
using Client.Main.Objects.Player;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

/// <summary>
/// Dragon Roar. While the swing plays, lava streams from both hands. Later the ground shakes
/// and a crack opens toward the target point, with a shockwave off the body, a growing ground
/// ring, fire bursts, sparks and a red flare.
/// Each lava strand is a trail seeded on its hand's bone; the bone is recomputed every tick
/// from the owner's current clip.
/// </summary>
internal sealed class DragonRoarEffect : SourceSkillEffectBase
{
    private const string ShockWavePath = "Effect/shockwave01.bmd";
    private const string GroundWavePath = "Effect/shockwave_ground01.bmd";
    private const string CrackPath = "Effect/knight_plancrack_dragon.bmd";
    private const string LavaTexturePath = "Effect/Lava.jpg";
    private const string Damage2TexturePath = "Effect/Damage2.jpg";
    private const string KWave2TexturePath = "Effect/Kwave2.jpg";
    private const string RedLightTexturePath = "Effect/flare01_red.jpg";
    private const int LeftHandBone = 36;
    private const int RightHandBone = 28;
    private const int MaxLagSlots = 14;
    private const float ActionWaitTicks = 14f;

    private readonly Vector3? _targetPosition;
    private SourceModelRenderer? _shockRenderer;       // the body shockwave, expanding mesh
    private SourceModelRenderer? _groundRenderer;      // the flat ground ring, expanding mesh
    private SourceModelRenderer? _crackMarkRenderer;   // the static crack
    private SourceModelRenderer? _crackLineRenderer;   // the fissures
    private Texture2D? _lavaTexture;
    private Texture2D? _redLightTexture;
    private Texture2D? _hik1Texture;
    private Texture2D? _lichTexture;
    private Texture2D? _hik3Texture;
    private Texture2D? _sparkTexture;

    private Vector3 _origin;
    private Vector3 _originAngle;
    private bool _seenAction;
    private float _waitTicks;
    private int _lavaCount;

    private float _playSpeed = 0.3f;        // the owner's swing clip speed
    private int _actionKeys = int.MaxValue; // the owner's swing clip key count — the animation frames the burst runs over

    private readonly Lava[] _lavas = new Lava[72];
    private readonly SourceTrail[] _lavaTrails = new SourceTrail[72];

    private bool _lavaLive = true;
    private float _lavaLife = 999f;
    private float _blowLife = 50f;          // the crack countdown
    private int _blowMark = -1;

    private bool _shockLive;
    private Vector3 _shockPosition;
    private Vector3 _shockLight;
    private float _shockScale;
    private float _shockLife;

    private bool _groundLive;
    private Vector3 _groundLight;
    private float _groundScale;
    private float _groundLife;

    private bool _crackLive;
    private bool _crackAnimating;
    private Vector3 _crackPosition;
    private Vector3 _crackAngle;
    private float _crackFrame;
    private float _crackLife;
    private float _crackAlpha;

    private Vector3 _redLightPosition;
    private float _redLightLife;
    private float _redLightRotation;

    /// <summary>
    /// Lagged joint position per strand subtype (0–6 left hand, 7–13 right hand),
    /// recomputed each tick from the owner's clip. Reused between ticks, valid flagged per tick.
    /// </summary>
    private readonly Vector3[] _lagPositions = new Vector3[MaxLagSlots];
    private readonly bool[] _lagValid = new bool[MaxLagSlots];
    private readonly SourceHikFirePool _fires = new(192);
    private readonly SourceSparkPool _sparks = new(0, 224);

    /// <summary>Initializes a new instance of the <see cref="DragonRoarEffect"/> class.</summary>
    /// <param name="caster">The casting player.</param>
    /// <param name="targetPosition">World position of the cast target; <c>null</c> for a self-cast Dragon Roar.</param>
    public DragonRoarEffect(WalkerObject caster, Vector3? targetPosition)
        : base(caster, 0f, 0f, 512)
    {
        this._targetPosition = targetPosition;
    }

    /// <inheritdoc />
    protected override async Task LoadEffectContent()
    {
        this._shockRenderer = await this.LoadModel(ShockWavePath, -2, -1);
        this._groundRenderer = await this.LoadModel(GroundWavePath, -2, -1);
        // The same model is loaded twice with different mesh masks so each set gets its own tint
        // in OnDraw.
        this._crackMarkRenderer = await this.LoadMasked(CrackPath, 5);
        this._crackLineRenderer = await this.LoadMasked(CrackPath, 2);

        // One shared texture over every mesh of each wave model.
        if (this._shockRenderer is not null)
        {
            // The waves are only scaled, never animated.
            this._shockRenderer.AnimationSpeed = 0f;
            this._shockRenderer.OverrideAllTextures(await LoadTexture(Damage2TexturePath));
        }

        if (this._groundRenderer is not null)
        {
            this._groundRenderer.AnimationSpeed = 0f;
            this._groundRenderer.OverrideAllTextures(await LoadTexture(KWave2TexturePath));
        }

        this._lavaTexture = await LoadTexture(LavaTexturePath);
        this._redLightTexture = await LoadTexture(RedLightTexturePath);
        this._hik1Texture = await LoadTexture("Effect/firehik01.jpg");
        this._lichTexture = await LoadTexture("Effect/firehik02.jpg");
        this._hik3Texture = await LoadTexture("Effect/firehik03.jpg");
        this._sparkTexture = await LoadTexture("Effect/Spark02.jpg");
    }

    private async Task<SourceModelRenderer?> LoadMasked(string path, int mask)
    {
        if (!await BMDLoader.Instance.AssetExist(path))
        {
            return null;
        }

        var renderer = new SourceModelRenderer(path, -2, -1, true)
        {
            VisibleMeshMask = mask,
            AnimationSpeed = 0f, // the crack clip is played explicitly
        };
        // A failed load yields null; the crack is only drawn when both renderers exist.
        return await renderer.LoadInto(this.World) ? renderer : null;
    }

    /// <inheritdoc />
    protected override void OnStart()
    {
        // Ground effects stay at the cast point even if the caster moves.
        this._origin = this.CasterPosition;
        this._originAngle = this.OwnerAngleDegrees;

        // The owner's swing clip: its speed and its key count, the frames the burst runs over.
        if (this.Caster is { Model: { Actions: { } actions } } && 253 < actions.Length
            && actions[253] is { } skillAction)
        {
            // A non-positive speed keeps 0.3, which matters because _shockLife divides by it.
            if (skillAction.PlaySpeed > 0)
            {
                this._playSpeed = skillAction.PlaySpeed;
            }

            this._actionKeys = skillAction.NumAnimationKeys;
        }

        // Slower loops sample fewer tails.
        int maxTails = Math.Min(SourceJointMath.ScaledMaxTails(10), (int)(11 / Math.Max(SourceJointMath.FrameFactor, 0.001f)) + 4);
        for (int i = 0; i < this._lavaTrails.Length; i++)
        {
            // Trail i belongs to lava slot i; both arrays are indexed together.
            this._lavaTrails[i] = new SourceTrail(maxTails);
        }
    }

    private Vector3 OwnerAngleDegrees =>
        new(MathHelper.ToDegrees(this.Caster!.Angle.X), MathHelper.ToDegrees(this.Caster.Angle.Y), MathHelper.ToDegrees(this.Caster.Angle.Z));

    /// <summary>True while the Dragon Roar swing is the player's current action.</summary>
    private bool InAction => this.Caster is PlayerObject { CurrentAction: PlayerAction.PlayerSkillDragonlore };

    private bool TryOwnerBoneAt(float frame, int bone, out Vector3 position)
    {
        if (this.Caster is PlayerObject player && player.TryComputeBoneAt((int)player.CurrentAction, frame, bone, out var world))
        {
            // The bone transform is model-relative; the player's world matrix makes it a world
            // position.
            position = (world * player.WorldPosition).Translation;
            return true;
        }

        position = default;
        return false;
    }

    /// <inheritdoc />
    protected override void OnTick(float factor)
    {
        // TickLavaJoints runs after TickLavaEffect, so a strand spawned this tick gets its lagged
        // point pushed and its life reduced in the same tick.
        this.TickLavaEffect(factor);
        this.TickBlow(factor);
        this.TickCrack(factor);
        this.TickWaves(factor);
        this.TickLavaJoints(factor);
        this._fires.Move(factor);
        this._sparks.Move(factor, this.World?.Terrain);

        if (this._redLightLife > 0)
        {
            this._redLightLife -= factor;
        }
    }

    /// <summary>
    /// The cast burst: while the swing plays it spews lava off both hands, and past frame 5
    /// it starts the shockwaves and the fire bursts.
    /// </summary>
    private void TickLavaEffect(float factor)
    {
        if (!this._lavaLive)
        {
            return;
        }

        float frame = this.CasterFrame;
        if (!this.InAction)
        {
            // Wait until the swing is seen and has ended — or, if it never plays, give up.
            this._waitTicks += factor;
            // Without a seen swing, the burst gives up after 14 ticks.
            if (this._seenAction || this._waitTicks > ActionWaitTicks)
            {
                this._lavaLive = false;
            }

            return;
        }

        this._seenAction = true;
        // With no action 253 found, _actionKeys stays at int.MaxValue and only the _lavaLife
        // countdown or the end of the swing stops the burst.
        if (frame > this._actionKeys)
        {
            this._lavaLive = false;
            return;
        }

        var originAngle = this.OwnerAngleDegrees;
        if (frame is > 2 and < 8 && FpsCheck(1, factor))
        {
            // Strands spread over the animation time since the last tick, alternating hands.
            float lavaCount = this._playSpeed * 10 * factor;
            // Each strand steps 1/(10·factor) frames; at 0.3 and factor 1 the strands sample
            // frames frame-0.3, frame-0.2 and frame-0.1, covering the time since the last tick.
            float lavaViewSpeed = this._playSpeed / lavaCount;
            float lavaPlayTime = frame - this._playSpeed;
            for (int i = 0; i < lavaCount; i++)
            {
                if (this.TryOwnerBoneAt(lavaPlayTime, LeftHandBone, out var left) && FpsCheck(1, factor))
                {
                    this.SpawnLava(left, originAngle, i);
                }

                if (this.TryOwnerBoneAt(lavaPlayTime, RightHandBone, out var right) && FpsCheck(1, factor))
                {
                    // Right-hand subtypes are offset by 7; SpawnLava drops any subtype of 14 or
                    // more.
                    this.SpawnLava(right, originAngle, 7 + i);
                }

                lavaPlayTime += lavaViewSpeed;
            }
        }

        // _lavaLife starts at 999; dropping it to 95 makes this branch run once, and since 95 > 80
        // the ground ring below starts in the same tick.
        if (frame > 5 && this._lavaLife > 100)
        {
            // The shockwave off the body with an orange light.
            this._shockLive = true;
            this._shockPosition = this.CasterPosition;
            this._shockLight = new Vector3(1, 0.12f, 0);
            this._shockScale = 1;
            this._shockLife = 5 / this._playSpeed;
            this._lavaLife = 95;
        }

        if (frame > 5 && this._lavaLife > 80)
        {
            // The ground ring with an orange light.
            this._groundLive = true;
            this._groundLight = new Vector3(1, 0.1f, 0);
            this._groundScale = 1;
            this._groundLife = 50;
            // Setting 80 makes this branch one-shot and starts the 80-tick countdown that ends the
            // burst.
            this._lavaLife = 80;
        }

        if (frame > 5)
        {
            // The fire bursts around the origin.
            float fireScale = (MuGame.Random.Next(5) + 18) * 0.1f;
            var position = this._origin;
            // Bursts rise 7 units per tick of countdown: life 80 gives Z+0, life 70 gives Z+70.
            position.Z += ((80 - this._lavaLife) * 10) - ((80 - this._lavaLife) * 3);
            this._fires.SpawnRandom(position, Vector3.One, fireScale, false, factor);
            float startZ = position.Z;
            var fireLight = new Vector3(0.5f);
            // i = 1, 3, 5, 7 gives Z rotations 45°, 135°, 225° and 315°.
            for (int i = 1; i < 8; i += 2)
            {
                var direction = new Vector3(MuGame.Random.Next(100) - 50, MuGame.Random.Next(100) - 50, 0);
                var rotation = new Vector3(MuGame.Random.Next(90), 0, 45f * i);
                // Offsets accumulate, so each burst steps further from the last.
                position += SourceJointMath.Rotate(direction, rotation);
                // The Z is pinned back so only X and Y wander.
                position.Z = startZ;
                if (FpsCheck(1, factor))
                {
                    this._fires.Spawn(0, position, fireLight, fireScale, false);
                }

                if (FpsCheck(1, factor))
                {
                    // The drifting embers over the fire, at Z 250.
                    this._sparks.SpawnSpark(new Vector3(position.X, position.Y, 250f), this._originAngle, 12, 1.5f);
                }
            }
        }

        this._lavaLife -= factor;
        if (this._lavaLife <= 0)
        {
            this._lavaLive = false;
        }
    }

    /// <summary>Starts a strand; <paramref name="subType"/> 0–13 picks its joint.</summary>
    private void SpawnLava(Vector3 position, Vector3 angleDeg, int subType)
    {
        // Subtypes index the 14-slot lag arrays, so larger values would overrun them.
        if (subType >= MaxLagSlots)
        {
            return;
        }

        for (int i = 0; i < this._lavas.Length; i++)
        {
            ref var lava = ref this._lavas[i];
            if (lava.Live)
            {
                continue;
            }

            lava.Live = true;
            lava.SubType = subType;
            lava.Light = 1;
            lava.Velocity = this._playSpeed;
            lava.LifeTime = 10;
            lava.MaxTails = SourceJointMath.ScaledMaxTails(10);
            // The basis is fixed from the owner's angle at spawn for the strand's whole life.
            SourceJointMath.AngleBasis(angleDeg, out lava.Right, out _, out lava.Up);
            var trail = this._lavaTrails[i];
            trail.Reset(lava.MaxTails);
            trail.Push(position, lava.Right, lava.Up, 20f);
            // _lavaCount must match the Live flags; tick and draw skip all strands when it is 0.
            this._lavaCount++;
            // One slot per call; if all 72 are live the strand is dropped.
            break;
        }
    }

    /// <summary>
    /// Per tick: each strand samples its hand's joint at the owner's animation time lagged by
    /// its subtype, its light falling by <c>pow(0.8f, factor)</c>, and tails age.
    /// </summary>
    private void TickLavaJoints(float factor)
    {
        if (this._lavaCount == 0)
        {
            return;
        }

        // Positions are cached per subtype per tick, so strands sharing a subtype compute the bone
        // only once.
        Array.Clear(this._lagValid);
        float frame = this.CasterFrame;
        // Raising to factor keeps the fade frame-rate independent: one tick at factor 2 gives
        // 0.64, the same as two ticks at 1.
        float lightStep = MathF.Pow(0.8f, factor);
        for (int i = 0; i < this._lavas.Length; i++)
        {
            ref var lava = ref this._lavas[i];
            if (!lava.Live)
            {
                continue;
            }

            int subType = lava.SubType;
            if (!this._lagValid[subType])
            {
                // Subtypes 7–13 lag like 0–6 but follow the right hand.
                int laggedType = subType >= 7 ? subType - 7 : subType;
                // Lag is (velocity·10 − laggedType)·0.1 frames; at velocity 0.3, subtype 0 samples
                // frame-0.3, subtype 3 the current frame and subtype 5 frame+0.2.
                float laggedNow = frame - (((lava.Velocity * 10) - laggedType) * 0.1f);
                if (!this.TryOwnerBoneAt(laggedNow, subType >= 7 ? RightHandBone : LeftHandBone, out this._lagPositions[subType]))
                {
                    // Fallback when the bone can't be computed from the clip.
                    this._lagPositions[subType] = this.GetCasterBonePosition(subType >= 7 ? RightHandBone : LeftHandBone, 100f);
                }

                this._lagValid[subType] = true;
            }

            lava.Light *= lightStep;
            this._lavaTrails[i].Push(this._lagPositions[subType], lava.Right, lava.Up, 20f);
            lava.LifeTime -= factor;
            // Strict less-than: a 10-tick life lasts 11 ticks at factor 1.
            if (lava.LifeTime < 0)
            {
                lava.Live = false;
                this._lavaCount--;
            }
        }
    }

    /// <summary>
    /// The deferred blow: the ground shakes, and at life 30 the crack opens 55 units from the
    /// origin toward the target.
    /// </summary>
    private void TickBlow(float factor)
    {
        if (this._blowLife <= 0)
        {
            return;
        }

        // Between life 35 and 15 the camera shakes by -0.4 to 0.3; any other tick passes 0.
        Camera.Instance.SetEarthQuake(this._blowLife <= 35 && this._blowLife >= 15
            ? (MuGame.Random.Next(8) - 4) * 0.1f
            : 0);
        int blowTime = (int)this._blowLife;
        // The crack opens on the first tick whose life floors to 30; _blowMark stops later ticks
        // in that same integer from reopening it. A null target (self-cast) never gets a crack or
        // flare.
        if (blowTime == 30 && this._blowMark != 30 && this._targetPosition is { } targetPosition)
        {
            var toTarget = targetPosition - this._origin;
            // A target at the origin leaves a zero vector, placing the crack on the origin.
            if (toTarget.LengthSquared() > 0)
            {
                toTarget.Normalize();
            }

            var position = this._origin + (toTarget * 55);
            this._crackLive = true;
            this._crackAnimating = true;
            this._crackFrame = 0;
            this._crackLife = 300;
            this._crackAlpha = 1;
            this._crackPosition = new Vector3(position.X, position.Y, this.TerrainHeight(position) + 10);
            // Yaw is random between 45° and 224°.
            this._crackAngle = new Vector3(this._originAngle.X, this._originAngle.Y, 45 + MuGame.Random.Next(180));

            // The red flare at the crack point.
            this._redLightPosition = position;
            this._redLightLife = 50;
            this._redLightRotation = this.OwnerAngleDegrees.X;
        }

        this._blowMark = blowTime;
        this._blowLife -= factor;
    }

    /// <summary>
    /// Advances the crack's mesh animation over its 10 frames, either stopping at the end or
    /// wrapping around.
    /// </summary>
    private void AdvanceCrack(float amount, bool stopAtEnd)
    {
        if (!this._crackAnimating)
        {
            return;
        }

        this._crackFrame += amount;
        if (this._crackFrame >= 10)
        {
            if (stopAtEnd)
            {
                this._crackFrame = 10;
                this._crackAnimating = false;
            }
            else
            {
                int stage = (int)this._crackFrame;
                this._crackFrame = (stage % 10) + (this._crackFrame - stage);
            }
        }
    }

    private void TickCrack(float factor)
    {
        if (!this._crackLive)
        {
            return;
        }

        // Each tick runs three advances totalling 0.65 frames: only a crossing of 10 in the middle
        // call stops the crack; one in the first or last call wraps it.
        this.AdvanceCrack(0.3f * factor, stopAtEnd: false);
        if (this._crackFrame is > 1 and < 6 && FpsCheck(1, factor))
        {
            // Sparks at Z 250 with the crack's angle.
            this._sparks.SpawnSpark(new Vector3(this._crackPosition.X, this._crackPosition.Y, 250f), this._crackAngle, 12, 1.5f);
        }

        // The crack's life is shortened to 80 once the first fissure is lit.
        if (this._crackFrame > 1 && this._crackLife > 80)
        {
            this._crackLife = 80;
        }

        // After 80 ticks at factor 1 the alpha is about 0.04.
        this._crackAlpha *= MathF.Pow(0.96f, factor);
        this.AdvanceCrack(0.3f * factor, stopAtEnd: true);
        this._crackLife -= factor;
        if (this._crackLife <= 0)
        {
            this._crackLive = false;
            return;
        }

        this.AdvanceCrack(0.05f * factor, stopAtEnd: false);
    }

    /// <summary>Body and ground shockwaves: growing scale, falling light, until each dies.</summary>
    private void TickWaves(float factor)
    {
        if (this._shockLive)
        {
            // Over a life of 5/0.3 ≈ 16.7 ticks the scale grows about 36-fold.
            this._shockScale *= MathF.Pow(1.24f, factor);
            // Z grows geometrically; a Z of 0 stays 0.
            this._shockPosition.Z *= MathF.Pow(1.19f, factor);
            this._shockLight *= 0.45f;
            // 0.45 per tick goes below 0.001 after 9 ticks; it is then zeroed.
            if (this._shockLight.X < 0.001f)
            {
                this._shockLight = Vector3.Zero;
            }

            this._shockLife -= factor;
            if (this._shockLife <= 0)
            {
                this._shockLive = false;
            }
        }

        if (this._groundLive)
        {
            // After 50 ticks the ring is about 9100 times its start scale.
            this._groundScale *= MathF.Pow(1.2f, factor);
            this._groundLight *= 0.9f;
            this._groundLife -= factor;
            if (this._groundLife <= 0)
            {
                this._groundLive = false;
            }
        }
    }

    /// <inheritdoc />
    protected override bool HasActiveContent() =>
        this._lavaLive || this._blowLife > 0 || this._crackLive || this._shockLive || this._groundLive
        || this._lavaCount > 0 || this._redLightLife > 0
        || this._fires.HasLive
        || this._sparks.HasLive;

    /// <inheritdoc />
    protected override void OnDraw()
    {
        // The red flare is an additive terrain decal.
        if (this._redLightLife > 0 && this.Batch.Begin(this._redLightTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            // Life 50 gives 0.5, fading to 0.
            var color = new Vector3(this._redLightLife * 0.01f);
            this.Batch.AddTerrainDecal(this.World?.Terrain, this._redLightPosition.X, this._redLightPosition.Y, 3, 3, color, this._redLightRotation, 1f, 5f);
            // A second identical additive decal doubles the flare's brightness.
            this.Batch.AddTerrainDecal(this.World?.Terrain, this._redLightPosition.X, this._redLightPosition.Y, 3, 3, color, this._redLightRotation, 1f, 5f);
            this.Batch.End();
        }

        // The lava strands.
        if (this._lavaCount > 0 && this.Batch.Begin(this._lavaTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            for (int i = 0; i < this._lavas.Length; i++)
            {
                ref var lava = ref this._lavas[i];
                if (lava.Live)
                {
                    this.Batch.AddTrail(this._lavaTrails[i], SourceQuadBatch.TrailFaces.Two, new Vector3(lava.Light), SourceQuadBatch.TrailShade.Flat, lava.MaxTails - 1, 0f, false, 0f, 0);
                }
            }

            this.Batch.End();
        }

        var ownerAngle = ToRadians(this._originAngle);

        // The wave light multipliers.
        if (this._shockLive)
        {
            this._shockRenderer?.DrawInstance(this._shockPosition, ownerAngle, this._shockScale, this._shockLight * 5, 1f, 1f);
        }

        if (this._groundLive)
        {
            this._groundRenderer?.DrawInstance(this._origin, ownerAngle, this._groundScale, this._groundLight * 6, 1f, 1f);
        }

        if (this._crackLive && this._crackMarkRenderer is not null && this._crackLineRenderer is not null)
        {
            // V scrolls with the world time, wrapping every 2000 ms.
            float animationFrame = MathF.Min(this._crackFrame, 9.99f);
            // World time in ms modulo 2000, scaled to a V offset from 0 to -0.1999.
            float scrollV = -(((long)FPSCounter.Instance.WorldTime) % 2000) * 0.0001f;
            var angle = ToRadians(this._crackAngle);
            this._crackMarkRenderer.ScrollV = scrollV;
            this._crackMarkRenderer.SetAnimationTime(animationFrame);
            this._crackMarkRenderer.Update(this.LastGameTime);
            this._crackMarkRenderer.DrawInstance(this._crackPosition, angle, 0.8f, new Vector3(1, 0.8f, 0.2f) * this._crackAlpha, 1f, 1f);
            this._crackLineRenderer.ScrollV = scrollV;
            this._crackLineRenderer.SetAnimationTime(animationFrame);
            this._crackLineRenderer.Update(this.LastGameTime);
            this._crackLineRenderer.DrawInstance(this._crackPosition, angle, 0.8f, new Vector3(1, 0.2f, 0.1f) * this._crackAlpha, 1f, 1f);
        }

        this._fires.Draw(this.Batch, this._hik1Texture, this._lichTexture, this._hik3Texture);
        this._sparks.DrawSparks(this.Batch, this._sparkTexture);
    }

    private static Vector3 ToRadians(Vector3 deg) => new(
        MathHelper.ToRadians(deg.X),
        MathHelper.ToRadians(deg.Y),
        MathHelper.ToRadians(deg.Z));

    /// <inheritdoc />
    protected override void DisposeEffect()
    {
        this._shockRenderer?.Dispose();
        this._groundRenderer?.Dispose();
        this._crackMarkRenderer?.Dispose();
        this._crackLineRenderer?.Dispose();
    }

    private struct Lava
    {
        public bool Live;
        public int SubType;
        public Vector3 Right;
        public Vector3 Up;
        public float Light;
        public float Velocity;
        public float LifeTime;
        public int MaxTails;
    }
}
