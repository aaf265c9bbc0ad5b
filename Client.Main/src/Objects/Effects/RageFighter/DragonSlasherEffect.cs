/*
 * Plays a skill effect tied to the caster's dragon kick action. An invisible dummy model, posed by
 * hand, supplies bone positions that wind trails follow, while bursts and sparks pop at the target
 * and a ring set flies toward it once at start. LoadEffectContent loads the assets, OnStart
 * resolves the target and reads the action's speed and key count, OnTick advances dummy, winds,
 * bursts, sparks and rings in that order, and OnDraw renders them. Winds and bursts sit in fixed
 * struct arrays with Live flags and running counts, which HasActiveContent reads to keep the
 * effect alive until every part has expired.
 */
using System;
using System.Threading.Tasks;
using Client.Data.BMD;
using Client.Main.Content;
using Client.Main.Controllers;
using Client.Main.Controls;
using Client.Main.Graphics;
using Client.Main.Models;
using Client.Main.Objects.Effects.Joints;
using Client.Main.Objects.Player;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using MUnique.OpenMU.Network.Packets.ServerToClient;

namespace Client.Main.Objects.Effects.RageFighter;

/// <summary>
/// Dragon Kick: while the caster plays the dragon kick action, wind trails follow the
/// <c>dragon_kick_dummy</c> model, energy bursts and sparks appear at the target, and a ring
/// set is sent towards the target.
/// </summary>
internal sealed class DragonSlasherEffect : SourceSkillEffectBase
{
    private const string DummyPath = "Effect/dragon_kick_dummy.bmd";
    private const string WindTexturePath = "Effect/ground_wind.jpg";
    private const string EnergyTexturePath = "Effect/Thunder01.jpg";
    private const string MegaTexturePath = "Effect/lighting_mega01.jpg";
    private const string AttackSoundPath = "Sound/Ragefighter/Rage_Dragonkick_Att.wav";
    /// <summary>
    /// Shared tint for wind trails and burst kinds 0, 2 and 3; kind 1 uses it scaled by its alpha.
    /// </summary>
    private static readonly Vector3 KickLight = new(0.7f, 0.7f, 1f);
    /// <summary>
    /// Upper cap on the dummy frame sampled for wind positions, just under 18, where the dummy
    /// stops animating.
    /// </summary>
    private const float DummyFrozenFrame = 17.99f;
    /// <summary>
    /// Ticks to wait for the caster to enter the dragon kick action before the dummy is killed
    /// without it ever having been seen.
    /// </summary>
    private const float ActionWaitTicks = 14f;
    /// <summary>
    /// Number of wind subtypes; it sizes the per-tick position cache, and SpawnWind drops any
    /// subtype at or above it.
    /// </summary>
    private const int MaxWindSlots = 16;
    private readonly ushort _targetId;
    private WalkerObject _target;
    private SourceModelRenderer _dummyRenderer;
    private Texture2D _windTexture;
    private Texture2D _energyTexture;
    private Texture2D _megaTexture;
    private Texture2D _spark1Texture;
    private bool _seenAction;
    private float _waitTicks;
    private float _dummyVelocity;
    private float _dummyFrame;
    private float _subTypeFrameStep;
    /// <summary>
    /// Fallback play speed, kept when the action is missing or its PlaySpeed is not positive.
    /// </summary>
    private float _playSpeed = 0.4f;
    /// <summary>
    /// int.MaxValue means "no limit": without action data, the frame &gt; _actionKeys check in
    /// TickDummy can never fire.
    /// </summary>
    private int _actionKeys = int.MaxValue;
    private bool _dummyLive = true;
    private bool _dummyAnimating = true;
    private float _dummyLife = 200f;
    private Vector3 _dummyPosition;
    private Vector3 _dummyAngle;
    private int _windCount;
    private int _burstCount;
    /// <summary>
    /// Wind slots and trails share indexes, so wind i always draws with _windTrails[i].
    /// </summary>
    private readonly Wind[] _winds = new Wind[32];
    private readonly SourceTrail[] _windTrails = new SourceTrail[32];
    private readonly Vector3[] _windPositions = new Vector3[MaxWindSlots];
    private readonly bool[] _windValid = new bool[MaxWindSlots];
    /// <summary>
    /// SpawnBurst takes the first free slot and silently drops the burst when all 256 are live.
    /// </summary>
    private readonly Burst[] _bursts = new Burst[256];
    private readonly SourceSparkPool _sparks = new(0, 192);
    private readonly SourceMultiShotPool _rings = new(1);

