/*
 * Paints the item-window pieces into a caller's SpriteBatch: slot grids, equipment slots, item
 * wells, action buttons, hints, panels, zen readouts, status gems and tooltips. Grid, EquipSlot
 * and StatusGem fetch optional art through OrnateAssets.Get and fall back to flat pixel fills and
 * borders when it is missing; Glyph simply draws nothing in that case. Several helpers build on
 * one another: Hint and Tooltip draw their frame with Panel, EquipSlot frames itself with
 * NineSlice and its icon with Glyph, and ZenField picks between FormatZen and FormatZenShort by
 * measured width. Helpers that take an alpha argument multiply their colours by it, so a whole
 * window can fade together.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Client.Main.Controllers;
using Client.Main.Controls.UI.Common;
using Client.Main.Controls.UI.Game.Common;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Point = Microsoft.Xna.Framework.Point;
using Rectangle = Microsoft.Xna.Framework.Rectangle;

namespace Client.Main.Controls.UI.Ornate;

/// <summary>Shared item-panel rendering primitives: sockets, frames, panels and
/// action buttons. Used by the item window, merchant and repair.</summary>
public static class OrnateItemUi
{
    /// <summary>Files preloaded on a window's first draw so nothing flashes in.</summary>
    public static readonly string[] PreloadPaths =
    [
        "Controls/slot", "Controls/equip_frame", "Frame/paperdoll",
        "Glyphs/shop", "Glyphs/repair",
        "Glyphs/helm", "Glyphs/armor", "Glyphs/pants", "Glyphs/gloves", "Glyphs/boots",
        "Glyphs/weapon", "Glyphs/shield", "Glyphs/wings", "Glyphs/pendant", "Glyphs/ring",
        "Glyphs/pet", "Glyphs/zen", "Glyphs/price_tag", "Glyphs/gem_green", "Glyphs/gem_red"
    ];

    /// <summary>
    /// Bronze rim used by Grid's outer outline and Panel's second border.
    /// </summary>
    public static readonly Color Rim = new(96, 72, 38);

    /// <summary>Shared solid pixel texture.</summary>
    private static Texture2D Pixel => GraphicsManager.Instance.Pixel;

    /// <summary>Engraved, inset container holding equally sized cells.</summary>
    public static void Grid(SpriteBatch sb, Rectangle grid, int columns, int rows, int cell, float alpha)
    {
        // The inset reaches 5 px past the cells on every side, and its outline sits 1 px beyond
        // that; a 100x100 grid at (10,10) gives an inset of (5,5,110,110) and an outline of
        // (4,4,112,112).
        var inset = grid;
        inset.Inflate(5, 5);
        OrnateDraw.Inset(sb, inset, alpha, 0.55f);
        UiDrawHelper.DrawBorder(sb, new Rectangle(inset.X - 1, inset.Y - 1, inset.Width + 2, inset.Height + 2), Rim * (0.9f * alpha), 1);

        // Looked up once per call rather than once per cell.
        var slotTex = OrnateAssets.Get("Controls/slot");
        for (var r = 0; r < rows; r++)
        {
            for (var c = 0; c < columns; c++)
            {
                // Cells are placed only from the cell size, row by row with no gaps, so they fill
                // the inset exactly only when grid is columns*cell wide and rows*cell tall.
                var rect = new Rectangle(grid.X + c * cell, grid.Y + r * cell, cell, cell);
                if (slotTex != null)
                {
                    sb.Draw(slotTex, rect, Color.White * alpha);
                }
                else
                {
                    sb.Draw(Pixel, rect, new Color(12, 12, 14) * alpha);
                    UiDrawHelper.DrawBorder(sb, rect, new Color(52, 42, 30) * alpha, 1);
                }
            }
        }
    }

    /// <summary>A wear slot: dark backing, ghost equipment glyph, ornate corner frame.</summary>
    public static void EquipSlot(SpriteBatch sb, Rectangle rect, string glyph, bool empty, bool hover, bool invalid, float alpha)
    {
        var frame = OrnateAssets.Get("Controls/equip_frame");

        // Recessed backing keeps the frame art readable over any paperdoll plate.
        UiDrawHelper.DrawVerticalGradient(sb, Inner(rect, 3),
            new Color(40, 33, 26) * (0.92f * alpha),
            new Color(16, 13, 11) * (0.95f * alpha), 16);

        // Ghost glyph sits behind the frame, shown only while the slot is empty.
        if (empty && !string.IsNullOrEmpty(glyph))
        {
            // The icon is 8 px smaller than the short side below 50 px and 16 px smaller
            // otherwise, capped at 56; a 44 px slot gives 36, and an 80 px slot gives 64, which is
            // capped to 56.
            var shortSide = Math.Min(rect.Width, rect.Height);
            var side = Math.Min(shortSide < 50 ? shortSide - 8 : shortSide - 16, 56);
            var icon = new Rectangle(rect.Center.X - side / 2, rect.Center.Y - side / 2, side, side);
            Glyph(sb, glyph, icon, Color.White * (hover ? 0.55f : 0.36f), alpha);
        }

        // Invalid takes precedence over hover when choosing the frame tint.
        var edge = invalid ? new Color(255, 120, 110)
            : hover ? new Color(255, 236, 190)
            : new Color(205, 195, 180);
        if (frame != null)
        {
            // Corners are 10 px on small slots and 14 px otherwise; NineSlice also clamps them to
            // half the short side.
            NineSlice(sb, frame, rect, OrnateStyle.EquipFrameMargin, Math.Min(rect.Width, rect.Height) < 50 ? 10 : 14, edge * alpha);
        }
        else
        {
            UiDrawHelper.DrawBorder(sb, rect, (hover ? OrnateStyle.Gold : OrnateStyle.Bronze) * alpha, 2);
        }

        // The extra inner outline, 2 px in, is red for an invalid slot and gold for a hovered one.
        if (hover || invalid)
        {
            var glow = invalid ? OrnateStyle.Danger : OrnateStyle.Gold;
            UiDrawHelper.DrawBorder(sb, Inner(rect, 2), glow * (0.55f * alpha), 1);
        }
    }

    /// <summary>Tinted fill + luminous outline marking a cell under a drag.</summary>
    public static void CellHighlight(SpriteBatch sb, Rectangle rect, Color color, float alpha)
    {
        // Inset by one pixel so the highlight leaves the cell's own outer edge visible.
        sb.Draw(Pixel, Inner(rect, 1), color * (0.18f * alpha));
        UiDrawHelper.DrawBorder(sb, Inner(rect, 1), color * (0.75f * alpha), 1);
    }

    /// <summary>Darker, rarity-tinted well behind an item's icon.</summary>
    public static void ItemBacking(SpriteBatch sb, Rectangle rect, Color? rarity, float alpha)
    {
        var inner = Inner(rect, 1);
        UiDrawHelper.DrawVerticalGradient(sb, inner, new Color(14, 12, 10) * (0.82f * alpha), new Color(6, 5, 4) * (0.88f * alpha), 12);
        // Without a rarity the outline falls back to dull bronze at 0.7 strength; with a rarity it
        // uses that colour at 0.85.
        UiDrawHelper.DrawBorder(sb, inner, (rarity ?? new Color(120, 92, 52)) * ((rarity.HasValue ? 0.85f : 0.7f) * alpha), 1);
        if (rarity.HasValue)
        {
            // The rarity glow runs from clear at the top to a faint tint at the bottom, inside the
            // outline.
            UiDrawHelper.DrawVerticalGradient(sb, Inner(inner, 1), Color.Transparent, rarity.Value * (0.16f * alpha), 12);
        }
    }

    /// <summary>Draws a generated icon glyph fitted to <paramref name="rect"/>.</summary>
    public static void Glyph(SpriteBatch sb, string name, Rectangle rect, Color tint, float alpha)
    {
        // An empty name skips the lookup, so no bare "Glyphs/" path is requested.
        var texture = string.IsNullOrEmpty(name) ? null : OrnateAssets.Get($"Glyphs/{name}");
        if (texture != null)
        {
            sb.Draw(texture, rect, tint * alpha);
        }
    }

    /// <summary>Plate action button with a glyph and a centered embossed label.</summary>
    public static void ActionButton(SpriteBatch sb, Rectangle rect, string glyph, string label, WidgetState state, float alpha, string? fitLabel = null)
    {
        if (state.Pressed)
        {
            // A pressed button shifts down one pixel, and every later rectangle is derived from
            // the shifted one.
            rect.Y += 1;
        }

        // Disabled buttons draw at half strength, and because of the check on the next line they
        // never show hover art.
        var a = (state.Disabled ? 0.5f : 1f) * alpha;
        var open = state.Hover && !state.Disabled;
        var texture = open || state.Selected ? OrnateAssets.ButtonHover : OrnateAssets.Button;
        var plate = open || state.Selected ? OrnateStyle.ButtonHover : OrnateStyle.Button;
        // Selected plates take a red tint, lighter while also hovered; other plates stay untinted.
        var plateTint = state.Selected
            ? (open ? new Color(255, 150, 130) : new Color(240, 110, 95))
            : Color.White;
        OrnateDraw.Plate(sb, texture, plate, rect, open || state.Selected, plateTint * a, overhang: 0.6f);

        var inner = OrnateDraw.PlateInner(texture, plate, rect);
        // The icon is 2 px taller than the button and raised by 1 px; a 30 px button gets a 32x32
        // icon 3 px in from the left, with its top at Center.Y - 17.
        var iconSide = rect.Height + 2;
        var icon = new Rectangle(rect.X + 3, rect.Center.Y - iconSide / 2 - 1, iconSide, iconSide);
        // Text fills the space from just right of the icon to the plate's inner right edge;
        // Math.Max stops the width going negative on narrow buttons.
        var textRect = new Rectangle(icon.Right + 1, rect.Y, Math.Max(0, inner.Right - icon.Right - 1), rect.Height);

        // When fitLabel is given it decides the font size, but label is still the text that is
        // drawn; 14 and 10 are the start and lower sizes passed to FitSize.
        var size = OrnateDraw.FitSize(fitLabel ?? label, 14f, textRect.Width, 10f);
        Glyph(sb, glyph, icon, Color.White, a);
        var ink = state.Disabled ? OrnateStyle.TextDisabled : open || state.Selected ? Color.White : OrnateStyle.Gold;
        OrnateDraw.TextCentered(sb, label, textRect, size, ink, a, bold: true);
    }

    /// <summary>Small tooltip above an anchor while an interaction is in progress.</summary>
    public static void Hint(SpriteBatch sb, Rectangle anchor, string text, float alpha, Color? color = null)
    {
        var size = OrnateDraw.Measure(text, 12f);
        var width = (int)size.X + 16;
        // The box is the text size plus 16 wide and 8 tall, and its bottom sits 6 px above the
        // anchor.
        var rect = new Rectangle((int)(anchor.Center.X - size.X / 2f) - 8, anchor.Y - (int)size.Y - 14, width, (int)size.Y + 8);
        var virt = UiScaler.VirtualSize;
        // Only X is clamped, to a 4 px screen margin; Math.Max keeps the upper bound at least 4,
        // because Math.Clamp throws when min exceeds max, which happens when the hint is wider
        // than the screen.
        rect.X = Math.Clamp(rect.X, 4, Math.Max(4, virt.X - rect.Width - 4));
        Panel(sb, rect, alpha);
        OrnateDraw.TextCentered(sb, text, rect, 12f, color ?? OrnateStyle.TextLight, alpha);
    }

    /// <summary>Layered dark panel frame with an optional accent hairline.</summary>
    public static void Panel(SpriteBatch sb, Rectangle rect, float alpha, Color? accent = null)
    {
        OrnateDraw.SoftShadow(sb, rect, alpha);
        UiDrawHelper.DrawVerticalGradient(sb, rect, new Color(22, 19, 16) * (0.97f * alpha), new Color(10, 9, 8) * (0.98f * alpha));
        UiDrawHelper.DrawBorder(sb, rect, Color.Black * alpha);
        UiDrawHelper.DrawBorder(sb, Inner(rect, 1), Rim * alpha);
        sb.Draw(Pixel, new Rectangle(rect.X + 2, rect.Y + 1, rect.Width - 4, 1), new Color(214, 176, 104) * (0.45f * alpha));
        if (accent.HasValue)
        {
            UiDrawHelper.DrawBorder(sb, Inner(rect, 3), accent.Value * (0.55f * alpha));
        }
    }

    /// <summary>Framed currency readout with an engraved zen mark and a right-aligned amount.</summary>
    public static void ZenField(SpriteBatch sb, Rectangle rect, long amount, float alpha, string? caption = null)
    {
        OrnateWidgets.InputFrame(sb, rect, focused: false, error: false, alpha);
        // The zen mark is a square 6 px shorter than the field, vertically centred.
        var side = rect.Height - 6;
        Glyph(sb, "zen", new Rectangle(rect.X + 4, rect.Center.Y - side / 2, side, side), Color.White, alpha);
        // Glyph draws nothing when the texture is missing, so a bold "Z" is drawn in its place.
        if (OrnateAssets.Get("Glyphs/zen") == null)
        {
            OrnateDraw.TextLeft(sb, "Z", new Rectangle(rect.X + 9, rect.Y, side, rect.Height), 13f, OrnateStyle.Gold, alpha, true);
        }

        // The amount area starts 10 px past the mark and keeps 10 px clear on the right.
        var inner = new Rectangle(rect.X + side + 10, rect.Y, rect.Width - side - 20, rect.Height);
        // The caption's measured width plus an 8 px gap is taken from the amount's space; without
        // a caption the amount gets the whole area.
        var captionWidth = string.IsNullOrEmpty(caption) ? 0f : OrnateDraw.Measure(caption!, 12f).X + 8f;
        if (captionWidth > 0f)
        {
            OrnateDraw.TextLeft(sb, caption!, inner, 12f, OrnateStyle.TextMuted, alpha, false);
        }

        var amountWidth = inner.Width - captionWidth;
        var text = FormatZen(amount);
        var size = OrnateDraw.FitSize(text, 14f, amountWidth, 11f);
        // When the full grouped number still overflows at its smallest allowed size, the short
        // form is tried, with a lower bound of 10 instead of 11.
        if (OrnateDraw.Measure(text, size).X > amountWidth)
        {
            // Compact form (2.5kk instead of 2,500,000) only when truly necessary.
            text = FormatZenShort(amount);
            size = OrnateDraw.FitSize(text, 14f, amountWidth, 10f);
        }

        OrnateDraw.TextRight(sb, text, inner, size, OrnateStyle.Gold, alpha, true);
    }

    /// <summary>Grouped digits. Full value is always shown when it fits.</summary>
    public static string FormatZen(long amount) =>
        amount.ToString("N0", CultureInfo.InvariantCulture);

    /// <summary>
    /// Returns a value in thousands, millions or billions with up to two decimals for "kk"/"kkk"
    /// and one for "k": 1,234,567,890 gives "1.23kkk", 2,500,000 gives "2.5kk" and 12,340 gives
    /// "12.3k".
    /// </summary>
    public static string FormatZenShort(long amount)
    {
        if (amount >= 1_000_000_000)
        {
            return (amount / 1_000_000_000d).ToString("0.##", CultureInfo.InvariantCulture) + "kkk";
        }

        if (amount >= 1_000_000)
        {
            return (amount / 1_000_000d).ToString("0.##", CultureInfo.InvariantCulture) + "kk";
        }

        // Amounts below 10,000, negative ones included, stay as plain ungrouped digits, for
        // example "9999" or "-2500000".
        return amount >= 10_000
            ? (amount / 1000d).ToString("0.#", CultureInfo.InvariantCulture) + "k"
            : amount.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>PK-status gem (green = repairable) followed by a label.</summary>
    public static void StatusGem(SpriteBatch sb, Rectangle area, bool on, string label, float alpha)
    {
        // The gem is a square no larger than 18 px, vertically centred at the left edge of the
        // area.
        var side = Math.Min(area.Height, 18);
        var gem = new Rectangle(area.X, area.Center.Y - side / 2, side, side);
        var glyph = OrnateAssets.Get(on ? "Glyphs/gem_green" : "Glyphs/gem_red");
        if (glyph != null)
        {
            sb.Draw(glyph, gem, Color.White * alpha);
        }
        else
        {
            // The fallback is a flat coloured square, inset 4 px.
            sb.Draw(Pixel, Inner(gem, 4), (on ? new Color(90, 220, 110) : new Color(150, 50, 45)) * alpha);
        }

        // The label starts 5 px right of the gem and takes the rest of the area's width.
        OrnateDraw.TextLeft(sb, label, new Rectangle(gem.Right + 5, area.Y, area.Width - side - 5, area.Height), 12f,
            on ? new Color(150, 235, 150) : OrnateStyle.TextMuted, alpha, true);
    }

    /// <summary>Rarity tooltip panel: framed, with a rarity accent strip and centered lines.</summary>
    public static void Tooltip(SpriteBatch sb, IReadOnlyList<(string Text, Color Color)> lines, Color rarity, Rectangle avoid, Point? near = null)
    {
        // A null or empty list draws nothing.
        if (lines == null || lines.Count == 0)
        {
            return;
        }

        var width = 0;
        var height = 0;
        foreach (var line in lines)
        {
            // Empty lines are measured as a space so the rows that hold a divider keep a line's
            // height.
            var size = OrnateDraw.Measure(line.Text.Length == 0 ? " " : line.Text, 11f);
            width = Math.Max(width, (int)MathF.Ceiling(size.X));
            height += (int)MathF.Ceiling(size.Y) + 2;
        }

        // These 6 px match the 2 px above and 4 px below the rule drawn after the first line.
        height += 6;
        // By default the box sits 10 px right of avoid, with 10 px side padding and 7 px top and
        // bottom.
        var rect = new Rectangle(avoid.Right + 10, avoid.Y, width + 20, height + 14);
        if (near.HasValue)
        {
            // A pointer position overrides that default, placing the box 18 px below and to the
            // right of it.
            rect.Location = new Point(near.Value.X + 18, near.Value.Y + 18);
        }

        var virt = UiScaler.VirtualSize;
        // The box flips to the left of avoid when it overlaps avoid or passes the 8 px right
        // margin.
        if (rect.Intersects(avoid) || rect.Right > virt.X - 8)
        {
            rect.X = avoid.X - rect.Width - 10;
        }

        // If flipping pushed it off the left edge, it returns to the right side, pulled in so its
        // right edge stays 8 px from the screen edge.
        if (rect.X < 8)
        {
            rect.X = Math.Min(avoid.Right + 10, virt.X - rect.Width - 8);
        }

        // The final clamp keeps an 8 px margin; Math.Max prevents Math.Clamp from throwing when
        // the box is larger than the screen.
        rect.X = Math.Clamp(rect.X, 8, Math.Max(8, virt.X - rect.Width - 8));
        rect.Y = Math.Clamp(rect.Y, 8, Math.Max(8, virt.Y - rect.Height - 8));

        // rarity is a local copy, forced opaque so the caller's alpha does not weaken the strip
        // and rules.
        rarity.A = 255;
        Panel(sb, rect, 1f);
        sb.Draw(Pixel, new Rectangle(rect.X + 3, rect.Y + 3, rect.Width - 6, 2), rarity * 0.7f);

        // Text starts 7 px down, which is the top padding counted in the height.
        var y = rect.Y + 7;
        for (var i = 0; i < lines.Count; i++)
        {
            var (text, color) = lines[i];
            var size = OrnateDraw.Measure(text.Length == 0 ? " " : text, 11f);
            // An empty line draws a faint centred rule at mid-height instead of text.
            if (text.Length == 0)
            {
                Rule(sb, rect.X + 10, rect.Right - 10, y + (int)size.Y / 2, rarity * 0.35f);
            }
            else
            {
                // The style drives the optional background band, which spans the box less 4 px on
                // each side, for this line's height.
                var style = ItemTooltipLines.StyleOf(lines, i);
                if (style.Background is { } chip)
                {
                    sb.Draw(Pixel, new Rectangle(rect.X + 4, y, rect.Width - 8, (int)MathF.Ceiling(size.Y)), chip);
                }

                // Each line is centred horizontally; plain lists bold only the title line, while
                // ItemTooltipLines supplies boldness per line.
                OrnateDraw.Text(sb, text, new Vector2(rect.X + (rect.Width - size.X) / 2f, y), 11f, color,
                    bold: lines is ItemTooltipLines ? style.Bold : i == 0);
            }

            y += (int)MathF.Ceiling(size.Y) + 2;
            // The title gets a brighter rule, 2 px below it and 4 px above the next line.
            if (i == 0)
            {
                y += 2;
                Rule(sb, rect.X + 10, rect.Right - 10, y, rarity * 0.45f);
                y += 4;
            }
        }
    }

    /// <summary>
    /// Draws a one-pixel rule that is brightest at its centre and fades to clear at both ends.
    /// </summary>
    private static void Rule(SpriteBatch sb, int left, int right, int y, Color color)
    {
        var half = (right - left) / 2;
        UiDrawHelper.DrawHorizontalGradient(sb, new Rectangle(left, y, half, 1), Color.Transparent, color);
        // The second half takes the remaining width so odd widths are fully covered; for left 10
        // and right 21, the halves are 5 and 6.
        UiDrawHelper.DrawHorizontalGradient(sb, new Rectangle(left + half, y, right - left - half, 1), color, Color.Transparent);
    }

    /// <summary>Stretches a frame texture so its corners render at native size.
    /// <paramref name="srcMargin"/> is the corner fraction of the texture (0..1);
    /// <paramref name="destMargin"/> the rendered corner size in pixels.</summary>
    public static void NineSlice(SpriteBatch sb, Texture2D tex, Rectangle dest, float srcMargin, int destMargin, Color color, bool drawCenter = true)
    {
        // The source corner is a fraction of the texture width, used for both axes.
        var cs = (int)MathF.Round(tex.Width * srcMargin);
        // Destination corners are clamped to half the short side so opposite corners never
        // overlap; a 64 px texture with margin 0.25 gives cs 16, and a 40x30 target with
        // destMargin 14 gives cd = min(14, 15) = 14.
        var cd = Math.Min(destMargin, Math.Min(dest.Width, dest.Height) / 2);
        int sw = tex.Width, sh = tex.Height;

        // Four edges on each axis define three bands, so the loops visit nine pieces.
        ReadOnlySpan<int> srcX = [0, cs, sw - cs, sw];
        ReadOnlySpan<int> srcY = [0, cs, sh - cs, sh];
        var dstX = new[] { dest.X, dest.X + cd, dest.Right - cd, dest.Right };
        var dstY = new[] { dest.Y, dest.Y + cd, dest.Bottom - cd, dest.Bottom };

        for (var row = 0; row < 3; row++)
        {
            for (var col = 0; col < 3; col++)
            {
                var target = new Rectangle(dstX[col], dstY[row], dstX[col + 1] - dstX[col], dstY[row + 1] - dstY[row]);
                // Zero-size pieces are skipped, for example the middle band when cd is exactly
                // half a side.
                if (target.Width <= 0 || target.Height <= 0)
                {
                    continue;
                }

                if (!drawCenter && row == 1 && col == 1)
                {
                    continue;
                }

                sb.Draw(tex, target, new Rectangle(srcX[col], srcY[row], srcX[col + 1] - srcX[col], srcY[row + 1] - srcY[row]), color);
            }
        }
    }

    /// <summary>
    /// Shrinks the rectangle by the given amount on every side without clamping, so rectangles
    /// smaller than 2*by come out with negative size.
    /// </summary>
    private static Rectangle Inner(Rectangle rect, int by) =>
        new(rect.X + by, rect.Y + by, rect.Width - by * 2, rect.Height - by * 2);
}
