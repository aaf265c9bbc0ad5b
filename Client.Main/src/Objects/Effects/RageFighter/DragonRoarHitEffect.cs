/*
 * Plays a fiery hit effect on one struck walker. It burns on the walker's bones, may set off a
 * volcano eruption at its feet, then a second burst of stones and an expanding ground ring, with
 * stone chunks that bounce and fade. The static NextVolcanoSubType counter, shared by every
 * instance and keyed by caster id, picks each instance's sub-type, which decides whether the
 * eruption happens at once, after a countdown, or not at all. OnStart resolves the target. Each
 * OnTick advances target fire, countdown, volcano, stones and ring in that order, feeding one
 * shared fire pool, and OnDraw renders whatever is still live.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Client.Main.Content;
using Client.Main.Controls;
using Client.Main.Graphics;
using Client.Main.Models;
using Client.Main.Objects;
using Client.Main.Objects.Effects.Joints;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Client.Main.Objects.Effects.RageFighter
{
    /// <summary>
    /// Victim-side Rage Fighter Dragon Roar hit effect, attached to the struck monster's model: target
    /// fire, an immediate or delayed volcano eruption with its embers and shockwave ring, and flying
    /// volcano_stone chunks. Sub-types 1–3 are assigned to the first struck monsters by
    /// <see cref="NextVolcanoSubType"/>.
    /// </summary>
    internal sealed class DragonRoarHitEffect : SourceSkillEffectBase
    {
        private const string VolcanoPath = "Effect/volcano_of_monk.bmd";
        private const string StonePath = "Effect/volcano_stone.bmd";
        private const string GroundWavePath = "Effect/shockwave_ground01.bmd";
        private const string CoreTexturePath = "Effect/volcano_core.jpg";
        private const string RedLightTexturePath = "Effect/flare01_red.jpg";

        // volcano_of_monk animation key count.
        private const int VolcanoKeys = 9;

        /// <summary>
        /// Per-caster count of hits handed a sub-type; shared across all instances and only put
        /// back to zero by ResetHitCounter.
        /// </summary>
        private static readonly Dictionary<ushort, int> HitCounters = new();

        private readonly ushort _targetId;
        private readonly int _volcanoSubType;

        private WalkerObject _target;
        private SourceModelRenderer _volcanoRenderer;
        private SourceModelRenderer _coreRenderer;
        private SourceModelRenderer _stoneRenderer;
        private SourceModelRenderer _waveRenderer;
        private Texture2D _redLightTexture;

        /// <summary>
        /// Fixed pool of eight stone slots: an eruption spawns four and its burst at life 10 spawns
        /// four more, and a spawn with no free slot is dropped.
        /// </summary>
        private readonly Stone[] _stones = new Stone[8];
        private readonly SourceHikFirePool _fires = new(384);
        private Texture2D _hik1Texture;
        private Texture2D _lichTexture;
        private Texture2D _hik3Texture;

        /// <summary>
        /// Burns for 100 time units from the start; OnStart or TickTargetFire set it to 0 when the
        /// target is missing or gone.
        /// </summary>
        private float _targetFireLife = 100f;
        /// <summary>
        /// Countdown for sub-types 2 and 3; TickDelay stops it at 2 and erupts when its integer
        /// part reads 2.
        /// </summary>
        private float _delayLife;
        private Vector3 _hitPosition;
        /// <summary>
        /// Target rotation kept in degrees; OnDraw and the stone code convert back to radians.
        /// </summary>
        private Vector3 _hitAngle;

        private bool _volcanoLive;
        private bool _volcanoAnimating;
        private Vector3 _volcanoPosition;
        private float _volcanoScale;
        private float _volcanoLife;
        private float _volcanoFrame;
        private float _volcanoAlpha;
        private float _volcanoBlendLight;
        /// <summary>
        /// Last integer volcano life seen, so the burst at life 10 fires once even if several ticks
        /// fall inside [10, 11).
        /// </summary>
        private int _volcanoMark = -1;
        private float _redLightLife;

        private bool _waveLive;
        private Vector3 _waveLight;
        private float _waveScale;
        private float _waveLife;

        public DragonRoarHitEffect(WalkerObject caster, ushort targetId, int volcanoSubType)
            : base(caster, 0f, 0f, 512)
        {
            // Only the low 15 bits of the id are kept for the walker lookup.
            _targetId = (ushort)(targetId & 0x7FFF);
            _volcanoSubType = volcanoSubType;
        }

        /// <summary>Resets the volcano sub-type counter for a caster.</summary>
        public static void ResetHitCounter(ushort casterId) => HitCounters[casterId] = 0;

        /// <summary>Sub-type assignment: 1–4 for the first 4 struck monsters, then 0.</summary>
        public static int NextVolcanoSubType(ushort casterId)
        {
            // A caster with no entry yet reads as count 0.
            HitCounters.TryGetValue(casterId, out var count);
            // After four hits this returns 0 on every call until ResetHitCounter runs. Example:
            // calls return 1, 2, 3, 4, then 0, 0.
            if (count > 3)
            {
                return 0;
            }

            HitCounters[casterId] = ++count;
            return count;
        }

        protected override async Task LoadEffectContent()
        {
            // Any of these renderers may be null if loading fails, so every later use is
            // null-checked.
            _volcanoRenderer = await this.LoadModel(VolcanoPath, -1, -1);
            _stoneRenderer = await this.LoadModel(StonePath, -1, -1);
            _waveRenderer = await this.LoadModel(GroundWavePath, -2, -1);

            if (_volcanoRenderer != null)
            {
                // Animation speed is 0 because TickVolcano drives the frame by hand through
                // SetAnimationTime.
                _volcanoRenderer.AnimationSpeed = 0f;
                _volcanoRenderer.UseNormalBlend();
            }

            if (_stoneRenderer != null)
            {
                _stoneRenderer.AnimationSpeed = 0f;
                _stoneRenderer.UseNormalBlend();
            }

            if (_waveRenderer != null)
            {
                _waveRenderer.AnimationSpeed = 0f;
            }

            // Core swirl mesh drawn with the volcano_core texture.
            if (await BMDLoader.Instance.AssetExist(VolcanoPath))
            {
                // A second renderer on the same volcano model, limited by VisibleMeshMask 1 and
                // retextured with the core texture, drawn on top of the main volcano with its own
                // light fade.
                var core = new SourceModelRenderer(VolcanoPath, -2, -1, true)
                {
                    VisibleMeshMask = 1,
                    AnimationSpeed = 0f,
                };
                if (await core.LoadInto(World))
                {
                    core.OverrideAllTextures(await LoadTexture(CoreTexturePath));
                    _coreRenderer = core;
                }
            }

            _redLightTexture = await LoadTexture(RedLightTexturePath);
            _hik1Texture = await LoadTexture("Effect/firehik01.jpg");
            _lichTexture = await LoadTexture("Effect/firehik02.jpg");
            _hik3Texture = await LoadTexture("Effect/firehik03.jpg");
        }

        protected override void OnStart()
        {
            // If the id is zero, the world is not walkable or no walker matches, _target stays
            // null and TargetAlive below is false.
            if (_targetId != 0 && World is WalkableWorldControl walkable && walkable.TryGetWalkerById(_targetId, out var target))
            {
                _target = target;
            }

            // With no live target the effect stays empty: no fire, no countdown, no eruption, so
            // HasActiveContent returns false unless other state is live.
            if (!this.TargetAlive)
            {
                _targetFireLife = 0f;
                return;
            }

            _hitPosition = _target.WorldPosition.Translation;
            _hitAngle = new Vector3(
                MathHelper.ToDegrees(_target.Angle.X),
                MathHelper.ToDegrees(_target.Angle.Y),
                MathHelper.ToDegrees(_target.Angle.Z));

            // Sub-type 1 erupts at 0.8 scale right away. Sub-types 2 and 3 start a countdown that
            // later erupts at scale 1. Sub-types 0 and 4 match no case and show only the target
            // fire.
            switch (_volcanoSubType)
            {
                case 1:
                    this.Erupt(0.8f);
                    break;
                case 2:
                    // Delayed eruption: the volcano fires once the countdown expires.
                    _delayLife = 20 + MuGame.Random.Next(10);
                    break;
                case 3:
                    // Surprise eruption: full-scale volcano from below.
                    _delayLife = 30 + MuGame.Random.Next(20);
                    break;
            }
        }

        /// <summary>
        /// Checked again on every tick, since the walker can be removed while the effect runs.
        /// </summary>
        private bool TargetAlive => _target != null && _target.Status != GameControlStatus.Disposed && _target.World != null;

        /// <summary>
        /// Restarts all volcano state, puts the volcano on the terrain under the hit point, throws
        /// the first four stones and lights the red ground decal for 100 units.
        /// </summary>
        private void Erupt(float scale)
        {
            _volcanoLive = true;
            _volcanoAnimating = true;
            _volcanoScale = scale;
            _volcanoLife = 100f;
            _volcanoFrame = 0f;
            _volcanoAlpha = 1f;
            _volcanoBlendLight = 1f;
            _volcanoMark = -1;
            // Position must be set before SpawnStone, which starts each stone from
            // _volcanoPosition.
            _volcanoPosition = new Vector3(_hitPosition.X, _hitPosition.Y, this.TerrainHeight(_hitPosition));

            for (var i = 0; i < 4; i++)
            {
                this.SpawnStone();
            }

            _redLightLife = 100f;
        }

        private void SpawnStone()
        {
            // Takes the first free slot; if all eight are live the stone is not spawned.
            for (var i = 0; i < _stones.Length; i++)
            {
                ref var stone = ref _stones[i];
                if (stone.Live)
                {
                    continue;
                }

                stone.Live = true;
                stone.Position = _volcanoPosition;
                // Scale ranges over 1 + (5..24) * 0.06, i.e. 1.3 to 2.44.
                stone.Scale = 1f + (MuGame.Random.Next(20) + 5) * 0.06f;
                stone.LifeTime = MuGame.Random.Next(10) + 30;
                stone.Gravity = MuGame.Random.Next(2) + 2;
                stone.Alpha = 1f;
                // Keeps the target's tilt but picks a random third angle, so stones fly out in
                // different directions around the volcano.
                stone.Angle = new Vector3(_hitAngle.X, _hitAngle.Y, MuGame.Random.Next(360));
                stone.Velocity = SourceJointMath.Rotate(
                    new Vector3(0f, (MuGame.Random.Next(128) + 64) * 0.1f, 0f), stone.Angle);
                // Adds an upward kick on top of the rotated sideways speed of 6.4 to 19.1.
                stone.Velocity.Z += 25f * SourceJointMath.FrameFactor;
                return;
            }
        }

        protected override void OnTick(float factor)
        {
            // The countdown ticks before the volcano, so an eruption it starts is advanced in the
            // same tick.
            this.TickTargetFire(factor);
            this.TickDelay(factor);
            this.TickVolcano(factor);
            this.TickStones(factor);

            if (_waveLive)
            {
                // Growth uses a power of factor so the ring widens at the same rate whatever the
                // frame time. The light, by contrast, is multiplied by 0.7 once per tick.
                _waveScale *= MathF.Pow(1.2f, factor);
                _waveLight *= 0.7f;
                _waveLife -= factor;
                if (_waveLife <= 0f)
                {
                    _waveLive = false;
                }
            }

            if (_redLightLife > 0f)
            {
                _redLightLife -= factor;
            }

            // All fire spawned this tick by the target, volcano and stones moves as one pool.
            _fires.Move(factor);
        }

        private void TickTargetFire(float factor)
        {
            if (_targetFireLife <= 0f)
            {
                return;
            }

            if (!this.TargetAlive)
            {
                _targetFireLife = 0f;
                return;
            }

            var bones = _target.GetBoneTransforms();
            if (bones != null && bones.Length > 1)
            {
                // Next(Length - 1) picks from indices 0 to Length - 2. The bone's model-space
                // translation is moved into world space by the target's transform.
                var bone = Vector3.Transform(bones[MuGame.Random.Next(bones.Length - 1)].Translation, _target.WorldPosition);
                var scale = (MuGame.Random.Next(5) + 5) * 0.1f;
                for (var i = 0; i < 3; i++)
                {
                    // Three flames per tick at scale 0.5 to 0.9, all at the same bone.
                    _fires.SpawnRandom(bone, Vector3.One, scale, false, factor);
                }
            }

            _targetFireLife -= factor;
        }

        private void TickDelay(float factor)
        {
            if (_delayLife <= 0f)
            {
                return;
            }

            if (!this.TargetAlive)
            {
                _delayLife = 0f;
                return;
            }

            // Reads the integer part, so any value in [2, 3) erupts. Example: start 25 with factor
            // 1 runs 24, 23, ..., 2, then erupts on the next tick.
            if ((int)_delayLife == 2)
            {
                _delayLife = 0f;
                this.Erupt(1f);
            }
            else
            {
                // The floor of 2 stops a large factor from jumping past 2 to 0 or below, which
                // would end the countdown through the early return without an eruption.
                _delayLife = MathF.Max(_delayLife - factor, 2f);
            }
        }

        private void TickVolcano(float factor)
        {
            if (!_volcanoLive)
            {
                return;
            }

            var pos = _volcanoPosition;
            // The emission point rises as life runs down. At life 100 the offset from the volcano
            // base (the +20 included) is about -6 to +2; at life 0 it is 92 to 124.
            pos.Z += (80f - _volcanoLife) * (0.9f + MuGame.Random.Next(5) * 0.1f);
            pos.Z += 20f; // volcano origin offset.
            // Compared against absolute Z, which includes the terrain height under the hit point.
            if (pos.Z <= 400f)
            {
                // Emission scale: ([0,5)+8)*0.19*scale.
                var scale = _volcanoScale * (MuGame.Random.Next(5) + 8) * 0.19f;
                _fires.SpawnRandom(pos, Vector3.One, scale, true, factor);

                var marker = (int)_volcanoLife;
                // Second burst when life passes 10: four more stones and the ground ring starting
                // at scale 1, red-orange light, 10 units of life.
                if (marker == 10 && _volcanoMark != 10)
                {
                    for (var i = 0; i < 4; i++)
                    {
                        this.SpawnStone();
                    }

                    _waveLive = true;
                    _waveLight = new Vector3(1f, 0.1f, 0f);
                    _waveScale = 1f;
                    _waveLife = 10f;
                }

                _volcanoMark = marker;
                if (_volcanoLife < 20f)
                {
                    // Alpha stays above 1 until life falls to 10. Example: life 15 gives 1.5, life
                    // 5 gives 0.5, near 0 it is almost invisible.
                    _volcanoAlpha = _volcanoLife * 0.1f;
                }

                if (_volcanoLife < 30f)
                {
                    // Core light drops from 0.9 at life 30 toward 0.
                    _volcanoBlendLight = _volcanoLife * 0.03f;
                }
            }

            if (_volcanoAnimating)
            {
                // At 0.6 keys per unit the nine keys play out in 15 units, then the frame holds on
                // the last key while the volcano lives on.
                _volcanoFrame += 0.6f * factor;
                if (_volcanoFrame >= VolcanoKeys)
                {
                    _volcanoFrame = VolcanoKeys;
                    _volcanoAnimating = false;
                }
            }

            _volcanoLife -= factor;
            if (_volcanoLife <= 0f)
            {
                _volcanoLive = false;
            }
        }

        private void TickStones(float factor)
        {
            var terrain = this.World?.Terrain;
            // Power of factor keeps sideways damping on ground contact steady at any frame time.
            var bounce = MathF.Pow(0.6f, factor);
            for (var i = 0; i < _stones.Length; i++)
            {
                ref var stone = ref _stones[i];
                if (!stone.Live)
                {
                    continue;
                }

                stone.Velocity.Z -= stone.Gravity * factor;
                stone.Position += stone.Velocity;

                // Without terrain the ground is taken as the stone's own height, so the stone
                // counts as landed on every tick.
                var ground = terrain?.RequestTerrainHeight(stone.Position.X, stone.Position.Y) ?? stone.Position.Z;

                // Spin speed is tied to remaining life, so stones turn more slowly as they run
                // out.
                stone.Angle.X += 0.3f * stone.LifeTime * factor;
                stone.Angle.Y += 0.3f * stone.LifeTime * factor;

                if (stone.Position.Z <= ground)
                {
                    stone.Position.Z = ground;
                    stone.Velocity.X *= bounce;
                    stone.Velocity.Y *= bounce;
                    // The upward push on contact also scales with remaining life, giving smaller
                    // bounces over time; under 0.5 the stone is held on the ground.
                    stone.Velocity.Z += stone.LifeTime * factor;
                    if (stone.Velocity.Z < 0.5f)
                    {
                        stone.Velocity.Z = 0f;
                    }

                    stone.Alpha -= 0.05f * factor;
                }

                // Shrinks 0.03 per unit; OnDraw skips any stone whose scale has reached 0 even if
                // it is still live.
                stone.Scale -= 0.03f * factor;

                var scale = stone.Scale * (MuGame.Random.Next(5) + 5) * 0.1f;
                // Every live stone leaves a fire trail each tick.
                _fires.SpawnRandom(stone.Position, Vector3.One, scale, false, factor);

                stone.LifeTime -= factor;
                if (stone.LifeTime <= 0f)
                {
                    stone.Live = false;
                }
            }
        }

        protected override bool HasActiveContent()
        {
            // The effect stays active while any timer, volcano, ring, fire or stone is still live.
            if (_targetFireLife > 0f || _delayLife > 0f || _volcanoLive || _waveLive || _redLightLife > 0f || _fires.HasLive)
            {
                return true;
            }

            for (var i = 0; i < _stones.Length; i++)
            {
                if (_stones[i].Live)
                {
                    return true;
                }
            }

            return false;
        }

        protected override void OnDraw()
        {
            // Decal brightness is life * 0.01, fading from 1 at life 100 to 0.
            if (_redLightLife > 0f
                && Batch.Begin(_redLightTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
            {
                Batch.AddTerrainDecal(this.World?.Terrain, _volcanoPosition.X, _volcanoPosition.Y, 3f, 3f, new Vector3(_redLightLife * 0.01f), _hitAngle.X, 1f, 5f);
                Batch.End();
            }

            var radians = ToRadians(_hitAngle);

            if (_volcanoLive)
            {
                // Held just below the key count so the sampled frame stays inside the last key
                // when the animation has stopped at 9.
                var frame = MathF.Min(_volcanoFrame, VolcanoKeys - 0.01f);
                if (_volcanoRenderer != null)
                {
                    _volcanoRenderer.SetAnimationTime(frame);
                    _volcanoRenderer.Update(this.LastGameTime);
                    _volcanoRenderer.DrawInstance(_volcanoPosition, radians, _volcanoScale, Vector3.One, 1f, _volcanoAlpha);
                }

                if (_coreRenderer != null)
                {
                    _coreRenderer.SetAnimationTime(frame);
                    _coreRenderer.Update(this.LastGameTime);
                    // The core uses the fading blend-light as its colour and keeps full alpha,
                    // while the main volcano fades through _volcanoAlpha.
                    _coreRenderer.DrawInstance(_volcanoPosition, radians, _volcanoScale, new Vector3(_volcanoBlendLight), 1f, 1f);
                }
            }

            if (_stoneRenderer != null)
            {
                for (var i = 0; i < _stones.Length; i++)
                {
                    ref var stone = ref _stones[i];
                    if (stone.Live && stone.Scale > 0f)
                    {
                        _stoneRenderer.DrawInstance(stone.Position, ToRadians(stone.Angle), stone.Scale, Vector3.One, 1f, stone.Alpha);
                    }
                }
            }

            if (_waveLive)
            {
                // The pass binder dims additive models by 1/6, so the ring colour is scaled up to compensate.
                _waveRenderer?.DrawInstance(_volcanoPosition, radians, _waveScale, _waveLight * 6f, 1f, 1f);
            }

            // Fire is drawn last, over the models and the decal.
            _fires.Draw(Batch, _hik1Texture, _lichTexture, _hik3Texture);
        }

        private static Vector3 ToRadians(Vector3 deg)
            => new(MathHelper.ToRadians(deg.X), MathHelper.ToRadians(deg.Y), MathHelper.ToRadians(deg.Z));

        protected override void DisposeEffect()
        {
            // Only the renderers are disposed here; the textures are not released in this method.
            _volcanoRenderer?.Dispose();
            _coreRenderer?.Dispose();
            _stoneRenderer?.Dispose();
            _waveRenderer?.Dispose();
        }

        private struct Stone
        {
            public bool Live;
            public Vector3 Position;
            public Vector3 Angle;
            public Vector3 Velocity;
            public float Scale;
            public float Gravity;
            public float Alpha;
            public float LifeTime;
        }
    }
}
