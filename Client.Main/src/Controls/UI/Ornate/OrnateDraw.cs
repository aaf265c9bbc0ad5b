/*
 * Draws an ornate UI skin with a SpriteBatch: shadowed text, framed windows, stretchable plates,
 * title plaques, dividers and icons. Each textured routine reads its texture from OrnateAssets
 * and, when that is null, draws a flat substitute built from the shared Pixel texture and
 * UiDrawHelper. Plates are laid out by Measure(tex, layout, plate, overhang), which both Plate and
 * PlateInner use, so a text area inside a plate lines up with the caps drawn around it. The text
 * helpers measure first and then hand a computed origin to Text. Nothing is stored between calls,
 * and every method only issues draw calls on the batch it is given.
 */
using Client.Main.Controllers;
using Client.Main.Controls.UI.Common;
using Microsoft.Xna.Framework.Graphics;

namespace Client.Main.Controls.UI.Ornate;

using Microsoft.Xna.Framework;

public static class OrnateDraw
{
    /// <summary>
    /// Fetched from GraphicsManager on every access and used as the fill texture for all flat
    /// rectangles, shadows and fallback shapes.
    /// </summary>
    private static Texture2D Pixel => GraphicsManager.Instance.Pixel;

    /// <summary>
    /// The font's measured size is multiplied by the same scale Text draws with, so results match
    /// what is rendered. Empty text or a missing font gives Vector2.Zero, and the aligned helpers
    /// then place the origin at the area's center or edge.
    /// </summary>
    public static Vector2 Measure(string text, float size)
    {
        var font = GraphicsManager.GetUiFont(size, out var scale);

        return font is null || string.IsNullOrEmpty(text) ? Vector2.Zero : font.MeasureString(text) * scale;
    }

    /// <summary>
    /// Passes are drawn in this order: shadow, main text, then a bold overstrike. The overstrike
    /// sits on top of the main pass, and the shadow stays underneath it.
    /// </summary>
    public static void Text(SpriteBatch sb, string text, Vector2 position, float size, Color color, float alpha = 1f, bool bold = false, bool shadow = true)
    {
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        var font = GraphicsManager.GetUiFont(size, out var scale);

        if (font is null)
        {
            return;
        }

        // Snapping happens once, before any offset, so the shadow and bold passes keep the same
        // offset from the main pass.
        position = UiScaler.SnapToPixel(position);

        // Shadow and bold offsets use UiScaler.InverseScale instead of a fixed 1.
        var pixel = UiScaler.InverseScale;

        if (shadow)
        {
            sb.DrawString(font, text, position + new Vector2(pixel, pixel), Color.Black * (0.85f * alpha), 0f, Vector2.Zero, scale, SpriteEffects.None, 0f);
        }

        sb.DrawString(font, text, position, color * alpha, 0f, Vector2.Zero, scale, SpriteEffects.None, 0f);

        if (bold)
        {
            sb.DrawString(font, text, position + new Vector2(pixel, 0f), color * (0.85f * alpha), 0f, Vector2.Zero, scale, SpriteEffects.None, 0f);
        }
    }

    /// <summary>
    /// Shrinks in 0.5 steps until the text fits or the size stops being above minSize. For example,
    /// with size 14 and text that never fits, the loop measures 14, 13.5 and so on, and stops at
    /// 10. A starting size at or below minSize is returned unchanged.
    /// </summary>
    public static float FitSize(string text, float size, float maxWidth, float minSize = 10f)
    {
        while (size > minSize && Measure(text, size).X > maxWidth)
        {
            size -= 0.5f;
        }

        return size;
    }

    /// <summary>
    /// Returns the area between the plate's end-caps, with a further 2 pixels of padding on each
    /// side. Cap widths depend only on the band scale, not on overhang, so passing 0.5 here matches
    /// plates drawn with any overhang. The width is clamped at 0, but the no-texture 6-pixel inset
    /// is not clamped.
    /// </summary>
    public static Rectangle PlateInner(Texture2D tex, PlateLayout layout, Rectangle plate)
    {
        if (tex is null)
        {
            return new Rectangle(plate.X + 6, plate.Y, plate.Width - 12, plate.Height);
        }

        var source = Measure(tex, layout, plate, 0.5f);

        var left = source.LeftCap + 2;

        var right = source.RightCap + 2;

        return new Rectangle(plate.X + left, plate.Y, System.Math.Max(0, plate.Width - left - right), plate.Height);
    }

