namespace Client.Main.Core.Utilities;

/// <summary>
/// Requirements an item must meet to match one slot of a mix recipe.
/// </summary>
public readonly record struct MixRecipeItem(
    short TypeMin, short TypeMax,
    int LevelMin, int LevelMax,
    int OptionMin, int OptionMax,
    int DurabilityMin, int DurabilityMax,
    int CountMin, int CountMax,
    MixSpecialItem SpecialItem);

/// <summary>
/// One part of a success-rate calculation: an operator and the value it uses.
/// </summary>
public readonly record struct MixRateToken(MixRateOp Op, float Value);
