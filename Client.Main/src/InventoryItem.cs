using Client.Main.Controls.UI.Game.Inventory;
using Microsoft.Xna.Framework;

namespace Client.Main
{
    /// <summary>
    /// What the item bytes say beyond the item's kind: [2] level, [3] durability, [4] options
    /// (bit 0 skill, bit 1 luck, bits 2–4 option level, bit 5 ancient), [5] excellent option bits.
    /// Bytes [6]–[11] (ancient set, harmony, 380 option, sockets) are read by
    /// Client.Data.ItemDataParser.
    /// </summary>
    public class ItemDetails
    {
        public ItemDetails(byte[] data)
        {
            data ??= Array.Empty<byte>();
            Level = data.Length > 2 ? data[2] & 0x0F : 0;
            int options = data.Length > 4 ? data[4] : 0;
            HasSkill = (options & 0x01) != 0;
            HasLuck = (options & 0x02) != 0;
            OptionLevel = (options >> 2) & 0x07;
            IsAncient = (options & 0x20) != 0;
            ExcellentFlags = data.Length > 5 ? data[5] & 0x3F : 0;
        }

        public int Level { get; }
        public bool HasSkill { get; }
        public bool HasLuck { get; }
        public int OptionLevel { get; }
        public int ExcellentFlags { get; }
        public bool IsExcellent => ExcellentFlags != 0;
        public bool IsAncient { get; }
    }

    /// <summary>An item in a grid (inventory, vault, shop): its kind, its place and its bytes.</summary>
    public class InventoryItem
    {
        public InventoryItem(ItemDefinition definition, Point gridPosition, byte[] rawData, int durability = 0, int reserved = 0)
        {
            Definition = definition;
            GridPosition = gridPosition;
            RawData = rawData ?? Array.Empty<byte>();
            Durability = durability;
            Details = new ItemDetails(RawData);
        }

        public ItemDefinition Definition { get; }
        public ItemDetails Details { get; }
        public Point GridPosition { get; set; }
        public byte[] RawData { get; }
        public int Durability { get; set; }
    }
}