    public static void TextLeft(SpriteBatch sb, string text, Rectangle area, float size, Color color, float alpha = 1f, bool bold = false)
    {
        // Only the height is used, to center the text vertically, so it is drawn flush with the
        // area's left edge.
        var measure = Measure(text, size);

        Text(sb, text, new Vector2(area.X, area.Center.Y - measure.Y * 0.5f), size, color, alpha, bold);
    }

    public static void TextRight(SpriteBatch sb, string text, Rectangle area, float size, Color color, float alpha = 1f, bool bold = false)
    {
        var measure = Measure(text, size);

        // Right alignment subtracts the measured width, so the text ends at area.Right.
        Text(sb, text, new Vector2(area.Right - measure.X, area.Center.Y - measure.Y * 0.5f), size, color, alpha, bold);
    }

    public static void TextCentered(SpriteBatch sb, string text, Rectangle area, float size, Color color, float alpha = 1f, bool bold = false)
    {
        var measure = Measure(text, size);

        Text(sb, text, new Vector2(area.Center.X - measure.X * 0.5f, area.Center.Y - measure.Y * 0.5f), size, color, alpha, bold);
    }

    /// <summary>
    /// Layers are drawn back to front, and each later draw covers the earlier ones. The order is
    /// shadow, tiled background, a warm tint over the top third, darkening over the bottom third,
    /// the frame, and finally the corner art.
    /// </summary>
    public static void Window(SpriteBatch sb, Rectangle rect, float alpha)
    {
        SoftShadow(sb, rect, alpha);

        Tiled(sb, OrnateAssets.Background, rect, OrnateStyle.BackgroundTile, alpha, new Color(14, 16, 22));

        UiDrawHelper.DrawVerticalGradient(sb,

            new Rectangle(rect.X, rect.Y, rect.Width, rect.Height / 3),
            new Color(90, 70, 40) * (0.16f * alpha),
            Color.Transparent);

        UiDrawHelper.DrawVerticalGradient(sb,

            new Rectangle(rect.X, rect.Bottom - rect.Height / 3, rect.Width, rect.Height / 3),
            Color.Transparent,
            Color.Black * (0.47f * alpha));

        Border(sb, rect, alpha);

        Corners(sb, rect, OrnateStyle.CornerSize, alpha);
    }

    /// <summary>
    /// Stacks translucent black layers that grow outward by 2 pixels each and are shifted down by
    /// offsetY. With spread 18 that is 9 layers (18, 16, … 2), so pixels near the window are
    /// covered up to 9 times and look darker than the faint outer fringe. A spread below 1 draws
    /// nothing.
    /// </summary>
    public static void SoftShadow(SpriteBatch sb, Rectangle rect, float alpha, int spread = 18, int offsetY = 6)
    {
        var shadow = Color.Black * (0.045f * alpha);

        for (var growth = spread; growth >= 1; growth -= 2)
        {
            var layer = rect;

            layer.Inflate(growth, growth);

            layer.Y += offsetY;

            sb.Draw(Pixel, layer, shadow);
        }
    }

    public static void Inset(SpriteBatch sb, Rectangle rect, float alpha, float darkness = 0.45f)
    {
        var highlight = new Color(150, 118, 70);

        // Shadowed well: darkened top surface, recessed shadow along the top

        // and left edges, a faint catch light along the bottom-right.

        sb.Draw(Pixel, rect, Color.Black * (darkness * alpha));

        // The top strip and left column are drawn over the darkened fill, so their darkness adds
        // to the base.
        sb.Draw(Pixel, new Rectangle(rect.X, rect.Y, rect.Width, 2), Color.Black * (0.50f * alpha));

        sb.Draw(Pixel, new Rectangle(rect.X, rect.Bottom - 1, rect.Width, 1), highlight * (0.35f * alpha));

        sb.Draw(Pixel, new Rectangle(rect.X, rect.Y, 1, rect.Height), Color.Black * (0.50f * alpha));

        sb.Draw(Pixel, new Rectangle(rect.Right - 1, rect.Y, 1, rect.Height), highlight * (0.22f * alpha));
    }