    public DragonSlasherEffect(WalkerObject caster, ushort targetId)
        : base(caster, 0, 0, 512)
    {
        // Drops the top bit of the id, so 0x8005 becomes 0x0005; an id of 0 is treated as no
        // target in OnStart.
        _targetId = (ushort)(targetId & 0x7FFF);
    }

    protected override async Task LoadEffectContent()
    {
        if (await BMDLoader.Instance.AssetExist(DummyPath))
        {
            // Animation speed 0 because the dummy is posed by sampling bones at _dummyFrame; if
            // the asset is absent or fails to load, _dummyRenderer stays null and winds fall back
            // to _dummyPosition.
            var dummy = new SourceModelRenderer(DummyPath, -2, -1, true) { AnimationSpeed = 0f };
            if (await dummy.LoadInto(this.World))
            {
                _dummyRenderer = dummy;
            }
        }

        await _rings.LoadAsync(this.World);
        _windTexture = await LoadTexture(WindTexturePath);
        _energyTexture = await LoadTexture(EnergyTexturePath);
        _megaTexture = await LoadTexture(MegaTexturePath);
        _spark1Texture = await LoadTexture("Effect/Spark03.jpg");
        await SoundController.Instance.PreloadSoundAsync(AttackSoundPath);
    }

    protected override void OnStart()
    {
        if (_targetId != 0 && this.World is WalkableWorldControl walkable && walkable.TryGetWalkerById(_targetId, out var target))
        {
            _target = target;
        }

        // The pattern skips a null caster, model or action table, and the length check keeps the
        // index in range.
        if (this.Caster is { Model.Actions: { } actions } && actions.Length > (int)PlayerAction.PlayerSkillDragonkick)
        {
            var action = actions[(int)PlayerAction.PlayerSkillDragonkick];
            if (action is not null)
            {
                if (action.PlaySpeed > 0)
                {
                    _playSpeed = action.PlaySpeed;
                }

                _actionKeys = action.NumAnimationKeys;
            }
        }

        // The dummy plays at twice the action speed: at the default 0.4 it advances 0.8 frames per
        // tick and reaches frame 18 after 22.5 ticks at factor 1.
        _dummyVelocity = _playSpeed * 2f;
        _dummyPosition = this.CasterPosition;
        _dummyAngle = this.OwnerAngleDegrees;
        // Clamped so a zero frame factor cannot divide by zero. At frameFactor 1 the cap
        // is 11 + 4 = 15 tails, or less if ScaledMaxTails(8) is smaller.
        var frameFactor = Math.Max(SourceJointMath.FrameFactor, 0.001f);
        var maxTails = Math.Min(SourceJointMath.ScaledMaxTails(8), (int)(11f / frameFactor) + 4);
        for (var i = 0; i < _windTrails.Length; i++)
        {
            _windTrails[i] = new SourceTrail(maxTails);
        }

        // The ring set is fired only if the target is alive at start; it keeps the caster's X and
        // Y rotation in degrees and swaps Z for the 2D angle from caster to target.
        if (this.TargetAlive)
        {
            var ringDirection = _dummyAngle;
            ringDirection.Z = SourceJointMath.CreateAngle2D(this.CasterPosition, _target.WorldPosition.Translation);
            _rings.SpawnSet(this.CasterPosition, ringDirection, new Vector3(0.8f, 0.9f, 1.6f));
        }
    }

    private Vector3 OwnerAngleDegrees => new(
        MathHelper.ToDegrees(this.Caster!.Angle.X),
        MathHelper.ToDegrees(this.Caster.Angle.Y),
        MathHelper.ToDegrees(this.Caster.Angle.Z));

    /// <summary>
    /// A null target, a disposed one, or one without a world counts as dead.
    /// </summary>
    private bool TargetAlive => _target is { Status: not Models.GameControlStatus.Disposed, World: not null };

    private bool InAction
    {
        get
        {
            var player = this.Caster as PlayerObject;
            return player is not null && player.CurrentAction == PlayerAction.PlayerSkillDragonkick;
        }
    }

    protected override void OnTick(float factor)
    {
        TickDummy(factor);
        TickWinds(factor);
        TickBursts(factor);
        _sparks.Move(factor, this.World?.Terrain);
        _rings.Move(factor);
    }

