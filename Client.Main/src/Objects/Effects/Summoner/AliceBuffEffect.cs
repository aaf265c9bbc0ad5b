/*
 * Plays the release phase of four Alice support skills on top of the cast lifecycle in
 * AliceSkillEffectBase. The base calls OnRelease once, then TickRelease every tick and the three
 * DrawRelease passes every frame, and it keeps the effect alive while HasReleaseContent is true.
 * OnRelease pins a ground decal at the caster and, if the target is still alive, starts two rings
 * above the target. Each tick the rings follow the target, fade in and then out, and feed healing
 * joints into a static pool that all instances share. Each joint is tagged with its owner, so an
 * instance moves, draws and frees only its own joints.
 */
namespace Client.Main.Objects.Effects.Summoner
{
    using System;
    using System.Threading.Tasks;
    using Client.Main.Controllers;
    using Client.Main.Objects.Effects.Joints;
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Graphics;

    /// <summary>
    /// Alice support buff (sleep/blind/thorns/berserker).
    ///
    /// Release: a magic ground ring at the caster's feet plus two elshildring rings
    /// over the target that grow and spin, spawning healing joints that home toward
    /// the rings. Berserker also plays a shout sound.
    /// </summary>
    internal sealed class AliceBuffEffect : AliceSkillEffectBase
    {
        /// <summary>
        /// Ordinals must stay in step with the first four AliceSkillEffectBase.Skill values,
        /// because the constructor casts a Kind straight to Skill to pick the cast tint and
        /// SkillKind.
        /// </summary>
        public enum Kind
        {
            Sleep,
            Blind,
            Thorns,
            Berserker,
        }

        /// <summary>
        /// Per-ring state for the two spinning models over the target; when Live is false, tick and
        /// draw skip the slot, but the struct keeps its last Position, which joints still read.
        /// </summary>
        private struct Ring
        {
            public bool Live;
            public Vector3 Position;
            public float LifeTime;
            /// <summary>
            /// Grows by 0.05 per tick while LifeTime is above 20, then shrinks at the same rate; it
            /// scales the flare and shiny sprites, and the ring dies once it drops below zero.
            /// </summary>
            public float Alpha;
            /// <summary>
            /// Follows the same ramp as Alpha and is passed to DrawInstance rounded to steps of
            /// 1/50.
            /// </summary>
            public float BlendMeshLight;
            /// <summary>
            /// Degrees; ring 0 turns +8 and ring 1 turns -8 per tick, and the value is converted to
            /// radians only at draw time.
            /// </summary>
            public float Yaw;
            public float Scale;
        }

        /// <summary>
        /// Joint slot in the shared pool. A null Owner marks the slot free. Ring indexes the
        /// owner's _rings, and the joint homes toward that ring's position.
        /// </summary>
        private struct Healing
        {
            public AliceBuffEffect Owner;
            public int Ring;
            public Vector3 Position;
            public Vector3 Angle;
            public Vector3 Light;
            public float Velocity;
            public float LifeTime;
            /// <summary>
            /// Stays in the slot after the joint is freed, so a later spawn can clear and reuse it
            /// instead of allocating a new one.
            /// </summary>
            public SourceTrail Trail;
        }

        private const string RingModelPath = "Effect/elshildring.bmd";
        private const string Ring2ModelPath = "Effect/elshildring2.bmd";
        private const string MagicTexturePath = "Effect/Magic_Ground2.jpg";
        private const string LightTexturePath = "Effect/flare01.jpg";
        private const string HealingTexturePath = "Effect/JointEnergy01.jpg";
        private const string Shiny1TexturePath = "Effect/Shiny02.jpg";
        private const string BerserkerSound = "Sound/Berserker.wav";

        /// <summary>
        /// Static, so every instance draws from the same 256 slots; a spawn is silently dropped
        /// when no slot is free, which is why DisposeEffect hands this instance's slots back.
        /// </summary>
        private static readonly Healing[] SharedJoints = new Healing[256];

