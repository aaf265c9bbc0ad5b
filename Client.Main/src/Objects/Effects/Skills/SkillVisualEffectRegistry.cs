using System.Reflection;
using Client.Data.BMD;
using Client.Main.Controllers;
using Client.Main.Controls;
using Microsoft.Extensions.Logging;
using Microsoft.Xna.Framework;

namespace Client.Main.Objects.Effects.Skills;

/// <summary>Tags an <see cref="ISkillVisualEffect"/> with a skill number it shows; a class may carry several.</summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class SkillVisualEffectAttribute : Attribute
{
    public SkillVisualEffectAttribute(ushort skillId) => SkillId = skillId;

    public ushort SkillId { get; }
}

/// <summary>Builds the visual of one skill cast; null when the cast shows nothing.</summary>
public interface ISkillVisualEffect
{
    WorldObject? CreateEffect(SkillEffectContext context);
}

/// <summary>One cast: who cast which skill in which world, on which target (id or place).</summary>
public readonly struct SkillEffectContext
{
    public WalkerObject? Caster { get; init; }
    public WalkableWorldControl? World { get; init; }
    public ushort SkillId { get; init; }
    public ushort TargetId { get; init; }
    public Vector3? TargetPosition { get; init; }
}

/// <summary>
/// Finds every <see cref="ISkillVisualEffect"/> tagged with <see cref="SkillVisualEffectAttribute"/>
/// and turns a cast into its effect: plays the skill's sound, creates the effect, adds it to the
/// world and loads it. A skill number tagged twice keeps the first class.
/// </summary>
public static class SkillVisualEffectRegistry
{
    private static readonly Lazy<IReadOnlyDictionary<ushort, ISkillVisualEffect>> Effects = new(Scan);

    public static IReadOnlyDictionary<ushort, ISkillVisualEffect> Registered => Effects.Value;

    private static IReadOnlyDictionary<ushort, ISkillVisualEffect> Scan()
    {
        var logger = MuGame.AppLoggerFactory?.CreateLogger(nameof(SkillVisualEffectRegistry));
        var effects = new Dictionary<ushort, ISkillVisualEffect>();
        var types = typeof(SkillVisualEffectRegistry).Assembly.GetTypes()
            .Where(t => typeof(ISkillVisualEffect).IsAssignableFrom(t) && !t.IsAbstract)
            .OrderBy(t => t.FullName, StringComparer.Ordinal);
        foreach (var type in types)
        {
            ISkillVisualEffect instance = null;
            foreach (var tag in type.GetCustomAttributes<SkillVisualEffectAttribute>())
            {
                instance ??= (ISkillVisualEffect)Activator.CreateInstance(type);
                if (!effects.TryAdd(tag.SkillId, instance))
                    logger?.LogWarning("Skill {Skill} is tagged on {Type} and {First}; {First} is kept.", tag.SkillId, type.Name, effects[tag.SkillId].GetType().Name);
            }
        }

        return effects;
    }

    /// <summary>Shows a cast: the skill's sound and its effect, added to the world. Returns the effect, or null.</summary>
    public static WorldObject? Play(SkillEffectContext context)
    {
        SoundController.Instance.PlayBuffer(SkillDefinitions.GetSkillSound(context.SkillId));
        if (context.World == null || !Registered.TryGetValue(context.SkillId, out var visual))
            return null;

        var effect = visual.CreateEffect(context);
        if (effect == null)
            return null;

        context.World.Objects.Add(effect);
        _ = effect.Load();
        MuGame.AppLoggerFactory?.CreateLogger(nameof(SkillVisualEffectRegistry)).LogInformation("Skill {Skill} plays {Effect} of {Caster} on {Target}.",
            context.SkillId, effect.GetType().Name, context.Caster?.NetworkId, context.TargetId);
        return effect;
    }
}