    private void TickDummy(float factor)
    {
        if (!_dummyLive)
        {
            return;
        }

        var frame = this.CasterFrame;
        // Outside the action, the dummy dies at once if the action was already seen (it has
        // ended), or after ActionWaitTicks if it never started.
        if (!this.InAction)
        {
            _waitTicks += factor;
            if (_seenAction || _waitTicks > ActionWaitTicks)
            {
                this.KillDummy();
            }

            return;
        }

        _seenAction = true;
        if (frame > _actionKeys)
        {
            this.KillDummy();
            return;
        }

        // Winds are sampled only while the caster frame is strictly between 4 and 5. With play
        // speed 0.4: sampleCount 8, step 0.4 at factor 1, increment 0.05, so samples walk from
        // frame − 0.4 toward the current frame. _subTypeFrameStep is always 2 × increment (0.1
        // here), because velocity is twice play speed.
        if (frame > 4 && frame < 5 && this.Caster is PlayerObject player)
        {
            var sampleCount = _dummyVelocity * 10f;
            var step = _playSpeed * factor;
            var increment = step / sampleCount;
            var sampleFrame = frame - step;
            _subTypeFrameStep = increment * (_dummyVelocity / _playSpeed);
            // Shifts the bone's world position by the gap between the stored dummy position and
            // the player's current position.
            var local = Matrix.CreateTranslation(_dummyPosition - player.WorldPosition.Translation);
            for (var i = 0; i < sampleCount; i++)
            {
                // Sample i becomes wind subtype i, so above 16 samples (play speed over 0.8) the
                // extra subtypes are dropped by SpawnWind.
                if (player.TryComputeBoneAt((int)player.CurrentAction, sampleFrame, 1, out var bone) && FpsCheck(1, factor))
                {
                    this.SpawnWind((bone * player.WorldPosition * local).Translation, _dummyAngle, i);
                }

                sampleFrame += increment;
            }
        }

        // While the target lives, bursts spawn every tick after frame 5 and the dummy keeps
        // following the caster's position and facing.
        if (this.TargetAlive)
        {
            if (frame > 5)
            {
                this.SpawnBursts(_target.WorldPosition.Translation, factor);
            }

            _dummyAngle = this.OwnerAngleDegrees;
            _dummyPosition = this.CasterPosition;
            if (frame > 8)
            {
                _dummyLife = 150f;
            }

            // Checked after the reset above, so it matches on every tick with frame past 8; before
            // that, only while the countdown from 200 sits in [150, 151).
            if ((int)_dummyLife == 150)
            {
                SoundController.Instance.PlayBufferSingleChannel(AttackSoundPath);
            }
        }

        // At frame 18 or later the dummy is pinned at 19 and stops; wind sampling is still capped
        // at DummyFrozenFrame.
        if (_dummyAnimating)
        {
            _dummyFrame += _dummyVelocity * factor;
            if (_dummyFrame >= 18f)
            {
                _dummyFrame = 19f;
                _dummyAnimating = false;
            }
        }

        // While the target lives and frame is past 8, the reset to 150 keeps this countdown from
        // reaching zero.
        _dummyLife -= factor;
        if (_dummyLife <= 0f)
        {
            this.KillDummy();
        }
    }

    /// <summary>
    /// Ends the dummy and clears every wind at once; bursts, sparks and rings keep running on their
    /// own lifetimes.
    /// </summary>
    private void KillDummy()
    {
        _dummyLive = false;
        for (var i = 0; i < _winds.Length; i++)
        {
            _winds[i].Live = false;
        }

        _windCount = 0;
    }

    /// <summary>
    /// Claims the first free wind slot, resets its paired trail and seeds it with the spawn point;
    /// when all 32 slots are live the wind is lost without error.
    /// </summary>
    private void SpawnWind(Vector3 position, Vector3 angleDeg, int subType)
    {
        if (subType >= MaxWindSlots)
        {
            return;
        }

        for (var i = 0; i < _winds.Length; i++)
        {
            ref var w = ref _winds[i];
            if (w.Live)
            {
                continue;
            }

            w.Live = true;
            w.SubType = subType;
            w.Light = 1f;
            w.LifeTime = 10f;
            w.MaxTails = SourceJointMath.ScaledMaxTails(8);
            SourceJointMath.AngleBasis(angleDeg, out w.Right, out _, out w.Up);
            var trail = _windTrails[i];
            trail.Reset(w.MaxTails);
            trail.Push(position, w.Right, w.Up, 150f);
            _windCount++;
            return;
        }
    }

