/*
 * Plays the Chain Drive skill visuals from fixed-size pools of ribbons, waves, wolf heads, hit
 * bursts and sprites. TickEffect watches the caster's animation frame and a countdown, and drops
 * new items into free pool slots. OnTick runs TickEffect first and then ages every pool, so an
 * item spawned in a tick also ages in that tick. OnDraw renders the live entries with the loaded
 * meshes and additive textures. One shared live counter goes up on every spawn and down on every
 * expiry, and it keeps the effect active after the countdown ends until everything has faded.
 */
using Client.Data.BMD;
using Client.Main.Controllers;
using Client.Main.Controls;
using Client.Main.Graphics;
using Client.Main.Objects;
using Client.Main.Objects.Effects;
using Client.Main.Objects.Effects.Joints;
using Client.Main.Objects.Player;
using Client.Main.Models;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Threading.Tasks;

namespace Client.Main.Objects.Effects.RageFighter
{
    /// <summary>
    /// Chain Drive skill effect: a ribbon glow on the caster's weapon, shockwaves and spin waves
    /// around the caster, wolf heads, and damage and ring sprites on the struck target.
    /// </summary>
    internal sealed class ChainDriveEffect : SourceSkillEffectBase
    {
        /// <summary>
        /// Asset paths used by LoadEffectContent. The attack sound is preloaded there and played on
        /// each target hit in TickEffect.
        /// </summary>
        private const string ShockWave1Path = "Effect/shockwave01.bmd";
        private const string ShockWave2Path = "Effect/shockwave02.bmd";
        private const string SpinPath = "Effect/shockwave_spin01.bmd";
        private const string WolfHead2Path = "Effect/wolf_head_effect2.bmd";
        private const string RibbonTexturePath = "Effect/!SwordEff.jpg";
        private const string DamageTexturePath = "Effect/Damage1.jpg";
        private const string RingTexturePath = "Effect/ring.jpg";
        private const string AttackSoundPath = "Sound/Ragefighter/Rage_Giantswing_Att.wav";

        /// <summary>
        /// Kind ids stored in Wave.Kind. TickWaves and OnDraw test only for the two shockwave
        /// kinds, and every other kind falls to their default branch as a spin wave.
        /// </summary>
        private const int WaveShock1 = 0;
        private const int WaveShock2 = 1;
        private const int WaveSpin0 = 2;
        private const int WaveSpin1 = 3;

        // ---- Shared sub-effects ------------------------------------------------------
        private struct Ribbon { public bool Live; public Vector3 Right; public Vector3 Up; public float LifeTime; public int MaxTails; }
        /// <summary>
        /// Angle is in degrees and is converted only at draw time. Drift is subtracted from
        /// Position each tick and only the two shockwave kinds set it to a non-zero value.
        /// </summary>
        private struct Wave { public bool Live; public int Kind; public Vector3 Position; public Vector3 Angle; public Vector3 Light; public Vector3 Drift; public float Scale, LifeTime; }
        private struct Wolf { public bool Live; public int SubType; public Vector3 Position; public Vector3 Angle; public Vector3 Step; public float Scale, LifeTime; }
        private struct Particle { public bool Live; public Vector3 Position; public Vector3 Light; public float Scale, LifeTime; }
        /// <summary>
        /// Ring picks the burst type: true scatters ring sprites around the stored hit point, and
        /// false emits damage sprites around the target's current position.
        /// </summary>
        private struct TargetFx { public bool Live; public bool Ring; public Vector3 Position; public float LifeTime; }