        /// <summary>
        /// May be null; TargetAlive guards every use, so with no live target only the ground decal
        /// plays.
        /// </summary>
        private readonly WalkerObject _target;
        private readonly int _sub;
        private readonly Vector3 _circleLight;
        private readonly Vector3 _ringLight;
        private readonly Vector3 _flareLight;
        private readonly Vector3 _shinyLight;
        private readonly Vector3 _jointLight;
        /// <summary>
        /// Ring i is drawn with _ringModels[i] and is the homing target of every joint whose Ring
        /// field is i.
        /// </summary>
        private readonly Ring[] _rings = new Ring[2];
        private readonly SourceModelRenderer[] _ringModels = new SourceModelRenderer[2];

        private Texture2D _magicTexture;
        private Texture2D _lightTexture;
        private Texture2D _healingTexture;
        private Texture2D _shiny1Texture;

        private Vector3 _circleCenter;
        private float _circleYaw;
        /// <summary>
        /// Counts down from 20 after release; it drives the decal's growth and fade and keeps
        /// HasReleaseContent true while positive.
        /// </summary>
        private float _circleLife;
        /// <summary>
        /// Number of SharedJoints slots this instance owns; when it is zero, MoveJoints and the
        /// draw passes skip scanning all 256 slots.
        /// </summary>
        private int _jointCount;

        /// <summary>
        /// Kind and Skill share ordinals 0–3, so the kind selects the base class's cast tint. The
        /// release lights follow the same per-kind palette as the base: purple Sleep, white Blind
        /// (drawn with negative blend), amber Thorns and red Berserker.
        /// </summary>
        public AliceBuffEffect(WalkerObject caster, WalkerObject? target, Kind kind)
            : base(caster, (Skill)kind, 1024)
        {
            this._target = target!;
            (Vector3 shiny, Vector3 pin, Vector3 particle) = kind switch
            {
                Kind.Sleep => (new Vector3(0.5f, 0.2f, 0.8f), new Vector3(0.7f, 0f, 0.8f), new Vector3(0.6f, 0.1f, 0.8f)),
                Kind.Blind => (Vector3.One, Vector3.One, Vector3.One),
                Kind.Thorns => (new Vector3(0.8f, 0.5f, 0.2f), new Vector3(0.8f, 0.5f, 0.2f), new Vector3(0.8f, 0.5f, 0.2f)),
                Kind.Berserker => (new Vector3(1f, 0.1f, 0.2f), new Vector3(1f, 0.1f, 0.2f), new Vector3(1f, 0.1f, 0.2f)),
                _ => (Vector3.One, new Vector3(0.25f, 1f, 0.7f), new Vector3(0.25f, 1f, 0.7f)),
            };
            // The particle tint colours the ground decal and the joints, the pin tint the flares
            // and the shiny tint the spinning sprites.
            this._circleLight = particle;
            // The ring light is added to the terrain light, so it is kept at half strength.
            this._ringLight = particle * 0.5f;
            this._flareLight = pin;
            this._shinyLight = shiny;
            this._jointLight = particle;
        }

        /// <summary>
        /// Runs inside the base LoadEffectContent after the shared cast textures; a model that
        /// fails to load stays null, and its ring is then skipped at draw time.
        /// </summary>
        protected override async Task LoadReleaseContent()
        {
            this._magicTexture = await LoadTexture(MagicTexturePath);
            this._lightTexture = await LoadTexture(LightTexturePath);
            this._healingTexture = await LoadTexture(HealingTexturePath);
            this._shiny1Texture = await LoadTexture(Shiny1TexturePath);
            this._ringModels[0] = await LoadModel(RingModelPath, 0, -1);
            this._ringModels[1] = await LoadModel(Ring2ModelPath, 0, -1);
            for (var i = 0; i < 2; i++)
            {
                var model = this._ringModels[i];
                if (model != null)
                {
                    // Zero animation speed holds the ring mesh in a fixed pose; the spin comes
                    // only from Ring.Yaw.
                    model.AnimationSpeed = 0;
                    // Blind draws its rings with negative blend, matching SpriteBlend, which the
                    // sprites use.
                    if (this.Minus)
                    {
                        model.BlendMeshState = Graphics.Blendings.Negative;
                    }
                }
            }
        }

        /// <summary>
        /// Turns false once the target is gone, disposed or outside a world; live rings then die on
        /// the next TickRelease.
        /// </summary>
        private bool TargetAlive => this._target != null
                                    && this._target.Status != Models.GameControlStatus.Disposed
                                    && this._target.World != null;

