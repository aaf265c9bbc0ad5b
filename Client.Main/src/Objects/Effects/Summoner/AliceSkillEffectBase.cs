/*
 * Drives a two-phase effect for the Alice skills. The sealed OnTick keeps a cast phase going while
 * the caster is a player who holds cast ownership with an action between 156 and 159; during it,
 * hand lights and clouds spawn at a bone. An attack timer triggers OnRelease exactly once, and
 * after that every tick goes to TickRelease while OnDraw interleaves the release passes with the
 * hand sprites and particles. LoadEffectContent loads the shared textures before the subclass's
 * LoadReleaseContent, and the ownership claimed in the constructor is released in DisposeEffect.
 */
namespace Client.Main.Objects.Effects.Summoner
{
    using System;
    using System.Threading.Tasks;
    using Client.Main.Controllers;
    using Client.Main.Objects.Effects.Joints;
    using Client.Main.Objects.Player;
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Graphics;

    /// <summary>
    /// Shared lifecycle for the Alice support skills.
    ///
    /// While the cast clip runs a swirling hand light and rising spell cloud gather at the
    /// caster's hand; once the attack time reaches its limit the skill releases and each
    /// subclass renders its own release content. The kind decides the blend and tint.
    /// </summary>
    internal abstract class AliceSkillEffectBase : SourceSkillEffectBase
    {
        /// <summary>
        /// The first four ordinals must match AliceBuffEffect.Kind, which is cast straight to this
        /// enum.
        /// </summary>
        public enum Skill
        {
            Sleep,
            Blind,
            Thorns,
            Berserker,
            Weakness,
            Enervation,
        }

        private struct HandParticle
        {
            public bool Live;
            public byte Kind; // 0 light flare, 1 fire cloud, 2 smoke
            public Vector3 Position;
            public Vector3 Light;
            public float Scale;
            public float Rotation;
            /// <summary>
            /// Used only by kind 0, where it grows by 0.2 per tick and lifts the particle by its
            /// current value each tick.
            /// </summary>
            public float Gravity;
            public float LifeTime;
        }

        protected const string ShinyTexturePath = "Effect/Shiny05.jpg";
        protected const string PinTexturePath = "Effect/pin_lights.jpg";
        private const string CraTexturePath = "Effect/cra_04.jpg";
        private const string CloudTexturePath = "Effect/Clud64.jpg";
        private const string SmokeTexturePath = "Effect/smoke01.jpg";

        // Range of player actions during which the cast is still running.
        private const int FirstCastAction = 156;
        private const int LastCastAction = 159;

        // The cast releases once the attack time reaches this limit.
        private const float LimitAttackTime = 15f;
        /// <summary>
        /// Fixed pool size; while all 96 slots are live, new hand particles are dropped.
        /// </summary>
        private const int MaxHandParticles = 96;

        private readonly Vector3 _shinyLight;
        private readonly Vector3 _pinLight;
        private readonly Vector3 _particleLight;
        private readonly HandParticle[] _handParticles = new HandParticle[MaxHandParticles];

        private Texture2D _craTexture;
        private Texture2D _cloudTexture;
        private Texture2D _smokeTexture;

        /// <summary>
        /// Starts at 1 and gains factor each tick; compared after truncation against 15, it
        /// triggers release after 14 ticks at factor 1, and a value of 14.9 still does not release.
        /// </summary>
        private float _attackTime = 1;
        private int _handParticleCount;
        /// <summary>
        /// Starts true and is re-checked only while it is true, so once the cast check fails the
        /// cast phase never resumes.
        /// </summary>
        private bool _casting = true;
        private bool _released;
        /// <summary>
        /// Cleared every tick and set only while the cast is visibly running; OnDraw draws the hand
        /// sprites only when it is set.
        /// </summary>
        private bool _handVisible;
        private Vector3 _handPosition;

        protected AliceSkillEffectBase(WalkerObject caster, Skill skill, int maxQuads)
            : base(caster, 0, 0, maxQuads)
        {
            this.SkillKind = skill;
            // Only Blind uses negative blend; the tints below are the same values AliceBuffEffect
            // uses for the matching release.
            this.Minus = skill == Skill.Blind;
            switch (skill)
            {
                case Skill.Sleep:
                    this._shinyLight = new Vector3(0.5f, 0.2f, 0.8f);
                    this._pinLight = new Vector3(0.7f, 0, 0.8f);
                    this._particleLight = new Vector3(0.6f, 0.1f, 0.8f);
                    break;
                case Skill.Blind:
                    this._shinyLight = this._pinLight = this._particleLight = Vector3.One;
                    break;
                case Skill.Thorns:
                    this._shinyLight = this._pinLight = this._particleLight = new Vector3(0.8f, 0.5f, 0.2f);
                    break;
                case Skill.Berserker:
                    this._shinyLight = this._pinLight = this._particleLight = new Vector3(1f, 0.1f, 0.2f);
                    break;
                case Skill.Weakness:
                    this._shinyLight = this._pinLight = this._particleLight = new Vector3(0.8f, 0.1f, 0.1f);
                    break;
                // Enervation and any other value fall through to the default (0.25, 1, 0.7) tint
                // with a white shiny sprite.
                default:
                    this._shinyLight = Vector3.One;
                    this._pinLight = this._particleLight = new Vector3(0.25f, 1f, 0.7f);
                    break;
            }

            // Paired with Release in DisposeEffect; OnTick ends the cast phase once IsOwner no
            // longer reports this effect.
            SourceCastOwnership.Claim(caster, this);
        }