        /// <summary>
        /// Number of live entries across every pool. Each Spawn method increments it once per slot
        /// it fills and each Tick method decrements it once per expiry, so the two must stay paired
        /// or HasActiveContent will end the effect too early or never.
        /// </summary>
        private int _liveCount;
        /// <summary>
        /// Indexed in step with _ribbonTrails: ribbon i draws and extends trail i.
        /// </summary>
        private readonly Ribbon[] _ribbons = new Ribbon[16];
        private readonly SourceTrail[] _ribbonTrails = new SourceTrail[16];
        /// <summary>
        /// When a pool has no free slot, its Spawn method returns without placing anything, so
        /// extra spawns are dropped silently.
        /// </summary>
        private readonly Wave[] _waves = new Wave[72];
        private readonly Wolf[] _wolves = new Wolf[64];
        private readonly TargetFx[] _targetFx = new TargetFx[4];
        private readonly Particle[] _damages = new Particle[16];
        private readonly Particle[] _rings = new Particle[24];

        // ---- Skill driver state ------------------------------------------------------
        private readonly ushort _targetId;
        private WalkerObject _target;
        /// <summary>
        /// Countdown for the skill driver. It starts at 200, and the hit stages set it to 45 and
        /// then 20, which also stops each stage from repeating once it has hit.
        /// </summary>
        private float _life = 200f;

        /// <summary>
        /// Default used when action 249 is missing or has no positive speed. At 0.4 a wolf lives 4
        /// / 0.4 = 10 and a spin wave lives 8 / 0.4 = 20.
        /// </summary>
        private float _playSpeed = 0.4f;
        /// <summary>
        /// With no action 249 this stays at int.MaxValue, so the frame check never ends the effect
        /// and only the _life countdown does.
        /// </summary>
        private int _actionKeys = int.MaxValue;

        private SourceModelRenderer _shock1Renderer;
        private SourceModelRenderer _shock2Renderer;
        private SourceModelRenderer _spinRenderer;
        private SourceModelRenderer _wolfRenderer;
        private Texture2D _ribbonTexture;
        private Texture2D _damageTexture;
        private Texture2D _ringTexture;

        private static readonly Vector3 RibbonLight = new(0.6f, 0.6f, 1f);
        /// <summary>
        /// Scaled down to (0.12, 0.12, 0.18), so every wolf head is drawn dim with a blue tint
        /// regardless of its subtype.
        /// </summary>
        private static readonly Vector3 WolfBodyLight = new Vector3(0.4f, 0.4f, 0.6f) * 0.3f;

        /// <param name="caster">The casting character.</param>
        /// <param name="targetId">The struck enemy; <c>0</c> when there is none.</param>
        public ChainDriveEffect(WalkerObject caster, ushort targetId) : base(caster, 0f, 0f, 512)
        {
            // Clears bit 15 before the id is stored, e.g. 0x8005 becomes 5. An id that becomes 0
            // is treated as no target in OnStart.
            _targetId = (ushort)(targetId & 32767);
        }

        /// <summary>
        /// Loads every mesh and texture the draw pass uses. A renderer may come back null, and
        /// OnDraw checks for that before drawing.
        /// </summary>
        protected override async Task LoadEffectContent()
        {
            // Static meshes are held on their first frame.
            _shock1Renderer = await LoadStatic(ShockWave1Path);
            _shock2Renderer = await LoadStatic(ShockWave2Path);
            _spinRenderer = await LoadStatic(SpinPath);
            _wolfRenderer = await LoadStatic(WolfHead2Path);
            _ribbonTexture = await LoadTexture(RibbonTexturePath);
            _damageTexture = await LoadTexture(DamageTexturePath);
            _ringTexture = await LoadTexture(RingTexturePath);

            await SoundController.Instance.PreloadSoundAsync(AttackSoundPath);
        }

        /// <summary>
        /// Loads a model and freezes its animation so it renders as a static mesh. A null result is
        /// passed through to the caller.
        /// </summary>
        private async Task<SourceModelRenderer> LoadStatic(string path)
        {
            var renderer = await LoadModel(path, -2, -1);
            if (renderer != null) renderer.AnimationSpeed = 0f;
            return renderer;
        }

