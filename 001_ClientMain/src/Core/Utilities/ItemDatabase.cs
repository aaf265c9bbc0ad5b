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
        private sealed class Row
        {
            public int Group { get; init; }
            public int Id { get; init; }
            public string Name { get; init; }
            public int Width { get; init; }
            public int Height { get; init; }
            public int Durability { get; init; }
            public int MagicDurability { get; init; }
            public string Texture { get; init; }
            public int DropLevel { get; init; }
            public bool TwoHanded { get; init; }
            public int AttackSpeed { get; init; }
            public int DamageMin { get; init; }
            public int DamageMax { get; init; }
            public int Blocking { get; init; }
            public int Defense { get; init; }
            public int MagicDefense { get; init; }
            public int WalkSpeed { get; init; }
            public int MagicPower { get; init; }
            public int RequiredLevel { get; init; }
            public int RequiredStrength { get; init; }
            public int RequiredAgility { get; init; }
            public int RequiredVitality { get; init; }
            public int RequiredEnergy { get; init; }
            public int RequiredLeadership { get; init; }
            public int SkillIndex { get; init; }
            public int AttributeType { get; init; }
            public int[] Classes { get; init; }
            public int Sockets { get; init; }
        }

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
                DropLevel = r.DropLevel,
                TwoHanded = r.TwoHanded,
                AttackSpeed = r.AttackSpeed,
                DamageMin = r.DamageMin,
                DamageMax = r.DamageMax,
                Blocking = r.Blocking,
                Defense = r.Defense,
                MagicDefense = r.MagicDefense,
                WalkSpeed = r.WalkSpeed,
                MagicPower = r.MagicPower,
                RequiredLevel = r.RequiredLevel,
                RequiredStrength = r.RequiredStrength,
                RequiredAgility = r.RequiredAgility,
                RequiredVitality = r.RequiredVitality,
                RequiredEnergy = r.RequiredEnergy,
                RequiredLeadership = r.RequiredLeadership,
                SkillIndex = r.SkillIndex,
                AttributeType = r.AttributeType,
                RequiredClasses = r.Classes ?? Array.Empty<int>(),
                SocketSlots = r.Sockets,
            });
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
