namespace Client.Data.Texture
{
    /// <summary>
    /// Pixel layouts that decoded textures come in; XNA.ToXNA maps each to a MonoGame format.
    /// </summary>
    public enum TextureSurfaceFormat
    {
        A8R8G8B8,
        DXT1,
        DXT3,
        DXT5
    }
}