    /// <summary>
    /// Repeats the texture from the rect's top-left corner in tile-by-tile cells, or fills the rect
    /// with the fallback color when the texture is missing.
    /// </summary>
    private static void Tiled(SpriteBatch sb, Texture2D texture, Rectangle rect, int tile, float alpha, Color fallback)
    {
        if (texture is null)
        {
            sb.Draw(Pixel, rect, fallback * alpha);
            return;
        }

        for (var y = rect.Y; y < rect.Bottom; y += tile)
        {
            for (var x = rect.X; x < rect.Right; x += tile)
            {
                // At the right and bottom edges the cell is cut short. For example, a 100-wide
                // rect with tile 64 gives cells 64 and 36 wide, and the second samples 36/64 of
                // the texture width.
                var width = System.Math.Min(tile, rect.Right - x);

                var height = System.Math.Min(tile, rect.Bottom - y);

                // Sample only the part of the texture matching the tile footprint,
                // so partial tiles at the edges are cropped rather than squashed.
                var source = new Rectangle(0, 0, width * texture.Width / tile, height * texture.Height / tile);

                sb.Draw(texture, new Rectangle(x, y, width, height), source, Color.White * alpha);
            }
        }
    }

    /// <summary>
    /// Builds the frame from the outside in: a 2-pixel black outline, a 3-pixel bronze bezel inset
    /// by 2, gilt lines on the bezel's top and left edges, and a thin dark line inset by 5.
    /// </summary>
    private static void Border(SpriteBatch sb, Rectangle rect, float alpha)
    {
        var gild = new Color(214, 176, 104);

        UiDrawHelper.DrawBorder(sb, rect, Color.Black * alpha, 2);

        var bezel = new Rectangle(rect.X + 2, rect.Y + 2, rect.Width - 4, rect.Height - 4);

        UiDrawHelper.DrawBorder(sb, bezel, new Color(96, 72, 38) * alpha, 3);

        // Catch lights along the bezel's top and left edges

        sb.Draw(Pixel, new Rectangle(bezel.X, bezel.Y + 1, bezel.Width, 1), gild * (0.85f * alpha));

        sb.Draw(Pixel, new Rectangle(bezel.X + 1, bezel.Y, 1, bezel.Height), gild * (0.6f * alpha));

        UiDrawHelper.DrawBorder(sb, new Rectangle(rect.X + 5, rect.Y + 5, rect.Width - 10, rect.Height - 10), Color.Black * (0.8f * alpha), 1);
    }

    /// <summary>
    /// Without corner art, UiDrawHelper corner accents are drawn instead, and the size parameter is
    /// ignored.
    /// </summary>
    private static void Corners(SpriteBatch sb, Rectangle rect, int size, float alpha)
    {
        var corner = OrnateAssets.Corner;

        if (corner is null)
        {
            UiDrawHelper.DrawCornerAccents(sb, rect, OrnateStyle.Gold * alpha, 22, 2);
            return;
        }

        // Height follows the texture's aspect ratio. For example, size 32 with a 64×80 texture
        // gives height 40.
        var height = size * corner.Height / corner.Width;

        // Offset by the PNG's transparent margins so the artwork lands in the corners.

        var left = (int)System.MathF.Round(rect.X + 3.5f - OrnateStyle.CornerBarX * size);
        var top = (int)System.MathF.Round(rect.Y + 3.5f - OrnateStyle.CornerBarY * height);
        var right = (int)System.MathF.Round(rect.Right - 3.5f - 0.84375f * size);
        var bottom = (int)System.MathF.Round(rect.Bottom - 3.5f - 0.79746836f * height);

        var tint = Color.White * alpha;

        // One texture serves all four corners. It is drawn as-is at the top-left and flipped
        // horizontally, vertically or both for the others.
        sb.Draw(corner, new Rectangle(left, top, size, height), null, tint, 0f, Vector2.Zero, SpriteEffects.None, 0f);

        sb.Draw(corner, new Rectangle(right, top, size, height), null, tint, 0f, Vector2.Zero, SpriteEffects.FlipHorizontally, 0f);

        sb.Draw(corner, new Rectangle(left, bottom, size, height), null, tint, 0f, Vector2.Zero, SpriteEffects.FlipVertically, 0f);

        sb.Draw(corner, new Rectangle(right, bottom, size, height), null, tint, 0f, Vector2.Zero, SpriteEffects.FlipHorizontally | SpriteEffects.FlipVertically, 0f);
    }

