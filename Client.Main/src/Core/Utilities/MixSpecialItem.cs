namespace Client.Main.Core.Utilities;

/// <summary>What a mix recipe slot asks of an item beyond its type, level and options.</summary>
public enum MixSpecialItem
{
    None,
    Excellent,
    Ancient,
}
