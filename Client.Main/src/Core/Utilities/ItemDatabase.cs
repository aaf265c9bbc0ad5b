using System.Text.Json;
using Client.Main.Controls.UI.Game.Inventory;

namespace Client.Main.Core.Utilities
{
    /// <summary>
    /// The item table (Data/items.json, shipped inside the program), looked up by the item bytes:
    /// [0] group in the high nibble and the number's high bits in the low nibble, [1] the number's
    /// low byte, [3] durability. Each row carries the kind's look and the stats the tooltip reads.
    /// </summary>
    public static class ItemDatabase
    {
        private static readonly Lazy<Dictionary<(int, int), ItemDefinition>> Items = new(Load);

        private static Dictionary<(int, int), ItemDefinition> Load()
        {
            using var stream = typeof(ItemDatabase).Assembly.GetManifestResourceStream("Client.Main.Data.items.json");
            // The rows' keys are ItemDefinition's property (and constructor parameter) names.
            var rows = JsonSerializer.Deserialize<List<ItemDefinition>>(stream, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            return rows.ToDictionary(d => (d.Group, d.Id));
        }

        /// <summary>The item's kind; null for bytes too short or a kind the table does not know.</summary>
        public static ItemDefinition GetItemDefinition(byte[] data)
        {
            if (data == null || data.Length < 2)
                return null;
            return GetItemDefinition(data[0] >> 4, (data[0] & 0x0F) << 8 | data[1]);
        }

        /// <summary>The kind of item group/number; null when the table does not know it.</summary>
        public static ItemDefinition GetItemDefinition(int group, int id) => Items.Value.GetValueOrDefault((group, id));

        public static string GetItemName(byte[] data) => GetItemDefinition(data)?.Name;

        public static byte GetItemDurability(byte[] data) => data != null && data.Length > 3 ? data[3] : (byte)0;
    }
}