    /// <summary>
    /// The title font size is tied to the plate height, for example 0.46 × 50 = 23 for a 50-pixel
    /// plate.
    /// </summary>
    public static void TitlePlaque(SpriteBatch sb, string title, int centerX, int plateCenterY, int plateHeight, float alpha)
    {
        var titleSize = plateHeight * 0.46f;

        var titleWidth = Measure(title, titleSize).X;

        var topY = plateCenterY - plateHeight / 2;

        Rectangle rect;

        var tex = OrnateAssets.Title;

        if (tex is not null)
        {
            // The plate is widened beyond the artwork's own width when the

            // title needs more room than the stretchable band offers.

            var scale = plateHeight / (0.39600003f * tex.Height);

            var drawn = tex.Width * scale;

            // Extra width is added only when the title plus 40 pixels of margin exceeds the
            // portion of the drawn width given by OrnateStyle.TitleTextWidth. Otherwise stretch is
            // 0 and the plate keeps the artwork's scaled width.
            var stretch = System.Math.Max(0f, titleWidth + 40f - drawn * OrnateStyle.TitleTextWidth);

            var width = (int)System.MathF.Round(drawn + stretch);

            rect = new Rectangle(centerX - width / 2, topY, width, plateHeight);

            // Uniform scale keeps the artwork aspect (narrow end-caps + stretchable band).

            Plate(sb, tex, OrnateStyle.Title, rect, false, Color.White * alpha, 1f);
        }
        else
        {
            // Fallback (title PNG missing): title sized to its own width.

            var width = System.Math.Max(280, (int)titleWidth + 60);

            rect = new Rectangle(centerX - width / 2, topY, width, plateHeight);

            sb.Draw(Pixel, rect, new Color(24, 20, 16) * alpha);

            UiDrawHelper.DrawBorder(sb, rect, OrnateStyle.Bronze * alpha, 2);
        }

        // The text area reaches 2 pixels below the plate, which moves the centered title down by 1
        // pixel.
        TextCentered(sb, title, new Rectangle(rect.X, rect.Y, rect.Width, rect.Height + 2), titleSize, OrnateStyle.Gold, alpha, bold: true);
    }

    /// <summary>
    /// Splits the texture into three source columns: a left part up to DividerCenterFrom, a jewel
    /// slice, and the remaining right part. The jewel is scaled uniformly by the area height and
    /// centered. The two outer parts are stretched to fill the space on either side of it.
    /// </summary>
    public static void Divider(SpriteBatch sb, Rectangle area, float alpha)
    {
        var tex = OrnateAssets.Divider;

        if (tex is null)
        {
            // Fallback draws two 1-pixel gradient halves that grow from transparent at the ends to
            // bronze at the center.
            UiDrawHelper.DrawHorizontalGradient(sb, new Rectangle(area.X, area.Center.Y, area.Width / 2, 1), Color.Transparent, OrnateStyle.Bronze * alpha);

            UiDrawHelper.DrawHorizontalGradient(sb, new Rectangle(area.Center.X, area.Center.Y, area.Width / 2, 1), OrnateStyle.Bronze * alpha, Color.Transparent);
            return;
        }

        var srcWidth = tex.Width;

        var keepSrc = (int)(srcWidth * OrnateStyle.DividerCenterFrom);

        var jewelSrc = (int)(srcWidth * 0.27999997f);

        // Scale against the source height so the jewel keeps its proportions.

        var jewelScale = area.Height / (float)tex.Height;

        var jewelWidth = System.Math.Min(area.Width, (int)System.MathF.Round(jewelSrc * jewelScale));

        var jewelX = area.Center.X - jewelWidth / 2;

        var tint = Color.White * alpha;

        sb.Draw(tex, new Rectangle(area.X, area.Y, jewelX - area.X, area.Height), new Rectangle(0, 0, keepSrc, tex.Height), tint);

        sb.Draw(tex, new Rectangle(jewelX, area.Y, jewelWidth, area.Height), new Rectangle(keepSrc, 0, jewelSrc, tex.Height), tint);

        sb.Draw(tex, new Rectangle(jewelX + jewelWidth, area.Y, area.Right - jewelX - jewelWidth, area.Height), new Rectangle(keepSrc + jewelSrc, 0, srcWidth - keepSrc - jewelSrc, tex.Height), tint);
    }

