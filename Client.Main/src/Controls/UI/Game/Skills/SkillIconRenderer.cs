using Client.Main.Content;
using Client.Main.Controllers;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Client.Main.Controls.UI.Game.Skills;

/// <summary>Hands out the skill icon sheets and the tint an icon is drawn with.</summary>
public static class SkillIconRenderer
{
    /// <summary>The tint of an icon whose skill the hero cannot use yet.</summary>
    public static readonly Color LockedTint = new(110, 100, 100);

    /// <summary>The tint of the blank that stands for an icon whose sheet is missing.</summary>
    private static readonly Color BlankTint = new(120, 104, 80);

    /// <summary>
    /// The sheet at <paramref name="texturePath"/> (null while it loads); a missing sheet gives the
    /// blank pixel, so the icon shows as a plain tile. A locked icon is drawn darkened.
    /// </summary>
    public static Texture2D GetIconTexture(string texturePath, bool locked, out Color tint)
    {
        var load = TextureLoader.Instance.PrepareAndGetTexture(texturePath);
        tint = locked ? LockedTint : Color.White;
        if (!load.IsCompleted)
            return null;
        if (load.IsCompletedSuccessfully && load.Result != null)
            return load.Result;

        tint = locked ? LockedTint * 0.6f : BlankTint;
        return GraphicsManager.Instance.Pixel;
    }
}
