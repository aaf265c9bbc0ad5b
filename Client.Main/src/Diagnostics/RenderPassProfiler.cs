namespace Client.Main.Diagnostics
{
    /// <summary>
    /// The time of each draw pass of one frame, in milliseconds. The renderer has no shadow pass
    /// and no post-process, so <see cref="ShadowMs"/> and <see cref="PostProcessMs"/> stay 0.
    /// </summary>
    public struct RenderPassTimings
    {
        /// <summary>The whole of <see cref="MuGame"/>'s Draw up to the end of the scene.</summary>
        public double FrameworkDrawMs;

        /// <summary>The active scene's Draw: the world and the UI.</summary>
        public double SceneDrawMs;

        /// <summary>The world's Draw: terrain, objects and their after-draw pass.</summary>
        public double WorldBaseMs;

        public double TerrainOpaqueMs;

        /// <summary>The solid and transparent object draws.</summary>
        public double WorldObjectsMs;

        /// <summary>Every object's after-draw pass and the item effect batches.</summary>
        public double SceneAfterMs;

        public double ShadowMs;
        public double PostProcessMs;
    }

    /// <summary>The draw passes of the last drawn frame; <see cref="MuGame"/> opens and closes each frame.</summary>
    public static class RenderPassProfiler
    {
        private static RenderPassTimings _frame;

        public static RenderPassTimings Current { get; private set; }

        /// <summary>The frame being measured; the passes add their time to it.</summary>
        internal static ref RenderPassTimings Frame => ref _frame;

        public static void BeginFrame() => _frame = default;

        public static void EndFrame() => Current = _frame;
    }

    /// <summary>
    /// The time of the update passes of one frame, in milliseconds. The world has no hover pass
    /// and the game no scope pump, so <see cref="WorldHoverMs"/> and <see cref="GameScopePumpMs"/> stay 0.
    /// </summary>
    public struct UpdatePassTimings
    {
        /// <summary>The world's frustum test of its objects.</summary>
        public double WorldCullMs;

        public double WorldHoverMs;
        public double GameScopePumpMs;
    }

    /// <summary>The update passes of the last frame; <see cref="MuGame"/> opens and closes each update.</summary>
    public static class UpdatePassProfiler
    {
        private static UpdatePassTimings _frame;

        public static UpdatePassTimings Current { get; private set; }

        internal static ref UpdatePassTimings Frame => ref _frame;

        public static void BeginFrame() => _frame = default;

        public static void EndFrame() => Current = _frame;
    }
}
