/*
 * Shows Alice's chain lightning cast. While the caster is a player in the
 * PlayerSkillChainLightning action and this effect holds cast ownership, each tick spawns bolts
 * from a shared thunder pool at two bones and records a flare at each. An attack timer plays the
 * cast sound once, independently of the cast state. The pool is keyed by this effect, so moving,
 * drawing and releasing touch only its own bolts.
 */
namespace Client.Main.Objects.Effects.Summoner
{
    using System.Threading.Tasks;
    using Client.Main.Controllers;
    using Client.Main.Models;
    using Client.Main.Objects.Effects.Joints;
    using Client.Main.Objects.Player;
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Graphics;

    /// <summary>
    /// Alice's chain lightning cast.
    ///
    /// While the cast clip (PlayerSkillChainLightning) runs, lightning sparks gather at
    /// both hands; once the attack time reaches its limit the cast sound plays.
    /// </summary>
    internal sealed class ChainLightningCastEffect : SourceSkillEffectBase
    {
        private const string SoundPath = "Sound/SE_Ch_summoner_skill08_chainlightning.wav";

        // The cast sound plays once the attack time reaches this limit.
        private const float LimitAttackTime = 15f;
        /// <summary>
        /// One tint for both the hand flares and the bolts spawned at the hands.
        /// </summary>
        private static readonly Vector3 HandLight = new Vector3(0.4f, 0.4f, 0.8f);

        private SourceModelRenderer _thunderModel;
        private Texture2D _lightTexture;
        /// <summary>
        /// A pool shared across effects; every call passes this effect, so it moves, draws and
        /// releases only its own bolts.
        /// </summary>
        private readonly SourceFenrirThunderPool _thunders = SourceFenrirThunderPool.Shared;

        /// <summary>
        /// Same timing as the Alice base: at factor 1 the sound plays after 14 ticks, whether or
        /// not the cast is still running.
        /// </summary>
        private float _attackTime = 1;
        private bool _casting = true;
        private bool _released;
        private int _handSprites;
        /// <summary>
        /// Two slots, one for each EmitHand call in a tick; _handSprites is reset to 0 at the start
        /// of every tick.
        /// </summary>
        private readonly Vector3[] _handSpritePositions = new Vector3[2];

        public ChainLightningCastEffect(WalkerObject caster)
            : base(caster, 0, 0, 64)
        {
            SourceCastOwnership.Claim(caster, this);
        }

        protected override async Task LoadEffectContent()
        {
            this._lightTexture = await LoadTexture("Effect/flare01.jpg");
            this._thunderModel = await LoadModel("Effect/lightning_type01.bmd", -1, -1);
            // Normal blend and zero animation speed are set only when the model has loaded.
            if (this._thunderModel != null)
            {
                this._thunderModel.UseNormalBlend();
                this._thunderModel.AnimationSpeed = 0;
            }
        }

        protected override void OnStart()
        {
        }

        protected override void OnTick(float factor)
        {
            // Bolts already spawned keep moving after the cast ends.
            this._thunders.Move(this, factor);
            this._handSprites = 0;

            if (this._casting)
            {
                // The cast ends for good once ownership is lost or the player's action is no
                // longer PlayerSkillChainLightning.
                this._casting = SourceCastOwnership.IsOwner(this.Caster, this)
                                && this.Caster is PlayerObject player
                                && player.CurrentAction == PlayerAction.PlayerSkillChainLightning;
                if (this._casting)
                {
                    this.EmitHand(this.GetCasterBonePosition(37, 100), factor);
                    this.EmitHand(this.GetCasterBonePosition(28, 100), factor);
                }
            }

            if (!this._released)
            {
                this._attackTime += factor;
                if ((int)this._attackTime >= LimitAttackTime)
                {
                    this._released = true;
                    SoundController.Instance.PlayBuffer(SoundPath);
                }
            }
        }

        private void EmitHand(Vector3 hand, float factor)
        {
            if (FPSCounter.Instance.RandFPSCheck(1))
            {
                // Two bolts per hand when RandFPSCheck passes; the flare position is recorded on
                // every casting tick either way.
                this._thunders.Spawn(this, 2, hand, HandLight, factor);
                this._thunders.Spawn(this, 2, hand, HandLight, factor);
            }

            this._handSpritePositions[this._handSprites++] = hand;
        }

        protected override bool HasActiveContent()
        {
            // The effect stays alive until the cast ends, the sound has played and this effect has
            // no live bolts left in the pool.
            return this._casting || !this._released || this._thunders.HasLive(this);
        }

        protected override void OnDraw()
        {
            // Bolt models draw first, then the hand flares, then the bolt sprites using the same
            // flare texture.
            this._thunders.DrawModels(this, this._thunderModel, this.World?.Terrain);

            if (!this.Batch.Begin(this._lightTexture, Graphics.Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
            {
                return;
            }

            for (var i = 0; i < this._handSprites; i++)
            {
                this.Batch.AddSprite(this._handSpritePositions[i], 1.5f, HandLight, 0);
            }

            this.Batch.End();

            this._thunders.DrawSprites(this, this.Batch, this._lightTexture);
        }

        /// <summary>
        /// Releases the ownership claimed in the constructor and returns this effect's bolts to the
        /// shared pool.
        /// </summary>
        protected override void DisposeEffect()
        {
            SourceCastOwnership.Release(this.Caster, this);
            this._thunders.Release(this);
        }
    }
}
