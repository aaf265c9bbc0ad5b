using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Client.Main.Controls.UI.Common;
using Client.Main.Controllers;
using Client.Main.Models;

namespace Client.Main.Controls.UI.Ornate;

/// <summary>
/// Individual widgets drawn onto the shared window chrome: menu buttons, action buttons, the
/// world-row cards, window close buttons, toggles, sliders, selector rows, input fields, section
/// headers, list row backgrounds and scrollbars.
/// </summary>
public static class OrnateWidgets
{
    static Texture2D Pixel => GraphicsManager.Instance.Pixel;

    #region menu / tabs / links

    /// <summary>
    /// The general menu button: a plate with an icon and a label. The icon grows a little on hover.
    /// </summary>
    public static void MenuButton(SpriteBatch sb, Rectangle rect, string label, string icon, WidgetState state, float alpha, bool danger = false)
    {
        // Rectangle is a struct passed by value, so the one-pixel press nudge only moves this
        // drawing, not the caller's layout or hit area.
        if (state.Pressed)
            rect.Y += 1;

        // A disabled button is drawn at 55% opacity and never shows hover, even when the cursor is
        // over it.
        float a = (state.Disabled ? 0.55f : 1f) * alpha;
        bool hover = state.Hover && !state.Disabled;
        Color tint = (hover ? Color.White : new Color(225, 218, 205)) * a;
        OrnateDraw.Plate(sb, rect, hover, tint, 0.35f);

        const int iconWidth = 58;
        const int iconSize = 38;
        const int iconHoverSize = 42;

        int size = hover ? iconHoverSize : iconSize;
        // The icon stays centered on rect.X + 58 whatever its size, so the hover growth from 38 to
        // 42 adds 2 pixels on each side.
        Rectangle iconRect = new(rect.X + iconWidth - size / 2, rect.Center.Y - size / 2, size, size);
        OrnateDraw.Icon(sb, icon, iconRect, a);

        const int textGap = 34;
        Color color = danger ? (hover ? OrnateStyle.DangerHover : OrnateStyle.Danger)
            : (hover ? Color.White : OrnateStyle.Gold);
        // The label starts 92 pixels in (58 + 34) and takes the rest of the width.
        OrnateDraw.TextLeft(sb, label, new Rectangle(rect.X + iconWidth + textGap, rect.Y,
            rect.Width - iconWidth - textGap, rect.Height), 17f, color, a, true);
    }

    #endregion

    #region buttons

    /// <summary>Stone button, e.g. for "Back".</summary>
    public static void Button(SpriteBatch sb, Rectangle rect, string label, WidgetState state, float alpha, float overhang = 1f)
    {
        if (state.Pressed)
            rect.Y += 1;

        float a = (state.Disabled ? 0.55f : 1f) * alpha;
        bool hover = state.Hover && !state.Disabled;
        OrnateDraw.Plate(sb, rect, hover, Color.White * a, overhang);

        PlateLayout layout = hover ? OrnateStyle.ButtonHover : OrnateStyle.Button;
        Rectangle inner = OrnateDraw.PlateInner(hover ? OrnateAssets.ButtonHover : OrnateAssets.Button, layout, rect);
        // The text size is fitted to the plate's inner width but centered in the whole rect, so
        // the plate border never clips the label.
        float size = OrnateDraw.FitSize(label, 15f, inner.Width, 10f);
        OrnateDraw.TextCentered(sb, label, rect, size, hover ? Color.White : OrnateStyle.Gold, a, true);
    }

    /// <summary>The bright primary action button, e.g. for "Next".</summary>
    public static void PrimaryButton(SpriteBatch sb, Rectangle rect, string label, WidgetState state, float alpha)
    {
        if (state.Pressed)
            rect.Y += 1;

        // A disabled primary button fades further than a stone one (45% against 55%).
        float a = (state.Disabled ? 0.45f : 1f) * alpha;
        bool hover = state.Hover && !state.Disabled;
        Texture2D texture = hover ? OrnateAssets.ButtonPrimaryHover : OrnateAssets.ButtonPrimary;
        OrnateDraw.Plate(sb, texture, hover ? OrnateStyle.ButtonPrimaryHover : OrnateStyle.ButtonPrimary,
            rect, highlighted: hover, tint: Color.White * a);

        PlateLayout layout = hover ? OrnateStyle.ButtonPrimaryHover : OrnateStyle.ButtonPrimary;
        Rectangle inner = OrnateDraw.PlateInner(texture, layout, rect);
        float size = OrnateDraw.FitSize(label, 19f, inner.Width, 10f);
        OrnateDraw.TextCentered(sb, label, rect, size, hover ? Color.White : OrnateStyle.Gold, a, true);
    }

