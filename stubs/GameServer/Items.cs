// Part of the game server stand-in (a plain stand-in for the game's server, which cannot be had here).
namespace GameServer;

/// <summary>
/// One item in its 12-byte wire form: [0] group&lt;&lt;4 | number&gt;&gt;8 [1] number low byte [2] level [3] durability
/// [4] options (bit0 skill, bit1 luck, bits2-4 option level, bit5 ancient) [5] excellent bits [6] ancient set
/// [7] harmony [8] 380/guardian/socket count [9..11] sockets.
/// </summary>
internal sealed class Item
{
    public const int Size = 12;

    private Item(byte[] data) => Data = data;

    public byte[] Data { get; }

    public byte Group => (byte)(Data[0] >> 4);

    public ushort Number => (ushort)(((Data[0] & 0x0F) << 8) | Data[1]);

    public byte Level => Data[2];

    public byte Durability
    {
        get => Data[3];
        set => Data[3] = value;
    }

    public ItemKind? Kind => ItemKind.Find(Group, Number);

    public byte Width => Kind?.Width ?? 1;

    public byte Height => Kind?.Height ?? 1;

    /// <summary>Whether the item wears (and can be repaired): only kinds with a durability in the table.</summary>
    public bool Wears => Kind is { Durability: > 0 };

    /// <summary>
    /// Full durability as the client reckons it: the table's value, +1 per level for levels 1-4, +2 for 5-9,
    /// +3..+8 for 10-15 (capped at 255), then +20 for ancient or +15 for excellent items.
    /// </summary>
    public byte MaxDurability
    {
        get
        {
            int d = Kind?.Durability ?? 0;
            if (d == 0)
                return 0;
            for (int i = 0; i < Math.Min((int)Level, 15); i++)
                d = i < 4 ? d + 1 : i < 9 ? d + 2 : Math.Min(255, d + i - 6);
            if ((Data[6] & 0x0F) > 0)
                d += 20;
            else if (Data[5] != 0)
                d += 15;
            return (byte)Math.Min(255, d);
        }
    }

    /// <summary>What the merchant asks for it: 100 * (level+1)^2 * (group+1) + 1000.</summary>
    public uint Price => (uint)(100 * (Level + 1) * (Level + 1) * (Group + 1) + 1000);

    /// <summary>What the merchant pays for it: a third of the price.</summary>
    public uint SellPrice => Price / 3;

    /// <summary>A repair costs 5% of the price per missing durability point (at least 1 zen).</summary>
    public uint RepairCost => Math.Max(1u, (uint)((ulong)Price * (uint)Math.Max(0, MaxDurability - Durability) / 20));

    /// <summary>
    /// A new item; the durability is the full one unless given (for stacks: the count). The excellent bits, the
    /// ancient set, the harmony option and the 380 option go into bytes 5 to 8.
    /// </summary>
    public static Item Create(byte group, ushort number, byte level = 0, byte? durability = null, bool skill = false, bool luck = false, byte optionLevel = 0,
        byte excellent = 0, byte ancientSet = 0, byte harmony = 0, byte option380 = 0)
    {
        var data = new byte[Size];
        data[0] = (byte)((group << 4) | ((number >> 8) & 0x0F));
        data[1] = (byte)number;
        data[2] = level;
        data[4] = (byte)((skill ? 1 : 0) | (luck ? 2 : 0) | ((optionLevel & 7) << 2) | (ancientSet != 0 ? 0x20 : 0));
        (data[5], data[6], data[7], data[8]) = (excellent, ancientSet, harmony, option380);
        var item = new Item(data);
        item.Durability = durability ?? (item.Wears ? item.MaxDurability : (byte)1);
        return item;
    }

    public Item Clone() => new((byte[])Data.Clone());

    public override string ToString() => $"{Kind?.Name ?? $"item {Group}/{Number}"} +{Level} ({Durability})";
}

/// <summary>The kinds of item the stand-in knows, with their size in cells and durability as in the client's item table.</summary>
internal sealed record ItemKind(byte Group, ushort Number, string Name, byte Width, byte Height, byte Durability)
{
    public static readonly ItemKind[] All =
    [
        new(0, 0, "Kris", 1, 2, 20),
        new(0, 1, "Short Sword", 1, 3, 22),
        new(0, 13, "Knight Blade", 1, 4, 48),
        new(0, 24, "Dawnsteel Blade", 1, 4, 70),
        new(4, 0, "Short Bow", 2, 3, 20),
        new(5, 0, "Skull Staff", 1, 3, 20),
        new(5, 2, "Serpent Staff", 1, 4, 50),
        new(6, 0, "Small Shield", 2, 2, 22),
        new(7, 1, "Dragon Helm", 2, 2, 68),
        new(7, 5, "Leather Helm", 2, 2, 20),
        new(8, 1, "Dragon Armor", 2, 3, 68),
        new(11, 5, "Leather Boots", 2, 2, 20),
        new(12, 36, "Thunder Wings", 4, 3, 200),
        new(14, 1, "Healing Potion", 1, 1, 0),
        new(14, 4, "Mana Potion", 1, 1, 0),
        new(14, 13, "Jewel of Bless", 1, 1, 0),
    ];

    /// <summary>The kind, or null for one the stand-in does not know (placed as 1x1, never repaired).</summary>
    public static ItemKind? Find(byte group, ushort number) => Array.Find(All, k => k.Group == group && k.Number == number);
}

/// <summary>
/// A rectangular area of storage slots, 8 cells wide: slot = First + y*8 + x. An item sits in the slot of its
/// top-left cell and covers width x height cells from there.
/// </summary>
internal sealed record ItemGrid(int First, int Height)
{
    public const int Width = 8;

    /// <summary>The inventory's bag, slots 12-75.</summary>
    public static readonly ItemGrid Bag = new(12, 8);

    /// <summary>The personal shop's area of the inventory, slots 204-235.</summary>
    public static readonly ItemGrid Shop = new(204, 4);

    /// <summary>The vault, slots 0-119; the NPC shop's goods use the same shape.</summary>
    public static readonly ItemGrid Vault = new(0, 15);

    public bool Contains(int slot) => slot >= First && slot < First + Width * Height;

    /// <summary>Whether the item fits at the slot: inside the grid and over no other item of the grid (but the ignored slot's).</summary>
    public bool Fits(IReadOnlyDictionary<byte, Item> items, int slot, Item item, int ignoredSlot = -1)
    {
        if (!Contains(slot))
            return false;
        int x = (slot - First) % Width, y = (slot - First) / Width;
        if (x + item.Width > Width || y + item.Height > Height)
            return false;
        foreach (var (otherSlot, other) in items)
        {
            if (otherSlot == ignoredSlot || !Contains(otherSlot))
                continue;
            int ox = (otherSlot - First) % Width, oy = (otherSlot - First) / Width;
            if (x < ox + other.Width && ox < x + item.Width && y < oy + other.Height && oy < y + item.Height)
                return false;
        }

        return true;
    }

    /// <summary>The first slot (row by row) where the item fits, or null.</summary>
    public byte? FirstFreeSlot(IReadOnlyDictionary<byte, Item> items, Item item)
    {
        for (int slot = First; slot < First + Width * Height; slot++)
        {
            if (Fits(items, slot, item))
                return (byte)slot;
        }

        return null;
    }
}
