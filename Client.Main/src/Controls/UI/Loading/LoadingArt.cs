using System.Reflection;
using Client.Main.Core.Utilities;

namespace Client.Main.Controls.UI.Loading;

/// <summary>
/// Picks the background and art theme for a loading screen from the destination world.
/// </summary>
public static class LoadingArt
{
    /// <summary>Art used when no theme matches the destination.</summary>
    public const string Town = "town";

    /// <summary>Tips shown while loading, in rotation.</summary>
    public static IReadOnlyList<string> Tips { get; } =
    [
        "Press ESC to open the game menu, the settings and character select.",
        "Press Space to pick up the nearest item in range.",
        "Hold Alt to highlight items lying on the ground.",
        "Press I or V to open your inventory and C for character info.",
        "Press M to open the move list and travel between maps.",
        "Press Tab to toggle the mini map.",
        "Press Enter to chat. F5 shows or hides the chat frame, F4 changes its size.",
        "Press G to open your guild and F for your friends list.",
        "Double-click a character or press Enter on the selection screen to enter the world.",
        "If the game runs slowly, lower Render Scale or Shadow Quality in Settings.",
        "Switch between the Modern and Classic interface in Settings > Interface.",
    ];

    // First match wins, so check the more specific themes before the broad ones.
    private static readonly (string Art, string[] Keywords)[] Themes =
    [
        ("underwater", ["atlans", "abyss", "underwater"]),
        ("snow", ["devias", "raklion", "ice"]),
        ("forest", ["noria", "elveland", "crywolf", "swamp", "ferea", "aida"]),
        ("desert", ["tarkan", "kanturu", "karutan", "vulcanus", "blaze", "nars"]),
        (
            "dungeon",
            [
                "dungeon", "tower", "kalima", "barracks", "refuge", "bloodcastle",
                "chaoscastle", "devilsquare", "illusion", "doppelganger", "acheron",
                "debenter", "boss",
            ]
        ),
    ];

    /// <summary>Background art name for the given map type, falling back to the town.</summary>
    public static string ForWorld(Type? worldType)
    {
        // A null type gives an empty name, which matches no keyword and falls through to the town
        // art. Matching runs on the lowercased type name, so "DeviasWorld" becomes "deviasworld"
        // and hits "devias".
        string name = worldType?.Name.ToLowerInvariant() ?? string.Empty;
        foreach ((string art, string[] keywords) in Themes)
        {
            foreach (string keyword in keywords)
            {
                // This is an ordinal substring test, so a keyword found anywhere in the name
                // counts, and a short keyword such as "ice" matches any name that contains those
                // letters.
                if (name.Contains(keyword, StringComparison.Ordinal))
                {
                    return art;
                }
            }
        }

        return Town;
    }

    /// <summary>Display name for the given map type, used when the map never reported one.</summary>
    public static string? DisplayName(Type? worldType)
    {
        if (worldType == null)
        {
            return null;
        }

        WorldInfoAttribute? info = worldType.GetCustomAttribute<WorldInfoAttribute>();
        // A blank or whitespace attribute name counts as absent, so the type name is used instead.
        if (!string.IsNullOrWhiteSpace(info?.DisplayName))
        {
            return info.DisplayName;
        }

        // Drops a trailing "World". For example, "NoriaWorld" gives "Noria", because [..^5] cuts
        // exactly the five characters of that suffix. A type named just "World" yields an empty
        // string.
        return worldType.Name.EndsWith("World", StringComparison.Ordinal)
            ? worldType.Name[..^5]
            : worldType.Name;
    }
}
