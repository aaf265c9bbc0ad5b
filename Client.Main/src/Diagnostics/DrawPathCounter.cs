using System.Globalization;

namespace Client.Main.Diagnostics
{
    /// <summary>
    /// Counts the draw calls of each path the renderer takes (terrain, model mesh, item overlay);
    /// <see cref="Take"/> reports them per frame and starts over.
    /// </summary>
    public static class DrawPathCounter
    {
        public const string Terrain = "terrain";
        public const string ModelMesh = "modelMesh";
        public const string ItemOverlay = "itemOverlay";

        private static readonly Dictionary<string, long> Counts = new();

        internal static void Add(string path)
        {
            lock (Counts)
                Counts[path] = Counts.GetValueOrDefault(path) + 1;
        }

        /// <summary>"path=draws/frame" for every path drawn since the last call, averaged over <paramref name="frames"/>.</summary>
        public static string Take(int frames)
        {
            double perFrame = Math.Max(1, frames);
            lock (Counts)
            {
                var text = string.Join(" ", Counts.OrderBy(c => c.Key, StringComparer.Ordinal)
                    .Select(c => string.Create(CultureInfo.InvariantCulture, $"{c.Key}={c.Value / perFrame:F1}")));
                Counts.Clear();
                return text;
            }
        }
    }
}