    /// <summary>
    /// Each subtype's position is computed once per tick and cached in _windPositions, so winds
    /// sharing a subtype reuse it. Subtype sub samples the dummy at _dummyFrame + sub ×
    /// _subTypeFrameStep, capped at 17.99: at frame 10 with step 0.1, subtype 3 samples frame 10.3.
    /// </summary>
    private void TickWinds(float factor)
    {
        if (_windCount == 0)
        {
            return;
        }

        Array.Clear(_windValid);
        // The renderer's bone lookup takes radians, while the dummy angle is stored in degrees.
        var angle = ToRadians(_dummyAngle);
        // Pow keeps the decay frame-rate independent: light falls to 0.7 over one tick at factor 1
        // and to 0.49 over a factor-2 tick.
        var fade = MathF.Pow(0.7f, factor);
        for (var i = 0; i < _winds.Length; i++)
        {
            ref var w = ref _winds[i];
            if (!w.Live)
            {
                continue;
            }

            var sub = w.SubType;
            if (!_windValid[sub])
            {
                var frame = MathF.Min(_dummyFrame + (sub * _subTypeFrameStep), DummyFrozenFrame);
                if (_dummyRenderer is null
                    || !_dummyRenderer.TryGetInstanceBoneAt(frame, 2, _dummyPosition, angle, 1f, out _windPositions[sub]))
                {
                    _windPositions[sub] = _dummyPosition;
                }

                // The position is rebuilt from the bone every tick, so this is a lift of 20 above
                // the bone, not a climb that builds up.
                _windPositions[sub].Z += 20f;
                _windValid[sub] = true;
            }

            w.Light *= fade;
            _windTrails[i].Push(_windPositions[sub], w.Right, w.Up, 150f);
            // Each wind lives 10 ticks from spawn, pushing one trail point per tick.
            w.LifeTime -= factor;
            if (w.LifeTime < 0)
            {
                w.Live = false;
                _windCount--;
            }
        }
    }

    /// <summary>
    /// Runs two passes, each restarting 30 above the target and climbing over four steps. scaleBase
    /// spans 1.35 to 2.403 ((50..89) × 0.01 × 2.7); kind 0 scales it by 0.6..1.3, and kinds 2 and 3
    /// use 1 ± 0.01 from the time-based pulse.
    /// </summary>
    private void SpawnBursts(Vector3 target, float factor)
    {
        for (var tap = 0; tap < 2; tap++)
        {
            var pulse = MathF.Sin((float)(FPSCounter.Instance.WorldTime * 0.002)) * 0.2f;
            var position = target;
            position.Z += 30f;
            var scaleBase = (MuGame.Random.Next(40) + 50) * 0.01f * 1.5f * 1.8f;
            for (var i = 0; i < 4; i++)
            {
                if (FpsCheck(1, factor))
                {
                    this.SpawnBurst(0, position, scaleBase * (MuGame.Random.Next(8) + 6) * 0.1f);
                }

                if (FpsCheck(1, factor))
                {
                    this.SpawnBurst(1, position, scaleBase * 0.9f);
                }

                if (FpsCheck(1, factor))
                {
                    this.SpawnBurst(2, position, 1f + (pulse * 0.05f));
                }

                if (FpsCheck(1, factor))
                {
                    this.SpawnBurst(3, position, 1f + (pulse * 0.05f));
                }

                // Odd steps also try a spark, then move by +20..59, +10..39, +25..54; even steps
                // move by −10..−29, −10..19, +30..59.
                if (i % 2 != 0)
                {
                    if (FpsCheck(1, factor))
                    {
                        _sparks.SpawnSpark(position, _dummyAngle, 13, 0f);
                    }

                    position += new Vector3(MuGame.Random.Next(40) + 20f,
                        MuGame.Random.Next(30) + 10f,
                        MuGame.Random.Next(30) + 25f);
                }
                else
                {
                    position += new Vector3(-MuGame.Random.Next(20) - 10f,
                        MuGame.Random.Next(30) - 10f,
                        MuGame.Random.Next(30) + 30f);
                }
            }
        }
    }

    /// <summary>
    /// Kind 1 starts with zero light because TickBursts derives it from alpha; kinds 0 and 1 get a
    /// random 0..359 rotation; kind 3 lives 10 ticks, the others 5.
    /// </summary>
    private void SpawnBurst(int kind, Vector3 position, float scale)
    {
        for (var i = 0; i < _bursts.Length; i++)
        {
            ref var b = ref _bursts[i];
            if (b.Live)
            {
                continue;
            }

            b.Live = true;
            b.Kind = kind;
            b.Position = position;
            b.Scale = scale;
            b.Alpha = 1f;
            b.Light = kind == 1 ? Vector3.Zero : KickLight;
            b.Rotation = kind <= 1 ? MuGame.Random.Next(360) : 0f;
            b.LifeTime = kind == 3 ? 10f : 5f;
            _burstCount++;
            return;
        }
    }

