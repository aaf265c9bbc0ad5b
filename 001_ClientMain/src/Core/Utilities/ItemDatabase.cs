using System.Text.Json;
using Client.Main.Controls.UI.Game.Inventory;

namespace Client.Main.Core.Utilities
{
    /// <summary>
    /// The item table (Data/items.json, shipped inside the program), looked up by the item bytes:
    /// [0] group in the high nibble and the number's high bits in the low nibble, [1] the number's
    /// low byte, [3] durability.
    /// </summary>
    public static class ItemDatabase
    {
        private sealed record Row(int Group, int Id, string Name, int Width, int Height, int Durability, int MagicDurability, string Texture);

        private static readonly Lazy<Dictionary<(int, int), ItemDefinition>> Items = new(Load);

        private static Dictionary<(int, int), ItemDefinition> Load()
        {
            using var stream = typeof(ItemDatabase).Assembly.GetManifestResourceStream("Client.Main.Data.items.json");
            var rows = JsonSerializer.Deserialize<List<Row>>(stream, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            return rows.ToDictionary(r => (r.Group, r.Id), r => new ItemDefinition(r.Id, r.Name, r.Width, r.Height, r.Texture)
            {
                Group = r.Group,
                BaseDurability = r.Durability,
                MagicDurability = r.MagicDurability,
            });
        }

        /// <summary>The item's kind; null for bytes too short or a kind the table does not know.</summary>
        public static ItemDefinition GetItemDefinition(byte[] data)
        {
            if (data == null || data.Length < 2)
                return null;
            return Items.Value.GetValueOrDefault((data[0] >> 4, (data[0] & 0x0F) << 8 | data[1]));
        }

        public static string GetItemName(byte[] data) => GetItemDefinition(data)?.Name;

        public static byte GetItemDurability(byte[] data) => data != null && data.Length > 3 ? data[3] : (byte)0;
    }
}
