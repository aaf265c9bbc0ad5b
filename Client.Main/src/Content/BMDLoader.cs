using System.Collections.Concurrent;
using Client.Data.BMD;
using Microsoft.Extensions.Logging;

namespace Client.Main.Content
{
    /// <summary>
    /// Finds the game's models under the data folder. The model files are encrypted, and no reader
    /// for them is part of this program: a model gives null (its callers skip it), and a model file
    /// that exists is reported once.
    /// </summary>
    public class BMDLoader
    {
        private readonly ConcurrentDictionary<string, byte> _reported = new(StringComparer.OrdinalIgnoreCase);
        private readonly ILogger _logger = MuGame.AppLoggerFactory?.CreateLogger<BMDLoader>();

        public static BMDLoader Instance { get; } = new();

        /// <summary>Whether the model file exists (the name keeps its original spelling).</summary>
        public Task<bool> AssetExist(string path) => Task.FromResult(DataFiles.Resolve(path) != null);

        public Task<BMD> Prepare(string path, string texturePath = null)
        {
            var file = DataFiles.Resolve(path);
            if (file != null && _reported.TryAdd(file, 0))
                _logger?.LogWarning("Model {Path} is in a format this program does not read; it is not drawn.", file);
            return Task.FromResult<BMD>(null);
        }
    }
}