    #endregion

    #region world cards

    /// <summary>A world row card: dark interior + empty gem socket. Returns the socket's rectangle.</summary>
    public static Rectangle Card(SpriteBatch sb, Rectangle rect, WidgetState state, float alpha)
    {
        bool selected = state.Selected;
        Texture2D texture = selected ? OrnateAssets.CardSelected : OrnateAssets.Card;
        PlateLayout layout = selected ? OrnateStyle.CardSelected : OrnateStyle.Card;

        // Cards that are neither selected nor hovered are darkened through the tint, not with
        // separate art.
        Color tint = selected || state.Hover ? Color.White : new Color(172, 166, 156);
        OrnateDraw.Plate(sb, texture, layout, rect, highlighted: selected, tint: tint * alpha);
        return CardSocket(rect, selected);
    }

    /// <summary>
    /// Card returns this for the same selection state, so callers that need the socket without
    /// drawing must pass the same selected flag, or they get the other art's geometry.
    /// </summary>
    public static Rectangle CardSocket(Rectangle rect, bool selected)
    {
        Texture2D card = selected ? OrnateAssets.CardSelected : OrnateAssets.Card;
        // Without card art the socket is a square 8 pixels shorter than the card, 6 pixels in from
        // the left. Example: a 60-high card gives a 52×52 square.
        if (card is null)
        {
            int size = rect.Height - 8; // fallback square inscribed in the card
            return new Rectangle(rect.X + 6, rect.Center.Y - size / 2, size, size);
        }
        PlateLayout layout = selected ? OrnateStyle.CardSelected : OrnateStyle.Card;
        Vector3 socket = selected ? OrnateStyle.CardSelectedSocket : OrnateStyle.CardSocket;

        // ringSize is the factor from art pixels to screen pixels for this card rectangle; the
        // socket only lines up with the drawn ring if it matches the scale the card plate was
        // drawn at.
        float ringSize = OrnateDraw.Measure(card, layout, rect, 0.3f).Scale;

        // The socket center: x and y are fractions of the card art, z is the socket's diameter
        // as a fraction of the art's width.
        float cx = rect.X + socket.X * card.Width * ringSize;
        // The y fraction is taken from layout.BandTop rather than from the art's top edge, so
        // socket.Y and BandTop must be on the same scale. Example: socket (0.1, 0.5, 0.2), BandTop
        // 0.2, 400×100 art, scale 0.5, rect at 0,0 gives cx 20, cy 15, diameter 40, so the
        // rectangle is (0, -5, 40, 40).
        float cy = rect.Y + (socket.Y - layout.BandTop) * card.Height * ringSize;
        int diameter = (int)MathF.Round(socket.Z * card.Width * ringSize);
        return new Rectangle((int)MathF.Round(cx - diameter / 2f), (int)MathF.Round(cy - diameter / 2f),
            diameter, diameter);
    }

    /// <summary>A character's emblem in a world card's gem socket, drawn a pixel over it.</summary>
    public static void SocketEmblem(SpriteBatch sb, string emblem, Rectangle socket, float alpha)
    {
        // A missing emblem draws nothing at all, leaving the socket empty.
        Texture2D texture = OrnateAssets.Emblem(emblem);
        if (texture is null)
            return;

        // The emblem overlaps the socket by one pixel on every side, so a 40×40 socket draws it at
        // 42×42 from (-1, -1).
        socket.Inflate(1, 1);
        sb.Draw(texture, socket, Color.White * alpha);
    }

    #endregion

    #region tabs / links / close button

