/*
 * Casts a lightning attack from the caster's weapon bone toward a target, feeding bolts into a
 * shared homing-thunder pool keyed by this effect instance. While casting, each tick may spawn two
 * thunder bolts and one energy sprite, then advances a timer that ends the cast. The pool keeps
 * moving and drawing this effect's bolts after casting stops, and the effect stays active until
 * none remain. Disposal releases this effect's entries from the pool.
 */
using Client.Main.Controllers;
using Client.Main.Graphics;
using Client.Main.Models;
using Client.Main.Objects.Effects.Joints;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Client.Main.Objects.Effects
{
    /// <summary>Homing lightning/thunder spawner fired from the caster's weapon at a target.</summary>
    internal sealed class LightningEffect : SourceSkillEffectBase
    {
        private const int WeaponBone = 33;
        private const float LimitAttackTime = 15f;
        private const float ReleaseFrame = 5f;
        private readonly WalkerObject _target;
        private readonly SourceHomingThunderPool _pool = SourceHomingThunderPool.Shared;
        private Texture2D _thunderTexture;
        private Texture2D _energyTexture;
        private Texture2D _smokeTexture;
        private bool _casting;
        /// <summary>
        /// Starts at 1, so with factor 1 per tick and the weapon frame never reaching ReleaseFrame,
        /// the (int) check reaches 15 after 14 ticks.
        /// </summary>
        private float _attackTime = 1f;

        public LightningEffect(WalkerObject caster, WalkerObject target) : base(caster, 0f, 0f, 2048) => _target = target;

        protected override async System.Threading.Tasks.Task LoadEffectContent()
        {
            _thunderTexture = await LoadTexture("Effect/JointThunder01.jpg");
            _energyTexture = await LoadTexture("Effect/Thunder01.jpg");
            _smokeTexture = await LoadTexture("Effect/smoke01.jpg");
        }

        /// <summary>
        /// A target already gone at start means nothing is spawned and only pool movement runs.
        /// </summary>
        protected override void OnStart() => _casting = IsAlive(_target);

        protected override void OnTick(float factor)
        {
            if (_casting)
            {
                var weaponAnimationReleased = Caster.CurrentFrame >= ReleaseFrame;
                if (FpsCheck(1, factor) && IsAlive(_target))
                {
                    var weaponPos = GetCasterBonePosition(WeaponBone, 100f);
                    var angle = new Vector3(-60f, 0f, CasterYawDegrees);
                    // The bolts aim 80 units above the target's origin.
                    var target = _target.WorldPosition.Translation + new Vector3(0f, 0f, 80f);
                    _pool.SpawnThunder(this, 0, weaponPos, angle, Vector3.One, 50f, _target, target);
                    _pool.SpawnThunder(this, 0, weaponPos, angle, Vector3.One, 10f, _target, target);
                    _pool.SpawnEnergy(this, weaponPos, Vector3.One);
                }
                // Once the caster's animation frame reaches ReleaseFrame, the timer jumps straight
                // to the limit, so casting stops on this same tick.
                _attackTime = weaponAnimationReleased ? LimitAttackTime : _attackTime + factor;
                if ((int)_attackTime >= LimitAttackTime) _casting = false;
            }
            // This runs even after casting ends, so bolts already spawned keep homing and
            // expiring.
            _pool.Move(this, factor);
        }

        private static bool IsAlive(WalkerObject walker) => walker is not null && walker.Status != GameControlStatus.Disposed && walker.World is not null;
        protected override bool HasActiveContent() => _casting || _pool.HasLive(this);
        protected override void OnDraw() => _pool.Draw(this, Batch, _thunderTexture, _smokeTexture, _energyTexture);
        protected override void DisposeEffect() => _pool.Release(this);
    }
}
