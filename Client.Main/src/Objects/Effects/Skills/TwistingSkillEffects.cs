/*
 * Twister and Twisting Slash handlers. Each starts its own effect on the caster, or returns null
 * when the caster or world is missing.
 */
using Client.Main.Core.Utilities;

namespace Client.Main.Objects.Effects.Skills;

[SkillVisualEffect(8)]
public sealed class TwisterSkillEffect : ISkillVisualEffect
{
    public WorldObject? CreateEffect(SkillEffectContext context)
    {
        if (context.Caster == null || context.World == null)
        {
            return null;
        }

        return new TwisterEffect(context.Caster);
    }
}

[SkillVisualEffect(41)]
public sealed class TwistingSlashSkillEffect : ISkillVisualEffect
{
    public WorldObject? CreateEffect(SkillEffectContext context)
    {
        if (context.Caster == null || context.World == null)
        {
            return null;
        }

        return new TwistingSlashEffect(context.Caster);
    }
}
