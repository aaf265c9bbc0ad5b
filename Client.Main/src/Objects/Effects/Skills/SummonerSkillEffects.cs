/*
 * Thorns starts an Alice buff effect of the Thorns kind, from the caster to a target found through
 * SummonerSkillContext. Weakness starts a summoner curse effect with its weakness flag set. Both
 * return null when the caster or world is missing.
 */
using Client.Main.Core.Utilities;
using Client.Main.Objects.Effects.Summoner;
using Client.Main.Objects.Player;

namespace Client.Main.Objects.Effects.Skills;

[SkillVisualEffect(217)]
public sealed class ThornsSkillEffect : ISkillVisualEffect
{
    public WorldObject? CreateEffect(SkillEffectContext context)
        => context.Caster != null && context.World != null
            ? new AliceBuffEffect(context.Caster, SummonerSkillContext.ResolveTarget(context), AliceBuffEffect.Kind.Thorns)
            : null;
}

[SkillVisualEffect(221)]
public sealed class WeaknessSkillEffect : ISkillVisualEffect
{
    public WorldObject? CreateEffect(SkillEffectContext context)
        => context.Caster != null && context.World != null
            ? new SummonerCurseEffect(context.Caster, weakness: true)
            : null;
}
