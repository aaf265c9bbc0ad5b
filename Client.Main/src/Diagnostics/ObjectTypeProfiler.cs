using System.Diagnostics;
using System.Globalization;

namespace Client.Main.Diagnostics
{
    /// <summary>
    /// While enabled, the world adds the time each top-level object takes to draw (both passes)
    /// under its class name; <see cref="TakeTop"/> reports the costliest classes and starts over.
    /// </summary>
    public static class ObjectTypeProfiler
    {
        private static readonly Dictionary<Type, (long Ticks, int Draws)> Totals = new();

        public static bool Enabled { get; set; }

        internal static void Add(Type type, long ticks)
        {
            Totals.TryGetValue(type, out var total);
            Totals[type] = (total.Ticks + ticks, total.Draws + 1);
        }

        /// <summary>
        /// The <paramref name="count"/> classes with the most draw time, as
        /// "Name=ms/frame(draws/frame)" averaged over <paramref name="frames"/>; clears the totals.
        /// </summary>
        public static string TakeTop(int count, int frames)
        {
            double perFrame = Math.Max(1, frames);
            var top = Totals
                .OrderByDescending(t => t.Value.Ticks)
                .Take(Math.Max(0, count))
                .Select(t => string.Create(CultureInfo.InvariantCulture,
                    $"{t.Key.Name}={t.Value.Ticks * 1000.0 / Stopwatch.Frequency / perFrame:F3}({t.Value.Draws / perFrame:F1})"));
            var text = string.Join(" ", top);
            Totals.Clear();
            return text;
        }
    }
}
