/*
 * Handlers for Stun and Swell Mana. Each starts a cast effect on the caster, or returns null when
 * SupportSkillTargets.IsUsable finds no caster or no world.
 */
using Client.Main.Controls;
using Client.Main.Core.Utilities;
using Client.Main.Models;
using Client.Main.Objects.Player;
using Client.Main.Objects.Effects.Player;
using Microsoft.Xna.Framework;

namespace Client.Main.Objects.Effects.Skills;

[SkillVisualEffect(67)]
public sealed class StunSkillEffect : ISkillVisualEffect
{
    public WorldObject? CreateEffect(SkillEffectContext context)
        => SupportSkillTargets.IsUsable(context) ? new StunCastEffect(context.Caster!) : null;
}

[SkillVisualEffect(69)]
public sealed class SwellManaSkillEffect : ISkillVisualEffect
{
    public WorldObject? CreateEffect(SkillEffectContext context)
        => SupportSkillTargets.IsUsable(context) ? new SwellManaEffect(context.Caster!) : null;
}