    public static void Plate(SpriteBatch sb, Rectangle plate, bool highlighted, Color tint, float overhang = 0.5f)
    {
        // Choosing highlighted switches both the texture and its matching layout, so the geometry
        // always fits the art being drawn.
        Plate(sb, highlighted ? OrnateAssets.ButtonHover : OrnateAssets.Button, highlighted ? OrnateStyle.ButtonHover : OrnateStyle.Button, plate, highlighted, tint, overhang);
    }

    /// <summary>
    /// The fallback keeps only the tint's alpha, and its RGB is ignored. With a texture, the caps
    /// are drawn first and the middle run is then filled between them.
    /// </summary>
    public static void Plate(SpriteBatch sb, Texture2D tex, PlateLayout layout, Rectangle plate, bool highlighted, Color tint, float overhang = 0.5f)
    {
        if (tex is null)
        {
            // Fallback plate

            var fill = (highlighted ? new Color(70, 50, 22) : new Color(26, 24, 22)) * (tint.A / 255f);

            sb.Draw(Pixel, plate, fill);

            UiDrawHelper.DrawBorder(sb, plate, (highlighted ? OrnateStyle.Gold : OrnateStyle.Bronze) * (tint.A / 255f), 1);
            return;
        }

        var geometry = Measure(tex, layout, plate, overhang);

        // Every source slice shares the vertical band from the geometry. Widths are clamped to at
        // least 1 so a rounded-down fraction still yields a drawable slice.
        Rectangle Src(int x, int w)
        {
            return new Rectangle(x, geometry.SrcTop, System.Math.Max(1, w), geometry.SrcHeight);
        }

        var srcWidth = tex.Width;

        // Scaled end-caps

        sb.Draw(tex, new Rectangle(plate.X, geometry.DestY, geometry.LeftCap, geometry.DestHeight), Src(0, geometry.LeftCapSrc), tint);

        sb.Draw(tex, new Rectangle(plate.Right - geometry.RightCap, geometry.DestY, geometry.RightCap, geometry.DestHeight), Src(srcWidth - geometry.RightCapSrc, geometry.RightCapSrc), tint);

        var middleDest = plate.Width - geometry.LeftCap - geometry.RightCap;

        // When the caps already fill the plate, which Measure limits to half the width each, no
        // middle is drawn.
        if (middleDest <= 0)
        {
            return;
        }

        // Stretched band

        var stretchSrc = Src((int)(layout.StretchFrom * srcWidth), (int)((layout.StretchTo - layout.StretchFrom) * srcWidth));

        var middleX = plate.X + geometry.LeftCap;

        var centerSrcX = (int)(layout.CenterFrom * srcWidth);

        var centerSrcWidth = (int)((layout.CenterTo - layout.CenterFrom) * srcWidth);

        var centerDestWidth = (int)System.MathF.Round(centerSrcWidth * geometry.Scale);

        // Scaled center motif, falling back to a plain band when the middle
        // run cannot hold both it and the stretch margins.
        if (layout.HasCenter && centerDestWidth + 8 <= middleDest)
        {
            var gap = (middleDest - centerDestWidth) / 2;

            sb.Draw(tex, new Rectangle(middleX, geometry.DestY, gap, geometry.DestHeight), stretchSrc, tint);

            sb.Draw(tex, new Rectangle(middleX + gap, geometry.DestY, centerDestWidth, geometry.DestHeight), Src(centerSrcX, centerSrcWidth), tint);

            var right = middleX + gap + centerDestWidth;

            sb.Draw(tex, new Rectangle(right, geometry.DestY, plate.Right - geometry.RightCap - right, geometry.DestHeight), stretchSrc, tint);
        }
        else
        {
            sb.Draw(tex, new Rectangle(middleX, geometry.DestY, middleDest, geometry.DestHeight), stretchSrc, tint);
        }
    }