        /// <summary>
        /// Resolves the target once by id and reads the timing of action 249. _target stays null
        /// when the id is 0 or the world has no walker with that id.
        /// </summary>
        protected override void OnStart()
        {
            if (_targetId != 0
                && World is WalkableWorldControl walkableWorld
                && walkableWorld.TryGetWalkerById(_targetId, out var target))
            {
                _target = target;
            }

            // Action 249 drives the play speed and the length of the effect.
            if (Caster is ModelObject caster
                && caster.Model?.Actions is { } actions
                && 249 < actions.Length
                && actions[249] is { } action)
            {
                // A speed of zero or less is ignored so the divisions by _playSpeed in wave and
                // wolf lifetimes never divide by zero.
                if (action.PlaySpeed > 0f) _playSpeed = action.PlaySpeed;
                _actionKeys = action.NumAnimationKeys;
            }

            // Clamped to 0.001 so the division below cannot divide by zero.
            float frameFactor = MathF.Max(SourceJointMath.FrameFactor, 0.001f);
            // Trail length is the smaller of the scaled cap and 11 / frameFactor + 4. For example,
            // a frameFactor of 1 gives 15, and 0.5 gives 26.
            int tailCount = Math.Min(SourceJointMath.ScaledMaxTails(50), (int)(11f / frameFactor) + 4);
            // Iterating the span by ref writes each new SourceTrail back into the array slot
            // instead of into a copy.
            foreach (ref var ribbon in _ribbonTrails.AsSpan())
                ribbon = new SourceTrail(tailCount);
        }

        // =============================== Sub-effect pools ==========================

        private Vector3 OwnerAngleDegrees => new(
            MathHelper.ToDegrees(Caster.Angle.X),
            MathHelper.ToDegrees(Caster.Angle.Y),
            MathHelper.ToDegrees(Caster.Angle.Z));

        /// <summary>
        /// True only while a target was found, has not been disposed and still belongs to a world.
        /// It is re-read at each use because the target can vanish mid-skill.
        /// </summary>
        private bool TargetAlive => _target is { Status: not GameControlStatus.Disposed, World: not null };

        /// <summary>
        /// Returns the relative offset transformed by the caster's bone matrix. For a non-player
        /// caster, or when the bone matrix is unavailable, it falls back to the caster position
        /// plus the offset, without any rotation.
        /// </summary>
        private Vector3 OwnerBone(int bone, Vector3 relative)
        {
            if (Caster is PlayerObject player
                && player.TryGetBoneWorldMatrix(bone, out var boneWorld))
            {
                return Vector3.Transform(relative, boneWorld);
            }

            return CasterPosition + relative;
        }

        /// <summary>
        /// The driver runs before the pools are aged, so items it spawns in this tick age
        /// immediately. The damage and ring pools are aged after TickTargetFx, so sprites spawned
        /// there also age in the same tick.
        /// </summary>
        protected override void OnTick(float factor)
        {
            TickEffect(factor);
            TickWaves(factor);
            TickWolves(factor);
            TickTargetFx(factor);
            TickRibbons(factor);
            TickParticles(_damages, factor, grow: 1.2f, lightDecay: 0.8f);
            TickParticles(_rings, factor, grow: 1.1f, lightDecay: 0.9f);
        }

