/*
 * Creates Alice's Blind visual, the same way as Berserker but with the Blind kind. The target may
 * be null when none is found.
 */
using Client.Main.Objects.Effects.Summoner;
using Client.Main.Objects.Player;
using Client.Main.Core.Utilities;

namespace Client.Main.Objects.Effects.Skills;

[SkillVisualEffect(SpellId.Blind)]
public sealed class BlindSkillEffect : ISkillVisualEffect
{
    public WorldObject CreateEffect(SkillEffectContext context) =>
        context.Caster == null || context.World == null ? null : new AliceBuffEffect(
            context.Caster, SummonerSkillContext.ResolveTarget(in context),
            AliceBuffEffect.Kind.Blind);
}
