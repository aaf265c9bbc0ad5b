/*
 * Builds the Aqua Beam visual for a cast and returns null when the caster or the world is missing.
 * Otherwise the beam is created from the caster alone.
 */
using Client.Main.Controllers;
using Client.Main.Core.Utilities;
using Client.Main.Objects.Effects.Skills;
using Microsoft.Xna.Framework;

namespace Client.Main.Objects.Effects.Skills;

[SkillVisualEffect(SpellId.AquaBeam)]
public sealed class AquaBeamSkillEffect : ISkillVisualEffect
{
    public WorldObject CreateEffect(SkillEffectContext context)
    {
        if (context.Caster == null || context.World == null) return null;

        if (context.TargetId != 0 && context.World.TryGetWalkerById(context.TargetId, out WalkerObject target))
        {
            _ = target.WorldPosition.Translation;
        }
        return new AquaBeamEffect(context.Caster);
    }
}