        /// <summary>The skill driver: the weapon ribbon each tick, then the first stage (shockwave,
        /// blade wolves and the target hit) and the second stage (shockwave, wolves, two spin waves
        /// and the ring burst on the target).</summary>
        private void TickEffect(float factor)
        {
            // Once the countdown is used up, only the pools keep running until they empty.
            if (_life <= 0f) return;

            // The effect ends once the caster's animation runs past the action's key count.
            float casterFrame = CasterFrame;
            // _life is forced to zero so HasActiveContent now depends only on the live pools.
            if (casterFrame > _actionKeys)
            {
                _life = 0f;
                return;
            }

            // Angles are passed around in degrees because the pools store degrees and convert them
            // only at draw time.
            Vector3 angle = OwnerAngleDegrees;

            // ---- Continuous ribbon on the weapon (bone 5) ----
            if (FpsCheck(1, factor))
                SpawnRibbon(GetCasterBonePosition(5), angle);

            // Set only when stage 1 ran on this tick without a live target, and it blocks stage 2
            // on that same tick.
            bool releaseLag = false;
            // With a target, this runs once, because stage 1 drops _life to 45, which fails the >
            // 50 test. Without a target it repeats every tick until _life falls to 50 or less.
            if (casterFrame > 6f && _life > 50f)
            {
                // ---- Stage 1: shockwave + blade wolves ----
                var targetAlive = TargetAlive;
                // Tilts the mesh 60 degrees on X and turns it to face opposite the caster's
                // heading. With a live target each spawn fires unconditionally; otherwise each
                // spawn is gated by FpsCheck.
                var flat = new Vector3(60f, 0f, angle.Z - 180f);
                if (targetAlive || FpsCheck(1, factor))
                    SpawnWave(WaveShock1, OwnerBone(0, new Vector3(-180f, 100f, 0f)), flat,
                        new Vector3(0.4f, 0.5f, 1f), 1f);
                if (targetAlive || FpsCheck(1, factor))
                    SpawnWolf(3, GetCasterBonePosition(5), angle, 1f, 4f / _playSpeed);

                // releaseLag only covers this tick. Once _life later drops below 50 while the
                // frame is past 11 and _life is still above 20, stage 2 can still run with
                // FpsCheck-gated spawns.
                if (!targetAlive)
                {
                    // Without a target the second stage is skipped and no hit burst follows.
                    releaseLag = true;
                }
                else
                {
                    // Captures the target's current position. This non-ring burst lives 20, and
                    // TickTargetFx emits damage sprites from it.
                    SpawnTargetFx(false, _target.WorldPosition.Translation, 20f);
                    SoundController.Instance.PlayBuffer(AttackSoundPath);
                    // 45 lies between the two stage thresholds. It ends stage 1 and still allows
                    // stage 2, which can run in the same tick if the caster's frame is already
                    // past 11.
                    _life = 45f;
                }
            }

            // ---- Stage 2: shockwave, wolves, two spin waves and the ring burst on the target ----
            if (!releaseLag && casterFrame > 11f && _life > 20f)
            {
                var targetAlive = TargetAlive;
                // Like stage 1 but tilted 90 degrees. Both spin waves share this orientation and
                // spawn position and differ only in scale and spin direction.
                var flat = new Vector3(90f, 0f, angle.Z - 180f);
                if (targetAlive || FpsCheck(1, factor))
                    SpawnWave(WaveShock2, OwnerBone(4, new Vector3(-80f, 120f, 0f)), flat,
                        new Vector3(0.5f, 0.5f, 1f), 0.5f);
                if (targetAlive || FpsCheck(1, factor))
                    SpawnWolf(5, GetCasterBonePosition(5), angle, 1.5f, 4f / _playSpeed);

                // Both spin waves start from this one point below the stage 2 shockwave.
                var spinPosition = OwnerBone(4, new Vector3(-80f, 20f, 0f));
                if (targetAlive || FpsCheck(1, factor))
                    SpawnWave(WaveSpin0, spinPosition, flat, Vector3.One, 0.5f);
                if (targetAlive || FpsCheck(1, factor))
                    SpawnWave(WaveSpin1, spinPosition, flat, Vector3.One, 0.9f);

                // Stage 2 can run even when the target has died since stage 1. In that case it
                // only spawns the gated waves and wolves, and it keeps repeating until _life drops
                // to 20.
                if (targetAlive)
                {
                    SpawnTargetFx(true, _target.WorldPosition.Translation, 16f);
                    SoundController.Instance.PlayBuffer(AttackSoundPath);
                    // Setting 20 fails the > 20 test, so stage 2 fires once on a hit. The
                    // countdown then runs out 20 units later.
                    _life = 20f;
                }
            }

            // Counts down by the frame factor on every tick that did not return early, including
            // the tick when a stage reset _life.
            _life -= factor;
        }

