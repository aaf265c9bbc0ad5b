/*
 * Builds each guild's mark texture from its colour indexes the first time it is asked for and
 * hands back that same texture while the guild object lives; Draw only tints it white by alpha and
 * skips a null mark.
 */
using System.Runtime.CompilerServices;
using Client.Main.Controllers;
using Client.Main.Core.Client;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Client.Main.Controls.UI.Game.Guild;

/// <summary>The 8×8 guild marks as textures, one per guild, built from the mark's colour indexes.</summary>
public static class GuildMarkTextureCache
{
    /// <summary>The 16 mark colours; index 0 is see-through.</summary>
    private static readonly Color[] Palette =
    {
        Color.Transparent, Color.Black, new(128, 128, 128), Color.White, new(254, 0, 0), new(254, 127, 0),
        new(254, 254, 0), new(127, 254, 0), new(0, 254, 0), new(0, 254, 127), new(0, 254, 254),
        new(0, 127, 254), new(0, 0, 254), new(127, 0, 254), new(254, 0, 254), new(254, 0, 127),
    };

    /// <summary>
    /// Keyed by the GuildInfo object itself, not by the guild: the entry goes with its object, and
    /// a new object for the same guild builds a new texture.
    /// </summary>
    private static readonly ConditionalWeakTable<GuildInfo, Texture2D> Marks = new();

    public static Texture2D Get(GuildInfo guild)
    {
        if (guild == null || GraphicsManager.Instance.GraphicsDevice is not { } device)
            return null;

        return Marks.GetValue(guild, g =>
        {
            var texture = new Texture2D(device, GuildInfo.MarkSize, GuildInfo.MarkSize);
            // Only the first MarkSize × MarkSize indexes are read, and & 0x0F keeps each inside
            // the 16 colours, so 0x13 draws colour 3.
            texture.SetData(g.Mark.Take(GuildInfo.MarkSize * GuildInfo.MarkSize).Select(i => Palette[i & 0x0F]).ToArray());
            return texture;
        });
    }

    public static void Draw(SpriteBatch sb, Texture2D mark, Rectangle rect, float alpha)
    {
        if (mark != null)
            sb.Draw(mark, rect, Color.White * alpha);
    }
}
