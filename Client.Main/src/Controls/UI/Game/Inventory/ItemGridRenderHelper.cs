using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Client.Main.Controls.UI.Game.Inventory;

/// <summary>Drawing for items in grids when no picture is at hand, and their count and level badges.</summary>
public static class ItemGridRenderHelper
{
    private const float TextScale = 0.7f;

    /// <summary>A filled cell with the item's initials.</summary>
    public static void DrawItemPlaceholder(SpriteBatch sb, Texture2D pixel, SpriteFont font, Rectangle rect, InventoryItem item, Color background, Color textColor)
    {
        sb.Draw(pixel, rect, background);
        if (font == null)
            return;
        var name = item.Definition?.Name ?? "?";
        var initials = string.Concat(name.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2).Select(w => w[0]));
        var size = font.MeasureString(initials) * TextScale;
        sb.DrawString(font, initials, rect.Center.ToVector2() - size / 2f, textColor, 0f, Vector2.Zero, TextScale, SpriteEffects.None, 0f);
    }

    /// <summary>The stack count in the cell's lower right corner.</summary>
    public static void DrawItemStackCount(SpriteBatch sb, SpriteFont font, Rectangle rect, int count, Color color, float alpha)
    {
        if (font == null)
            return;
        var text = count.ToString();
        var size = font.MeasureString(text) * TextScale;
        sb.DrawString(font, text, new Vector2(rect.Right - size.X - 2, rect.Bottom - size.Y - 1), color * alpha, 0f, Vector2.Zero, TextScale, SpriteEffects.None, 0f);
    }

    /// <summary>A "+level" badge in the cell's upper right corner, coloured by level.</summary>
    public static void DrawItemLevelBadge(SpriteBatch sb, Texture2D pixel, SpriteFont font, Rectangle rect, int level, Func<int, Color> colorForLevel, Color background)
    {
        if (font == null)
            return;
        var text = "+" + level;
        var size = font.MeasureString(text) * TextScale;
        var badge = new Rectangle((int)(rect.Right - size.X - 4), rect.Y + 1, (int)size.X + 3, (int)size.Y);
        sb.Draw(pixel, badge, background);
        sb.DrawString(font, text, new Vector2(badge.X + 2, badge.Y), colorForLevel(level), 0f, Vector2.Zero, TextScale, SpriteEffects.None, 0f);
    }
}
