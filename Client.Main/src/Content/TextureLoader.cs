using System.Collections.Concurrent;
using Client.Main.Controllers;
using Microsoft.Extensions.Logging;
using Microsoft.Xna.Framework.Graphics;

namespace Client.Main.Content
{
    /// <summary>
    /// Loads and caches textures by their path under the data folder. Plain image files are read;
    /// a missing or unreadable file gives null, and the callers draw <see cref="GraphicsManager.Pixel"/> instead.
    /// </summary>
    public class TextureLoader
    {
        private static readonly string[] ImageExtensions = { ".png", ".jpg", ".jpeg", ".tga", ".bmp" };

        private readonly ConcurrentDictionary<string, Lazy<Task<Texture2D>>> _textures = new(StringComparer.OrdinalIgnoreCase);
        private readonly ILogger _logger = MuGame.AppLoggerFactory?.CreateLogger<TextureLoader>();

        public static TextureLoader Instance { get; } = new();

        public Task Prepare(string path) => PrepareAndGetTexture(path);

        public Task<Texture2D> PrepareAndGetTexture(string path)
        {
            if (string.IsNullOrEmpty(path))
                return Task.FromResult<Texture2D>(null);
            return _textures.GetOrAdd(path, p => new Lazy<Task<Texture2D>>(() => Task.Run(() => Read(p)))).Value;
        }

        /// <summary>The texture if it has finished loading; null otherwise.</summary>
        public Texture2D GetTexture2D(string path)
        {
            if (path != null && _textures.TryGetValue(path, out var entry) && entry.Value.IsCompletedSuccessfully)
                return entry.Value.Result;
            return null;
        }

        /// <summary>Reads the file here and builds the texture on the main thread, where the graphics device lives.</summary>
        private async Task<Texture2D> Read(string path)
        {
            var file = DataFiles.ResolveAny(path, ImageExtensions);
            var device = GraphicsManager.Instance.GraphicsDevice;
            if (file == null || device == null)
                return null;

            try
            {
                var bytes = await File.ReadAllBytesAsync(file);
                return await MuGame.RunOnMainThread(() => Texture2D.FromStream(device, new MemoryStream(bytes)));
            }
            catch (Exception ex) when (ex is InvalidOperationException or IOException or ArgumentException or NotSupportedException)
            {
                _logger?.LogWarning("Texture {Path} could not be read: {Message}", file, ex.Message);
                return null;
            }
        }
    }
}
