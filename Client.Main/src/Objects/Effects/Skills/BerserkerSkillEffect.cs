/*
 * Creates Alice's Berserker buff visual. The target is resolved by
 * SummonerSkillContext.ResolveTarget and may be null. Returns null without a caster or world.
 */
using Client.Main.Objects.Effects.Summoner;
using Client.Main.Objects.Player;
using Client.Main.Core.Utilities;

namespace Client.Main.Objects.Effects.Skills;

[SkillVisualEffect(SpellId.Berserker)]
public sealed class BerserkerSkillEffect : ISkillVisualEffect
{
    public WorldObject CreateEffect(SkillEffectContext context) =>
        context.Caster == null || context.World == null ? null : new AliceBuffEffect(
            context.Caster, SummonerSkillContext.ResolveTarget(in context),
            AliceBuffEffect.Kind.Berserker);
}
