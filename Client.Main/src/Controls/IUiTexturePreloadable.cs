namespace Client.Main.Controls
{
    /// <summary>A control that names the textures it can draw, so they can be loaded ahead of its first frame.</summary>
    public interface IUiTexturePreloadable
    {
        IEnumerable<string> GetPreloadTexturePaths();
    }
}