        /// <summary>
        /// Takes the first free ribbon slot. Right and Up are taken from the caster's angle at
        /// spawn and stay fixed, while later points follow the weapon bone.
        /// </summary>
        private void SpawnRibbon(Vector3 position, Vector3 angleDeg)
        {
            for (int i = 0; i < _ribbons.Length; i++)
            {
                ref var ribbon = ref _ribbons[i];
                if (ribbon.Live) continue;
                ribbon.Live = true;
                ribbon.LifeTime = 10f;
                ribbon.MaxTails = SourceJointMath.ScaledMaxTails(50);
                SourceJointMath.AngleBasis(angleDeg, out ribbon.Right, out _, out ribbon.Up);
                var trail = _ribbonTrails[i];
                // The trail is cleared before its first point so a reused slot does not join onto
                // the old ribbon's points.
                trail.Reset(ribbon.MaxTails);
                trail.Push(position, ribbon.Right, ribbon.Up, 100f);
                _liveCount++;
                return;
            }
        }

        /// <summary>
        /// A new ribbon gets a second point here in the same tick it spawned, because TickRibbons
        /// runs after TickEffect.
        /// </summary>
        private void TickRibbons(float factor)
        {
            // Every live ribbon follows the weapon bone.
            var position = GetCasterBonePosition(5);
            for (int i = 0; i < _ribbons.Length; i++)
            {
                ref var ribbon = ref _ribbons[i];
                if (!ribbon.Live) continue;
                _ribbonTrails[i].Push(position, ribbon.Right, ribbon.Up, 100f);
                ribbon.LifeTime -= factor;
                // Uses a strict test, unlike the other pools, so a ribbon whose lifetime lands
                // exactly on 0 survives one more tick.
                if (ribbon.LifeTime < 0f) { ribbon.Live = false; _liveCount--; }
            }
        }

        /// <summary>
        /// Shockwaves live 5 or 14 divided by twice the play speed, e.g. 6.25 or 17.5 at the
        /// default 0.4. Spin waves live 8 / _playSpeed.
        /// </summary>
        private void SpawnWave(int kind, Vector3 position, Vector3 angleDeg, Vector3 light, float scale)
        {
            for (int i = 0; i < _waves.Length; i++)
            {
                ref var wave = ref _waves[i];
                if (wave.Live) continue;
                wave.Live = true;
                wave.Kind = kind;
                wave.Position = position;
                wave.Angle = angleDeg;
                wave.Light = light;
                wave.Scale = scale;
                wave.Drift = Vector3.Zero;
                if (kind == WaveShock1 || kind == WaveShock2)
                {
                    wave.LifeTime = (kind == WaveShock1 ? 5f : 14f) / (_playSpeed * 2f);
                    // The drift direction is taken relative to the caster.
                    var owner = CasterPosition;
                    // Points from the caster to the spawn point in the ground plane. Its Z is the
                    // terrain height difference between those two points rather than the point's
                    // own height.
                    var fall = new Vector3(position.X - owner.X, position.Y - owner.Y,
                        TerrainHeight(position) - TerrainHeight(owner));
                    // Skipped for a zero vector, which would otherwise normalize to NaN. In that
                    // case the wave does not drift.
                    if (fall.LengthSquared() > 0f) fall.Normalize();
                    wave.Drift = fall * (kind == WaveShock1 ? 30f : 25f);
                }
                else
                {
                    wave.LifeTime = 8f / _playSpeed;
                }
                _liveCount++;
                return;
            }
        }

