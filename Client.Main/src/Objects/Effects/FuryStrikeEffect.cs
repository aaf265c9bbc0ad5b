/*
 * Plays a ground-strike skill effect: a copy of the caster's weapon swings down along a scripted
 * arc, then the impact spawns pooled quake models, stone debris, fire sprites, an explosion and
 * sparks. OnStart sets up the swing, and each OnTick runs MoveFury while the swing lives, then
 * ages every model, particle and spark. MoveFury is driven by _furyLifeTime counting down from 20,
 * and the integer part of that value picks the phase. Spawners take the first free slot in fixed
 * arrays and drop the request when the pool is full. OnDraw renders whatever is live, and
 * HasActiveContent reports false only once every pool and the swing are empty.
 */
using System;
using System.Threading.Tasks;
using Client.Main.Objects.Effects.Joints;
using Client.Main.Objects.Player;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Client.Main.Objects.Effects
{
    /// <summary>
    /// Fury Strike skill effect: the weapon swings through an arc and strikes the ground,
    /// spawning quake rings, cracks, stones, fire, sparks and an explosion.
    /// </summary>
    internal sealed class FuryStrikeEffect : Joints.SourceSkillEffectBase
    {
        private const string ExplosionTexturePath = "Effect/Explotion01.jpg";
        private const string FireTexturePath = "Effect/Fire01.jpg";
        private const string Sound1 = "Sound/eRageBlow_1.wav";
        private const string Sound2 = "Sound/eRageBlow_2.wav";
        private const string Sound3 = "Sound/eRageBlow_3.wav";
        private const string ExplosionSound = "Sound/eExplosion.wav";
        private const int SkillId = 42;
        /// <summary>
        /// Given to the base constructor only for the default variant (kind 0); other kinds pass
        /// zero here and zero for the preceding argument.
        /// </summary>
        private const float ReleaseDelaySeconds = 0.56f;
        /// <summary>
        /// Animation frames added to every kind's shared clock per unit of tick factor, so each
        /// model kind plays at the same rate.
        /// </summary>
        private const float ModelVelocity = 0.3f;

        /// <summary>
        /// Index i of this array, of ModelBlendMesh and of Kind must name the same model, because
        /// _renderers is filled by this index and then read back by Kind value.
        /// </summary>
        private static readonly string[] ModelPaths =
        {
            "Skill/EarthQuake01.bmd", "Skill/EarthQuake02.bmd", "Skill/EarthQuake03.bmd",
            "Skill/EarthQuake04.bmd", "Skill/EarthQuake05.bmd", "Skill/EarthQuake07.bmd",
            "Skill/EarthQuake08.bmd", "Skill/flashing.bmd", "Skill/tail.bmd",
            "Skill/Stone01.bmd", "Skill/Stone02.bmd"
        };

        /// <summary>
        /// Passed to LoadModel for each model. Entries of -2 keep the loader's blending, because
        /// UseNormalBlend is skipped for them. Entries of -1 make DrawModels pass a fixed
        /// blend-mesh light of 1 instead of the animated value.
        /// </summary>
        private static readonly int[] ModelBlendMesh =
        {
            0, 0, -1, 0, 0, 0, 0, 0, -2, -1, -1
        };

        /// <summary>
        /// Count is not a model; it sizes _renderers and _kindFrame and bounds the per-kind loops.
        /// </summary>
        private enum Kind
        {
            Quake1, Quake2, Quake3, Quake4, Quake5, Quake7, Quake8, Wave, Tail, Stone1, Stone2, Count
        }

        /// <summary>
        /// One pooled 3D model instance; a slot with Live false is free for SpawnModel to reuse.
        /// </summary>
        private struct ModelFx
        {
            public bool Live;
            public Kind Kind;
            public Vector3 Position;
            public Vector3 Angle;
            public Vector3 Direction;
            public Vector3 Light;
            public float Scale;
            public float LifeTime;
            public float Gravity;
            /// <summary>
            /// Animated brightness of the blend mesh, quantised and floored at 0.003 when drawn.
            /// </summary>
            public float BlendMeshLight;
            /// <summary>
            /// Per-instance horizontal texture scroll, written to the shared renderer's ScrollU
            /// just before this instance is drawn.
            /// </summary>
            public float TexCoordU;
        }

        /// <summary>
        /// Shared by explosions and fire; explosions use only position, light, scale and lifetime.
        /// </summary>
        private struct Particle
        {
            public bool Live;
            /// <summary>
            /// Fire only: 1 gives a small, fast sprite, and any other value gives a full-size
            /// sprite with a random drift.
            /// </summary>
            public int SubType;
            public Vector3 Position;
            public Vector3 Angle;
            public Vector3 Velocity;
            public Vector3 Light;
            public float Scale;
            public float Gravity;
            public float Rotation;
            public float LifeTime;
        }

        /// <summary>
        /// Fixed pool sizes; once every slot is live, further spawns of that type are silently
        /// skipped.
        /// </summary>
        private readonly ModelFx[] _models = new ModelFx[192];
        private readonly Particle[] _explosions = new Particle[8];
        private readonly Particle[] _fires = new Particle[128];
        private readonly SourceSparkPool _sparkPool = new SourceSparkPool(96, 32);
        private readonly SourceModelRenderer[] _renderers = new SourceModelRenderer[(int)Kind.Count];
        /// <summary>
        /// Animation clock per model kind, reset to zero when a kind spawns while none of it is
        /// live, so each burst restarts its animation from frame 0.
        /// </summary>
        private readonly float[] _kindFrame = new float[(int)Kind.Count];
        /// <summary>
        /// 0 selects the full effect. Any other value skips the opening sound, the sparks, the
        /// wave, the tail streaks, the second sound and the weapon drawing, but keeps the quakes,
        /// cracks, stones, fire, explosion and closing sound.
        /// </summary>
        private readonly int _kind;

        private Texture2D _explosionTexture;
        private Texture2D _fireTexture;
        private Texture2D _sparkJointTexture;
        private Texture2D _sparkTexture;
        /// <summary>
        /// Copy of the caster's equipped weapon, drawn along the swing arc; it stays null when the
        /// caster has no loadable weapon model.
        /// </summary>
        private SourceModelRenderer _weapon;
        private bool _furyLive;
        /// <summary>
        /// Countdown from 20 whose integer part selects the MoveFury phase; the swing ends when it
        /// reaches zero.
        /// </summary>
        private float _furyLifeTime;
        private Vector3 _furyPosition;
        /// <summary>
        /// Pivot of the swing arc, moved to the impact point on the ground in phase 11.
        /// </summary>
        private Vector3 _furyStart;
        private Vector3 _furyAngle;
        private Vector3 _furyHeadAngle;
        /// <summary>
        /// Vertical offset added on top of the arc: it grows while the swing rises, is negated once
        /// in phase 15, then shrinks during the ramp phases.
        /// </summary>
        private float _furyGravity;
        /// <summary>
        /// Random start angle (0 to 99 degrees) for the five ground spokes, so each cast rotates
        /// them differently.
        /// </summary>
        private int _spokeRotation;
        /// <summary>
        /// Keeps the gravity negation to a single tick, because phase 15 can last several ticks.
        /// </summary>
        private bool _gravityFlipped;
        private bool _sound2Played;

        /// <summary>
        /// The last base argument and the first two depend only on kind, as the base call shows;
        /// kind is kept for the variant checks.
        /// </summary>
        public FuryStrikeEffect(WalkerObject caster, int kind = 0)
            : base(caster, kind == 0 ? 1f : 0f, kind == 0 ? ReleaseDelaySeconds : 0f, 1024)
        {
            _kind = kind;
        }

        /// <summary>
        /// Loads textures and one renderer per model kind, then a renderer for the caster's weapon;
        /// a model that fails to load leaves its slot null, and that kind is then skipped when
        /// drawing.
        /// </summary>
        protected override async Task LoadEffectContent()
        {
            _explosionTexture = await LoadTexture(ExplosionTexturePath);
            _fireTexture = await LoadTexture(FireTexturePath);
            _sparkJointTexture = await LoadTexture("Effect/Spark01.jpg");
            _sparkTexture = await LoadTexture("Effect/Spark02.jpg");
            for (var i = 0; i < ModelPaths.Length; i++)
            {
                var renderer = await LoadModel(ModelPaths[i], ModelBlendMesh[i]);
                if (renderer == null)
                {
                    continue;
                }

                // Built-in playback is stopped; DrawModels instead sets each kind's frame from
                // _kindFrame through SetAnimationTime.
                renderer.AnimationSpeed = 0f;
                if (ModelBlendMesh[i] != -2)
                {
                    renderer.UseNormalBlend();
                }
                _renderers[i] = renderer;
            }

            // Only a PlayerObject with a Weapon1 model gets a weapon copy; item level and material
            // are copied so the swung weapon is drawn like the equipped one.
            if (Caster is PlayerObject player && player.Weapon1?.Model is { } weaponModel)
            {
                var renderer = new SourceModelRenderer(weaponModel)
                {
                    ItemLevel = player.Weapon1.ItemLevel,
                    MaterialItemGroup = player.Weapon1.MaterialItemGroup,
                    MaterialItemIndex = player.Weapon1.MaterialItemIndex
                };
                // If loading into the world fails, _weapon stays null and OnDraw skips the weapon.
                if (await renderer.LoadInto(World))
                {
                    _weapon = renderer;
                }
            }
        }

        /// <summary>
        /// Snapshots the caster's yaw and position. The head angle (pitch 80, yaw +180) orients the
        /// arc, and _furyAngle (yaw +330) is the weapon's own rotation.
        /// </summary>
        protected override void OnStart()
        {
            var angle = new Vector3(0, 0, CasterYawDegrees);
            _furyLive = true;
            _furyPosition = CasterPosition;
            _furyStart = _furyPosition;
            _furyHeadAngle = angle + new Vector3(80, 0, 180);
            _furyAngle = angle + new Vector3(0, 0, 330);
            _furyLifeTime = 20f;
            _spokeRotation = MuGame.Random.Next(100);
            _furyGravity = 50f;
            if (_kind == 0)
            {
                PlayUnmappedSound(SkillId, Sound1);
            }
        }

        /// <summary>
        /// Order per tick: advance the swing, which may spawn models, then age the models, which
        /// may spawn stones and fire, then age particles and sparks.
        /// </summary>
        protected override void OnTick(float factor)
        {
            if (_furyLive)
            {
                MoveFury(factor);
            }

            MoveModels(factor);
            MoveParticles(factor);
            _sparkPool.Move(factor, World?.Terrain);
        }

        /// <summary>
        /// Phase 11 (lifetime in [11, 12)) is the impact, phase 10 spawns the cracks and ends the
        /// swing, and all other phases move the weapon along the arc. The yaw is re-read from the
        /// caster on every tick, so impact offsets follow the caster's current facing.
        /// </summary>
        private void MoveFury(float factor)
        {
            var angle = new Vector3(0, 0, CasterYawDegrees);
            // Truncation: a lifetime of 11.7 gives phase 11, and 10.2 gives phase 10.
            var phase = (int)_furyLifeTime;
            if (phase == 11)
            {
                // Impact point is 25 units sideways and 80 back in the caster's frame, lifted 25
                // above the terrain; this runs on every tick of phase 11.
                _furyStart = _furyPosition + SourceJointMath.Rotate(new Vector3(-25, -80, 0), angle);
                _furyStart.Z = TerrainHeight(_furyStart) + 25f;
                if (FpsCheck(1, factor)) SpawnExplosion(_furyStart, 0.5f);

                for (var i = 0; i < 8 && _kind == 0; i++)
                {
                    if (FpsCheck(1, factor))
                    {
                        var sparkAngle = new Vector3(MuGame.Random.Next(60) - 60, 0, MuGame.Random.Next(30) + 90) + _furyAngle;
                        var sparkTarget = new Vector3(_furyStart.X + MuGame.Random.Next(20) - 10,
                            _furyStart.Y + MuGame.Random.Next(20) - 10, _furyStart.Z);
                        if (FpsCheck(1, factor)) _sparkPool.SpawnJoint(sparkTarget, sparkAngle);
                        if (FpsCheck(8, factor) && FpsCheck(1, factor)) _sparkPool.SpawnSpark(sparkTarget, sparkAngle);
                    }
                }

                if (_kind == 0 && FpsCheck(1, factor))
                    SpawnModel(Kind.Wave, _furyStart, Vector3.Zero, 0f);
                // Drops the pivot to 2 units below the terrain (25 - 27), which is where the quake
                // rings are placed.
                _furyStart.Z -= 27f;
                if (FpsCheck(1, factor)) SpawnModel(Kind.Quake3, _furyStart, Vector3.Zero, 1.5f);
                if (FpsCheck(1, factor)) SpawnModel(Kind.Quake1, _furyStart, Vector3.Zero, 1.5f);
                if (FpsCheck(1, factor)) SpawnModel(Kind.Quake2, _furyStart, Vector3.Zero, 1.5f);
                // Five spokes 72 degrees apart starting at _spokeRotation, each reaching 100 to
                // 249 units out, with life scale 0.40 to 0.89 and a yaw of 30 to 59 degrees. A
                // spoke over a tile with any of NoMove, NoGround or Water gets no models.
                for (var i = 0; i < 5; i++)
                {
                    var axis = SourceJointMath.Rotate(new Vector3(0, MuGame.Random.Next(150) + 100, 0),
                        new Vector3(0, 0, _spokeRotation + i * 72f)) + _furyStart;
                    axis.Z += 3f;
                    var lifeScale = (MuGame.Random.Next(50) + 40) / 100f;
                    var tailAngle = new Vector3(0, 0, 45 + (MuGame.Random.Next(30) - 15));
                    if (!IsBlockedTile(axis, false))
                    {
                        axis.Z = TerrainHeight(axis) + 3f;
                        if (FpsCheck(1, factor)) SpawnModel(Kind.Quake4, axis, tailAngle, lifeScale);
                        if (FpsCheck(1, factor)) SpawnModel(Kind.Quake5, axis, tailAngle, lifeScale);
                    }
                }
            }
            else if (phase == 10)
            {
                // Setting the lifetime to 0 makes the decrement below end the swing on this same
                // tick, so the weapon stops drawing and MoveFury is not called again.
                SpawnCracks();
                _furyLifeTime = 0f;
                Controllers.SoundController.Instance.PlayBuffer(Sound3);
            }
            else
            {
                // Outside (9, 16) the arc angle follows the lifetime at 15 degrees per unit: at 20
                // it is 0 degrees (reach 0), and at 16 it is 60 degrees (reach about 225). Inside,
                // it is held at (20 - 12.5) * 18 = 135 degrees, a reach of about 184.
                var rampLife = _furyLifeTime;
                var degreesPerLife = 15f;
                if (_furyLifeTime is > 9 and < 16)
                {
                    rampLife = 12.5f;
                    degreesPerLife = 18;
                    if (phase == 15 && !_gravityFlipped)
                    {
                        _furyGravity = -_furyGravity;
                        _gravityFlipped = true;
                    }
                }
                // Phase 13 of the full variant drops two columns of four tail streaks, the second
                // column shifted 20 to 49 units in X and up to 250 units in Z, and plays the
                // second sound once.
                if (_kind == 0 && phase == 13)
                {
                    var tail = _furyPosition + SourceJointMath.Rotate(new Vector3(-25, -40, 0), angle);
                    for (var i = 0; i < 4; i++)
                        if (FpsCheck(1, factor)) SpawnModel(Kind.Tail, new Vector3(tail.X, tail.Y, tail.Z - i * 50), Vector3.Zero, 1f);
                    tail.X += MuGame.Random.Next(30) + 20;
                    tail.Z += MuGame.Random.Next(500) - 250;
                    for (var i = 0; i < 4; i++)
                        if (FpsCheck(1, factor)) SpawnModel(Kind.Tail, new Vector3(tail.X, tail.Y, tail.Z - i * 30), Vector3.Zero, 1f);
                    if (!_sound2Played)
                    {
                        Controllers.SoundController.Instance.PlayBuffer(Sound2);
                        _sound2Played = true;
                    }
                }

                // The sine maps the swing angle to a horizontal reach of up to 260 units along the
                // head angle, and the weapon rides 200 units plus the gravity offset above the
                // pivot.
                var swingDegrees = (20f - rampLife) * degreesPerLife;
                // The weapon spins 80 degrees per unit of factor about its own X axis,
                // independently of the arc.
                _furyAngle.X += 80f * factor;
                var reach = MathF.Sin(MathHelper.ToRadians(swingDegrees)) * 260f;
                if (rampLife != 12.5f) _furyGravity += 8f * factor;
                else _furyGravity -= 8f * factor;
                _furyPosition = _furyStart + SourceJointMath.Rotate(new Vector3(0, reach, 0), _furyHeadAngle);
                _furyPosition.Z += _furyGravity + 200f;
            }

            _furyLifeTime -= factor;
            if (_furyLifeTime <= 0f)
            {
                _furyLive = false;
            }
        }

        /// <summary>
        /// Grows five crack chains outward from the impact point in four steps of 85 to 99 units
        /// each. Every chain keeps a cumulative turn, and every chain also has a fixed spread of i
        /// times 62 to 71 degrees. The turn direction alternates (+, -, +) for the first three
        /// steps, and the fourth step uses a random parity.
        /// </summary>
        private void SpawnCracks()
        {
            Span<Vector3> positions = stackalloc Vector3[5];
            Span<float> offsets = stackalloc float[5];
            for (var i = 0; i < 5; i++)
            {
                positions[i] = _furyStart;
                offsets[i] = 0f;
            }

            var subIndex = 0;
            for (var outer = 0; outer < 4; outer++)
            {
                var axis = new Vector3(0, MuGame.Random.Next(15) + 85, 0);
                if (outer >= 3)
                {
                    subIndex = MuGame.Random.Next();
                }

                for (var i = 0; i < 5; i++)
                {
                    var range = subIndex % 2 == 0 ? MuGame.Random.Next(30) + 50 : -(MuGame.Random.Next(30) + 50);
                    offsets[i] += range;
                    var angle = offsets[i] + i * (MuGame.Random.Next(10) + 62);
                    positions[i] += SourceJointMath.Rotate(axis, new Vector3(0, 0, angle));
                    // With requireAll, a step is skipped only when the tile has NoMove, NoGround
                    // and Water all set. The chain position still advances, so later steps can
                    // land again.
                    if (!IsBlockedTile(positions[i], requireAll: true))
                    {
                        positions[i].Z = TerrainHeight(positions[i]) + 3f;
                        var tailAngle = new Vector3(0, 0, angle + 270);
                        SpawnModel(Kind.Quake7, positions[i], tailAngle, 1f);
                        SpawnModel(Kind.Quake8, positions[i], tailAngle, 1f);
                    }
                }

                subIndex++;
            }
        }

        /// <summary>
        /// Terrain tiles are 100 world units wide, so (250, 130) reads tile (2, 1). Without a world
        /// or terrain, nothing counts as blocked.
        /// </summary>
        private bool IsBlockedTile(Vector3 position, bool requireAll)
        {
            var terrain = World?.Terrain;
            if (terrain == null) return false;
            var flags = terrain.RequestTerrainFlag((int)(position.X / 100f), (int)(position.Y / 100f));
            var noMove = flags.HasFlag(Client.Data.ATT.TWFlags.NoMove);
            var noGround = flags.HasFlag(Client.Data.ATT.TWFlags.NoGround);
            var water = flags.HasFlag(Client.Data.ATT.TWFlags.Water);
            return requireAll ? noMove && noGround && water
                               : noMove || noGround || water;
        }

        /// <summary>
        /// Takes the first dead slot, or does nothing when all 192 are live. The per-kind
        /// lifetimes, scales and motion seeds below feed the matching cases in MoveModels.
        /// </summary>
        private void SpawnModel(Kind kind, Vector3 position, Vector3 angle, float scale)
        {
            for (var i = 0; i < _models.Length; i++)
            {
                ref var m = ref _models[i];
                if (m.Live) continue;
                // Checked before this slot goes live, so the frame is reset only when this is the
                // first live model of its kind.
                if (!AnyLive(kind)) _kindFrame[(int)kind] = 0f;
                m = default;
                m.Live = true;
                m.Kind = kind;
                m.Position = position;
                m.Angle = angle;
                m.Scale = scale;
                m.Light = Vector3.One;
                m.BlendMeshLight = 1f;
                switch (kind)
                {
                    case Kind.Quake1: m.LifeTime = 35; break;
                    case Kind.Quake2: m.LifeTime = 20; break;
                    case Kind.Quake3: m.LifeTime = 35; break;
                    case Kind.Quake4: m.LifeTime = 35; break;
                    case Kind.Quake5:
                    case Kind.Quake7:
                    case Kind.Quake8: m.LifeTime = 40; break;
                    case Kind.Wave:
                        m.BlendMeshLight = 1.5f;
                        m.Scale = 0.5f;
                        m.LifeTime = 15;
                        // The wave starts 15 units below the impact point at half size and grows
                        // in MoveModels.
                        m.Position.Z -= 15;
                        break;
                    case Kind.Tail:
                        m.LifeTime = 6;
                        m.Scale = 1f;
                        m.Gravity = 80f;
                        m.Light = new Vector3(.5f);
                        // The tail ignores the caller's angle and scale and starts falling at 80
                        // units per factor.
                        m.Angle = new Vector3(0, 0, 45);
                        break;
                    case Kind.Stone1:
                    case Kind.Stone2:
                        // Stones live 32 to 47 units at scale 0.8 to 1.1. They fly out on a random
                        // yaw at 6.4 to 31.9 units per step and start with 8 to 23 units of upward
                        // speed. This overrides the 0 scale given by SpawnStone.
                        m.LifeTime = MuGame.Random.Next(16) + 32;
                        m.Scale = (MuGame.Random.Next(4) + 8) * .1f;
                        m.Angle.Z = MuGame.Random.Next(360);
                        m.Direction = SourceJointMath.Rotate(
                            new Vector3(0, (MuGame.Random.Next(256) + 64) * .1f, 0), m.Angle);
                        m.Gravity = MuGame.Random.Next(16) + 8;
                        break;
                }
                return;
            }
        }

        /// <summary>
        /// Linear scan of all 192 slots; it is called from SpawnModel and once per kind in
        /// DrawModels.
        /// </summary>
        private bool AnyLive(Kind kind)
        {
            for (var i = 0; i < _models.Length; i++) if (_models[i].Live && _models[i].Kind == kind) return true;
            return false;
        }

        /// <summary>
        /// Advances every kind's animation clock, then applies per-kind fades and motion and ages
        /// each live model. A model dies once its lifetime reaches zero or below.
        /// </summary>
        private void MoveModels(float factor)
        {
            for (var i = 0; i < (int)Kind.Count; i++) _kindFrame[i] += ModelVelocity * factor;
            for (var i = 0; i < _models.Length; i++)
            {
                ref var m = ref _models[i];
                if (!m.Live) continue;
                var life = m.LifeTime;
                switch (m.Kind)
                {
                    case Kind.Quake1:
                    case Kind.Quake4:
                    case Kind.Quake7:
                        // Shakes the camera by -0.4 to 0.3 while a Quake1 ring is younger than 20
                        // ticks and its whole lifetime is a multiple of 3.
                        if (m.Kind == Kind.Quake1 && life > 15 && (int)life % 3 == 0) Graphics.Camera.Instance.SetEarthQuake((MuGame.Random.Next(8) - 4) * .1f);
                        // Brightness is life / 30, so it starts near 1.17 at 35 and fades to 0;
                        // below 10 the ring also sinks half a unit per factor.
                        m.BlendMeshLight = life * .1f / 3f; if (life < 10) m.Position.Z -= .5f * factor; break;
                    case Kind.Quake3:
                        m.BlendMeshLight = life * .1f / 10f; if (life < 13) m.Position.Z -= .5f * factor; break;
                    case Kind.Quake2:
                        if (m.Scale > 50) m.LifeTime = 0;
                        // Quake2 fades in from 0 at lifetime 20 to 1 at lifetime 10, then fades
                        // out. Stones are emitted from its position while the lifetime is between
                        // 5 and 10.
                        if (m.LifeTime >= 10) m.BlendMeshLight = (20f - m.LifeTime) * .1f;
                        else { if (m.LifeTime < 5) m.Position.Z -= .5f * factor; m.BlendMeshLight = m.LifeTime * .1f;
                            if (m.LifeTime >= 5 && FpsCheck(10, factor)) SpawnStone(m.Position, m.Angle, factor); }
                        // The scroll steps by 0.01 per whole lifetime unit, so a lifetime of 20
                        // gives -0.2.
                        m.TexCoordU = -(int)m.LifeTime * .01f; break;
                    case Kind.Quake5:
                        // Quake5 fades in over its first 10 units (lifetime 40 down to 30), then
                        // dims with life / 10, sinks below 15, and emits stones while life is at
                        // least 5.
                        if (life >= 30) m.BlendMeshLight = (40f - life) * .1f;
                        else { if (life < 15) m.Position.Z -= .5f * factor; m.BlendMeshLight = life * .1f;
                            if (life >= 5 && FpsCheck(15, factor)) SpawnStone(m.Position, m.Angle, factor); }
                        m.TexCoordU = -(int)life * .01f; break;
                    case Kind.Quake8:
                        m.BlendMeshLight = life >= 30 ? (40f - life) * .1f : life * .1f; if (life < 15) m.Position.Z -= .5f * factor;
                        m.TexCoordU = -(int)life * .01f; break;
                    case Kind.Wave:
                        // Below scale 2 the wave grows 1.2 per factor, which takes about 1.25
                        // units from 0.5, while keeping its spawn brightness of 1.5. After that it
                        // grows slowly and fades with life / 30.
                        if (m.Scale > 2) { m.Scale += .1f * factor; m.Position.X -= factor; m.Position.Z -= 1.5f * factor; m.BlendMeshLight = life / 30f; }
                        else { m.Scale += 1.2f * factor; m.Position.X -= 1.2f * factor; m.Position.Z -= 1.8f * factor; } break;
                    case Kind.Tail:
                        // Tails fall faster each tick, since gravity rises 60 per factor, and dim
                        // from 0.3 at spawn.
                        m.Position.Z -= m.Gravity * factor; m.Gravity += 60f * factor; m.BlendMeshLight = life / 20f; break;
                    case Kind.Stone1:
                    case Kind.Stone2:
                        MoveStone(ref m, factor); break;
                }
                m.LifeTime -= factor;
                if (m.LifeTime <= 0f) m.Live = false;
            }
        }

        /// <summary>
        /// The extra gate thins emission further. The stone lands up to 149 units from the origin
        /// in a random direction and keeps the parent's angle as its start rotation.
        /// </summary>
        private void SpawnStone(Vector3 origin, Vector3 angle, float factor)
        {
            if (!FpsCheck(1, factor)) return;
            var axis = SourceJointMath.Rotate(new Vector3(0, MuGame.Random.Next(150), 0), new Vector3(0, 0, MuGame.Random.Next(360)));
            SpawnModel(MuGame.Random.Next(2) == 0 ? Kind.Stone1 : Kind.Stone2, origin + axis, angle, 0);
        }

        /// <summary>
        /// Flight slows by 10% per tick and vertical speed drops 3 per factor. On ground contact
        /// the stone is clamped to the terrain and bounces at half speed in reverse. It also loses
        /// an extra 4 lifetime per factor and tumbles four times faster, so stones at rest die
        /// quickly.
        /// </summary>
        private void MoveStone(ref ModelFx m, float factor)
        {
            m.Position += m.Direction * factor;
            m.Direction *= .9f;
            m.Position.Z += m.Gravity * factor;
            m.Gravity -= 3f * factor;
            var height = TerrainHeight(m.Position);
            if (m.Position.Z < height)
            {
                m.Position.Z = height;
                m.Gravity = -m.Gravity * .5f;
                m.LifeTime -= 4f * factor;
                m.Angle.X -= m.Scale * 128f * factor;
            }
            else
            {
                m.Angle.X -= m.Scale * 32f * factor;
            }
            // Trailing fire uses subtype 1 to 3 and inherits the stone's position, angle and
            // light.
            if (FpsCheck(10, factor) && FpsCheck(1, factor)) SpawnFire(m.Position, m.Angle, m.Light, 1 + MuGame.Random.Next(3));
        }

        /// <summary>
        /// The explosion sound plays only when a free slot of the 8 is found.
        /// </summary>
        private void SpawnExplosion(Vector3 position, float scale)
        {
            for (var i = 0; i < _explosions.Length; i++)
                if (!_explosions[i].Live)
                {
                    _explosions[i] = new Particle
                    {
                        Live = true,
                        Position = position,
                        Light = Vector3.One,
                        Scale = scale,
                        LifeTime = 20
                    };
                    Controllers.SoundController.Instance.PlayBuffer(ExplosionSound);
                    return;
                }
        }

        /// <summary>
        /// Subtype 1 fires drift along local -Y at 3.2 to 6.3 with scale 0.10 to 0.13. Other
        /// subtypes drift between -1.5 and 1.6 at scale 1.
        /// </summary>
        private void SpawnFire(Vector3 position, Vector3 angle, Vector3 light, int subType)
        {
            for (var i = 0; i < _fires.Length; i++)
                if (!_fires[i].Live)
                {
                    _fires[i] = new Particle
                    {
                        Live = true,
                        SubType = subType,
                        Position = position,
                        Angle = angle,
                        Light = light,
                        LifeTime = 24,
                        Rotation = MuGame.Random.Next(360)
                    };
                    if (subType == 1)
                    {
                        _fires[i].Velocity = new Vector3(0, -(MuGame.Random.Next(16) + 32) * .1f, 0);
                        _fires[i].Scale = (MuGame.Random.Next(4) + 10) * .01f;
                    }
                    else
                    {
                        _fires[i].Velocity = new Vector3(0, -(MuGame.Random.Next(32) - 16) * .1f, 0);
                        _fires[i].Scale = 1f;
                    }
                    return;
                }
        }

        /// <summary>
        /// Explosions only age, and their drawing follows lifetime alone. Fire rises and swells as
        /// its gravity accumulates 0.004 per factor. Its drift is rotated by the fire's angle and
        /// damped by 2% per tick.
        /// </summary>
        private void MoveParticles(float factor)
        {
            for (var i = 0; i < _explosions.Length; i++)
            {
                ref var p = ref _explosions[i];
                if (!p.Live) continue;
                p.LifeTime -= factor;
                if (p.LifeTime <= 0) p.Live = false;
            }
            for (var i = 0; i < _fires.Length; i++)
            {
                ref var p = ref _fires[i];
                if (!p.Live) continue;
                p.LifeTime -= factor;
                if (p.LifeTime <= 0) { p.Live = false; continue; }
                p.Position += SourceJointMath.Rotate(p.Velocity, p.Angle) * factor;
                p.Gravity += .004f * factor;
                p.Scale += p.Gravity * factor;
                p.Velocity *= .98f;
                p.Position.Z += p.Gravity * 10f * factor;
            }
        }

        /// <summary>
        /// Returns true while the swing, any spark, model, explosion or fire is still live.
        /// </summary>
        protected override bool HasActiveContent()
        {
            if (_furyLive || _sparkPool.HasLive) return true;
            for (var i = 0; i < _models.Length; i++) if (_models[i].Live) return true;
            for (var i = 0; i < _explosions.Length; i++) if (_explosions[i].Live) return true;
            for (var i = 0; i < _fires.Length; i++) if (_fires[i].Live) return true;
            return false;
        }

        /// <summary>
        /// Order: spark joints, the weapon, the 3D models, then the additive explosion and fire
        /// sprites, with sparks last. Sprite passes read depth but do not write it.
        /// </summary>
        protected override void OnDraw()
        {
            _sparkPool.DrawJoints(Batch, _sparkJointTexture);
            // The weapon is drawn only in the full variant before the impact (lifetime above 10).
            // It gets the terrain light plus 1 so it stays brightly lit.
            if (_kind == 0 && _furyLive && _furyLifeTime > 10 && _weapon != null)
                _weapon.DrawInstance(_furyPosition, ToRadians(_furyAngle), 1f, TerrainLight(_furyPosition) + Vector3.One, 1f, 1f);
            DrawModels();
            if (Batch.Begin(_explosionTexture, Graphics.Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
            {
                for (var i = 0; i < _explosions.Length; i++)
                {
                    ref var p = ref _explosions[i];
                    if (!p.Live || _explosionTexture == null) continue;
                    // Frame (20 - life) / 2 walks a 4x4 atlas: a lifetime of 20 gives frame 0,
                    // cell (0, 0), and 11 gives frame 4, cell (0, 1). The 0.005 inset and 0.24
                    // size keep samples inside each cell.
                    var frame = (int)((20f - p.LifeTime) / 2f);
                    Batch.AddSpriteRegion(p.Position, _explosionTexture.Width * p.Scale, _explosionTexture.Height * p.Scale,
                        p.Light, 0f, (frame % 4) * .25f + .005f, (frame / 4) * .25f + .005f, .24f, .24f);
                }
                Batch.End();
            }
            if (Batch.Begin(_fireTexture, Graphics.Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
            {
                for (var i = 0; i < _fires.Length; i++)
                {
                    ref var p = ref _fires[i];
                    if (!p.Live || _fireTexture == null) continue;
                    // Fire uses a 1x4 strip, so each cell is a quarter of the texture width. A
                    // lifetime of 24 gives (int)(-1/6) = 0, and 5 gives frame 3.
                    var frame = (int)((23f - p.LifeTime) / 6f);
                    Batch.AddSpriteRegion(p.Position, _fireTexture.Width * p.Scale * .25f, _fireTexture.Height * p.Scale,
                        p.Light, p.Angle.X, (frame % 4) * .25f, 0f, .25f, 1f);
                }
                Batch.End();
            }
            _sparkPool.DrawSparks(Batch, _sparkTexture);
        }

        /// <summary>
        /// One renderer per kind is shared by all its instances, so the animation time, update and
        /// per-instance ScrollU must be set before each draw call.
        /// </summary>
        private void DrawModels()
        {
            for (var kind = 0; kind < (int)Kind.Count; kind++)
            {
                var renderer = _renderers[kind];
                if (renderer == null || !AnyLive((Kind)kind)) continue;
                renderer.SetAnimationTime(_kindFrame[kind]);
                renderer.Update(LastGameTime);
                for (var i = 0; i < _models.Length; i++)
                {
                    ref var m = ref _models[i];
                    if (!m.Live || (int)m.Kind != kind) continue;
                    renderer.ScrollU = m.TexCoordU;
                    // Brightness is quantised to steps of 1/50, so 0.537 becomes 0.54.
                    var meshLight = MathF.Round(m.BlendMeshLight * 50f) / 50f;
                    var light = TerrainLight(m.Position) * m.Light;
                    renderer.DrawInstance(m.Position, ToRadians(m.Angle), m.Scale, light,
                        ModelBlendMesh[kind] == -1 ? 1f : MathF.Max(meshLight, .003f), 1f);
                }
            }
        }

        /// <summary>
        /// Falls back to white when there is no world or terrain.
        /// </summary>
        private Vector3 TerrainLight(Vector3 position)
        {
            return World?.Terrain?.EvaluateTerrainLight(position.X, position.Y) ?? Vector3.One;
        }

        /// <summary>
        /// Model and weapon angles are kept in degrees and converted component by component only
        /// for drawing.
        /// </summary>
        private static Vector3 ToRadians(Vector3 degrees)
        {
            return new Vector3(MathHelper.ToRadians(degrees.X), MathHelper.ToRadians(degrees.Y), MathHelper.ToRadians(degrees.Z));
        }

        /// <summary>
        /// Disposes the weapon copy and every model renderer loaded in LoadEffectContent; null
        /// slots are skipped.
        /// </summary>
        protected override void DisposeEffect()
        {
            _weapon?.Dispose();
            for (var i = 0; i < _renderers.Length; i++) _renderers[i]?.Dispose();
        }
    }
}
