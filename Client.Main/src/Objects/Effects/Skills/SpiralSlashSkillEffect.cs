/*
 * Spiral Slash handler: starts a SpiralSlashEffect on the caster, or returns null when the caster
 * or world is missing.
 */
using Client.Main.Core.Utilities;
using Client.Main.Objects.Player;

namespace Client.Main.Objects.Effects.Skills;

[SkillVisualEffect(57)]
public sealed class SpiralSlashSkillEffect : ISkillVisualEffect
{
    public WorldObject? CreateEffect(SkillEffectContext context)
    {
        if (context.Caster == null || context.World == null)
        {
            return null;
        }

        return new SpiralSlashEffect(context.Caster);
    }
}