        /// <summary>Moves, grows and fades the shockwaves and spin waves.</summary>
        private void TickWaves(float factor)
        {
            // Compounded per unit of factor, so spin growth is the same at any frame rate. The
            // per-tick light and drift multipliers below are not scaled this way.
            float growFactor = MathF.Pow(1.01f, factor);
            for (int i = 0; i < _waves.Length; i++)
            {
                ref var wave = ref _waves[i];
                if (!wave.Live) continue;
                switch (wave.Kind)
                {
                    case WaveShock1:
                        wave.Scale += 0.2f * factor;
                        wave.Drift *= 0.99f;
                        // Subtracting moves the wave back along the caster-to-spawn direction. The
                        // drift shrinks each tick, so the motion slows.
                        wave.Position -= wave.Drift;
                        wave.Light *= 0.65f;
                        // Overwrites the height every tick, so the drifted Z is discarded. For
                        // example, scale 1 sets Z to 300, and each 0.2 of growth raises it by 16.
                        wave.Position.Z = 220f + wave.Scale * 80f;
                        break;
                    case WaveShock2:
                        wave.Light *= 0.8f;
                        wave.Scale += 0.1f * factor;
                        wave.Drift *= 0.95f;
                        wave.Position -= wave.Drift;
                        break;
                    default:
                        wave.Scale *= growFactor;
                        // Spin1 turns +10 degrees per unit of factor and every other spin kind
                        // turns -10, so the two spin waves counter-rotate.
                        wave.Angle.Y += (wave.Kind == WaveSpin1 ? 10f : -10f) * factor;
                        wave.Light *= 0.9f;
                        break;
                }
                wave.LifeTime -= factor;
                if (wave.LifeTime <= 0f) { wave.Live = false; _liveCount--; }
            }
        }

        /// <summary>
        /// Step is fixed at spawn from the given angle. Only subtypes 4 and 6 use it, in the final
        /// branch of TickWolves.
        /// </summary>
        private void SpawnWolf(int subType, Vector3 position, Vector3 angleDeg, float scale, float lifeTime)
        {
            for (int i = 0; i < _wolves.Length; i++)
            {
                ref var wolf = ref _wolves[i];
                if (wolf.Live) continue;
                wolf.Live = true;
                wolf.SubType = subType;
                wolf.Position = position;
                wolf.Angle = angleDeg;
                wolf.Scale = scale;
                wolf.LifeTime = lifeTime;
                // Subtypes 4 and 6 fly along their angle at a constant step.
                wolf.Step = subType switch
                {
                    4 => SourceJointMath.Rotate(new Vector3(0f, -40f, 0f), angleDeg),
                    6 => SourceJointMath.Rotate(new Vector3(0f, -50f, 0f), angleDeg),
                    _ => Vector3.Zero,                                              // types 3/5 follow the caster instead
                };
                _liveCount++;
                return;
            }
        }

        /// <summary>
        /// Wolves spawned inside this loop can fill a slot at a higher index, which the same pass
        /// then visits, moves and ages right away.
        /// </summary>
        private void TickWolves(float factor)
        {
            var owner = OwnerAngleDegrees;
            for (int i = 0; i < _wolves.Length; i++)
            {
                ref var wolf = ref _wolves[i];
                if (!wolf.Live) continue;
                if (wolf.SubType == 3)
                {
                    // Blade wolves: follow the weapon and shed flying wolf heads at a random angle.
                    wolf.Angle = owner;
                    // Heads are shed only while this wolf has at least 3 lifetime left, e.g. for
                    // the first 7 units of its default life of 10.
                    if (wolf.LifeTime >= 3f)
                    {
                        // select % 3 picks a multiplier of 1, 3 or 5, and select / 3 picks the
                        // sign. For example, select 4 gives ×3 and a positive turn, so the spread
                        // is 6 to 12 degrees.
                        int select = MuGame.Random.Next(6);
                        float spread = (2f + MuGame.Random.Next(3)) * (select % 3 * 2 + 1);
                        var headAngle = owner;
                        headAngle.Z += select / 3 != 0 ? spread : -spread;
                        // A result of 0 leaves the pitch unchanged.
                        switch (MuGame.Random.Next(3))
                        {
                            case 1: headAngle.X += spread; break;
                            case 2: headAngle.X -= spread; break;
                        }

                        // The blade wolf itself sits at bone 4, while its heads start at bone 27.
                        wolf.Position = GetCasterBonePosition(4);
                        var bladeOrigin = GetCasterBonePosition(27);
                        // Subtype 4 heads live 5 or 6 at scale 0.7 to 0.9, and subtype 6 heads
                        // live 2 or 3 at scale 1.2 to 1.6. Subtype 6 steps 50 per tick instead of
                        // 40.
                        if (FpsCheck(1, factor))
                            SpawnWolf(4, bladeOrigin, headAngle, 0.7f + MuGame.Random.Next(3) * 0.1f,
                                5 + MuGame.Random.Next(2));
                        if (FpsCheck(1, factor))
                            SpawnWolf(6, bladeOrigin, headAngle, 1.2f + MuGame.Random.Next(5) * 0.1f,
                                2 + MuGame.Random.Next(2));
                    }
                }
                else if (wolf.SubType == 5)
                {
                    // Anchored at bone 27 with the caster's angle.
                    wolf.Position = GetCasterBonePosition(27);
                    wolf.Angle = owner;
                }
                else
                {
                    // The step is scaled by factor, so head speed does not depend on frame rate.
                    wolf.Position += wolf.Step * factor;
                }
                wolf.LifeTime -= factor;
                if (wolf.LifeTime <= 0f) { wolf.Live = false; _liveCount--; }
            }
        }

