/*
 * Soul Barrier handler. Its nested effect draws nothing; when it starts, it asks the active game
 * scene's buff effects to release the soul barrier on the resolved target, or on the caster when
 * no target resolves.
 */
using Client.Main.Core.Utilities;
using Client.Main.Models;
using Client.Main.Objects.Effects.Joints;
using Microsoft.Xna.Framework;
using System.Threading.Tasks;

namespace Client.Main.Objects.Effects.Skills;

[SkillVisualEffect(16)]
public sealed class SoulBarrierSkillEffect : ISkillVisualEffect
{
    public WorldObject? CreateEffect(SkillEffectContext context)
    {
        return SupportSkillTargets.IsUsable(context)
            ? new ReleaseEffect(context.Caster!, SupportSkillTargets.ResolveTargetOrCaster(context)!)
            : null;
    }

    private sealed class ReleaseEffect : SourceSkillEffectBase
    {
        private readonly WalkerObject _target;

        public ReleaseEffect(WalkerObject caster, WalkerObject target) : base(caster, 5.0f, 0.56f)
        {
            _target = target;
        }

        protected override Task LoadEffectContent() => Task.CompletedTask;

        protected override void OnStart()
        {
            // Acts only while the active scene is the game scene; otherwise the effect just runs
            // out.
            if (MuGame.Instance?.ActiveScene is Scenes.GameScene game)
            {
                game.BuffEffects?.ReleaseSoulBarrier(_target.NetworkId);
            }
        }

        protected override void OnTick(float factor)
        {
        }

        /// <summary>
        /// Reports no content, so the base class has nothing to wait for once the start step has
        /// run.
        /// </summary>
        protected override bool HasActiveContent() => false;

        protected override void OnDraw()
        {
        }
    }
}