        /// <summary>Gets which Alice buff this is.</summary>
        protected Skill SkillKind { get; }

        /// <summary>Gets a value indicating whether this is a debuff shown in negative blend.</summary>
        protected bool Minus { get; }

        /// <summary>
        /// Every batch in this class and its subclasses uses this blend, so Minus switches all cast
        /// and release sprites at once.
        /// </summary>
        protected BlendState SpriteBlend => this.Minus ? Graphics.Blendings.Negative : Graphics.Blendings.OneOneAdditive;

        protected Texture2D ShinyTexture { get; private set; }

        protected Texture2D PinTexture { get; private set; }

        protected abstract Task LoadReleaseContent();

        protected abstract void OnRelease();

        protected abstract void TickRelease(float factor);

        protected abstract bool HasReleaseContent();

        protected abstract void DrawReleaseWorld();

        protected abstract void DrawReleaseSprites();

        protected abstract void DrawReleaseParticles();

        /// <summary>
        /// Sealed so the shared textures, including ShinyTexture and PinTexture used by subclasses,
        /// load before the subclass content.
        /// </summary>
        protected sealed override async Task LoadEffectContent()
        {
            this.ShinyTexture = await LoadTexture(ShinyTexturePath);
            this.PinTexture = await LoadTexture(PinTexturePath);
            this._craTexture = await LoadTexture(CraTexturePath);
            this._cloudTexture = await LoadTexture(CloudTexturePath);
            this._smokeTexture = await LoadTexture(SmokeTexturePath);
            await this.LoadReleaseContent();
        }

        protected sealed override void OnStart()
        {
        }

        protected sealed override void OnTick(float factor)
        {
            // The effect follows the caster every tick, even after the cast ends.
            this.Position = this.CasterPosition;
            this._handVisible = false;

            if (this._casting)
            {
                // The cast continues only while this effect still owns the caster's cast, the
                // caster is a player and its current action is between 156 and 159 inclusive.
                this._casting = SourceCastOwnership.IsOwner(this.Caster, this)
                                && this.Caster is PlayerObject player
                                && (int)player.CurrentAction >= FirstCastAction
                                && (int)player.CurrentAction <= LastCastAction;
                // A hidden caster keeps the cast state but shows no hand sprites and spawns no new
                // particles.
                if (this._casting && !this.Caster.Hidden)
                {
                    this._handVisible = true;
                    this._handPosition = this.GetCasterBonePosition(37, 100);
                    // One RandFPSCheck gates both spawns, so lights and clouds appear in pairs.
                    if (FPSCounter.Instance.RandFPSCheck(1))
                    {
                        this.SpawnHandLight(factor);
                        this.SpawnHandCloud(factor);
                    }
                }
            }

            // Particles keep moving and fading after the cast ends, until each one dies.
            this.MoveHandParticles(factor);

            if (!this._released)
            {
                // The timer runs whether or not the cast is still showing, so a cast that is cut
                // short still releases.
                this._attackTime += factor;
                if ((int)this._attackTime >= LimitAttackTime)
                {
                    this._released = true;
                    this.OnRelease();
                }
            }
            else
            {
                this.TickRelease(factor);
            }
        }

        /// <summary>
        /// Returns a ref to the first free slot, already marked Live and counted; when no slot is
        /// free it returns slot 0 with found set to false, so callers must check found before
        /// writing to it.
        /// </summary>
        private ref HandParticle NewHandParticle(out bool found)
        {
            for (var i = 0; i < this._handParticles.Length; i++)
            {
                if (this._handParticles[i].Live)
                {
                    continue;
                }

                found = true;
                this._handParticleCount++;
                this._handParticles[i].Live = true;
                return ref this._handParticles[i];
            }

            found = false;
            return ref this._handParticles[0];
        }

        private void SpawnHandLight(float factor)
        {
            ref var p = ref this.NewHandParticle(out var found);
            if (!found)
            {
                return;
            }

            p.Kind = 0;
            p.Position = this._handPosition;
            p.Light = this._particleLight;
            p.LifeTime = 16;
            // Scale is 1 plus 0.48–0.79 times factor, which gives 1.48–1.79 at factor 1; the
            // rotation follows WorldTime, so successive lights are turned.
            p.Scale = 1 + ((MuGame.Random.Next(32) + 48) * 0.01f * factor);
            p.Rotation = (int)FPSCounter.Instance.WorldTime % 360;
            p.Gravity = 0;
        }