        /// <summary>
        /// Takes the first free slot among the four. When all four are live, the burst is dropped.
        /// </summary>
        private void SpawnTargetFx(bool ring, Vector3 position, float lifeTime)
        {
            for (int i = 0; i < _targetFx.Length; i++)
            {
                ref var fx = ref _targetFx[i];
                if (fx.Live) continue;
                fx.Live = true;
                fx.Ring = ring;
                fx.Position = position;                  // the target's position at the hit
                fx.LifeTime = lifeTime;
                _liveCount++;
                return;
            }
        }

        /// <summary>Target bursts: rings scattered around the hit point, or damage sprites every
        /// fourth frame around the live target.</summary>
        private void TickTargetFx(float factor)
        {
            for (int i = 0; i < _targetFx.Length; i++)
            {
                ref var fx = ref _targetFx[i];
                if (!fx.Live) continue;
                if (fx.Ring)
                {
                    // X and Y are offset by -40 to 59 and Z by 50 to 149 around the stored hit
                    // point. A new spot is rolled every tick of the ring burst's 16 units of life.
                    var spot = new Vector3(fx.Position.X + MuGame.Random.Next(100) - 40f, fx.Position.Y + MuGame.Random.Next(100) - 40f, fx.Position.Z + MuGame.Random.Next(100) + 50f);
                    if (FpsCheck(1, factor))
                        SpawnParticle(_rings, spot, Vector3.One, scale: 1.9f, lifeTime: 8f);
                }
                else if (fx.LifeTime < 17f && (int)fx.LifeTime % 4 == 0 && TargetAlive)
                {
                    var world = _target.WorldPosition.Translation;
                    var scatter = new Vector3(world.X + MuGame.Random.Next(90) - 40f, world.Y + MuGame.Random.Next(90) - 40f, world.Z + MuGame.Random.Next(100) + 50f);
                    // Gives 1.5 to 1.54, which the 1.4 factor below turns into 2.1 to about 2.16.
                    float scale = 1.5f + MuGame.Random.Next(5) * 0.01f;
                    if (FpsCheck(1, factor))
                        SpawnParticle(_damages, scatter, new Vector3(0.6f, 0.94f, 1f), scale: scale * 1.4f, lifeTime: 5f);
                }

                // A burst keeps ageing even after its target dies, so a damage burst then emits
                // nothing until it expires.
                fx.LifeTime -= factor;
                if (fx.LifeTime <= 0f) { fx.Live = false; _liveCount--; }
            }
        }

        private void SpawnParticle(Particle[] pool, Vector3 position, Vector3 light, float scale, float lifeTime)
        {
            for (int i = 0; i < pool.Length; i++)
            {
                ref var particle = ref pool[i];
                if (particle.Live) continue;
                particle.Live = true;
                particle.Position = position;
                particle.Light = light;
                particle.Scale = scale;
                particle.LifeTime = lifeTime;
                _liveCount++;
                return;
            }
        }