    /// <summary>A sidebar tab: icon + label, gold ink when selected, plate when selected/hover.</summary>
    public static void Tab(SpriteBatch sb, Rectangle rect, string label, string icon, WidgetState state, float alpha)
    {
        bool selected = state.Selected;
        bool hover = state.Hover;
        Color tint = selected ? Color.White
            : hover ? new Color(235, 225, 205) : new Color(170, 165, 158);
        OrnateDraw.Plate(sb, rect, selected, tint * alpha, 0.12f);

        Rectangle iconRect = new(rect.X + 26, rect.Center.Y - 17, 34, 34);
        OrnateDraw.Icon(sb, icon, iconRect, (selected || hover ? 1f : 0.8f) * alpha);

        Color color = selected ? OrnateStyle.Gold : (hover ? OrnateStyle.TextLight : OrnateStyle.TextMuted);
        OrnateDraw.TextLeft(sb, label, new Rectangle(iconRect.Right + 10, rect.Y,
            rect.Right - iconRect.Right - 10, rect.Height), 15f, color, alpha, selected);
    }

    /// <summary>The small close button; an "X" is drawn if its art is missing.</summary>
    public static void CloseButton(SpriteBatch sb, Rectangle rect, bool hover, float alpha)
    {
        Texture2D texture = OrnateAssets.Close;
        if (hover)
            rect.Inflate(2, 2);

        if (texture is not null)
        {
            Color tint = (hover ? Color.White : new Color(215, 205, 190)) * alpha;
            sb.Draw(texture, rect, tint);
            return;
        }

        OrnateDraw.TextCentered(sb, "X", rect, 16f, OrnateStyle.Gold, alpha, true);
    }
    #endregion

    #region controls

    /// <summary>
    /// The bounds of an on/off widget: 24 pixels high, as wide as the toggle art's aspect ratio
    /// allows, or 80 wide if the art is unavailable.
    /// </summary>
    public static Rectangle ToggleBounds(Rectangle area)
    {
        Texture2D texture = OrnateAssets.ToggleOn;
        // The width keeps the art's aspect ratio at 24 pixels high, using integer math. Example:
        // 120×40 art gives 24 * 120 / 40 = 72.
        int width = texture is not null ? 24 * texture.Width / texture.Height : 80;
        return new Rectangle(area.X, area.Center.Y - 12, width, 24);
    }

    public static void Toggle(SpriteBatch sb, Rectangle area, bool on, float alpha)
    {
        Rectangle toggle = ToggleBounds(area);
        Texture2D texture = on ? OrnateAssets.ToggleOn : OrnateAssets.ToggleOff;
        if (texture is not null)
        {
            sb.Draw(texture, toggle, Color.White * alpha);
        }
        else
        {
            Color fill = (on ? new Color(150, 110, 40) : new Color(30, 28, 26)) * alpha;
            sb.Draw(Pixel, toggle, fill);
            UiDrawHelper.DrawBorder(sb, toggle, OrnateStyle.Bronze * alpha, 1);
        }

        // The On/Off label sits 10 pixels right of the toggle in a 60-wide box.
        Rectangle label = new(toggle.Right + 10, area.Y, 60, area.Height);
        OrnateDraw.TextLeft(sb, on ? "On" : "Off", label, 13f,
            on ? OrnateStyle.Gold : OrnateStyle.TextMuted, alpha, on);
    }

    /// <summary>
    /// The slider: a recessed track with a gold fill, the 24×24 knob at the fill's end and the
    /// value text at the right.
    /// </summary>
    public static Rectangle SliderTrack(Rectangle area)
    {
        // The track keeps 10 pixels on the left and 74 on the right for the value text. Example: a
        // 300-wide area gives a 216-wide, 8-high track.
        return new Rectangle(area.X + 10, area.Center.Y - 4, area.Width - 84, 8);
    }