        /// <summary>
        /// Called once by the base when the attack time reaches its limit; the decal takes the
        /// caster's position and yaw at that moment and does not follow later movement.
        /// </summary>
        protected override void OnRelease()
        {
            this._circleCenter = this.CasterPosition;
            this._circleYaw = this.CasterYawDegrees;
            this._circleLife = 20;

            if (this.TargetAlive)
            {
                // Both rings sit 100 units above the target's origin; ring 1 lives one tick longer
                // and starts larger (0.15 against 0.1).
                var center = this._target.WorldPosition.Translation + new Vector3(0, 0, 100);
                this._rings[0] = new Ring
                {
                    Live = true,
                    Position = center,
                    LifeTime = 34,
                    Scale = 0.1f,
                };
                this._rings[1] = new Ring
                {
                    Live = true,
                    Position = center,
                    LifeTime = 35,
                    Scale = 0.15f,
                };
            }

            if (this.SkillKind == Skill.Berserker)
            {
                SoundController.Instance.PlayBuffer(BerserkerSound);
            }
        }

        protected override void TickRelease(float factor)
        {
            // The decal timer runs down whether or not the target is still alive.
            if (this._circleLife > 0)
            {
                this._circleLife -= factor;
            }

            var targetAlive = this.TargetAlive;
            for (var i = 0; i < 2; i++)
            {
                ref var ring = ref this._rings[i];
                if (!ring.Live)
                {
                    continue;
                }

                // A lost target ends every live ring at once; joints that were already spawned
                // keep moving until their own LifeTime runs out.
                if (!targetAlive)
                {
                    ring.Live = false;
                    continue;
                }

                ring.Position = this._target.WorldPosition.Translation + new Vector3(0, 0, 100);
                // Worked at factor 1: ring 0 starts at LifeTime 34, so Alpha climbs for 14 ticks
                // to about 0.7, then falls by 0.05 per tick and goes negative about 15 ticks
                // later, near LifeTime 6, ending the ring before LifeTime reaches 0.
                if (ring.LifeTime > 20)
                {
                    ring.Alpha += 0.05f * factor;
                    ring.BlendMeshLight += 0.05f * factor;
                }
                else
                {
                    ring.Alpha -= 0.05f * factor;
                    ring.BlendMeshLight -= 0.05f * factor;
                    if (ring.Alpha < 0)
                    {
                        ring.Live = false;
                    }
                }

                ring.Yaw += (i == 0 ? 8 : -8) * factor;
                // Scale grows by 0.035 per tick, so over its roughly 29 ticks ring 0 goes from 0.1
                // to about 1.1.
                ring.Scale += 0.035f * factor;

                // Up to three joints per ring per tick, each gated by RandFPSCheck(1); a joint
                // starts 200 units from the ring, in a direction with pitch 0–89 and yaw 0–359
                // degrees.
                for (var j = 0; j < 3; j++)
                {
                    var startAngle = new Vector3(MuGame.Random.Next(90), 0, MuGame.Random.Next(360));
                    var startPosition = ring.Position - SourceJointMath.Rotate(new Vector3(0, -200, 0), startAngle);
                    if (FPSCounter.Instance.RandFPSCheck(1))
                    {
                        this.SpawnJoint(i, startPosition, startAngle);
                    }
                }

                // LifeTime ends the ring as well, in case the alpha ramp has not already done so.
                ring.LifeTime -= factor;
                if (ring.LifeTime <= 0)
                {
                    ring.Live = false;
                }
            }

            // Joints move after the rings update, so they home toward this tick's ring positions.
            this.MoveJoints(factor);
        }

        /// <summary>
        /// First-fit scan over the shared pool: it claims the first slot without an owner,
        /// increments _jointCount and returns; if all 256 slots are taken, it does nothing.
        /// </summary>
        private void SpawnJoint(int ring, Vector3 start, Vector3 angle)
        {
            var maxTails = SourceJointMath.ScaledMaxTails(2);
            for (var i = 0; i < SharedJoints.Length; i++)
            {
                ref var joint = ref SharedJoints[i];
                if (joint.Owner != null)
                {
                    continue;
                }

                joint.Owner = this;
                joint.Ring = ring;
                joint.Position = start;
                joint.Angle = angle;
                joint.Light = this._jointLight;
                joint.Velocity = 0;
                // The slot is freed once LifeTime drops below zero, so at factor 1 a joint lives
                // for 11 ticks.
                joint.LifeTime = 10;
                // The trail is rebuilt only when the scaled tail count has changed since the slot
                // was last used; otherwise the old trail is cleared and reused.
                if (joint.Trail == null || joint.Trail.MaxTails != maxTails)
                {
                    joint.Trail = new SourceTrail(maxTails);
                }
                else
                {
                    joint.Trail.Clear();
                }

                joint.Trail.Push(start, angle, 5);
                this._jointCount++;
                return;
            }
        }

