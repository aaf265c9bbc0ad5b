/*
 * Draws flat shapes by stretching the one-pixel texture over rectangles with SpriteBatch.Draw:
 * four strips for a border, two strips per corner for accents, and a row of evenly coloured bands
 * for a gradient.
 */
using Client.Main.Controllers;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Client.Main.Controls.UI.Common
{
    /// <summary>Flat drawing with the white pixel: borders, corner marks and gradients.</summary>
    public static class UiDrawHelper
    {
        private static Texture2D Pixel => GraphicsManager.Instance.Pixel;

        public static void DrawBorder(SpriteBatch sb, Rectangle rect, Color color, int thickness = 1)
        {
            sb.Draw(Pixel, new Rectangle(rect.X, rect.Y, rect.Width, thickness), color);
            sb.Draw(Pixel, new Rectangle(rect.X, rect.Bottom - thickness, rect.Width, thickness), color);
            // The side strips start below the top strip and are shortened by both thicknesses, so
            // corner pixels are not drawn twice and translucent colours stay even.
            sb.Draw(Pixel, new Rectangle(rect.X, rect.Y + thickness, thickness, rect.Height - 2 * thickness), color);
            sb.Draw(Pixel, new Rectangle(rect.Right - thickness, rect.Y + thickness, thickness, rect.Height - 2 * thickness), color);
        }

        /// <summary>Short L-shaped marks in the four corners.</summary>
        public static void DrawCornerAccents(SpriteBatch sb, Rectangle rect, Color color, int length, int thickness)
        {
            // Each tuple is a corner and the direction pointing into the rectangle; at a right or
            // bottom edge the strip moves back by its length or thickness to lie inside. For the
            // top-right corner at x 100 with length 10 and thickness 2, the horizontal mark covers
            // x 90 to 99 and y 0 to 1, and the vertical mark covers x 98 to 99 and y 0 to 9.
            foreach (var (x, y, dx, dy) in new[] { (rect.Left, rect.Top, 1, 1), (rect.Right, rect.Top, -1, 1), (rect.Left, rect.Bottom, 1, -1), (rect.Right, rect.Bottom, -1, -1) })
            {
                int hx = dx > 0 ? x : x - length, vy = dy > 0 ? y : y - length;
                sb.Draw(Pixel, new Rectangle(hx, dy > 0 ? y : y - thickness, length, thickness), color);
                sb.Draw(Pixel, new Rectangle(dx > 0 ? x : x - thickness, vy, thickness, length), color);
            }
        }

        /// <summary>A top-to-bottom gradient in <paramref name="steps"/> bands (0: one per pixel row, at most 64).</summary>
        public static void DrawVerticalGradient(SpriteBatch sb, Rectangle rect, Color from, Color to, int steps = 0)
        {
            // The band count is capped at the height so no band is empty, and Max(1) keeps one
            // band at zero height. Integer division spreads the rows, so 10 rows in 3 bands span
            // rows 0 to 3, 3 to 6 and 6 to 10, coloured at 0, 0.5 and 1.
            int bands = Math.Max(1, steps > 0 ? Math.Min(steps, rect.Height) : Math.Min(rect.Height, 64));
            for (int i = 0; i < bands; i++)
            {
                int y0 = rect.Y + rect.Height * i / bands, y1 = rect.Y + rect.Height * (i + 1) / bands;
                sb.Draw(Pixel, new Rectangle(rect.X, y0, rect.Width, y1 - y0), Color.Lerp(from, to, bands == 1 ? 0f : i / (float)(bands - 1)));
            }
        }

        /// <summary>A left-to-right gradient in <paramref name="steps"/> bands (0: one per pixel column, at most 64).</summary>
        public static void DrawHorizontalGradient(SpriteBatch sb, Rectangle rect, Color from, Color to, int steps = 0)
        {
            // The bands are laid out as in the vertical gradient, but across the width.
            int bands = Math.Max(1, steps > 0 ? Math.Min(steps, rect.Width) : Math.Min(rect.Width, 64));
            for (int i = 0; i < bands; i++)
            {
                int x0 = rect.X + rect.Width * i / bands, x1 = rect.X + rect.Width * (i + 1) / bands;
                sb.Draw(Pixel, new Rectangle(x0, rect.Y, x1 - x0, rect.Height), Color.Lerp(from, to, bands == 1 ? 0f : i / (float)(bands - 1)));
            }
        }
    }
}