        /// <summary>
        /// Expired particles are skipped before scaling, so the final tick does not grow or fade
        /// them.
        /// </summary>
        private void TickParticles(Particle[] pool, float factor, float grow, float lightDecay)
        {
            // Growth is compounded per unit of factor, while the light decay is applied once per
            // tick.
            float growFactor = MathF.Pow(grow, factor);
            for (int i = 0; i < pool.Length; i++)
            {
                ref var particle = ref pool[i];
                if (!particle.Live) continue;
                particle.LifeTime -= factor;
                if (particle.LifeTime <= 0f) { particle.Live = false; _liveCount--; continue; }
                particle.Scale *= growFactor;
                particle.Light *= lightDecay;
            }
        }

        // =============================== Draw =====================================

        protected override bool HasActiveContent()
        {
            // The effect stays active while the driver countdown runs or any pool entry is still
            // live.
            return _life > 0f || _liveCount > 0;
        }

        /// <summary>
        /// Each Batch.Begin is checked, and its loop and End run only when it succeeds. Mesh waves
        /// and wolves are drawn between the ribbon batch and the sprite batches.
        /// </summary>
        protected override void OnDraw()
        {
            if (Batch.Begin(_ribbonTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearWrap))
            {
                for (int i = 0; i < _ribbons.Length; i++)
                {
                    if (!_ribbons[i].Live) continue;
                    // Passes one fewer than the ribbon's tail cap, which is set when the ribbon
                    // spawns.
                    Batch.AddTrail(_ribbonTrails[i], SourceQuadBatch.TrailFaces.Two,
                        RibbonLight, SourceQuadBatch.TrailShade.Flat, _ribbons[i].MaxTails - 1);
                }
                Batch.End();
            }

            for (int i = 0; i < _waves.Length; i++)
            {
                ref var wave = ref _waves[i];
                if (!wave.Live) continue;
                // Pool angles are in degrees, and the renderers take radians.
                var angle = ToRadians(wave.Angle);
                switch (wave.Kind)
                {
                    case WaveShock1: _shock1Renderer?.DrawInstance(wave.Position, angle, wave.Scale, wave.Light); break;
                    case WaveShock2: _shock2Renderer?.DrawInstance(wave.Position, angle, wave.Scale, wave.Light); break;
                    default:         _spinRenderer?.DrawInstance(wave.Position, angle, wave.Scale, wave.Light); break;
                }
            }

            if (_wolfRenderer != null)
            {
                for (int i = 0; i < _wolves.Length; i++)
                {
                    ref var wolf = ref _wolves[i];
                    if (!wolf.Live) continue;
                    _wolfRenderer.DrawInstance(wolf.Position, ToRadians(wolf.Angle), wolf.Scale, WolfBodyLight);
                }
            }

            if (Batch.Begin(_damageTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
            {
                for (int i = 0; i < _damages.Length; i++)
                {
                    ref var damage = ref _damages[i];
                    if (!damage.Live) continue;
                    damage.Light *= 2f;
                    Batch.AddSprite(damage.Position, damage.Scale, damage.Light, 0f);
                }
                Batch.End();
            }

            if (Batch.Begin(_ringTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
            {
                for (int i = 0; i < _rings.Length; i++)
                {
                    ref var ring = ref _rings[i];
                    if (!ring.Live) continue;
                    Batch.AddSprite(ring.Position, ring.Scale, ring.Light, 0f);
                }
                Batch.End();
            }
        }

        /// <summary>
        /// Converts each component separately. It is used only when drawing waves and wolves.
        /// </summary>
        private static Vector3 ToRadians(Vector3 deg)
        {
            return new Vector3(MathHelper.ToRadians(deg.X), MathHelper.ToRadians(deg.Y), MathHelper.ToRadians(deg.Z));
        }

        /// <summary>
        /// Disposes only the four static-mesh renderers. Each is null-checked because a load may
        /// have returned nothing.
        /// </summary>
        protected override void DisposeEffect()
        {
            _shock1Renderer?.Dispose();
            _shock2Renderer?.Dispose();
            _spinRenderer?.Dispose();
            _wolfRenderer?.Dispose();
        }
    }
}