    /// <summary>
    /// Scale converts source pixels to screen pixels. Fields ending in Src, plus SrcTop and
    /// SrcHeight, are texture coordinates. DestY, DestHeight, LeftCap and RightCap are screen
    /// values.
    /// </summary>
    public readonly record struct PlateGeometry(float Scale, int DestY, int DestHeight, int SrcTop, int SrcHeight, int LeftCapSrc, int LeftCap, int RightCapSrc, int RightCap);

    /// <summary>
    /// Measures the on-screen cap widths and vertical band transform used by

    /// <see cref="Plate(SpriteBatch, Texture2D, PlateLayout, Rectangle, bool, Color, float)"/>.

    /// </summary>
    public static PlateGeometry Measure(Texture2D tex, PlateLayout layout, Rectangle plate, float overhang = 0.5f)
    {
        var srcWidth = tex.Width;

        var srcHeight = tex.Height;

        var srcBandTop = layout.BandTop * srcHeight;

        var srcBandBottom = layout.BandBottom * srcHeight;

        // Equal-height caps: the band is uniformly scaled to the plate height, so

        // caps (whole source height) and band stay proportionate.

        var scale = plate.Height / (srcBandBottom - srcBandTop);

        // Overhang: `overhang` portion of the source PNG beyond the band
        // is shown (0 = flush to band, 1 = the whole source height).

        overhang = MathHelper.Clamp(overhang, 0f, 1f);
        // Continuing the example with overhang 0.5: srcTop is 10 and srcBottom is ceil(100 − 20 ×
        // 0.5) = 90. That makes srcH 80, destY plate.Y − 5 and destHeight 40, so the art overhangs
        // 5 pixels above and below the plate. With overhang 0, only rows 20–80 are drawn, flush
        // with the plate.
        var srcTop = (int)(srcBandTop * (1f - overhang));

        // Destination Y aligns the band to the plate so the band-to-margin ratio
        // follows `overhang` for all partial values.

        var srcBottom = (int)System.MathF.Ceiling(srcHeight - (srcHeight - srcBandBottom) * (1f - overhang));

        var srcH = System.Math.Max(1, srcBottom - srcTop);

        var leftCapSrc = (int)(layout.Cap * srcWidth);

        var rightCapSrc = (int)(layout.RightCap * srcWidth);

        // Each cap is limited to half the plate width, so the two caps never overlap.
        var leftCap = System.Math.Min(plate.Width / 2, (int)System.MathF.Round(leftCapSrc * scale));

        var rightCap = System.Math.Min(plate.Width / 2, (int)System.MathF.Round(rightCapSrc * scale));

        var destY = (int)System.MathF.Round(plate.Y - (srcBandTop - srcTop) * scale);

        var destHeight = (int)System.MathF.Round(srcH * scale);

        return new PlateGeometry(scale, destY, destHeight, srcTop, srcH, leftCapSrc, leftCap, rightCapSrc, rightCap);
    }

    /// <summary>
    /// A missing icon texture is shown as a bronze outline of the same rectangle, so the layout
    /// does not shift.
    /// </summary>
    public static void Icon(SpriteBatch sb, string icon, Rectangle rect, float alpha)
    {
        var texture = OrnateAssets.Icon(icon);

        if (texture is not null)
        {
            sb.Draw(texture, rect, Color.White * alpha);
        }
        else
        {
            UiDrawHelper.DrawBorder(sb, rect, OrnateStyle.Bronze * alpha, 2);
        }
    }
}
