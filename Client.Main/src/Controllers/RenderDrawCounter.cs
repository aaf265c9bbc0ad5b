/*
 * Rendering steps are labelled here for per-frame draw and texture counts, but BeginFrame and Mark
 * have empty bodies and both getters return zero.
 */
namespace Client.Main.Controllers;

using System.Runtime.CompilerServices;

/// <summary>
/// Identifies which rendering step a draw or texture-bind call belongs to.
/// </summary>
public static class RenderDrawCounter
{
    public enum Step
    {
        Other = 0,
        Terrain = 1,
        StaticMap = 2,
        Solid = 3,
        Transparent = 4,
        After = 5,
        Effects = 6,
        Overlay = 7,
        /// <summary>
        /// Count is eight, the number of steps above it, not a step itself.
        /// </summary>
        Count = 8
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void BeginFrame()
    {
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void Mark(Step step)
    {
    }

    /// <summary>
    /// Both getters ignore the step argument, so every step reads zero.
    /// </summary>
    public static long GetDraws(Step step) => 0;
    public static long GetTextures(Step step) => 0;
}
