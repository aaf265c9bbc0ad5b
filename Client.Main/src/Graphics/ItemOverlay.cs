namespace Client.Main.Graphics
{
    /// <summary>How an item overlay pass colours a mesh.</summary>
    public enum ItemOverlayMode
    {
        /// <summary>The mesh's own texture, brightened by the light.</summary>
        BrightPass,
        /// <summary>The mesh's texture tinted by the light (chrome and glow passes).</summary>
        FilterType1,
    }

    /// <summary>How an item overlay pass is blended over the model.</summary>
    public enum ItemOverlayBlend
    {
        Alpha,
        Additive,
    }

    /// <summary>Which parts of a model's vertex buffers must be built again.</summary>
    [Flags]
    public enum MeshDirtyFlags
    {
        None = 0,
        Position = 1,
        Texture = 2,
        Color = 4,
        All = Position | Texture | Color,
    }
}
