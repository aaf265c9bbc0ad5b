/*
 * Checks by reflection that each class tagged with SkillVisualEffectAttribute is registered under
 * its skill id in SkillVisualEffectRegistry.
 */
using System.Reflection;
using Client.Main.Objects.Effects.Skills;

namespace Client.Tests;

public class SkillRegistryTests
{
    [Fact]
    public void EveryTaggedSkillMapsToItsClass()
    {
        var tags = typeof(ISkillVisualEffect).Assembly.GetTypes()
            .SelectMany(t => t.GetCustomAttributes<SkillVisualEffectAttribute>().Select(a => (a.SkillId, Type: t)))
            .ToList();

        // Equal counts mean no skill id is tagged twice.
        Assert.Equal(tags.Count, tags.Select(t => t.SkillId).Distinct().Count());
        // A size equal to the tag count, with every id resolving to its tagged type below, leaves
        // the registry no extra entries.
        Assert.Equal(tags.Count, SkillVisualEffectRegistry.Registered.Count);
        foreach (var (skillId, type) in tags)
            Assert.IsType(type, SkillVisualEffectRegistry.Registered[skillId]);

        // Without a caster or a world no class builds an effect.
        foreach (var visual in SkillVisualEffectRegistry.Registered.Values)
            Assert.Null(visual.CreateEffect(new SkillEffectContext { SkillId = 1 }));
    }
}
