namespace Client.Main.Core.Utilities;

/// <summary>
/// Outcome of evaluating inventory items against a <see cref="MixRecipe"/>.
/// </summary>
public sealed class ChaosMixEvaluation
{
    /// <summary>
    /// Gets the current recipe.
    /// </summary>
    public required MixRecipe CurrentRecipe { get; init; }

    /// <summary>
    /// Gets the closest match when no exact recipe applies.
    /// </summary>
    public MixRecipe? MostSimilarRecipe { get; init; }

    /// <summary>
    /// Gets the computed success rate percentage.
    /// </summary>
    public int SuccessRate { get; init; }

    /// <summary>
    /// Gets the required zen.
    /// </summary>
    public uint RequiredZen { get; init; }
}