    public static void Slider(SpriteBatch sb, Rectangle area, float t, string valueText, float alpha)
    {
        Rectangle track = SliderTrack(area);
        // Clamping keeps the fill and the knob inside the track for out-of-range values. Example:
        // 216 * 0.5 gives a 108-pixel fill.
        t = MathHelper.Clamp(t, 0f, 1f);
        int fill = (int)MathF.Round(track.Width * t);

        // channel
        sb.Draw(Pixel, new Rectangle(track.X - 1, track.Y - 1, track.Width + 2, track.Height + 2),
            OrnateStyle.BronzeDark * alpha);
        sb.Draw(Pixel, track, new Color(10, 9, 8) * alpha);
        sb.Draw(Pixel, new Rectangle(track.X, track.Y, track.Width, 2), Color.Black * alpha);

        // At zero fill no gradient or highlight is drawn.
        if (fill > 0)
        {
            Rectangle bar = new(track.X, track.Y, fill, track.Height);
            UiDrawHelper.DrawVerticalGradient(sb, bar, new Color(255, 214, 120) * alpha, new Color(170, 104, 32) * alpha, 8);
            sb.Draw(Pixel, new Rectangle(bar.X, bar.Y, bar.Width, 1), new Color(255, 245, 200) * (0.7f * alpha));
        }

        int knobWidth = 24;
        // The knob is centered on the fill's end, so it overhangs the track by 12 pixels at either
        // extreme.
        Rectangle knob = new(track.X + fill - knobWidth / 2, track.Center.Y - 12, knobWidth, 24);
        Texture2D texture = OrnateAssets.SliderKnob;
        if (texture is not null)
            sb.Draw(texture, knob, Color.White * alpha);
        else
        {
            // Without knob art a 12×16 gold bar is centered in the 24×24 knob box.
            sb.Draw(Pixel, new Rectangle(knob.X + 6, knob.Y + 4, 12, 16), OrnateStyle.Gold * alpha);
        }

        OrnateDraw.TextRight(sb, valueText, new Rectangle(area.X, area.Y, area.Width - 4, area.Height),
            13f, OrnateStyle.Gold, alpha, false);
    }

    /// <summary>The selector row: gold centered value inside a bronze inset, with an arrow at either side.</summary>
    public static Rectangle ChoiceBox(Rectangle area)
    {
        const int height = 26;
        return new Rectangle(area.X, area.Center.Y - height / 2, area.Width, height);
    }

    /// <summary>
    /// The arrow boxes are 26 wide, 3 pixels inside each edge of the choice box and 1 pixel inset
    /// vertically. Choice draws the arrows in exactly these boxes.
    /// </summary>
    public static Rectangle ChoiceLeft(Rectangle box)
        => new(box.X + 3, box.Y + 1, 26, box.Height - 2);

    public static Rectangle ChoiceRight(Rectangle box)
        => new(box.Right - 29, box.Y + 1, 26, box.Height - 2);

    public static void Choice(SpriteBatch sb, Rectangle area, string value, bool canLeft, bool canRight,
        bool hoverLeft, bool hoverRight, float alpha)
    {
        Rectangle box = ChoiceBox(area);
        OrnateDraw.Inset(sb, box, alpha, 0.55f);
        UiDrawHelper.DrawBorder(sb, box, OrnateStyle.BronzeDark * (0.8f * alpha), 1);

        OrnateDraw.TextCentered(sb, value, box, 13.5f, OrnateStyle.Gold, alpha, true);

        Arrow(sb, ChoiceLeft(box), right: false, enabled: canLeft, hover: hoverLeft, alpha: alpha);
        Arrow(sb, ChoiceRight(box), right: true, enabled: canRight, hover: hoverRight, alpha: alpha);
    }

    /// <summary>A ‹/› arrow: the left-arrow art, mirrored for the right one, or a "&lt;"/"&gt;" glyph if the art is missing.</summary>
    public static void Arrow(SpriteBatch sb, Rectangle rect, bool right, bool enabled, bool hover, float alpha)
    {
        Texture2D texture = OrnateAssets.ArrowLeft;
        // A disabled arrow drops to 25% and ignores hover; an enabled one is at 85%, or full while
        // hovered.
        float a = (enabled ? (hover ? 1f : 0.85f) : 0.25f) * alpha;
        if (texture is null)
        {
            OrnateDraw.TextCentered(sb, right ? ">" : "<", rect, 14f, OrnateStyle.Gold, a);
            return;
        }

        // The width follows the art's aspect ratio. Example: a 26-high choice box gives 24-high
        // arrow boxes, so 20 pixels unhovered, and 30×40 art makes that 15 wide.
        int height = hover && enabled ? rect.Height : rect.Height - 4; // a hovered arrow swells a bit
        int width = height * texture.Width / texture.Height;
        Rectangle at = new(rect.Center.X - width / 2, rect.Center.Y - height / 2, width, height);
        // One left-pointing image serves both sides; the right arrow is the same art flipped
        // horizontally.
        sb.Draw(texture, at, null, Color.White * a, 0f, Vector2.Zero,
            right ? SpriteEffects.FlipHorizontally : SpriteEffects.None, 0f);
    }
    #endregion

    #region inputs