        private void SpawnHandCloud(float factor)
        {
            ref var p = ref this.NewHandParticle(out var found);
            if (!found)
            {
                return;
            }

            // Smoke (2) and fire cloud (1) are equally likely.
            p.Kind = (byte)(MuGame.Random.Next(2) != 0 ? 2 : 1);
            p.Light = this._particleLight;
            p.LifeTime = 50;
            p.Scale = 0.5f + ((MuGame.Random.Next(10) + 10) * 0.01f);
            p.Rotation = MuGame.Random.Next(360);
            // Offsets of -10 to 9 times factor on X and Y, and 20·factor below the hand.
            p.Position = this._handPosition + new Vector3(
                (MuGame.Random.Next(20) - 10) * factor,
                (MuGame.Random.Next(20) - 10) * factor,
                -20 * factor);
            p.Gravity = 0;
        }

        private void MoveHandParticles(float factor)
        {
            if (this._handParticleCount == 0)
            {
                return;
            }

            // At factor 1 clouds keep about 0.909 of their light per tick, so a Sleep cloud (X
            // 0.6) falls to 0.05 after about 27 ticks, well before its LifeTime of 50 runs out.
            var fadeRate = MathF.Pow(20f / 22f, factor);
            for (var i = 0; i < this._handParticles.Length; i++)
            {
                ref var p = ref this._handParticles[i];
                if (!p.Live)
                {
                    continue;
                }

                p.LifeTime -= factor;
                var dead = p.LifeTime <= 0;
                if (!dead && p.Kind == 0)
                {
                    // The flare brightens by LifeTime/8·0.02 per tick, for example 0.0375 on the
                    // first tick at factor 1 (LifeTime 15), while it rises and shrinks by 0.1 per
                    // tick.
                    p.Light += new Vector3(p.LifeTime / 8 * 0.02f * factor);
                    p.Gravity += 0.2f * factor;
                    p.Position.Z += p.Gravity * factor;
                    p.Scale -= 0.1f * factor;
                }
                else if (!dead)
                {
                    p.Scale += factor * 0.08f;
                    p.Light *= fadeRate;
                    // Clouds die on the X channel alone; for the Blind or Berserker tint (X 1)
                    // that takes about 32 ticks.
                    dead = p.Light.X <= 0.05f;
                }

                if (dead)
                {
                    p.Live = false;
                    this._handParticleCount--;
                }
            }
        }

        /// <summary>
        /// The effect stays alive while casting, before release, while hand particles remain, or
        /// while the subclass reports release content.
        /// </summary>
        protected sealed override bool HasActiveContent()
        {
            return this._casting || !this._released || this._handParticleCount > 0 || this.HasReleaseContent();
        }

        /// <summary>
        /// Draw order is the release world pass, the hand shiny and pin sprites, the release
        /// sprites, the three hand particle textures, and then the release particles.
        /// </summary>
        protected sealed override void OnDraw()
        {
            if (this._released)
            {
                this.DrawReleaseWorld();
            }

            if (this._handVisible)
            {
                // The two shiny sprites counter-rotate at this angle; the pin sprites get a new
                // random rotation every frame.
                var angle = (float)(FPSCounter.Instance.WorldTime * 0.0006 * 360 % 360);
                if (this.Batch.Begin(this.ShinyTexture, this.SpriteBlend, DepthStencilState.DepthRead, SamplerState.LinearClamp))
                {
                    this.Batch.AddSprite(this._handPosition, 1, this._shinyLight, angle);
                    this.Batch.AddSprite(this._handPosition, 0.7f, this._shinyLight, -angle);
                    this.Batch.End();
                }

                if (this.Batch.Begin(this.PinTexture, this.SpriteBlend, DepthStencilState.DepthRead, SamplerState.LinearClamp))
                {
                    this.Batch.AddSprite(this._handPosition, 1.7f, this._pinLight, MuGame.Random.Next(360));
                    this.Batch.AddSprite(this._handPosition, 1.5f, this._pinLight, MuGame.Random.Next(360));
                    this.Batch.End();
                }
            }

            if (this._released)
            {
                this.DrawReleaseSprites();
            }

            if (this._handParticleCount > 0)
            {
                this.DrawHandParticles(this._craTexture, 0);
                this.DrawHandParticles(this._cloudTexture, 1);
                this.DrawHandParticles(this._smokeTexture, 2);
            }

            if (this._released)
            {
                this.DrawReleaseParticles();
            }
        }

        /// <summary>
        /// One Begin/End per texture, drawing only the live particles of the given kind; the pass
        /// is skipped entirely if Begin fails.
        /// </summary>
        private void DrawHandParticles(Texture2D texture, byte kind)
        {
            if (!this.Batch.Begin(texture, this.SpriteBlend, DepthStencilState.DepthRead, SamplerState.LinearClamp))
            {
                return;
            }

            for (var i = 0; i < this._handParticles.Length; i++)
            {
                ref var p = ref this._handParticles[i];
                if (!p.Live || p.Kind != kind)
                {
                    continue;
                }

                this.Batch.AddSprite(p.Position, p.Scale, p.Light, p.Rotation);
            }

            this.Batch.End();
        }

        /// <summary>
        /// Subclasses that override this must call it, so the cast ownership claimed in the
        /// constructor is released.
        /// </summary>
        protected override void DisposeEffect()
        {
            SourceCastOwnership.Release(this.Caster, this);
        }
    }
}
