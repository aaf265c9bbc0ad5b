using System;
using System.Runtime;

/// <summary>
/// Desktop runtime knobs that reduce GC-induced stutter during late-game scenes (many particles, effects, monsters).
/// </summary>
internal static class PerformanceRuntimeTuning
{
    public static void Apply()
    {
        try
        {
            // Process-wide setting that avoids blocking full collections where possible, so frames
            // pause less.
            GCSettings.LatencyMode = GCLatencyMode.SustainedLowLatency;
        }
        catch (InvalidOperationException)
        {
            // Degrade silently; some runtimes may not support this switch.
        }
    }
}
