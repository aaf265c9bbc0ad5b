using System.Diagnostics;

namespace Client.Main.Diagnostics
{
    /// <summary>
    /// The CPU time of each frame, measured by <see cref="MuGame"/> around its Update and Draw:
    /// the update time since the previous draw (a fixed time step can run several updates per
    /// draw), the draw time and their sum.
    /// </summary>
    public static class FrameProfiler
    {
        private static long _updateStart;
        private static long _drawStart;
        private static long _updateTicks;

        /// <summary>The figures of one drawn frame, in milliseconds.</summary>
        public readonly struct Snapshot
        {
            public Snapshot(double updateMs, double drawMs)
            {
                UpdateMs = updateMs;
                DrawMs = drawMs;
            }

            public double UpdateMs { get; }
            public double DrawMs { get; }

            /// <summary>The main thread's work on the frame: its updates and its draw.</summary>
            public double CpuFrameMs => UpdateMs + DrawMs;
        }

        /// <summary>The last frame <see cref="EndDraw"/> measured.</summary>
        public static Snapshot Last { get; private set; }

        public static void BeginUpdate() => _updateStart = Stopwatch.GetTimestamp();

        public static void EndUpdate() => _updateTicks += Stopwatch.GetTimestamp() - _updateStart;

        public static void BeginDraw() => _drawStart = Stopwatch.GetTimestamp();

        /// <summary>Closes the frame: its updates since the last draw and this draw.</summary>
        public static Snapshot EndDraw()
        {
            long drawTicks = Stopwatch.GetTimestamp() - _drawStart;
            Last = new Snapshot(ToMs(_updateTicks), ToMs(drawTicks));
            _updateTicks = 0;
            return Last;
        }

        internal static double ToMs(long ticks) => ticks * 1000.0 / Stopwatch.Frequency;

        /// <summary>Milliseconds since a <see cref="Stopwatch.GetTimestamp"/> value.</summary>
        internal static double MsSince(long start) => ToMs(Stopwatch.GetTimestamp() - start);
    }
}
