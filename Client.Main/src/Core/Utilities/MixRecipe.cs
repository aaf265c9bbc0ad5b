namespace Client.Main.Core.Utilities;

/// <summary>
/// Represents a single Chaos Mix recipe.
/// </summary>
public sealed record MixRecipe
{
    /// <summary>
    /// Gets the zero-based index within the NPC menu.
    /// </summary>
    public required int MixIndex { get; init; }

    /// <summary>
    /// Gets the mix identifier.
    /// </summary>
    public required int MixId { get; init; }

    /// <summary>
    /// Gets up to three name keys.
    /// </summary>
    public required int[] NameTextKeys { get; init; } = new int[3];

    /// <summary>
    /// Gets up to three description keys.
    /// </summary>
    public required int[] DescTextKeys { get; init; } = new int[3];

    /// <summary>
    /// Gets up to three advisory keys.
    /// </summary>
    public required int[] AdviceTextKeys { get; init; } = new int[3];

    /// <summary>
    /// Gets the UI width of the recipe control.
    /// </summary>
    public required int Width { get; init; }

    /// <summary>
    /// Gets the UI height of the recipe control.
    /// </summary>
    public required int Height { get; init; }

    /// <summary>
    /// Gets the minimum character level required.
    /// </summary>
    public required int RequiredLevel { get; init; }

    /// <summary>
    /// Gets the zen type requirement discriminator.
    /// </summary>
    public required char RequiredZenType { get; init; }

    /// <summary>
    /// Gets the base zen cost.
    /// </summary>
    public required uint RequiredZen { get; init; }

    /// <summary>
    /// Gets the number of parsed rate tokens.
    /// </summary>
    public required int NumRateData { get; init; }

    /// <summary>
    /// Gets the rate tokens.
    /// </summary>
    public required MixRateToken[] RateTokens { get; init; } = new MixRateToken[32];

    /// <summary>
    /// Gets the maximum success rate.
    /// </summary>
    public required int MaxSuccessRate { get; init; }

    /// <summary>
    /// Gets the mix option discriminator.
    /// </summary>
    public required char MixOption { get; init; }

    /// <summary>
    /// Gets the charm option discriminator.
    /// </summary>
    public required char CharmOption { get; init; }

    /// <summary>
    /// Gets the chaos charm option discriminator.
    /// </summary>
    public required char ChaosCharmOption { get; init; }

    /// <summary>
    /// Gets required source items.
    /// </summary>
    public required MixRecipeItem[] Sources { get; init; } = new MixRecipeItem[8];

    /// <summary>
    /// Gets the number of active <see cref="Sources"/> entries.
    /// </summary>
    public required int NumSources { get; init; }
}
