using System.Text.Json;

namespace Client.Main.Core.Utilities
{
    /// <summary>
    /// The names of monster and NPC types (Data/npcs.json, shipped inside the program). A type
    /// the table does not name is called after its model file (<c>Monster{type + 1:00}</c>).
    /// </summary>
    public static class NpcDatabase
    {
        private sealed class Row
        {
            public int Type { get; set; }
            public string Name { get; set; }
        }

        private static readonly Lazy<Dictionary<int, string>> Names = new(Load);

        private static Dictionary<int, string> Load()
        {
            using var stream = typeof(NpcDatabase).Assembly.GetManifestResourceStream("Client.Main.Data.npcs.json");
            var rows = JsonSerializer.Deserialize<List<Row>>(stream, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            return rows.ToDictionary(r => r.Type, r => r.Name);
        }

        public static string GetNpcName(ushort type)
            => Names.Value.TryGetValue(type, out var name) ? name : $"Monster{type + 1:00}";
    }
}