        /// <summary>
        /// Advances only the slots this instance owns; each tick it pushes a new trail point for
        /// every owned joint and frees the joints whose time has run out.
        /// </summary>
        private void MoveJoints(float factor)
        {
            if (this._jointCount == 0)
            {
                return;
            }

            // Raising the per-tick ratio to the power of factor keeps the fade independent of
            // frame rate; at factor 1 the light keeps about 0.926 per tick, which is about 0.46 of
            // its start after 10 ticks.
            var fadeRate = MathF.Pow(50f / 54f, factor);
            for (var i = 0; i < SharedJoints.Length; i++)
            {
                ref var joint = ref SharedJoints[i];
                if (!ReferenceEquals(joint.Owner, this))
                {
                    continue;
                }

                SourceJointMath.AngleBasis(joint.Angle, out var right, out var forward, out var up);
                // Speed along -forward grows by 4 per tick, while MoveHoming turns the joint
                // toward its ring.
                joint.Position += -forward * (joint.Velocity * factor);
                // Velocity rises after the move, so at factor 1 the joint moves 0, then 4, then 8
                // units on its first three ticks.
                joint.Velocity += factor * 4;
                // The ring index stays valid after its ring dies, so the joint keeps homing toward
                // that ring's last stored Position.
                SourceJointMath.MoveHoming(ref joint.Position, ref joint.Angle, this._rings[joint.Ring].Position, 10, factor);
                joint.Light *= fadeRate;
                joint.Trail.Push(joint.Position, right, up, 5);

                joint.LifeTime -= factor;
                if (joint.LifeTime < 0)
                {
                    // Clearing Owner makes the slot free for the next SpawnJoint of any instance.
                    joint.Owner = null;
                    this._jointCount--;
                }
            }
        }

        /// <summary>
        /// The effect stays alive until the decal, both rings and every owned joint have finished;
        /// the base combines this with its own cast state.
        /// </summary>
        protected override bool HasReleaseContent()
        {
            return this._circleLife > 0
                   || this._rings[0].Live
                   || this._rings[1].Live
                   || this._jointCount > 0;
        }

        /// <summary>
        /// Terrain may be null; the decal call then gets null, and the rings are lit by _ringLight
        /// alone.
        /// </summary>
        protected override void DrawReleaseWorld()
        {
            var terrain = this.World?.Terrain;
            if (this._circleLife > 0 && this.Batch.Begin(this._magicTexture, this.SpriteBlend, DepthStencilState.DepthRead, SamplerState.LinearClamp))
            {
                // The decal grows from size 0 to 3 as _circleLife falls from 20 to 0 (1.5 at life
                // 10), and over the last 5 units it fades linearly, for example life 2.5 gives
                // fade 1 - 2.5·0.2 = 0.5.
                var fade = this._circleLife < 5 ? 1 - ((5 - this._circleLife) * 0.2f) : 1;
                var edge = (20 - this._circleLife) * 0.15f;
                this.Batch.AddTerrainDecal(terrain, this._circleCenter.X, this._circleCenter.Y, edge, edge, this._circleLight * fade, -this._circleYaw, 1, 5);
                this.Batch.End();
            }

            if (this._jointCount > 0 && this.Batch.Begin(this._healingTexture, this.SpriteBlend, DepthStencilState.DepthRead, SamplerState.LinearClamp))
            {
                for (var i = 0; i < SharedJoints.Length; i++)
                {
                    ref var joint = ref SharedJoints[i];
                    if (!ReferenceEquals(joint.Owner, this))
                    {
                        continue;
                    }

                    // Each owned joint's trail uses the joint's current faded Light, so trails dim
                    // as their joints do.
                    this.Batch.AddTrail(joint.Trail, SourceQuadBatch.TrailFaces.Both, joint.Light, SourceQuadBatch.TrailShade.Flat, joint.Trail.MaxTails - 1, 0, false, 0, 0);
                }

                this.Batch.End();
            }

            for (var i = 0; i < 2; i++)
            {
                ref var ring = ref this._rings[i];
                var model = this._ringModels[i];
                if (!ring.Live || model == null)
                {
                    continue;
                }

                var light = (terrain?.EvaluateTerrainLight(ring.Position.X, ring.Position.Y) ?? Vector3.Zero) + this._ringLight;
                // Blend light is quantised to steps of 1/50; for example 0.333 becomes
                // round(16.65)/50 = 0.34.
                model.DrawInstance(ring.Position, new Vector3(0, 0, MathHelper.ToRadians(ring.Yaw)), ring.Scale, light, MathF.Round(ring.BlendMeshLight * 50) / 50f, 1);
            }
        }

