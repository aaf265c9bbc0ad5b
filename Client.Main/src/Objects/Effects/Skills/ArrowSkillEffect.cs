/*
 * Builds the arrow volley visual for several bow skills and for one skill registered by a bare
 * number. It returns null unless the caster is a player and a world exists. Sweep Soulcatcher also
 * adds a penetration gather effect to the world before its arrows are built.
 */
using Client.Data.ATT;
using Client.Main.Controllers;
using Client.Main.Core.Utilities;
using Client.Main.Objects.Player;
using Microsoft.Xna.Framework.Graphics;
using Client.Main.Objects.Effects;

namespace Client.Main.Objects.Effects.Skills;

[SkillVisualEffect(SpellId.MultiShot)]
[SkillVisualEffect(SpellId.FireStrike)]
[SkillVisualEffect(SpellId.GhostPhantom)]
[SkillVisualEffect(51)]
[SkillVisualEffect(SpellId.StarStrike)]
[SkillVisualEffect(SpellId.SweepSoulcatcher)]
public sealed class ArrowSkillEffect : ISkillVisualEffect
{
    public WorldObject CreateEffect(SkillEffectContext context)
    {
        if (context.Caster is not PlayerObject player || context.World == null) return null;
        if (context.SkillId == SpellId.SweepSoulcatcher)
        {
            // The gather effect is added to the world's objects and then loaded here. It is not
            // the returned effect, so this method must start it itself.
            var gather = new PenetrationGatherEffect(player);
            context.World.Objects.Add(gather);
            gather.Load();
        }
        // ArrowProjectileSpawner.GetVolleyKind chooses the volley shape from the skill id. The
        // target id and target position go on unchanged.
        return new ArrowProjectileEffect(player, context.World,
            context.TargetId, context.TargetPosition,
            ArrowProjectileSpawner.GetVolleyKind(context.SkillId));
    }
}