    /// <summary>
    /// LifeTime is charged before the per-kind update, and the update is skipped on the tick a
    /// burst expires. At factor 1, kind 1 dies of lifetime after 5 ticks with alpha still at 0.4.
    /// Kind 3 drops from about 1 to 0.5 and then to 0, dying at tick 2 despite its 10-tick life.
    /// </summary>
    private void TickBursts(float factor)
    {
        if (_burstCount == 0)
        {
            return;
        }

        var fade = MathF.Pow(0.8f, factor);
        for (var i = 0; i < _bursts.Length; i++)
        {
            ref var b = ref _bursts[i];
            if (!b.Live)
            {
                continue;
            }

            b.LifeTime -= factor;
            var kill = b.LifeTime <= 0;
            if (!kill)
            {
                switch (b.Kind)
                {
                    case 0:
                        b.Rotation += 20f * factor;
                        // A fixed 3% per call, not scaled by factor, unlike the kind 2 fade.
                        b.Light *= 0.97f;
                        break;
                    case 1:
                        b.Alpha -= factor * 0.15f;
                        if (b.Alpha < 0.1f)
                        {
                            kill = true;
                        }

                        b.Light = KickLight * b.Alpha;
                        break;
                    case 2:
                        b.Scale *= fade;
                        break;
                    default:
                        b.Scale -= factor * 0.5f;
                        if (b.Scale < 0.2f)
                        {
                            kill = true;
                        }

                        break;
                }
            }

            if (kill)
            {
                b.Live = false;
                _burstCount--;
            }
        }
    }

    /// <summary>
    /// The effect stays alive while the dummy, any wind, burst, spark or ring is still live.
    /// </summary>
    protected override bool HasActiveContent() => _dummyLive || _windCount > 0 || _burstCount > 0 || _sparks.HasLive || _rings.HasLive;

    /// <summary>
    /// Draw order: wind trails in one additive batch, then rings, then bursts in three batches
    /// grouped by texture, then sparks. Kinds 2 and 3 share the spark texture with the spark pool.
    /// </summary>
    protected override void OnDraw()
    {
        if (_windCount > 0 && Batch.Begin(_windTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            for (var i = 0; i < _winds.Length; i++)
            {
                ref var w = ref _winds[i];
                if (w.Live)
                {
                    Batch.AddTrail(_windTrails[i], SourceQuadBatch.TrailFaces.Two, KickLight * w.Light,
                        SourceQuadBatch.TrailShade.Flat, w.MaxTails - 1, 0f, false, 0f, 0);
                }
            }

            Batch.End();
        }

        _rings.Draw(this.LastGameTime);
        if (_burstCount > 0)
        {
            this.DrawBursts(_energyTexture, 0, 0, SamplerState.LinearWrap);
            this.DrawBursts(_megaTexture, 1, 1, SamplerState.LinearWrap);
            this.DrawBursts(_spark1Texture, 2, 3, SamplerState.LinearClamp);
        }

        _sparks.DrawSparks(Batch, _spark1Texture);
    }

    /// <summary>
    /// Draws the live bursts whose kind lies in the inclusive range; it draws nothing if the
    /// texture failed to load or the batch would not begin.
    /// </summary>
    private void DrawBursts(Texture2D texture, int firstKind, int lastKind, SamplerState sampler)
    {
        if (texture is null || !Batch.Begin(texture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, sampler))
        {
            return;
        }

        for (var i = 0; i < _bursts.Length; i++)
        {
            ref var b = ref _bursts[i];
            if (b.Live && b.Kind >= firstKind && b.Kind <= lastKind)
            {
                Batch.AddSprite(b.Position, b.Scale, b.Light, b.Rotation);
            }
        }

        Batch.End();
    }

    private static Vector3 ToRadians(Vector3 deg)
        => new(MathHelper.ToRadians(deg.X), MathHelper.ToRadians(deg.Y), MathHelper.ToRadians(deg.Z));

    /// <summary>
    /// Releases the dummy renderer, if one was loaded, and the ring pool.
    /// </summary>
    protected override void DisposeEffect()
    {
        _dummyRenderer?.Dispose();
        _rings.Dispose();
    }

    /// <summary>
    /// Burst state, mutated in place through ref locals so the array slot itself changes.
    /// </summary>
    private struct Burst
    {
        public bool Live;
        public int Kind;          // 0 energy, 1 mega, 2 / 3 spark
        public Vector3 Position;
        public Vector3 Light;
        public float Scale;
        public float Rotation;
        public float Alpha;
        public float LifeTime;
    }

    /// <summary>
    /// Wind state; its trail points live in the matching _windTrails slot, and SubType selects the
    /// cached dummy position it follows.
    /// </summary>
    private struct Wind
    {
        public bool Live;
        public int SubType;
        public Vector3 Right;
        public Vector3 Up;
        public float Light;
        public float LifeTime;
        public int MaxTails;
    }
}