        /// <summary>
        /// Runs after the hand sprites and before the hand particles in the base OnDraw; its three
        /// passes cover flares, spinning shiny sprites and joint flicker.
        /// </summary>
        protected override void DrawReleaseSprites()
        {
            var anyRing = this._rings[0].Live || this._rings[1].Live;
            if (anyRing && this.Batch.Begin(this._lightTexture, this.SpriteBlend, DepthStencilState.DepthRead, SamplerState.LinearClamp))
            {
                for (var i = 0; i < 2; i++)
                {
                    ref var ring = ref this._rings[i];
                    if (!ring.Live)
                    {
                        continue;
                    }

                    // Flares scale with the ring's Alpha, so they fade in and out with the ring.
                    var flare = this._flareLight * ring.Alpha;
                    this.Batch.AddSprite(ring.Position, 5, flare, 0);
                    this.Batch.AddSprite(ring.Position, 5, flare, 0);
                }

                this.Batch.End();
            }

            if (anyRing && this.Batch.Begin(this.ShinyTexture, this.SpriteBlend, DepthStencilState.DepthRead, SamplerState.LinearClamp))
            {
                // The angle advances 0.216 degrees per WorldTime unit and wraps at 360; the two
                // shiny sprites turn in opposite directions at different sizes.
                var angle = (float)(FPSCounter.Instance.WorldTime * 0.0006 * 360 % 360);
                for (var i = 0; i < 2; i++)
                {
                    ref var ring = ref this._rings[i];
                    if (!ring.Live)
                    {
                        continue;
                    }

                    var shiny = this._shinyLight * ring.Alpha;
                    this.Batch.AddSprite(ring.Position, 2, shiny, angle);
                    this.Batch.AddSprite(ring.Position, 1, shiny, -angle);
                }

                this.Batch.End();
            }

            if (this._jointCount > 0 && this.Batch.Begin(this._shiny1Texture, this.SpriteBlend, DepthStencilState.DepthRead, SamplerState.LinearClamp))
            {
                for (var i = 0; i < SharedJoints.Length; i++)
                {
                    ref var joint = ref SharedJoints[i];
                    if (!ReferenceEquals(joint.Owner, this))
                    {
                        continue;
                    }

                    // Each owned joint adds a flicker sprite at its ring's position, not at the
                    // joint, with a scale of 0.8–1.4 and a random rotation, tinted by the joint's
                    // faded light.
                    this.Batch.AddSprite(this._rings[joint.Ring].Position, (MuGame.Random.Next(4) + 4) * 0.2f, joint.Light, MuGame.Random.Next(360));
                }

                this.Batch.End();
            }
        }

        /// <summary>
        /// This skill has no release particles; the base still calls this after the hand particles.
        /// </summary>
        protected override void DrawReleaseParticles()
        {
        }

        /// <summary>
        /// Runs the base cleanup first, which releases cast ownership, then hands back every pool
        /// slot this instance still owns, so none stay claimed in the shared array.
        /// </summary>
        protected override void DisposeEffect()
        {
            base.DisposeEffect();
            if (this._jointCount == 0)
            {
                return;
            }

            for (var i = 0; i < SharedJoints.Length; i++)
            {
                if (ReferenceEquals(SharedJoints[i].Owner, this))
                {
                    SharedJoints[i].Owner = null;
                }
            }

            this._jointCount = 0;
        }
    }
}
