using System.Text.Json;

namespace Client.Main.Data
{
    /// <summary>A gate of the warp list: where it leads and what it asks of the character.</summary>
    public sealed record GateInfo(ushort Id, string Name, byte Map, byte X, byte Y, ushort Level, uint Zen);

    /// <summary>
    /// The gate table (Data/gates.json, shipped inside the program): the warp list's gates by
    /// number, each with its target map and tile, the level it needs and the zen it costs.
    /// </summary>
    public sealed class GateDataManager
    {
        private IReadOnlyList<GateInfo> _gates;

        public static GateDataManager Instance { get; } = new();

        /// <summary>The gates in the order of the table (read on first use when not loaded).</summary>
        public IReadOnlyList<GateInfo> Gates => _gates ??= Read();

        /// <summary>Reads the table now.</summary>
        public Task LoadData()
        {
            _gates ??= Read();
            return Task.CompletedTask;
        }

        private static IReadOnlyList<GateInfo> Read()
        {
            using var stream = typeof(GateDataManager).Assembly.GetManifestResourceStream("Client.Main.Data.gates.json");
            return JsonSerializer.Deserialize<List<GateInfo>>(stream, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
    }
}
