namespace Client.Main.Controls
{
    /// <summary>
    /// What a world (or its terrain) did in its last frame: draw calls, poses advanced, model
    /// objects, and objects left in view by the cull.
    /// </summary>
    public readonly record struct FrameMetricsSnapshot(int DrawCalls, int AnimationUpdates, int ModelObjects, int VisibleObjects);
}
