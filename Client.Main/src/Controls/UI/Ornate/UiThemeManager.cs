using Client.Main.Content;
using Microsoft.Xna.Framework.Graphics;

namespace Client.Main.Controls.UI.Ornate;

/// <summary>Loads the UI theme's art from the data folder; missing art gives null and the widgets draw flat.</summary>
public static class UiThemeManager
{
    public static Task<Texture2D> LoadThemeTextureAsync(string path) => TextureLoader.Instance.PrepareAndGetTexture(path);
}
