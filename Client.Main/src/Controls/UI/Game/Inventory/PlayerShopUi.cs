/*
 * Holds the grid maths, zen price formatting and parsing, and drawing helpers for an 8x4
 * player-shop grid, plus a cache that supplies item images. Shop slots map to grid cells by their
 * offset from 204. The cursor maps to the top-left cell of an item footprint, FitsInGrid checks
 * that cell and CellRect turns it into pixels. Every text helper measures and draws with the same
 * scaled UI font, so measured sizes match drawn ones. DrawItem asks ItemTextureCache.Resolve for
 * an image and draws a placeholder when it gets none. BeginUiBatch opens a scaled batch only when
 * no batch is already running.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Client.Main.Content;
using Client.Main.Controllers;
using Client.Main.Controls.UI.Common;
using Client.Main.Controls.UI.Game.Common;
using Client.Main.Controls.UI.Ornate;
using Client.Main.Core.Utilities;
using Client.Main.Helpers;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Constants = Client.Main.Constants;

namespace Client.Main.Controls.UI.Game.Inventory;

/// <summary>
/// Constants and stateless widget drawing helpers shared by the player-shop
/// inventory panel and its per-page setup dialog.
/// </summary>
internal static class PlayerShopUi
{
    // Shop slots: 204..235.
    public const int FirstShopSlot = 204;

    public const int Columns = 8;
    public const int Rows = 4;
    public const int Cell = 34;
    /// <summary>
    /// 8 columns by 4 rows gives 32 slots, so shop slots run from 204 through 235. IsShopSlot and
    /// SlotToCell both depend on this count.
    /// </summary>
    public const int SlotCount = Columns * Rows;
    /// <summary>
    /// 8 columns of 34 px make the grid 272 px wide, and 4 rows make it 136 px tall.
    /// </summary>
    public const int GridWidth = Columns * Cell;
    public const int GridHeight = Rows * Cell;

    /// <summary>Highest price the parser accepts.</summary>
    public const uint MaxPrice = int.MaxValue;

    /// <summary>
    /// The upper bound is exclusive, so slot 236 is not a shop slot.
    /// </summary>
    public static bool IsShopSlot(byte slot) => slot >= FirstShopSlot && slot < FirstShopSlot + SlotCount;

    public static Point SlotToCell(byte slot)
    {
        // A slot below 204 is read as an index that is already zero-based. For example, slot 213
        // gives index 9, which is cell (1, 1) as column X and row Y.
        int index = slot >= FirstShopSlot ? slot - FirstShopSlot : slot;
        return new Point(index % Columns, index / Columns);
    }

    /// <summary>
    /// This is the inverse of SlotToCell. The byte cast gives a meaningful slot only for cells
    /// inside the grid.
    /// </summary>
    public static byte CellToSlot(Point cell) => (byte)(FirstShopSlot + (cell.Y * Columns) + cell.X);

    /// <summary>Top-left cell of an item footprint anchored at the snapped cell under <paramref name="mouse"/>.</summary>
    public static Point CellUnderCursor(Rectangle grid, Point mouse, int width, int height)
    {
        // The footprint is centred on the cursor by shifting back half its extra size. With grid.X
        // 100, mouse.X 160 and width 2: 60/34 = 1.76, minus 0.5 is 1.26, which floors to column 1.
        float fx = ((mouse.X - grid.X) / (float)Cell) - ((width - 1) / 2f);
        float fy = ((mouse.Y - grid.Y) / (float)Cell) - ((height - 1) / 2f);
        // Floor rather than truncation keeps positions left of or above the grid negative. For
        // example, -0.3 becomes -1 rather than 0, so FitsInGrid rejects it.
        return new Point((int)MathF.Floor(fx), (int)MathF.Floor(fy));
    }

    /// <summary>
    /// Sizes of zero or less are rejected. The far edge is exclusive, so cell (7, 0) with width 2
    /// fails because 9 &gt; 8.
    /// </summary>
    public static bool FitsInGrid(Point cell, int width, int height) =>
        cell.X >= 0 && cell.Y >= 0 && width > 0 && height > 0
        && cell.X + width <= Columns && cell.Y + height <= Rows;

    /// <summary>
    /// The cell may lie outside the grid. DrawFootprint clips the result itself.
    /// </summary>
    public static Rectangle CellRect(Rectangle grid, Point cell, int width, int height) =>
        new(grid.X + (cell.X * Cell), grid.Y + (cell.Y * Cell), width * Cell, height * Cell);

    /// <summary>
    /// Uses invariant grouping whatever the culture, so 1234567 becomes "1,234,567".
    /// </summary>
    public static string FormatZen(uint value) => value.ToString("N0", CultureInfo.InvariantCulture);

    /// <summary>Compact zen label for priced items ("12k", "3kk", "1kkk").</summary>
    public static string FormatZenShort(uint value)
    {
        // Values of 100 or more drop the decimals. Smaller values keep one decimal only when it is
        // not zero, so 12.0 gives "12" and 2.5 gives "2.5".
        static string Trim(double v) => v >= 100 ? v.ToString("0", CultureInfo.InvariantCulture) : v.ToString("0.#", CultureInfo.InvariantCulture);

        if (value >= 1_000_000_000u)
        {
            // Floors to one decimal and never rounds up, so 1,999,999,999 gives 19 / 10 = 1.9,
            // shown as "1.9kkk".
            return Trim(Math.Floor(value / 100_000_000d) / 10) + "kkk";
        }

        if (value >= 1_000_000u)
        {
            // For example, 2,500,000 gives 25 / 10 = 2.5, shown as "2.5kk".
            return Trim(Math.Floor(value / 100_000d) / 10) + "kk";
        }

        if (value >= 10_000u)
        {
            // For example, 12,345 floors 123.45 to 123, giving "12.3k", and 150,000 gives "150k".
            // Values below 10,000, such as 9999, are printed in full.
            return Trim(Math.Floor(value / 100d) / 10) + "k";
        }

        return value.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Parses an operator-typed zen price: plain zen or a k/kk/kkk (or m/b)
    /// suffix with optional decimals (2.5kk). Suffixed input is rounded to
    /// whole zen.
    /// </summary>
    public static bool TryParseZen(string? text, out uint value)
    {
        // value stays 0 on every failed path.
        value = 0;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // Lower-case and strip spaces and underscores.
        string lower = text.Trim().ToLowerInvariant().Replace(" ", string.Empty).Replace("_", string.Empty);

        double multiplier = 1;
        // Longer suffixes are tested first so that "kk" is not taken as "k". "b" and "kkk" both
        // mean a billion, and the slice removes 1 or 3 characters to match. For example, "2.5kk"
        // leaves "2.5" with a multiplier of 1,000,000.
        if (lower.EndsWith("kkk") || lower.EndsWith("b"))
        {
            multiplier = 1_000_000_000d;
            lower = lower[..^(lower.EndsWith("b") ? 1 : 3)];
        }
        else if (lower.EndsWith("kk") || lower.EndsWith("m"))
        {
            multiplier = 1_000_000d;
            lower = lower[..^(lower.EndsWith("m") ? 1 : 2)];
        }
        else if (lower.EndsWith("k"))
        {
            multiplier = 1_000d;
            lower = lower[..^1];
        }

        // A bare suffix such as "k" leaves nothing to parse.
        if (lower.Length == 0)
        {
            return false;
        }

        if (multiplier == 1)
        {
            // Without a suffix, both commas and dots are treated as grouping and stripped. So
            // "1.000.000" and "1,000,000" are both 1,000,000, while "1.5" becomes 15.
            lower = lower.Replace(",", string.Empty).Replace(".", string.Empty);
            // NumberStyles.None rejects signs and any remaining non-digits. Parsing into a ulong
            // lets oversized input reach the range check instead of overflowing.
            if (!ulong.TryParse(lower, NumberStyles.None, CultureInfo.InvariantCulture, out ulong parsed))
            {
                return false;
            }

            // A price of zero is refused, just like one above MaxPrice.
            if (parsed == 0 || parsed > MaxPrice)
            {
                return false;
            }

            value = (uint)parsed;
            return true;
        }

        // Only suffixed entries treat the decimal separator as decimal.
        lower = lower.Replace(',', '.');
        // After the comma swap, "2,5k" reads as 2.5. Only a decimal point is allowed, so signs,
        // exponents and text such as "1.2.3k" fail.
        if (!double.TryParse(lower, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out double number))
        {
            return false;
        }

        // Math.Round uses banker's rounding by default. So "2.5kk" gives 2,500,000, "0.0004k"
        // rounds to 0 and is rejected, and "3b" (3e9) is over MaxPrice and rejected.
        double zen = Math.Round(number * multiplier);
        if (zen < 1 || zen > MaxPrice)
        {
            return false;
        }

        value = (uint)zen;
        return true;
    }

    /// <summary>
    /// Tiers are tested from the top down: 1e9 and up is red, 1e8 orange, 1e7 gold, 1e6 green, and
    /// anything lower is white.
    /// </summary>
    public static Color GetPriceColor(uint price)
    {
        if (price >= 1_000_000_000u)
        {
            return new Color(255, 110, 110);
        }

        if (price >= 100_000_000u)
        {
            return new Color(255, 160, 70);
        }

        if (price >= 10_000_000u)
        {
            return ModernHudTheme.TextGold;
        }

        if (price >= 1_000_000u)
        {
            return new Color(140, 230, 140);
        }

        return ModernHudTheme.TextWhite;
    }

    public static string GetItemDisplayName(InventoryItem item)
    {
        // Excellent wins over Ancient if both flags are set, giving for example "Excellent <name>
        // +7".
        string label = item.Definition?.Name ?? "Unknown item";
        if (item.Details.IsExcellent)
        {
            label = $"Excellent {label}";
        }
        else if (item.Details.IsAncient)
        {
            label = $"Ancient {label}";
        }

        if (item.Details.Level > 0)
        {
            label += $" +{item.Details.Level}";
        }

        return label;
    }

    /// <summary>Builds a shop item from raw bytes; null means an unknown item type.</summary>
    public static InventoryItem? CreateItem(byte[] data, Point cell)
    {
        // Both the definition and the durability are read from the same raw item bytes. Durability
        // is set through the initializer after construction.
        ItemDefinition? definition = ItemDatabase.GetItemDefinition(data);
        if (definition == null)
        {
            return null;
        }

        byte durability = ItemDatabase.GetItemDurability(data);
        return new InventoryItem(definition, cell, data, byte.MaxValue, 0) { Durability = durability };
    }

    public static Vector2 Measure(string? text, float size)
    {
        // The font comes with a scale for the requested size. Multiplying by that scale keeps
        // measurements consistent with DrawText. Null or empty text, or a missing font, measures
        // as zero.
        SpriteFont? font = GraphicsManager.GetUiFont(size, out float scale);
        return font != null && !string.IsNullOrEmpty(text) ? font.MeasureString(text) * scale : Vector2.Zero;
    }

    public static void DrawText(SpriteBatch sb, string? text, Vector2 position, Color color, float size, float alpha = 1f, bool shadow = true)
    {
        SpriteFont? font = GraphicsManager.GetUiFont(size, out float scale);
        if (font == null || string.IsNullOrEmpty(text))
        {
            return;
        }

        // Snaps to whole pixels. The shadow is drawn first, 1 px down and right at 75% of alpha,
        // so the main text sits on top.
        position = new Vector2(MathF.Round(position.X), MathF.Round(position.Y));
        if (shadow)
        {
            sb.DrawString(font, text, position + Vector2.One, Color.Black * 0.75f * alpha, 0f, Vector2.Zero, scale, SpriteEffects.None, 0f);
        }

        sb.DrawString(font, text, position, color * alpha, 0f, Vector2.Zero, scale, SpriteEffects.None, 0f);
    }

    public static void DrawTextCentered(SpriteBatch sb, string? text, Rectangle area, Color color, float size, float alpha = 1f)
    {
        Vector2 measure = Measure(text, size);
        // Centres on both axes using the measured size. Zero-size text leaves the position at the
        // middle of the area.
        DrawText(sb, text, new Vector2(area.X + ((area.Width - measure.X) / 2f), area.Y + ((area.Height - measure.Y) / 2f)), color, size, alpha);
    }

    /// <summary>Trims with an ellipsis so the text fits the width.</summary>
    public static string Ellipsize(string text, float size, float maxWidth)
    {
        if (Measure(text, size).X <= maxWidth)
        {
            return text;
        }

        // Shortens one character at a time from the full length, trimming trailing spaces before
        // adding "...". If not even one character plus "..." fits, the method still returns "...",
        // even when that is wider than maxWidth.
        for (int len = text.Length - 1; len > 0; len--)
        {
            string candidate = text[..len].TrimEnd() + "...";
            if (Measure(candidate, size).X <= maxWidth)
            {
                return candidate;
            }
        }

        return "...";
    }

    /// <summary>Breaks text into lines no wider than <paramref name="maxWidth"/> at spaces (a longer word is cut).</summary>
    public static IEnumerable<string> WrapText(string text, float textSize, int maxWidth)
    {
        var line = string.Empty;
        // Splits on single spaces, so repeated spaces produce empty words. Lines are filled
        // greedily, and a null text is treated as empty.
        foreach (var word in (text ?? string.Empty).Split(' '))
        {
            var candidate = line.Length == 0 ? word : line + " " + word;
            if (Measure(candidate, textSize).X <= maxWidth)
            {
                line = candidate;
                continue;
            }

            // When a word does not fit, the current line is emitted and the word starts a new
            // line.
            if (line.Length > 0)
                yield return line;
            line = word;
            // A word too wide on its own is cut into the longest prefixes that fit. The minimum
            // cut is one character, so the loop always makes progress, and a single too-wide
            // character is emitted as is. The last piece stays in line, so later words can join
            // it.
            while (line.Length > 1 && Measure(line, textSize).X > maxWidth)
            {
                int cut = line.Length - 1;
                while (cut > 1 && Measure(line[..cut], textSize).X > maxWidth)
                    cut--;
                yield return line[..cut];
                line = line[cut..];
            }
        }

        // Flushes the unfinished line. Empty text yields no lines.
        if (line.Length > 0)
            yield return line;
    }

    /// <summary>Ornate window frame.</summary>
    public static void DrawWindow(SpriteBatch sb, Rectangle rect, float alpha) =>
        OrnateDraw.Window(sb, rect, alpha);

    /// <summary>Gold header line and an optional subtle sub-line, above a divider.</summary>
    public static void DrawHeader(SpriteBatch sb, Rectangle header, string title, string? subtitle, float alpha)
    {
        // Title and subtitle are each ellipsized to the header width minus 84 px.
        float maxWidth = header.Width - 84f;
        title = Ellipsize(title, 15f, maxWidth);
        Vector2 titleSize = OrnateDraw.Measure(title, 15f);
        float titleBlock = titleSize.Y + (subtitle != null ? OrnateDraw.Measure(subtitle, 12f).Y : 0f);
        // Centres the combined title and subtitle height within the header minus its bottom 14 px,
        // pushed down 4 px.
        float titleY = header.Y + 4 + ((header.Height - 14 - titleBlock) / 2f);
        OrnateDraw.Text(sb, title, new Vector2(header.Center.X - (titleSize.X / 2f), titleY), 15f, OrnateStyle.Gold, alpha, shadow: true);
        if (subtitle != null)
        {
            subtitle = Ellipsize(subtitle, 12f, maxWidth);
            Vector2 sub = OrnateDraw.Measure(subtitle, 12f);
            OrnateDraw.Text(sb, subtitle, new Vector2(header.Center.X - (sub.X / 2f), titleY + titleSize.Y), 12f, OrnateStyle.TextMuted, alpha);
        }

        // The 12 px divider sits on the header's bottom edge, inset 24 px on each side.
        OrnateDraw.Divider(sb, new Rectangle(header.X + 24, header.Bottom - 12, header.Width - 48, 12), alpha);
    }

    /// <summary>Ornate close "x" button.</summary>
    public static void DrawCloseButton(SpriteBatch sb, Rectangle rect, bool hovered, float alpha) =>
        OrnateWidgets.CloseButton(sb, rect, hovered, alpha);

    /// <summary>Sunken ornate panel with a hairline rim.</summary>
    public static void DrawPanel(SpriteBatch sb, Rectangle rect, Color background, float alpha)
    {
        OrnateDraw.Inset(sb, rect, alpha, 0.4f);
        // The hairline is drawn 1 px outside rect on every side, around the inset.
        UiDrawHelper.DrawBorder(sb, new Rectangle(rect.X - 1, rect.Y - 1, rect.Width + 2, rect.Height + 2), OrnateItemUi.Rim * (0.8f * alpha));
    }

    /// <summary>Ornate button widget, with the primary style for the confirm action.</summary>
    public static void DrawButton(SpriteBatch sb, Rectangle rect, string text, bool hovered, bool enabled, Color accent, float alpha, float textSize = 13f)
    {
        WidgetState state = new(hovered, false, false, !enabled);
        // The accent only picks the style. Success gets the primary button; any other colour draws
        // the regular button and is not otherwise used.
        if (accent == ModernHudTheme.Success)
        {
            OrnateWidgets.PrimaryButton(sb, rect, text, state, alpha);
            return;
        }

        // Compact action buttons sit within panels, so they sink rather than jut.
        OrnateWidgets.Button(sb, rect, text, state, alpha, 0.6f);
    }

    /// <summary>Small ornate badge (gem + label).</summary>
    public static void DrawPill(SpriteBatch sb, Rectangle rect, string text, Color color, float alpha) =>
        OrnateItemUi.StatusGem(sb, rect, color == ModernHudTheme.Success, text, alpha);

    public static void DrawGrid(SpriteBatch sb, Rectangle grid, float alpha)
    {
        // Ornate slot-grid recess scaled to the 8x4 shop cells.
        OrnateItemUi.Grid(sb, grid, Columns, Rows, Cell, alpha);
    }

    /// <summary>Green/red footprint highlight covering the item under the cursor.</summary>
    public static void DrawFootprint(SpriteBatch sb, Rectangle grid, Point cell, int width, int height, bool valid, float alpha)
    {
        // Without the shared pixel texture nothing is drawn, neither the fill nor the border.
        Texture2D? pixel = GraphicsManager.Instance.Pixel;
        if (pixel == null)
        {
            return;
        }

        Color accent = valid ? ModernHudTheme.Success : ModernHudTheme.Danger;
        for (int fy = 0; fy < height; fy++)
        {
            for (int fx = 0; fx < width; fx++)
            {
                Point cellOnGrid = new(cell.X + fx, cell.Y + fy);
                // Only footprint cells inside the grid are tinted, at 35%, so an overhanging item
                // shows just its in-grid part.
                if (cellOnGrid.X < 0 || cellOnGrid.Y < 0 || cellOnGrid.X >= Columns || cellOnGrid.Y >= Rows)
                {
                    continue;
                }

                sb.Draw(pixel, CellRect(grid, cellOnGrid, 1, 1), accent * 0.35f * alpha);
            }
        }

        // The outline is clipped to the grid. A footprint wholly outside the grid gives an empty
        // intersection and no border.
        Rectangle clipped = Rectangle.Intersect(CellRect(grid, cell, width, height), grid);
        if (!clipped.IsEmpty)
        {
            UiDrawHelper.DrawBorder(sb, clipped, accent * 0.9f * alpha);
        }
    }

    /// <summary>Rarity accent for an item's ornate slot frame: null for normal items.</summary>
    public static Color? RarityColor(InventoryItem item)
    {
        // Checked in order of precedence: Excellent first, then Ancient, then a gold rim for level
        // 7 and up.
        if (item.Details.IsExcellent)
        {
            return new Color(110, 230, 110);
        }

        if (item.Details.IsAncient)
        {
            return new Color(90, 190, 255);
        }

        // +7 and above items are gold-rimmed.
        return item.Details.Level >= 7 ? OrnateStyle.Gold : null;
    }

    /// <summary>Draws an item's ornate slot, its model or placeholder, durability and +level badge.</summary>
    public static void DrawItem(SpriteBatch sb, ItemTextureCache textures, InventoryItem item, Rectangle rect, bool hovered, bool dimmed, GameTime? gameTime, float alpha)
    {
        Texture2D? pixel = GraphicsManager.Instance.Pixel;
        if (pixel == null)
        {
            return;
        }

        // Hovering always gives a gold rim; otherwise the rarity colour, or none.
        OrnateItemUi.ItemBacking(sb, rect, hovered ? OrnateStyle.Gold : RarityColor(item), alpha);

        // The hovered flag is passed as "animated", so only the hovered item asks for the animated
        // preview.
        Texture2D? image = textures.Resolve(item, rect.Width, rect.Height, hovered, gameTime);
        // Dimmed items are drawn at 45% opacity.
        Color itemTint = Color.White * (dimmed ? 0.45f : 1f) * alpha;
        if (image != null)
        {
            sb.Draw(image, rect, itemTint);
        }
        else
        {
            ItemGridRenderHelper.DrawItemPlaceholder(sb, pixel, GraphicsManager.Instance.Font, rect, item, ModernHudTheme.BgLight * alpha, ModernHudTheme.TextGray * 0.8f * alpha);
        }

        // Durability is only displayed for consumables/stackables, mirroring the legacy grid.
        if (item.Definition.BaseDurability == 0 && item.Definition.MagicDurability == 0 && item.Durability > 1)
        {
            // The stack count appears only for items whose base and magic durability are both zero
            // and whose durability is above 1.
            ItemGridRenderHelper.DrawItemStackCount(sb, GraphicsManager.Instance.Font, rect, item.Durability, ModernHudTheme.TextGold, alpha);
        }

        // "+level" badge tinted by level.
        if (item.Details.Level > 0)
        {
            // The badge colour depends on the level: 9 and up is Danger, 7–8 Accent, 4–6
            // AccentDim, and lower levels gray. It sits on a translucent black backing.
            ItemGridRenderHelper.DrawItemLevelBadge(sb, pixel, GraphicsManager.Instance.Font, rect, item.Details.Level, level =>
                level >= 9 ? ModernHudTheme.Danger :
                level >= 7 ? ModernHudTheme.Accent :
                level >= 4 ? ModernHudTheme.AccentDim :
                ModernHudTheme.TextGray,
                new Color(0, 0, 0, 180) * alpha);
        }
    }

    /// <summary>
    /// Price tag along the top of an item. Unpriced items show "NO PRICE"
    /// (or "?" when it does not fit) and get a red border.
    /// </summary>
    public static void DrawPriceTag(SpriteBatch sb, Rectangle itemRect, uint? price, Color? overrideColor, float alpha)
    {
        Texture2D? pixel = GraphicsManager.Instance.Pixel;
        if (pixel == null)
        {
            return;
        }

        string tag = price.HasValue ? FormatZenShort(price.Value) : "NO PRICE";
        // overrideColor replaces the tier or danger colour for priced and unpriced tags alike.
        Color color = overrideColor ?? (price.HasValue ? GetPriceColor(price.Value) : ModernHudTheme.Danger);
        Vector2 measure = Measure(tag, 9f);
        // Only the unpriced label falls back to "?", and only when it is wider than the item minus
        // 4 px.
        if (!price.HasValue && measure.X > itemRect.Width - 4)
        {
            tag = "?";
            measure = Measure(tag, 9f);
        }

        // The strip is one text line tall plus 1 px, inset 1 px inside the item, with a 1 px
        // coloured underline just below it.
        int height = (int)MathF.Ceiling(measure.Y) + 1;
        Rectangle tagRect = new(itemRect.X + 1, itemRect.Y + 1, itemRect.Width - 2, height);
        sb.Draw(pixel, tagRect, Color.Black * 0.72f * alpha);
        sb.Draw(pixel, new Rectangle(tagRect.X, tagRect.Bottom, tagRect.Width, 1), color * 0.6f * alpha);
        DrawText(sb, tag, new Vector2(tagRect.X + ((tagRect.Width - measure.X) / 2f), tagRect.Y), color, 9f, alpha);
        if (!price.HasValue)
        {
            // Bordered cell marks unpriced items.
            UiDrawHelper.DrawBorder(sb, itemRect, ModernHudTheme.Danger * 0.8f * alpha);
        }
    }

    /// <summary>Ornate tooltip tinted with the item's rarity color, placed clear of <paramref name="avoid"/>.</summary>
    public static void DrawTooltip(SpriteBatch sb, IReadOnlyList<(string Text, Color Color)> lines, InventoryItem item, Rectangle avoid)
    {
        // Items with no rarity colour get a TextLight tint.
        OrnateItemUi.Tooltip(sb, lines, RarityColor(item) ?? OrnateStyle.TextLight, avoid);
    }

    /// <summary>
    /// Begins a UI sprite batch with the UI scaling transform, unless a batch
    /// is already running. Null when nothing was begun.
    /// </summary>
    public static SpriteBatchScope? BeginUiBatch()
    {
        // Returns null when there is no sprite batch or one is already begun. Callers then draw
        // into the batch that is already running.
        SpriteBatch? sb = GraphicsManager.Instance?.Sprite;
        if (sb == null || SpriteBatchScope.BatchIsBegun)
        {
            return null;
        }

        // Deferred, alpha-blended and linear-clamp, with the UiScaler transform so UI coordinates
        // are scaled.
        return new SpriteBatchScope(sb, SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearClamp, transformMatrix: UiScaler.SpriteTransform);
    }
}

/// <summary>
/// Texture cache for shop items: plain textures come from the texture loader,
/// bmd models are rendered as previews cached per item and size, with
/// animated previews while hovered.
/// </summary>
internal sealed class ItemTextureCache
{
    /// <summary>
    /// Plain textures keyed by path, ignoring case. Clear leaves these entries in place.
    /// </summary>
    private readonly Dictionary<string, Texture2D?> _textures = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Static bmd previews keyed by the item and pixel size. The same item at two sizes is stored
    /// twice, and entries stay until Clear.
    /// </summary>
    private readonly Dictionary<(InventoryItem Item, int Width, int Height), Texture2D> _previews = [];

    public void Clear() => _previews.Clear();

    public Texture2D? Resolve(InventoryItem item, int width, int height, bool animated, GameTime? gameTime)
    {
        // An item with no texture path gets no image, and DrawItem draws its placeholder.
        string? texturePath = item.Definition?.TexturePath;
        if (string.IsNullOrEmpty(texturePath))
        {
            return null;
        }

        if (!texturePath.EndsWith(".bmd", StringComparison.OrdinalIgnoreCase))
        {
            // A stored entry is only used if it is not null. Nothing null is ever stored, because
            // failed loads are retried later.
            if (_textures.TryGetValue(texturePath, out Texture2D? cached) && cached != null)
            {
                return cached;
            }

            Texture2D? texture = TextureLoader.Instance.GetTexture2D(texturePath);
            if (texture != null)
            {
                // Null results are not memoized: textures can load late.
                _textures[texturePath] = texture;
            }

            return texture;
        }

        // For bmd models, the hover animation or the material animation is tried first. These
        // frames are returned without caching; otherwise the code falls back to a static preview
        // cached per size.
        try
        {
            // Hover previews animate like the world/inventory models.
            if (animated && gameTime != null)
            {
                // If the hovered animation returns null, the material-animation branch is skipped
                // and the static preview is used instead.
                Texture2D? animatedPreview = BmdPreviewRenderer.GetAnimatedPreview(item, width, height, gameTime);
                if (animatedPreview != null)
                {
                    return animatedPreview;
                }
            }
            else if (Constants.ENABLE_ITEM_MATERIAL_ANIMATION && gameTime != null)
            {
                // Grid slots get the material-animation preview.
                Texture2D? materialAnimatedPreview = BmdPreviewRenderer.GetMaterialAnimatedPreview(item, width, height, gameTime);
                if (materialAnimatedPreview != null)
                {
                    return materialAnimatedPreview;
                }
            }

            (InventoryItem Item, int Width, int Height) key = (item, width, height);
            if (_previews.TryGetValue(key, out Texture2D? preview) && preview != null)
            {
                return preview;
            }

            // Only a non-null static preview is stored, so a failed render is tried again on the
            // next call.
            preview = BmdPreviewRenderer.GetPreview(item, width, height);
            if (preview != null)
            {
                _previews[key] = preview;
            }

            return preview;
        }
        catch
        {
            // Any exception while rendering a preview gives null, and DrawItem then draws the
            // placeholder.
            return null;
        }
    }
}
