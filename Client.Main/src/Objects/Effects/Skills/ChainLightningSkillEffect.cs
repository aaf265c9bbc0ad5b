/*
 * Creates the Chain Lightning cast visual from the caster alone. Returns null when the caster or
 * world is absent.
 */
using Client.Main.Core.Utilities;
using Client.Main.Objects.Effects.Summoner;

namespace Client.Main.Objects.Effects.Skills;

[SkillVisualEffect(SpellId.ChainLightning)]
public sealed class ChainLightningSkillEffect : ISkillVisualEffect
{
    public WorldObject CreateEffect(SkillEffectContext context) =>
        context.Caster == null || context.World == null ? null
            : new ChainLightningCastEffect(context.Caster);
}
