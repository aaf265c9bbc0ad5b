namespace Client.Main.Core.Utilities.ItemTooltip;

/// <summary>
/// Socket items: which kinds take sockets (the item table's socket count) and what a seed in a
/// socket gives. A socket holds seed + 50 × (sphere level − 1); SourceItem keeps the two apart.
/// </summary>
public static class SourceSocketItems
{
    private const int SOCKET_EMPTY = 254;

    /// <summary>
    /// The value of each known seed at sphere levels 1 to 5: attack power, attack speed, defense,
    /// maximum HP, maximum mana, critical damage (text keys 3075 + seed).
    /// </summary>
    private static readonly int[][] SeedValues =
    [
        [10, 14, 18, 23, 30],
        [3, 4, 5, 6, 8],
        [12, 16, 21, 27, 35],
        [40, 55, 70, 90, 120],
        [30, 42, 56, 72, 95],
        [8, 11, 15, 19, 25],
    ];

    public static bool IsSocketItem(int type)
    {
        if (type < 0 || type >= SourceConstants.MAX_ITEM)
            return false;
        var definition = ItemDatabase.GetItemDefinition(type / SourceConstants.MAX_ITEM_INDEX, type % SourceConstants.MAX_ITEM_INDEX);
        return definition?.SocketSlots > 0;
    }

    /// <summary>The value socket <paramref name="index"/> gives; 0 for an empty, unknown or missing socket.</summary>
    public static int GetSocketOptionValue(SourceItem ip, int index)
    {
        if (ip == null || index < 0 || index >= ip.SocketCount || index >= ip.SocketSeedID.Length)
            return 0;
        int seed = ip.SocketSeedID[index];
        int level = ip.SocketSphereLv[index];
        if (seed == SOCKET_EMPTY || seed < 0 || seed >= SeedValues.Length || level < 1)
            return 0;
        var values = SeedValues[seed];
        return values[Math.Min(level, values.Length) - 1];
    }
}
