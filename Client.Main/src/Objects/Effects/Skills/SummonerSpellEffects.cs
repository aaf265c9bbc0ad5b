/*
 * Registers the Summoner spells. Targeted spells resolve the walker first and return null without
 * one. The chain lightning registration builds the whole list of hops here, and the hit flash for
 * skill 231 is the only one that skips the IsUsable check.
 */
using Client.Main.Objects.Effects.Summoner;
using Microsoft.Xna.Framework;

namespace Client.Main.Objects.Effects.Skills;

// The Summoner's spells that the book registrations leave out.

[SkillVisualEffect(214)]
public sealed class DrainLifeSkillEffect : ISkillVisualEffect
{
    public WorldObject? CreateEffect(SkillEffectContext context)
        => SupportSkillTargets.ResolveTarget(context) is { } target && SupportSkillTargets.IsUsable(context) && target != context.Caster
            ? new DrainLifeEffect(context.Caster!, target) : null;
}

[SkillVisualEffect(219)]
public sealed class ChainLightningHopSkillEffect : ISkillVisualEffect
{
    private const float HopRange = 400f;

    /// <summary>The bolt that reached the target jumps on to up to two more walkers near it.</summary>
    public WorldObject? CreateEffect(SkillEffectContext context)
    {
        if (SupportSkillTargets.ResolveTarget(context) is not { } target || !SupportSkillTargets.IsUsable(context))
            return null;

        // Room for the first strike plus two hops; count tracks how many entries are filled.
        var hops = new ChainLightningEffect.Hop[3];
        // The first hop runs from caster to target with SubType 0; every later hop uses 1.
        hops[0] = new ChainLightningEffect.Hop { Owner = context.Caster!, Target = target, SubType = 0 };
        int count = 1;
        var from = target;
        // Candidates are walkers other than the caster and the target that lie within 400 of the
        // target, nearest first. Distances are measured from the first target, not from the
        // previous hop. Example: walkers at 100 and 250 from the target give the hops target to A,
        // then A to B.
        foreach (var next in context.World!.WalkerObjectsById.Values
                     .Where(w => w != context.Caster && w != target && Vector3.Distance(w.Position, target.Position) < HopRange)
                     .OrderBy(w => Vector3.Distance(w.Position, target.Position)).Take(2))
        {
            hops[count++] = new ChainLightningEffect.Hop { Owner = from, Target = next, SubType = 1 };
            from = next;
        }

        // With no walker in range, count stays 1 and only the first strike plays.
        return new ChainLightningEffect(context.Caster!, hops, count);
    }
}

[SkillVisualEffect(222)]
public sealed class LightningOrbSkillEffect : ISkillVisualEffect
{
    public WorldObject? CreateEffect(SkillEffectContext context)
        => SupportSkillTargets.ResolveTarget(context) is { } target && SupportSkillTargets.IsUsable(context) ? new LightningOrbEffect(context.Caster!, target) : null;
}

[SkillVisualEffect(230)]
public sealed class LightningShockSkillEffect : ISkillVisualEffect
{
    public WorldObject? CreateEffect(SkillEffectContext context)
        => SupportSkillTargets.IsUsable(context) ? new LightningShockEffect(context.Caster!) : null;
}

[SkillVisualEffect(231)]
public sealed class LightningShockHitSkillEffect : ISkillVisualEffect
{
    /// <summary>The flash on one walker the shock struck.</summary>
    public WorldObject? CreateEffect(SkillEffectContext context)
        => SupportSkillTargets.ResolveTarget(context) is { } target ? new LightningShockHitEffect(target) : null;
}

[SkillVisualEffect(226)]
public sealed class SleepSkillEffect : ISkillVisualEffect
{
    /// <summary>
    /// Resolves the target through SummonerSkillContext rather than SupportSkillTargets, passing
    /// the context by in.
    /// </summary>
    public WorldObject? CreateEffect(SkillEffectContext context)
        => SupportSkillTargets.IsUsable(context) ? new AliceBuffEffect(context.Caster!, SummonerSkillContext.ResolveTarget(in context), AliceBuffEffect.Kind.Sleep) : null;
}

[SkillVisualEffect(227)]
public sealed class EnervationSkillEffect : ISkillVisualEffect
{
    /// <summary>Enervation plays the curse from the caster, as Weakness does.</summary>
    public WorldObject? CreateEffect(SkillEffectContext context)
        => SupportSkillTargets.IsUsable(context) ? new SummonerCurseEffect(context.Caster!, weakness: false) : null;
}