    /// <summary>
    /// Restyles a TextFieldControl for the dialogs: flat skin, transparent background and border,
    /// light text.
    /// </summary>
    public static void StyleTextField(TextFieldControl field, float fontSize = 13f)
    {
        // The field is changed in place; call this again after anything else restyles it.
        field.Skin = TextFieldSkin.Flat;
        field.BackgroundColor = Color.Transparent;
        field.BorderColor = Color.Transparent;
        field.BorderThickness = 0;
        field.TextColor = OrnateStyle.TextLight;
        field.FontSize = fontSize;
    }

    /// <summary>The dialogs' recessed input frame: a sunken fill with a hairline border (gold while focused).</summary>
    public static void InputFrame(SpriteBatch sb, Rectangle rect, bool focused, bool error, float alpha)
    {
        OrnateDraw.Inset(sb, rect, alpha, 0.6f);

        Color border = error ? OrnateStyle.Danger : (focused ? OrnateStyle.Gold : OrnateStyle.BronzeDark);
        UiDrawHelper.DrawBorder(sb, rect, border * ((focused || error ? 0.9f : 0.75f) * alpha), 1);
        if (focused)
        {
            // The focus ring is drawn one pixel outside rect, beyond the frame's own bounds.
            Rectangle ring = new(rect.X - 1, rect.Y - 1, rect.Width + 2, rect.Height + 2);
            UiDrawHelper.DrawBorder(sb, ring, OrnateStyle.Gold * (0.25f * alpha), 1);
        }
    }
    #endregion

    #region list chrome

    /// <summary>A section header: dim gold caps label followed by a fading bronze rule.</summary>
    public static void SectionHeader(SpriteBatch sb, Rectangle row, string label, float alpha)
    {
        const float size = 14f;
        const float leftInset = 6f;
        const float gap = 16f;

        // Uppercasing before measuring makes the rule start after the text as actually drawn.
        string text = label.ToUpperInvariant();
        Vector2 measure = OrnateDraw.Measure(text, size);
        float baseline = row.Bottom - measure.Y - 5f;
        OrnateDraw.Text(sb, text, new Vector2(row.X + leftInset, baseline), size, OrnateStyle.GoldDim, alpha, true, true);

        // The text starts 6 pixels in, so a gap of 16 leaves 10 pixels between the text's end and
        // the rule.
        float ruleLeft = row.X + gap + measure.X;
        int ruleY = (int)(baseline + measure.Y * 0.55f);
        Rectangle rule = new((int)ruleLeft, ruleY, (int)(row.Right - ruleLeft), 1);
        UiDrawHelper.DrawHorizontalGradient(sb, rule, OrnateStyle.Bronze * (0.9f * alpha), Color.Transparent, 24);
    }

    /// <summary>A list row: alternating faint band; on hover a fading gold wash with a gold edge.</summary>
    public static void RowBackground(SpriteBatch sb, Rectangle row, int index, bool hover, float alpha)
    {
        // Even indices get the darker band; a negative odd index has remainder -1 and gets the
        // lighter one.
        sb.Draw(Pixel, row, Color.Black * ((index % 2 == 0 ? 0.22f : 0.12f) * alpha));

        if (!hover)
            return;

        Color wash = new(200, 150, 70);
        UiDrawHelper.DrawHorizontalGradient(sb, row, wash * (0.2f * alpha), wash * (0.02f * alpha), 24);
        sb.Draw(Pixel, new Rectangle(row.X, row.Y, 3, row.Height), OrnateStyle.Gold * alpha);
    }

    /// <summary>A thin vertical scrollbar for a long list.</summary>
    public static void Scrollbar(SpriteBatch sb, Rectangle track, int first, int visible, int total, float alpha)
    {
        // Nothing is drawn, not even the track, when every item fits.
        if (total <= visible)
            return;

        sb.Draw(Pixel, track, Color.Black * (0.5f * alpha));

        // The thumb is never shorter than 24 pixels. Example: a 200-high track with 10 of 40
        // visible gives 50; first 15 then puts it at 150 * 15 / 30 = 75 pixels down, and first =
        // total - visible puts it at the bottom.
        int thumbHeight = Math.Max(24, track.Height * visible / total);
        int thumbY = track.Y + (track.Height - thumbHeight) * first / Math.Max(1, total - visible);
        UiDrawHelper.DrawHorizontalGradient(sb, new Rectangle(track.X, thumbY, track.Width, thumbHeight),
            OrnateStyle.Gold * alpha, OrnateStyle.Bronze * alpha, 4);
    }
    #endregion
}
