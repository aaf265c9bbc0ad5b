using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Client.Main.Objects.Effects
{
    /// <summary>
    /// Renders a linked-item look: camera-facing sprites, particles, trails, beams, ribbons and
    /// helices tethered to the owner's bone pose. The weapon path emits through
    /// <see cref="ItemLinkEffectEmitter"/>, while lifecycle effects can supply their own emitter.
    /// <para>
    /// Effects are simulated in fixed 25 Hz steps with a bounded catch-up per rendered frame.
    /// </para>
    /// </summary>
    public sealed class ItemLinkEffect : ItemEffect
    {
        /// <summary>
        /// The order indexes TexturePaths, s_textures and the batch buckets, and each value is a
        /// bit in the uint texture masks of RenderEffect. Keep Count last and at most 32, and add a
        /// path at the same position for every new entry.
        /// </summary>
        public enum Fx
        {
            Light = 0, Light1, Light3, Shiny1, Shiny2, Shiny6,
            Spark, Spark1, Magic, Flare, FlareRed, FlareBlue, PinLight,
            Waterfall2, Waterfall4, LightMarks, ShockWave, Mega1, Mega2, Mega3,
            JointLaser, JointEnergy, Shiny0, Clud64, Energy2,
            JointThunder, JointSpirit,
            Count
        }

        /// <summary>
        /// Index i is the texture for (Fx)i: 27 entries, one per Fx value before Count.
        /// </summary>
        private static readonly string[] TexturePaths =
        {
            "Effect/flare01.jpg", "Object9/Impack03.jpg", "Effect/Impack01.jpg",
            "Effect/Shiny02.jpg", "Effect/Shiny03.jpg", "Effect/Shiny05.jpg",
            "Effect/Spark02.jpg", "Effect/Spark03.jpg", "Effect/Magic_Ground1.jpg",
            "Effect/Flare.jpg", "Effect/flareRed.jpg", "Effect/flareBlue.jpg", "Effect/pin_lights.jpg",
            "Effect/WATERFALL2.jpg", "Effect/WATERFALL4.jpg", "Effect/lightmarks.jpg",
            "Effect/ShockWave.jpg", "Effect/lighting_mega01.jpg", "Effect/lighting_mega02.jpg",
            "Effect/lighting_mega03.jpg", "Effect/JointLaser01.jpg", "Effect/JointEnergy01.jpg",
            "Effect/Shiny01.jpg", "Effect/Clud64.jpg", "Effect/energy02.jpg",
            "Effect/JointThunder01.jpg", "Effect/JointSpirit01.jpg",
        };

        /// <summary>
        /// Shared by every instance and filled by one load; a null slot means that texture failed
        /// to load, and every draw loop skips it.
        /// </summary>
        private static readonly Texture2D[] s_textures = new Texture2D[(int)Fx.Count];
        private static Task s_textureLoad;

        /// <summary>
        /// 0.04 s per tick; the per-tick rates below (shrink, spin, fade) assume this step.
        /// </summary>
        private const float TickSeconds = 1f / 25f;
        /// <summary>Maximum simulation ticks run in one render frame; guards the frame rate.</summary>
        private const int MaxTicksPerFrame = 5;
        /// <summary>
        /// 32 mask bits minus the 27 current Fx entries: how many Fx values can still be added
        /// before 1u &lt;&lt; t wraps back onto bit 0.
        /// </summary>
        private const uint FxTextureMaskHeadroom = 5u;
        private const int MaxSprites = 256;
        private const int MaxParticles = 160;
        private const int TrailSlots = 2;
        private const int TrailPoints = 12;

        private readonly List<Beam> _beams = new List<Beam>(16);
        private readonly Trail[] _trails = { new Trail(), new Trail() };
        private readonly List<Ribbon> _ribbons = new List<Ribbon>();
        private readonly List<Helix> _helices = new List<Helix>();
        private VertexPositionColorTexture[] _vertices;
        private float _tickAccumulator;
        private int _ticksThisFrame;
        private Matrix[] _bones;
        private Matrix _ownerWorld;
        private Matrix _characterRotation = Matrix.Identity;

        /// <summary>Rising energy flame ribbon.</summary>
        public void SpawnRisingRibbon(Vector3 position, Vector3 color, float width)
        {
            // At most 10 ribbons; further spawns are dropped.
            if (_ribbons.Count >= 10) return;
            // VelocityZ starts at 5 to 9 and grows by 1 before each rise step.
            var ribbon = new Ribbon { Position = position, Color = color, Width = width, VelocityZ = _random.Next(5) + 5 };
            ribbon.Points[0] = position;
            ribbon.Count = 1;
            _ribbons.Add(ribbon);
        }

        private void TickRibbons()
        {
            for (var i = _ribbons.Count - 1; i >= 0; i--)
            {
                var r = _ribbons[i];
                // The ribbon body rises and dims in its last 21 ticks: vanish rather than a pop.
                if (r.Life <= 20f) { r.VelocityZ++; r.Position.Z += r.VelocityZ; r.Color /= 1.1f; }
                // Below 10 life the colour also falls by 1.3 each tick, about a further 1/13.8
                // over those last 10 ticks.
                if (r.Life < 10f) r.Color /= 1.3f;
                var count = Math.Min(r.Count + 1, r.Points.Length);
                for (var p = count - 1; p > 0; p--) r.Points[p] = r.Points[p - 1];
                r.Points[0] = r.Position;
                r.Count = count;
                r.Life--;
                // Life goes from 40 down to 0 across 41 ticks, and the ribbon is removed on the
                // tick that takes it below zero. Count therefore peaks at 41 and the 50-point
                // buffer never fills.
                if (r.Life < 0f) _ribbons.RemoveAt(i);
            }
        }

        private int WriteRibbon(int quad, Ribbon r, float alpha)
        {
            // A single point has no segment to draw.
            if (r.Count < 2) return quad;
            var c = new Color(Vector3.Clamp(r.Color * alpha, Vector3.Zero, Vector3.One));
            var left = Vector3.UnitX * (r.Width * 0.5f);
            var up = Vector3.UnitZ * (r.Width * 0.5f);
            var budget = _vertices.Length / 4;
            for (var p = 0; p < r.Count - 1 && quad + 2 <= budget; p++)
            {
                var a = r.Points[p]; var b = r.Points[p + 1];
                // u is 0 at the oldest point, so the head of a 41-point ribbon sits at 40/49.
                var ta = (r.Count - 1 - p) / 49f; var tb = (r.Count - 2 - p) / 49f;
                foreach (var axis in new[] { left, up })
                {
                    var v = quad * 4;
                    _vertices[v] = new VertexPositionColorTexture(a - axis, c, new Vector2(ta, 0));
                    _vertices[v + 1] = new VertexPositionColorTexture(b - axis, c, new Vector2(tb, 0));
                    _vertices[v + 2] = new VertexPositionColorTexture(b + axis, c, new Vector2(tb, 1));
                    _vertices[v + 3] = new VertexPositionColorTexture(a + axis, c, new Vector2(ta, 1));
                    quad++;
                }
            }
            return quad;
        }

        /// <summary>World position of the wearer (skeleton root), for anchoring ground effects.</summary>
        public Vector3 CharacterPosition
        {
            get
            {
                ModelObject wearer = Character ?? Owner;
                return wearer?.WorldPosition.Translation ?? Vector3.Zero;
            }
        }

        /// <summary>Simulation ticks consumed by the current frame's bounded catch-up.</summary>
        public int TicksThisFrame => _ticksThisFrame;


        /// <summary>Ancient Wings helix starting at the given angle.</summary>
        public void SpawnAncientHelix(float angleDegrees)
        {
            // Spawns beyond 16 helices are dropped.
            if (_helices.Count < 16) _helices.Add(new Helix { MultiUse = angleDegrees });
        }

        private void TickHelices()
        {
            for (var i = _helices.Count - 1; i >= 0; i--)
            {
                var helix = _helices[i];
                helix.LifeTicks--;
                // Life is taken first, so the helix lives 89 steps, with Z going from 11 to 99.
                if (helix.LifeTicks <= 0f) { _helices.RemoveAt(i); continue; }
                // Phase advances 0.2 rad per tick (MultiUse += 2, times 0.1), about 11.5°.
                var phase = helix.MultiUse * 0.1f;
                var point = new Vector3(
                    MathF.Sin(phase) * helix.Radius,
                    MathF.Cos(phase) * helix.Radius,
                    10f + (90f - helix.LifeTicks)); // rise toward 100
                helix.MultiUse += 2f;
                // Radius 50 shrinks by 1 per tick and holds at 0 after 50 ticks, so the spiral
                // closes into a rising column.
                helix.Radius = MathF.Max(0f, helix.Radius - 1f);
                var count = Math.Min(helix.TailCount + 1, Helix.MaxTails);
                for (var t = count - 1; t > 0; t--) helix.Tails[t] = helix.Tails[t - 1];
                helix.Tails[0] = point;
                helix.TailCount = count;
            }
        }


        /// <summary>Total game time of the latest frame, in milliseconds.</summary>
        public double WorldTime { get; private set; }

        /// <summary>
        /// The character above a weapon owner, or null when the owner is itself the
        /// character. Living on the effect lets items be evaluated and unit-tested
        /// without a live scene graph.
        /// </summary>
        public ModelObject Character { get; private set; }

        /// <summary>
        /// Lifecycle effects do not have a model/action pair and therefore supply
        /// their own emitter. Persistent link effects leave this null.
        /// </summary>
        public Action<ItemLinkEffect> CustomEmitter { get; set; }

        /// <summary>
        /// True for loose jewels/scrolls/items that do not own a 3D character model. The
        /// weapon/wearable path leaves this false and retains owner traversal.
        /// </summary>
        public bool StandaloneItem { get; set; }

        internal override void TickEffect(GameTime gameTime)
        {
            if (IsDisposed) return;

            // Sprites and beams are per-frame requests that emitters re-issue every rendered
            // frame, even frames with no tick. Particles, trails, ribbons and helices persist and
            // advance only on ticks.
            _sprites.Clear();
            _beams.Clear();
            // One deterministic 25 Hz simulation loop, with catch-up bounded per frame — never
            // one step *per rendered frame*, which scaled the visual rate with the monitor
            // refresh rate.
            float frameSeconds = MathHelper.Clamp((float)gameTime.ElapsedGameTime.TotalSeconds, 0f, 0.19999999f);
            // Elapsed time is clamped just under 0.2 s, i.e. under five 40 ms ticks, so one long
            // frame cannot by itself ask for more than MaxTicksPerFrame. A zero-length frame adds
            // nothing.
            _tickAccumulator += frameSeconds;
            _ticksThisFrame = 0;
            while (_tickAccumulator >= TickSeconds && _ticksThisFrame < MaxTicksPerFrame)
            {
                _tickAccumulator -= TickSeconds;
                _ticksThisFrame++;
            }
            // Cap spiral-of-death frames: never carry more than one step of excess, so the
            // accumulator cannot grow unboundedly and cause the budget guard to thrash.
            if (_ticksThisFrame == MaxTicksPerFrame)
            {
                _tickAccumulator = MathF.Min(_tickAccumulator, TickSeconds);
            }
            WorldTime = gameTime.TotalGameTime.TotalMilliseconds;

            // Cleared before the emitters run. EnergyTrail sets the flag again and TickTrails
            // reads it afterwards, so a trail not fed this frame starts shrinking.
            foreach (var trail in _trails)
            {
                trail.TouchedThisFrame = false;
            }

            var owner = Owner;
            // When the owner is hidden or invisible nothing is emitted, but the tick loop below
            // still runs. Existing particles therefore age out and trails shrink instead of
            // freezing.
            if (owner != null && !owner.Hidden && owner.Visible && owner.Model != null)
            {
                if ((owner.MaterialItemGroup >= 0 || CustomEmitter != null))
                {
                    // Bone and BoneLocal read _bones and _ownerWorld, so both are set here before
                    // any emitter runs. Those helpers only give a pose from inside an emitter
                    // call.
                    _bones = owner.GetBoneTransforms();
                    if (_bones != null && _bones.Length > 0)
                    {
                        _ownerWorld = owner.WorldPosition;
                        // FindCharacter returns null when the owner has no ModelObject parent, and
                        // then the owner itself is the character.
                        Character = FindCharacter(owner) ?? owner;
                        // Only the character's rotation is kept. CharacterFrame and WriteTrail use
                        // it to turn offsets with the character.
                        _characterRotation = ExtractRotation(Character.WorldPosition);
                        // Request the textures once; they stay registered and shared.
                        s_textureLoad ??= LoadTexturesAsync();
                        if (CustomEmitter != null)
                            CustomEmitter(this);
                        else
                            ItemLinkEffectEmitter.Emit(this, owner.MaterialItemGroup, owner.MaterialItemIndex, StandaloneItem);
                    }
                }
                
            }

            // Bounded catch-up: a client that stalls (alt-tab, GC hitch, long disk load) runs the
            // missed 25 Hz simulation steps, up to the per-frame limit.
            for (var tick = 0; tick < _ticksThisFrame; tick++)
            {
                // Runs after the emitters, so anything spawned this frame already takes its first
                // step. For example, an 8-tick energy glow spawned on a one-tick frame is left
                // with 7.
                TickParticles();
                TickTrails();
                TickHelices();
                TickRibbons();
            }
        }

        /// <summary>
        /// Registers one frame of a character-space energy trail: head point plus direction,
        /// color and width. Called every frame by emitters needing motion smear (Lightning Axe /
        /// Sacred Lightning Axe).
        /// </summary>
        public void EnergyTrail(int slot, Vector3 position, Vector3 color, float width)
        {
            // The uint cast rejects negative slots in the same compare, and out-of-range slots are
            // ignored.
            if ((uint)slot >= (uint)_trails.Length)
            {
                return;
            }

            var trail = _trails[slot];
            trail.TouchedThisFrame = true;
            trail.Latest = position;
            trail.Color = color;
            trail.Width = width;

            // An empty trail is seeded with its first point. It needs one tick to gain a second,
            // and WriteTrail draws nothing below two.
            if (trail.Count == 0)
            {
                trail.Points[0] = position;
                trail.Count = 1;
            }
        }

        private void TickTrails()
        {
            foreach (var trail in _trails)
            {
                if (!trail.TouchedThisFrame)
                {
                    // An untouched trail keeps its captured tail and shortens; new points stop.
                    if (trail.Count > 0)
                    {
                        // Untouched, a trail loses one point per tick, so a full 12-point trail is
                        // gone after 12 ticks (0.48 s).
                        trail.Count--;
                    }

                    continue;
                }

                // Top point is the head; each tick shifts the tail back by one point
                // and records the latest head position.
                var count = Math.Min(trail.Count + 1, TrailPoints);
                for (var i = count - 1; i > 0; i--)
                {
                    trail.Points[i] = trail.Points[i - 1];
                }

                // Points[0] takes the head only on a tick. Between ticks WriteTrail draws the
                // first segment from Latest, so the head keeps up with the weapon at the frame
                // rate.
                trail.Points[0] = trail.Latest;
                trail.Count = count;
            }
        }

        private static ModelObject FindCharacter(ModelObject owner)
        {
            var node = owner;
            // Climbs to the topmost ModelObject ancestor; a parent of any other type ends the
            // walk.
            while (node.Parent is ModelObject parent)
            {
                node = parent;
            }

            return ReferenceEquals(node, owner) ? null : node;
        }

        /// <summary>
        /// Extracts the rotation part (no scale, no translation) by normalizing each basis
        /// row/column. Defensive against degenerate scale collapse.
        /// </summary>
        private static Matrix ExtractRotation(Matrix world)
        {
            var right = world.Right;
            var forward = world.Forward;
            var up = world.Up;
            // Near-zero right or up axes fall back to identity rather than normalizing a zero
            // vector.
            if (right.LengthSquared() < 1e-6f || up.LengthSquared() < 1e-6f)
            {
                return Matrix.Identity;
            }

            right.Normalize();
            forward.Normalize();
            up.Normalize();
            var rotation = Matrix.Identity;
            rotation.Right = right;
            rotation.Forward = forward;
            rotation.Up = up;
            return rotation;
        }

        /// <summary>World position of a bone offset on the current pose.</summary>
        public Vector3 Bone(int bone, float x = 0f, float y = 0f, float z = 0f)
        {
            // An out-of-range bone index, negatives included through the uint cast, treats the
            // offset as owner-local instead of throwing.
            var local = (uint)bone < (uint)_bones.Length
                ? Vector3.Transform(new Vector3(x, y, z), _bones[bone])
                : new Vector3(x, y, z);
            return Vector3.Transform(local, _ownerWorld);
        }

        /// <summary>
        /// Position on a bone in the owner's local space, before the owner's world transform.
        /// </summary>
        public Vector3 BoneLocal(int bone, float x = 0f, float y = 0f, float z = 0f)
        {
            return (uint)bone < (uint)_bones.Length
                ? Vector3.Transform(new Vector3(x, y, z), _bones[bone])
                : new Vector3(x, y, z);
        }

        /// <summary>Carries a weapon-local-space vector into world space through the owner.</summary>
        public Vector3 ToWorld(Vector3 local)
        {
            return Vector3.Transform(local, _ownerWorld);
        }

        /// <summary>
        /// A camera-facing sprite drawn in the subtract pass, darkening the scene behind it.
        /// </summary>
        public void DarkSprite(Fx texture, Vector3 position, float scale, Vector3 color, float rotationDegrees = 0f)
        {
            // The per-frame cap keeps one texture pass within the vertex budget; zero or negative
            // scales draw nothing.
            if (_sprites.Count >= MaxSprites || scale <= 0f) return;
            _sprites.Add(new SpriteRequest
            {
                Texture = texture,
                Position = position,
                Scale = scale,
                Color = color,
                RotationDegrees = rotationDegrees,
                Subtract = true
            });
        }

        /// <summary>
        /// An energy band between two points drawn as a twin-perpendicular pair of quads —
        /// the laser/lightning body.
        /// </summary>
        public void BeamBetween(Fx texture, Vector3 from, Vector3 to, float width, Vector3 color)
        {
            // At most 32 beams, i.e. 64 quads, per frame.
            if (_beams.Count >= 32) return;
            _beams.Add(new Beam { Texture = texture, From = from, To = to, Width = width, Color = color });
        }


        /// <summary>
        /// Soft additive energy glow riding an item head, rotating and decaying the way the
        /// legacy weapon glow (<c>BITMAP_ENERGY</c>) does: spin 5°/tick from a random angle,
        /// shrink 0.04/tick, fade over 8 ticks.
        /// </summary>
        public void EnergyParticle(Vector3 position, Vector3 color, float scale)
        {
            ref var particle = ref Allocate();
            particle.Live = true;
            particle.Texture = Fx.Energy2;
            particle.Kind = EnergyGlowKind;
            particle.Position = position;
            particle.Velocity = Vector3.Zero;
            particle.Color = color;
            // Scale is the given scale times 1.28 to 1.91. For example, 0.2 gives 0.256 to 0.382.
            // At 0.04 shrink per tick the glow dies at zero scale or after 8 ticks, whichever
            // comes first.
            particle.Scale = scale * (_random.Next(64) + 128) * 0.01f;
            particle.ScaleDecay = 0.04f;
            particle.LifeTicks = 8f;
            particle.Rotation = _random.Next(360);
        }

        /// <summary>
        /// Falling shiny: jittered on X/Y around the position, lives 10–19 ticks and
        /// sinks, spins and dims a little every tick.
        /// </summary>
        public void ShinyParticle(Vector3 position, Vector3 color, float scale)
        {
            ref var particle = ref Allocate();
            particle.Live = true;
            particle.Texture = Fx.Shiny0;
            particle.Kind = FallingShinyKind;
            // X and Y jitter ranges from -5 to 4. Scale adds 0 to 0.18, and Gravity is 0 to -2.7,
            // a per-tick sink in Z.
            particle.Position = position + new Vector3(_random.Next(10) - 5, _random.Next(10) - 5, 0f);
            particle.Velocity = Vector3.Zero;
            particle.Color = color;
            particle.Scale = scale + _random.Next(10) * 0.02f;
            particle.Gravity = -_random.Next(10) * 0.3f;
            particle.LifeTicks = _random.Next(10) + 10;
            particle.Rotation = _random.Next(360);
        }

        /// <summary>
        /// Camera-facing 2D effect pinned to an item's 3D position — the client's
        /// additive glow/flare billboards.
        /// </summary>
        public void Sprite(Fx texture, Vector3 position, float scale, Vector3 color, float rotationDegrees = 0f)
        {
            if (_sprites.Count >= MaxSprites || scale <= 0f)
            {
                return;
            }

            _sprites.Add(new SpriteRequest
            {
                Texture = texture,
                Position = position,
                Scale = scale,
                Color = color,
                RotationDegrees = rotationDegrees
            });
        }

        /// <summary>Inclusive-exclusive effect RNG helper used by emitters.</summary>
        public int Rand(int n)
        {
            // Random.Next returns 0 for n = 0 and throws for a negative n.
            return _random.Next(n);
        }

        /// <summary>
        /// True with the chance that at least one 1-in-<paramref name="n"/> roll succeeds over
        /// this frame's simulation ticks; false when no tick ran this frame.
        /// </summary>
        public bool Chance(int n)
        {
            // The roll is scaled by tick count so spawn odds follow simulation time, not frame
            // rate. Example: n = 4 with 2 ticks gives missed = 0.75² = 0.5625, so the result is
            // true 43.75% of the time. It gives one answer per frame, so at most one spawn results
            // however many ticks ran.
            if (_ticksThisFrame <= 0) return false;
            if (n <= 1) return true;
            double missed = Math.Pow(1d - 1d / n, _ticksThisFrame);
            return _random.NextDouble() >= missed;
        }

        /// <summary>MU character action index; -1 when there is no character.</summary>
        public int CharacterAction => Character?.CurrentAction ?? -1;

        /// <summary>Rotates an emitter-local vector into character-local space.</summary>
        private Vector3 CharacterFrame(Vector3 local)
        {
            return Vector3.TransformNormal(local, _characterRotation);
        }

        /// <summary>
        /// Spark particle; the boss-aura sub type has its own spread and a slower shrink.
        /// </summary>
        public void SparkParticle(Vector3 position, Vector3 color, int subType, float scale)
        {
            ref var particle = ref Allocate();
            particle.Live = true;
            particle.Texture = Fx.Spark1;
            // subType shares the Kind space with the special kinds, so a value of 0, 100, 200 or
            // 201 would be ticked as that kind.
            particle.Kind = subType;
            particle.Position = position;
            particle.Color = color;
            particle.Gravity = 0f;

            if (subType == CelestialSparkBossKind)
            {
                if (_random.Next(2) == 0)
                {
                    // Boss spread is X -4 to -1 and Y, Z 0 to 3, turned into the character frame.
                    // Ordinary sparks below use X -4 to 3.
                    particle.Velocity = CharacterFrame(new Vector3(-4 + _random.Next(4), _random.Next(4), _random.Next(4)));
                    particle.LifeTicks = 30f;
                    particle.Scale = _random.Next(5) / 10f + 0.4f;
                }
                else
                {
                    particle.Velocity = Vector3.Zero;
                    // A stationary flash: it lives through one tick and retires on the second.
                    particle.LifeTicks = 2f;
                    particle.Scale = scale;
                }
                // The boss sparks shrink more slowly than the ordinary ones.
                particle.ScaleDecay = 0.01f;
            }
            else
            {
                particle.Velocity = CharacterFrame(new Vector3(-4 + _random.Next(8), _random.Next(4), _random.Next(4)));
                particle.LifeTicks = 30f;
                // Scale 1.0 to 1.4 at 0.04 per tick would last 25 to 35 ticks, so LifeTicks 30
                // retires the larger ones first.
                particle.Scale = _random.Next(5) / 10f + 1f;
                particle.ScaleDecay = 0.04f;
            }

            // 0.952381 is about 1/1.05 per tick; after 30 ticks the colour is about 0.23 of its
            // start.
            particle.ColorDecay = 0.952381f;
        }

        /// <summary>
        /// Spark flung out at a random yaw and the given pitch, climbing and then falling
        /// under gravity while it fades with its life.
        /// </summary>
        public void GravitySpark(Vector3 position, float pitchDegrees)
        {
            ref var particle = ref Allocate();
            var yaw = MathHelper.ToRadians(_random.Next(360));
            var rotation = Matrix.CreateRotationX(0f)
                * Matrix.CreateRotationY(MathHelper.ToRadians(pitchDegrees))
                * Matrix.CreateRotationZ(yaw);
            particle.Live = true;
            particle.Texture = Fx.Spark;
            particle.Kind = GravitySparkKind;
            particle.Position = position;
            // Speed is 4 to 7.8 units per tick.
            particle.Velocity = Vector3.TransformNormal(
                new Vector3(0f, (_random.Next(20) + 20) * 0.1f, 0f), rotation) * 2f;
            particle.Scale = (_random.Next(4) + 4) * 0.1f;
            particle.LifeTicks = _random.Next(16) + 24;
            // Gravity starts at 6 to 21 and drops 2 per tick, so Z climbs and then falls. Example:
            // 10 adds 10, 8, 6, 4 and 2 (30 units) before turning down.
            particle.Gravity = _random.Next(16) + 6;
            particle.Color = Vector3.One;
        }

        /// <summary>
        /// Discharge flash living 30 ticks: swells and brightens 1.1x in its first ten ticks
        /// and fades 0.9x in its last ten.
        /// </summary>
        public void StarShine(Vector3 position, Vector3 color, float scale)
        {
            // Grows 1.1x for 9 ticks (about 2.36x) before holding. RenderEffect draws it only
            // while LifeTicks is 11 to 20.
            ref var particle = ref Allocate();
            particle.Live = true;
            particle.Texture = Fx.Shiny0;
            particle.Kind = StarShineKind;
            particle.Position = position;
            particle.Velocity = Vector3.Zero;
            particle.Color = color;
            particle.Scale = scale;
            particle.LifeTicks = 30f;
            particle.Rotation = _random.Next(360);
        }

        /// <summary>
        /// Slots are reused without being reset, so each spawner must set every field that its
        /// kind's tick reads.
        /// </summary>
        private ref Particle Allocate()
        {
            // Set before the search so that TickParticles, which skips entirely while the flag is
            // false, steps the new particle.
            _hasLiveParticles = true;
            for (var i = 0; i < _particles.Length; i++)
            {
                // Round-robin search starting after the last allocation. _nextParticle may equal
                // the array length, and the modulo wraps it.
                var index = (_nextParticle + i) % _particles.Length;
                if (!_particles[index].Live)
                {
                    _nextParticle = index + 1;
                    return ref _particles[index];
                }
            }

            // Pool full: recycle the oldest slot rather than drop the new particle.
            _nextParticle = (_nextParticle + 1) % _particles.Length;
            return ref _particles[_nextParticle];
        }

        private void TickParticles()
        {
            if (!_hasLiveParticles) return;
            bool anyLive = false;
            for (var i = 0; i < _particles.Length; i++)
            {
                ref var particle = ref _particles[i];
                if (!particle.Live)
                {
                    continue;
                }
                anyLive = true;

                // Life drops before anything moves, so a particle spawned with 1 tick retires on
                // its first step without moving.
                particle.LifeTicks--;
                if (particle.LifeTicks <= 0f)
                {
                    particle.Live = false;
                    continue;
                }

                particle.Position += particle.Velocity;
                if (particle.Kind == EnergyGlowKind)
                {
                    // Legacy weapon-glow decay model: shrink per tick, spin, retire at zero.
                    particle.Scale -= 0.04f;
                    particle.Rotation += 5f;
                    // The glow dies at zero scale even with LifeTicks left.
                    if (particle.Scale <= 0f)
                    {
                        particle.Live = false;
                    }

                    continue;
                }

                if (particle.Kind == FallingShinyKind)
                {
                    particle.Rotation += 10f;
                    particle.Position.Z += particle.Gravity;
                    // Colour falls to about 0.82 after 10 ticks and about 0.69 after 19.
                    particle.Color /= 1.02f;
                    continue;
                }

                if (particle.Kind == StarShineKind)
                {
                    // MC AllAttackEffect.ShineEffect.Tick: 1.1x for the first ten ticks,
                    // 0.9x in the last ten, otherwise hold size and brightness.
                    var factor = particle.LifeTicks > 20f ? 1.1f
                        : (particle.LifeTicks <= 10f ? 0.9f : 1f);
                    particle.Scale *= factor;
                    particle.Color *= factor;
                    continue;
                }

                if (particle.Kind == GravitySparkKind)
                {
                    // Intensity tracks life; height changes by a gravity that drops 2 per tick.
                    var intensity = particle.LifeTicks / 16f;
                    // LifeTicks / 16 is above 1 while more than 16 ticks remain (about 2.4 just
                    // after spawn). WriteQuad clamps it to 1, so the spark holds full white until
                    // 16 ticks remain and then fades linearly.
                    particle.Color = new Vector3(intensity);
                    particle.Position.Z += particle.Gravity;
                    particle.Gravity -= 2f;
                    continue;
                }

                // Generic path for sparks and any other kind.
                particle.Color *= particle.ColorDecay;
                particle.Scale -= particle.ScaleDecay;
                if (particle.Scale <= 0f)
                {
                    particle.Live = false;
                }
            }
            _hasLiveParticles = anyLive;
        }

        private static async Task LoadTexturesAsync()
        {
            for (int i = 0; i < TexturePaths.Length; i++)
            {
                try
                {
                    s_textures[i] = await Client.Main.Content.TextureLoader.Instance.PrepareAndGetTexture(TexturePaths[i]);
                }
                catch
                {
                    s_textures[i] = null;
                }
            }
        }

        internal override void RenderEffect()
        {
            if (IsDisposed || Owner == null || !Owner.Visible)
            {
                return;
            }

            // Gather which textures this item needs.
            uint need = 0;      // additive pass textures
            uint needSub = 0;   // subtract pass textures
            for (int i = 0; i < _sprites.Count; i++)
            {
                var sr = _sprites[i];
                if (sr.Subtract)
                    needSub |= 1u << (int)sr.Texture;
                else
                    need |= 1u << (int)sr.Texture;
            }
            // The _hasLiveParticles test skips the scan when the pool is empty.
            for (int i = 0; _hasLiveParticles && i < _particles.Length; i++)
            {
                if (_particles[i].Live)
                    need |= 1u << (int)_particles[i].Texture;
            }
            // Matches WriteTrail, which draws only from two points.
            if (_trails[0].Count > 1 || _trails[1].Count > 1)
                need |= 1u << (int)Fx.JointLaser;
            for (int i = 0; i < _beams.Count; i++)
                need |= 1u << (int)_beams[i].Texture;
            if (_ribbons.Count > 0)
                need |= 1u << (int)Fx.Flare;
            if (_helices.Count > 0)
                need |= 1u << (int)Fx.JointEnergy;
            // With nothing to draw, return before touching the camera or the vertex array.
            if (need == 0 && needSub == 0)
                return;

            // Textures must be loaded first.
            if (s_textureLoad == null || !s_textureLoad.IsCompleted)
                return;

            var wearer = Owner;
            // TotalAlpha fades every colour; at or below 0.01 the item is skipped.
            float baseAlpha = MathHelper.Clamp(wearer?.TotalAlpha ?? 1f, 0f, 1f);
            if (baseAlpha <= 0.01f)
                return;

            if (_vertices == null)
                _vertices = new VertexPositionColorTexture[4864];

            // Billboards face the camera by being built from its right and up vectors.
            var cameraRight = Client.Main.Graphics.Camera.Instance.Right;
            var cameraUp = Client.Main.Graphics.Camera.Instance.Up;

            // Additive pass.
            for (int t = 0; t < (int)Fx.Count; t++)
            {
                // Each texture gets its own pass over the shared _vertices, so quad restarts at 0
                // and the budget applies per texture.
                if ((need & (1u << t)) == 0) continue;
                var texture = s_textures[t];
                if (texture == null || texture.IsDisposed) continue;
                int quad = 0;
                for (int i = 0; i < _sprites.Count; i++)
                {
                    var sr = _sprites[i];
                    if ((int)sr.Texture != t || sr.Subtract) continue;
                    WriteQuad(quad++, texture, sr.Position, sr.Scale,
                        sr.Color * baseAlpha, sr.RotationDegrees, cameraRight, cameraUp);
                }
                for (int i = 0; i < _particles.Length; i++)
                {
                    ref var p = ref _particles[i];
                    if (!p.Live || (int)p.Texture != t) continue;
                    // Star shine flashes are drawn only in their holding ticks, between
                    // the swell and the fade.
                    if (p.Kind == StarShineKind && (p.LifeTicks > 20f || p.LifeTicks <= 10f))
                        continue;
                    WriteQuad(quad++, texture, p.Position, p.Scale,
                        p.Color * baseAlpha, p.Rotation, cameraRight, cameraUp);
                }
                if (t == (int)Fx.JointLaser)
                    foreach (var trail in _trails)
                        quad = WriteTrail(quad, trail, baseAlpha);
                for (int i = 0; i < _beams.Count; i++)
                    if ((int)_beams[i].Texture == t) quad = WriteBeam(quad, _beams[i], baseAlpha);
                if (t == (int)Fx.Flare)
                    foreach (var ribbon in _ribbons) quad = WriteRibbon(quad, ribbon, baseAlpha);
                if (t == (int)Fx.JointEnergy)
                {
                    // Helix tails are stored as offsets and anchored here at draw time, so the
                    // whole helix follows the character's current position.
                    var anchor = (Character ?? wearer)?.WorldPosition.Translation
                        ?? Vector3.Zero;
                    foreach (var helix in _helices) quad = WriteHelix(quad, helix, anchor, baseAlpha);
                }
                // Copied into the static bucket right away, because the next texture overwrites
                // _vertices.
                if (quad > 0)
                    AppendToBatch(t, subtract: false, quad);
            }

            // Subtract pass (dest·(1-src)).
            for (int t = 0; t < (int)Fx.Count; t++)
            {
                if ((needSub & (1u << t)) == 0) continue;
                var texture = s_textures[t];
                if (texture == null || texture.IsDisposed) continue;
                int quad = 0;
                for (int i = 0; i < _sprites.Count; i++)
                {
                    var sr = _sprites[i];
                    if ((int)sr.Texture != t || !sr.Subtract) continue;
                    WriteQuad(quad++, texture, sr.Position, sr.Scale,
                        sr.Color * baseAlpha, sr.RotationDegrees, cameraRight, cameraUp);
                }
                if (quad > 0)
                    AppendToBatch(t, subtract: true, quad);
            }
        }

        /// <summary>Copies this wearer's quads into its texture+blend bucket and marks the world batch.</summary>
        private void AppendToBatch(int texture, bool subtract, int quads)
        {
            // Even buckets hold the additive pass and odd buckets the subtract pass. EndWorldBatch
            // reads them with the same t * 2 + pass.
            int bucket = texture * 2 + (subtract ? 1 : 0);
            int at = s_batchQuads[bucket];
            // This is the vertex count needed after appending, not a start index.
            int vertexStart = (at + quads) * 4;
            var buffer = s_batchVertices[bucket];
            if (buffer == null || buffer.Length < vertexStart)
            {
                // Grows to the largest of what is needed, 256 vertices, or double the old size.
                // Array.Resize keeps the quads other wearers already appended this frame.
                Array.Resize(ref buffer, Math.Max(vertexStart, Math.Max(256, (buffer?.Length ?? 0) * 2)));
                s_batchVertices[bucket] = buffer;
            }

            // Buckets are static and shared by every ItemLinkEffect, so quads from all wearers
            // pile up until EndWorldBatch clears them.
            Array.Copy(_vertices, 0, buffer, at * 4, quads * 4);
            s_batchQuads[bucket] = at + quads;
            s_batchPending = true;
        }

        /// <summary>
        /// Draws the pending weapon-link batches — one shared effect configuration,
        /// one DrawUserIndexedPrimitives per texture/blend bucket — then resets them.
        /// Called once after the world scene so wearer state is never captured.
        /// </summary>
        internal static void EndWorldBatch(GraphicsDevice gd)
        {
            if (!s_batchPending || gd == null)
            {
                return;
            }

            // Cleared before drawing so the flag is not left set if a draw throws. The finally
            // also empties the buckets.
            s_batchPending = false;
            s_batchEffect ??= new BasicEffect(gd)
            {
                VertexColorEnabled = true,
                TextureEnabled = true,
                LightingEnabled = false,
                World = Matrix.Identity
            };

            // The caller's render state is saved and restored in finally, so the rest of the scene
            // sees no change.
            var savedBlend = gd.BlendState;
            var savedDepth = gd.DepthStencilState;
            var savedRaster = gd.RasterizerState;
            var savedSampler = gd.SamplerStates[0];
            try
            {
                // Depth is tested but not written: glow is hidden by nearer geometry yet does not
                // hide other glow.
                gd.DepthStencilState = DepthStencilState.DepthRead;
                // Crossed quads and billboards must show from both sides.
                gd.RasterizerState = RasterizerState.CullNone;
                gd.SamplerStates[0] = SamplerState.LinearClamp;
                s_batchEffect.View = Client.Main.Graphics.Camera.Instance.View;
                s_batchEffect.Projection = Client.Main.Graphics.Camera.Instance.Projection;

                for (int pass = 0; pass < 2; pass++)
                {
                    // Pass 0 draws the even additive buckets and pass 1 the odd subtract buckets,
                    // so additive draws first.
                    gd.BlendState = pass == 0 ? Client.Main.Graphics.Blendings.OneOneAdditive : s_minusBlend;
                    for (int t = 0; t < (int)Fx.Count; t++)
                    {
                        int bucket = t * 2 + pass;
                        int quads = s_batchQuads[bucket];
                        if (quads == 0)
                            continue;
                        var texture = s_textures[t];
                        if (texture == null || texture.IsDisposed)
                            continue;
                        s_batchEffect.Texture = texture;
                        s_batchEffect.CurrentTechnique.Passes[0].Apply();
                        // Chunks of 8000 quads are 32000 vertices, under the 65536 that 16-bit
                        // indices can address.
                        for (int at = 0; at < quads; at += MaxQuadsPerBatchDraw)
                        {
                            int chunk = Math.Min(MaxQuadsPerBatchDraw, quads - at);
                            gd.DrawUserIndexedPrimitives(
                                PrimitiveType.TriangleList,
                                s_batchVertices[bucket], at * 4, chunk * 4,
                                Client.Main.Graphics.QuadIndexCache.Get(chunk), 0, chunk * 2);
                        }
                    }
                }
            }
            finally
            {
                // Emptying the counts here, even after a throw, stops one frame's quads being
                // drawn again next frame. The vertex arrays are kept for reuse.
                Array.Clear(s_batchQuads);
                gd.BlendState = savedBlend;
                gd.DepthStencilState = savedDepth;
                gd.RasterizerState = savedRaster;
                gd.SamplerStates[0] = savedSampler;
            }
        }

        // Two perpendicular quads sharing the same buffer make a band that reads
        // from most angles.
        private int WriteBeam(int quad, Beam beam, float alpha)
        {
            var rgb = new Color(Vector3.Clamp(beam.Color * alpha, Vector3.Zero, Vector3.One));
            for (int pass = 0; pass < 2; pass++)
            {
                // Checked per quad, so a nearly full buffer can take just one of the two beam
                // quads.
                if (quad + 1 > _vertices.Length / 4) return quad;
                var axis = pass == 0
                    ? Vector3.UnitX * (beam.Width * 0.5f)
                    : Vector3.UnitZ * (beam.Width * 0.5f);
                int v = quad * 4;
                _vertices[v + 0] = new VertexPositionColorTexture(beam.From - axis, rgb, new Vector2(0f, 0f));
                _vertices[v + 1] = new VertexPositionColorTexture(beam.To - axis, rgb, new Vector2(1f, 0f));
                _vertices[v + 2] = new VertexPositionColorTexture(beam.To + axis, rgb, new Vector2(1f, 1f));
                _vertices[v + 3] = new VertexPositionColorTexture(beam.From + axis, rgb, new Vector2(0f, 1f));
                quad++;
            }
            return quad;
        }

        private int WriteHelix(int quad, Helix helix, Vector3 anchor, float alpha)
        {
            if (helix.TailCount < 2) return quad;
            // Fixed colour of about 0.091, 0.045 and 0.091 before alpha.
            var rgb = new Color(new Vector3(1f / 11f, 0.5f / 11f, 1f / 11f) * alpha);
            // 10 units wide, each run drawn as a crossed pair.
            var side = Vector3.UnitX * 5f;
            var vertical = Vector3.UnitZ * 5f;
            var budget = _vertices.Length / 4;
            for (var t = 0; t < helix.TailCount - 1 && quad + 2 <= budget; t++)
            {
                var a = anchor + helix.Tails[t];
                var b = anchor + helix.Tails[t + 1];
                // u runs from 0 to 1 across the 20 tail points.
                var ta = t / 19f;
                var tb = (t + 1) / 19f;
                foreach (var axis in new[] { side, vertical })
                {
                    var v = quad * 4;
                    _vertices[v] = new VertexPositionColorTexture(a - axis, rgb, new Vector2(ta, 0));
                    _vertices[v + 1] = new VertexPositionColorTexture(b - axis, rgb, new Vector2(tb, 0));
                    _vertices[v + 2] = new VertexPositionColorTexture(b + axis, rgb, new Vector2(tb, 1));
                    _vertices[v + 3] = new VertexPositionColorTexture(a + axis, rgb, new Vector2(ta, 1));
                    quad++;
                }
            }
            return quad;
        }

        private int WriteTrail(int quad, Trail trail, float alpha)
        {
            if (trail.Count < 2)
            {
                return quad;
            }

            // Ride the character like the client's BITMAP_JOINT_ENERGY side quads:
            // width along character X on the ground plane, the tail climbing Z.
            var normalOut = Vector3.TransformNormal(Vector3.UnitX, _characterRotation) * (trail.Width * 0.5f);
            var climb = Vector3.UnitZ * (trail.Width * 0.5f);
            int budget = _vertices.Length / 4;
            for (int i = 0; i < trail.Count - 1 && quad + 2 <= budget; i++)
            {
                var from = i == 0 ? trail.Latest : trail.Points[i];
                var to = trail.Points[i + 1];
                // Colour fades by 1/12 per point from the head, so the last segment of a full
                // trail ends at 1/12.
                float alphaFrom = 1f - i / (float)TrailPoints;
                float alphaTo = 1f - (i + 1) / (float)TrailPoints;
                var rgbFrom = new Color(Vector3.Clamp(trail.Color * alphaFrom * alpha, Vector3.Zero, Vector3.One));
                var rgbTo = new Color(Vector3.Clamp(trail.Color * alphaTo * alpha, Vector3.Zero, Vector3.One));
                // u spreads the texture over the 11 segments of a full 12-point trail.
                float u0 = i / 11f;
                float u1 = (i + 1) / 11f;

                foreach (var axis in new[] { normalOut, climb })
                {
                    int v = quad * 4;
                    _vertices[v] = new VertexPositionColorTexture(from - axis, rgbFrom, new Vector2(u0, 0f));
                    _vertices[v + 1] = new VertexPositionColorTexture(to - axis, rgbTo, new Vector2(u1, 0f));
                    _vertices[v + 2] = new VertexPositionColorTexture(to + axis, rgbTo, new Vector2(u1, 1f));
                    _vertices[v + 3] = new VertexPositionColorTexture(from + axis, rgbFrom, new Vector2(u0, 1f));
                    quad++;
                }
            }
            return quad;
        }

        private void WriteQuad(int quad, Texture2D texture, Vector3 center, float scale, Vector3 color,
            float rotationDegrees, Vector3 cameraRight, Vector3 cameraUp)
        {
            // Quad size follows the texture's pixel size: a 64-pixel texture at scale 0.5 spans 32
            // units.
            float halfWidth = texture.Width * scale * 0.5f;
            float halfHeight = texture.Height * scale * 0.5f;
            var right = cameraRight;
            var up = cameraUp;
            if (rotationDegrees != 0f)
            {
                float angle = MathHelper.ToRadians(rotationDegrees);
                float c = MathF.Cos(angle);
                float s = MathF.Sin(angle);
                // Rotates the camera axes within the view plane, so the quad keeps facing the
                // camera.
                right = cameraRight * c + cameraUp * s;
                up = cameraUp * c - cameraRight * s;
            }

            right *= halfWidth;
            up *= halfHeight;

            // Colour components above 1 saturate here rather than wrap.
            var rgba = new Color(Vector3.Clamp(color, Vector3.Zero, Vector3.One));
            int v = quad * 4;
            // V is 1 at the bottom edge so the image reads upright on screen.
            _vertices[v + 0] = new VertexPositionColorTexture(center - right - up, rgba, new Vector2(0f, 1f));
            _vertices[v + 1] = new VertexPositionColorTexture(center + right - up, rgba, new Vector2(1f, 1f));
            _vertices[v + 2] = new VertexPositionColorTexture(center + right + up, rgba, new Vector2(1f, 0f));
            _vertices[v + 3] = new VertexPositionColorTexture(center - right + up, rgba, new Vector2(0f, 0f));
        }

        private struct Particle
        {
            public bool Live;
            public Fx Texture;
            public int Kind;
            public float Rotation;
            public Vector3 Position;
            public Vector3 Velocity;
            public Vector3 Color;
            public float Scale;
            public float ScaleDecay;
            public float ColorDecay;
            public float Gravity;
            public float LifeTicks;
        }

        private sealed class Trail
        {
            public int Count;
            public Vector3 Color;
            public float Width;
            public bool TouchedThisFrame;
            public Vector3 Latest;
            public readonly Vector3[] Points = new Vector3[TrailPoints];
        }

        private sealed class Ribbon
        {
            public int Count;
            public Vector3 Position;
            public Vector3 Color;
            public float Width;
            public float VelocityZ;
            public readonly Vector3[] Points = new Vector3[50];
            public float Life = 40f;
        }

        private struct SpriteRequest
        {
            public Fx Texture;
            public Vector3 Position;
            public float Scale;
            public Vector3 Color;
            public float RotationDegrees;
            public bool Subtract;
        }

        private struct Beam
        {
            public Fx Texture;
            public Vector3 From, To;
            public float Width;
            public Vector3 Color;
        }

        private sealed class Helix
        {
            public const int MaxTails = 20;
            public int TailCount;
            public float MultiUse;
            public readonly Vector3[] Tails = new Vector3[MaxTails];
            public float Radius = 50f;
            public float LifeTicks = 90f;
        }

        private readonly List<SpriteRequest> _sprites = new List<SpriteRequest>(64);
        private readonly Particle[] _particles = new Particle[MaxParticles];
        private readonly Random _random = new Random();
        private int _nextParticle;
        private bool _hasLiveParticles;

        // Particle kinds with their own tick behaviour; any other kind uses the generic
        // colour and scale decay.
        private const int EnergyGlowKind = 200;
        private const int FallingShinyKind = 201;
        /// <summary>The boss-aura spark; other sparks carry their item band.</summary>
        private const int CelestialSparkBossKind = 14;
        private const int StarShineKind = 100;
        private const int GravitySparkKind = 0;
        /// <summary>Subtractive blend: dest·(1-src).</summary>
        private static readonly BlendState s_minusBlend = new BlendState
        {
            ColorSourceBlend = Blend.Zero,
            ColorDestinationBlend = Blend.InverseSourceColor,
            AlphaSourceBlend = Blend.Zero,
            AlphaDestinationBlend = Blend.One,
        };

        // All link vertices go into one shared buffer per texture+blend bucket, drawn once
        // after the whole world scene with full control of the render state.
        private static readonly VertexPositionColorTexture[][] s_batchVertices
            = new VertexPositionColorTexture[(int)Fx.Count * 2][];
        private static readonly int[] s_batchQuads = new int[(int)Fx.Count * 2];
        private static bool s_batchPending;
        private static BasicEffect s_batchEffect;
        // Keeps each draw under the 16-bit index ceiling.
        private const int MaxQuadsPerBatchDraw = 8000;
    }
}
