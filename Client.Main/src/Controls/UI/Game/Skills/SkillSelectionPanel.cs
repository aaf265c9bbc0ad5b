/*
 * Shows a modal skill picker for the current character. Open copies the character's learned
 * skills, sorted by name and then by id. It shrinks the slot size until the grid fits the virtual
 * screen height, then precomputes panel-local rectangles for the grid, detail column, footer and
 * each slot. Update runs the fade and slide-in and hit-tests the pointer against those rectangles,
 * translated to the screen through At. Escape, the close button or a click outside closes the
 * panel; a slot click raises SkillSelected and then closes it. Draw reuses the same rectangles,
 * which are rebuilt only in Open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Client.Data.BMD;
using Client.Main.Controllers;
using Client.Main.Controls.UI.Common;
using Client.Main.Controls.UI.Ornate;
using Client.Main.Core.Client;
using Client.Main.Core.Utilities;
using Client.Main.Models;
using Client.Main.Scenes;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Client.Main.Controls.UI.Game.Skills;

/// <summary>
/// Skill picker in the ornate panel language: a window frame, inset grid of real skill icon
/// slots, and a details column that shows the hovered skill's combat stats.
/// </summary>
public class SkillSelectionPanel : UIControl, IUiTexturePreloadable
{
    /// <summary>
    /// Fixed column count; the number of rows follows from the skill count in Open.
    /// </summary>
    private const int Columns = 6;
    private const int Padding = 22;
    private const int HeaderHeight = 58;
    private const int FooterHeight = 30;
    private const int SlotGap = 8;
    /// <summary>
    /// Open starts at this size and steps down by 2 pixels while the grid is too tall, never going
    /// below MinSlotSize.
    /// </summary>
    private const int MaxSlotSize = 52;
    private const int MinSlotSize = 40;
    private const int GridInset = 12;
    /// <summary>
    /// The detail column has a fixed width, so only the grid side of the panel grows or shrinks
    /// with slot size.
    /// </summary>
    private const int DetailWidth = 300;
    private const int ContentGap = 14;
    /// <summary>
    /// Keeps the detail column tall enough for its stat and requirement rows even when the grid has
    /// only one row.
    /// </summary>
    private const int MinContentHeight = 300;

    /// <summary>
    /// Length of the open animation in seconds; OpenOffsetY is how far below its resting spot the
    /// panel starts.
    /// </summary>
    private const float OpenDuration = 0.18f;
    private const int OpenOffsetY = 18;

    private static readonly Color ManaColor = new(130, 180, 255);
    private static readonly Color AgColor = new(196, 150, 245);
    private static readonly Color UnmetColor = new(240, 110, 100);

    /// <summary>
    /// _skills and _slotRects are parallel lists: index i in each refers to the same skill, and
    /// both are rebuilt together in Open.
    /// </summary>
    private readonly List<SkillEntryState> _skills = new();
    private readonly List<Rectangle> _slotRects = new();

    private CharacterState? _state;
    /// <summary>
    /// Survives Close and later Open calls; it is only replaced by HighlightSkill or by clicking a
    /// slot.
    /// </summary>
    private ushort? _selectedSkillId;
    /// <summary>
    /// Index into _skills of the slot under the pointer, or -1 when no slot is hovered.
    /// </summary>
    private int _hovered = -1;
    private bool _closeHovered;

    private int _slotSize = MaxSlotSize;
    /// <summary>
    /// These rectangles are relative to the panel's top-left corner and are converted with At on
    /// every use, so moving the panel needs no relayout.
    /// </summary>
    private Rectangle _gridLocal;
    private Rectangle _detailLocal;
    private Rectangle _footerLocal;

    private bool _opening;
    private float _openElapsed;

    public SkillSelectionPanel()
    {
        // The panel starts hidden and centred; Open makes it visible.
        Interactive = true;
        AutoViewSize = false;
        BackgroundColor = Color.Transparent;
        BorderColor = Color.Transparent;
        BorderThickness = 0;
        Visible = false;
        Align = ControlAlign.HorizontalCenter | ControlAlign.VerticalCenter;
    }

    /// <summary>
    /// Fires when a skill is chosen from the list. The subscriber owns assigning it
    /// to a hotbar slot.
    /// </summary>
    public event Action<SkillEntryState>? SkillSelected;

    /// <summary>
    /// Resolves the hotbar key a skill is already bound to (e.g. "F1"), or null.
    /// Supplied by the window so the panel doesn't reach into hotbar internals.
    /// </summary>
    public Func<ushort, string?>? HotbarKeyOf { get; set; }

    /// <summary>Label of the hotbar slot being assigned, shown in the footer.</summary>
    public string? TargetSlotLabel { get; set; }

    public void Open(CharacterState characterState)
    {
        // A null state is ignored, and the panel keeps whatever it showed before.
        if (characterState == null)
        {
            return;
        }

        _state = characterState;
        _skills.Clear();
        _skills.AddRange(characterState.GetSkills().OrderBy(s => SkillDatabase.GetSkillName(s.SkillId)).ThenBy(s => s.SkillId));

        // At least one row is kept so an empty list still gets a grid; for example, 13 skills give
        // ceil(13/6) = 3 rows.
        var rows = Math.Max(1, (int)Math.Ceiling(_skills.Count / (float)Columns));

        // derive the slot size from what fits the screen, then size the panel to content
        int availableHeight = Math.Max(200, UiScaler.VirtualSize.Y - 200 - HeaderHeight - FooterHeight);
        _slotSize = MaxSlotSize;
        // Shrinks the slots until the grid height fits: 5 rows at 52 need 5*60-8+24 = 316, so a
        // limit of 280 steps through 50, 48 and 46 to 44 (276). The loop stops at 40 even if the
        // grid is still too tall.
        while (_slotSize > MinSlotSize && rows * (_slotSize + SlotGap) - SlotGap + GridInset * 2 > availableHeight)
        {
            _slotSize -= 2;
        }

        // Each slot takes its size plus one gap, minus the trailing gap, plus the inset on both
        // sides; at 52 this gives 6*60-8+24 = 376.
        int gridWidth = Columns * (_slotSize + SlotGap) - SlotGap + GridInset * 2;
        int gridHeight = rows * (_slotSize + SlotGap) - SlotGap + GridInset * 2;
        int contentHeight = Math.Max(MinContentHeight, gridHeight);

        // At slot size 52 the width is 44 + 376 + 14 + 300 = 734.
        int width = Padding * 2 + gridWidth + ContentGap + DetailWidth;
        int height = HeaderHeight + contentHeight + FooterHeight + Padding / 2;
        var size = new Point(width, height);
        ViewSize = size;
        ControlSize = size;

        // The grid area uses contentHeight rather than gridHeight, so its inset always matches the
        // detail column's height.
        _gridLocal = new Rectangle(Padding, HeaderHeight, gridWidth, contentHeight);
        _detailLocal = new Rectangle(_gridLocal.Right + ContentGap, HeaderHeight, DetailWidth, contentHeight);
        _footerLocal = new Rectangle(Padding, HeaderHeight + contentHeight + SlotGap / 2, width - Padding * 2, FooterHeight - 4);

        _slotRects.Clear();
        // Slots fill row by row; for example, i = 7 lands in row 1, column 1, offset one slot
        // pitch (size plus gap) right and down from the inset corner.
        for (int i = 0; i < _skills.Count; i++)
        {
            int row = i / Columns;
            int col = i % Columns;
            _slotRects.Add(new Rectangle(
                _gridLocal.X + GridInset + col * (_slotSize + SlotGap),
                _gridLocal.Y + GridInset + row * (_slotSize + SlotGap),
                _slotSize,
                _slotSize));
        }

        // Clears any hover index left from the previous skill list, so the first Draw cannot index
        // a stale slot.
        _hovered = -1;
        OrnateAssets.PreloadAsync(["Hud/slot", "Hud/slot_active"]);

        Visible = true;
        BringToFront();

        // Starts the animation fully transparent and 18 pixels low; Update eases both values to
        // their resting state.
        _opening = true;
        _openElapsed = 0f;
        Alpha = 0f;
        Offset = new Point(0, OpenOffsetY);
    }

    /// <summary>
    /// Textures the panel can draw, used by scene preloading.
    /// </summary>
    public IEnumerable<string> GetPreloadTexturePaths() => SkillIconAtlas.AllTexturePaths;

    public void Close()
    {
        // Resetting alpha and offset means a panel closed mid-animation does not keep its partial
        // fade for the next Open.
        _opening = false;
        Alpha = 1f;
        Offset = Point.Zero;
        Visible = false;
        // Clearing the label makes the next Open show the generic prompt unless a caller sets it
        // again.
        TargetSlotLabel = null;
    }

    public void HighlightSkill(ushort skillId)
    {
        _selectedSkillId = skillId;
    }

    /// <summary>
    /// Turns a panel-local rectangle into screen space using the panel's current DisplayRectangle,
    /// which includes the animation offset.
    /// </summary>
    private Rectangle At(Rectangle local) => new(
        DisplayRectangle.X + local.X, DisplayRectangle.Y + local.Y, local.Width, local.Height);

    /// <summary>
    /// The close button is a 32x32 box placed 52 pixels from the right edge and 14 pixels from the
    /// top.
    /// </summary>
    private Rectangle CloseRect => At(new Rectangle(ViewSize.X - 52, 14, 32, 32));

    public override void Update(GameTime gameTime)
    {
        base.Update(gameTime);

        if (!Visible)
        {
            return;
        }

        if (_opening)
        {
            _openElapsed += (float)gameTime.ElapsedGameTime.TotalSeconds;
            float t = MathHelper.Clamp(_openElapsed / OpenDuration, 0f, 1f);
            // Cubic ease-out: at t = 0.5, eased = 1 - 0.125 = 0.875, so alpha is 0.875 and the
            // offset is round(0.125*18) = 2 pixels.
            float eased = 1f - MathF.Pow(1f - t, 3f);
            Alpha = eased;
            Offset = new Point(0, (int)MathF.Round((1f - eased) * OpenOffsetY));
            // The animation flag stays set until the clamped time reaches 1.
            _opening = t < 1f;
        }

        var mouse = MuGame.Instance.UiMouseState.Position;
        var mousePoint = PointerForHitTest(mouse);

        _closeHovered = CloseRect.Contains(mousePoint);
        // Hover is recomputed every frame, and the first slot containing the pointer wins.
        _hovered = -1;
        for (int i = 0; i < _slotRects.Count; i++)
        {
            if (At(_slotRects[i]).Contains(mousePoint))
            {
                _hovered = i;
                break;
            }
        }

        // Reacts only on the frame Escape goes from up to down, so holding the key does not fire
        // again.
        if (MuGame.Instance.Keyboard.IsKeyDown(Keys.Escape) && MuGame.Instance.PrevKeyboard.IsKeyUp(Keys.Escape))
        {
            Close();
            // Marks Escape as handled so the scene does not also act on the same press.
            Scene?.ConsumeKeyboardEscape();
            return;
        }

        // A click is the frame where the button goes from released to pressed, so a held button
        // counts once.
        bool clickedThisFrame =
            MuGame.Instance.UiMouseState.LeftButton == ButtonState.Pressed &&
            MuGame.Instance.PrevUiMouseState.LeftButton == ButtonState.Released;

        if (!clickedThisFrame)
        {
            return;
        }

        // The outside test uses the raw mouse position, while the close-button and slot tests use
        // the point from PointerForHitTest.
        if (_closeHovered || !DisplayRectangle.Contains(mouse))
        {
            Close();
            Scene?.SetMouseInputConsumed();
            return;
        }

        // A click inside the panel that hits neither a slot nor the close button changes nothing.
        if (_hovered >= 0)
        {
            var entry = _skills[_hovered];
            _selectedSkillId = entry.SkillId;
            SoundController.Instance.PlayBuffer("Sound/iButtonClick.wav");
            // the subscriber owns assigning this to a hotbar slot; just hand it off
            SkillSelected?.Invoke(entry);
            Close();
            Scene?.SetMouseInputConsumed();
        }
    }

    public override void Draw(GameTime gameTime)
    {
        if (Status != GameControlStatus.Ready || !Visible)
        {
            return;
        }

        var sb = GraphicsManager.Instance.Sprite;
        if (sb == null)
        {
            return;
        }

        float alpha = Alpha;
        var panel = DisplayRectangle;

        // Drawing order matters: the frame goes first and the title plaque last, so the plaque
        // sits over the window's top edge.
        OrnateDraw.Window(sb, panel, alpha);

        var gridRect = At(_gridLocal);
        OrnateDraw.Inset(sb, gridRect, alpha, 0.5f);
        // The rim border is drawn one pixel outside the inset on every side.
        UiDrawHelper.DrawBorder(sb, new Rectangle(gridRect.X - 1, gridRect.Y - 1, gridRect.Width + 2, gridRect.Height + 2),
            OrnateItemUi.Rim * (0.9f * alpha), 1);

        for (int i = 0; i < _skills.Count; i++)
        {
            DrawSlot(sb, At(_slotRects[i]), _skills[i], i == _hovered, alpha);
        }

        if (_skills.Count == 0)
        {
            OrnateDraw.TextCentered(sb, "No skills learned yet", gridRect, 14f, OrnateStyle.TextMuted, alpha);
        }

        // details panel
        DrawDetail(sb, At(_detailLocal), _hovered >= 0 ? _skills[_hovered] : null, alpha);

        DrawFooter(sb, At(_footerLocal), alpha);
        OrnateWidgets.CloseButton(sb, CloseRect, _closeHovered, alpha);
        OrnateDraw.TitlePlaque(sb, "Skills", panel.Center.X, panel.Y + 2, 38, alpha);

        // Picks singular or plural wording for the skill count.
        string summary = _skills.Count == 1 ? "1 skill" : $"{_skills.Count} skills";
        var summaryRect = new Rectangle(panel.X, panel.Y + 30, panel.Width, 20);
        OrnateDraw.TextCentered(sb, summary, summaryRect, 12f, OrnateStyle.TextMuted, alpha);
    }

    private void DrawSlot(SpriteBatch sb, Rectangle rect, SkillEntryState skill, bool hover, float alpha)
    {
        bool selected = _selectedSkillId is { } selectedSkillId && selectedSkillId == skill.SkillId;
        // The background gradient, icon and hover tint use a rectangle inset 3 pixels, so the
        // frame drawn afterwards overlaps their edges.
        var inner = new Rectangle(rect.X + 3, rect.Y + 3, rect.Width - 6, rect.Height - 6);

        UiDrawHelper.DrawVerticalGradient(sb, inner,
            new Color(34, 29, 24) * alpha, new Color(12, 10, 9) * alpha, 12);

        DrawSkillIcon(sb, inner, skill.SkillId, alpha);

        if (hover)
        {
            sb.Draw(GraphicsManager.Instance.Pixel, inner, new Color(255, 214, 128) * (0.12f * alpha));
        }

        // The selected or hovered slot gets the active frame; when the texture is not available, a
        // gold or bronze border is drawn instead.
        var frame = OrnateAssets.Get(selected || hover ? "Hud/slot_active" : "Hud/slot");
        if (frame != null)
        {
            var tint = selected || hover ? Color.White : new Color(205, 195, 180);
            sb.Draw(frame, new Rectangle(rect.X - 2, rect.Y - 2, rect.Width + 4, rect.Height + 4), tint * alpha);
        }
        else
        {
            UiDrawHelper.DrawBorder(sb, rect,
                (selected || hover ? OrnateStyle.Gold : OrnateStyle.Bronze) * alpha, 1);
        }

        string? hotkey = HotbarKeyOf?.Invoke(skill.SkillId);
        if (!string.IsNullOrEmpty(hotkey))
        {
            var size = OrnateDraw.Measure(hotkey, 11f);
            // The key tag sits in the slot's bottom-right corner, with 3 pixels of horizontal
            // padding around the measured text.
            var tag = new Rectangle(rect.Right - (int)size.X - 9, rect.Bottom - (int)size.Y - 5, (int)size.X + 6, (int)size.Y + 1);
            sb.Draw(GraphicsManager.Instance.Pixel, tag, Color.Black * (0.75f * alpha));
            UiDrawHelper.DrawBorder(sb, tag, OrnateStyle.Bronze * alpha, 1);
            OrnateDraw.TextCentered(sb, hotkey, tag, 11f, OrnateStyle.Gold, alpha, true);
        }
    }

    private static void DrawSkillIcon(SpriteBatch sb, Rectangle dest, ushort skillId, float alpha)
    {
        var definition = SkillDatabase.GetSkillDefinition(skillId);
        // Returns without drawing when the skill has no atlas entry or its texture is not
        // available, leaving only the slot background.
        if (!SkillIconAtlas.TryResolve(skillId, definition, out var icon))
        {
            return;
        }

        // Skills whose demand conditions are not met are drawn in locked form; the renderer
        // decides the texture and tint.
        bool locked = !SkillManager.MeetsDemandConditions(skillId);
        var skillTexture = SkillIconRenderer.GetIconTexture(icon.TexturePath, locked, out var tint);
        if (skillTexture == null)
        {
            return;
        }

        // Keeps the icon's 20:28 aspect ratio inside a 3-pixel margin; a 46x46 area gives min(2,
        // 1.43) = 1.43, which draws 29x40.
        float scale = MathF.Min((dest.Width - 6) / 20f, (dest.Height - 6) / 28f);
        int width = Math.Max(1, (int)MathF.Round(20f * scale));
        int height = Math.Max(1, (int)MathF.Round(28f * scale));
        var target = new Rectangle(dest.Center.X - width / 2, dest.Center.Y - height / 2, width, height);
        sb.Draw(skillTexture, target, icon.SourceRectangle, tint * alpha);
    }

    /// <summary>
    /// Lays out the hovered skill's details top to bottom, with rowY advancing past each row drawn.
    /// </summary>
    private void DrawDetail(SpriteBatch sb, Rectangle area, SkillEntryState? skill, float alpha)
    {
        // the column reads as part of the same frame, not a loose box
        OrnateDraw.Inset(sb, area, alpha, 0.45f);
        UiDrawHelper.DrawBorder(sb, new Rectangle(area.X - 1, area.Y - 1, area.Width + 2, area.Height + 2),
            OrnateItemUi.Rim * (0.9f * alpha), 1);

        if (skill == null)
        {
            OrnateDraw.TextCentered(sb, "Hover a skill to see its details", area, 13f, OrnateStyle.TextMuted, alpha);
            return;
        }

        int inner = 14;
        int y = area.Y + inner;
        int x = area.X + inner;

        // icon + name
        var icon = new Rectangle(x, y, 58, 58);
        UiDrawHelper.DrawVerticalGradient(sb, icon,
            new Color(40, 34, 27) * alpha, new Color(12, 10, 9) * alpha, 12);
        DrawSkillIcon(sb, new Rectangle(icon.X + 3, icon.Y + 3, icon.Width - 6, icon.Height - 6), skill.SkillId, alpha);

        var frame = OrnateAssets.Get("Hud/slot_active");
        if (frame != null)
        {
            sb.Draw(frame, new Rectangle(icon.X - 3, icon.Y - 3, icon.Width + 6, icon.Height + 6), Color.White * alpha);
        }

        var definition = SkillDatabase.GetSkillDefinition(skill.SkillId);

        // Any type other than area or self is labelled as a target skill.
        string kind = SkillDatabase.GetSkillType(skill.SkillId) switch
        {
            SkillType.AreaSkill => "Area skill",
            SkillType.SelfSkill => "Self skill",
            _ => "Target skill",
        };

        int textX = icon.Right + 12;
        // The name is ellipsized to the space between the icon and the column's right edge, minus
        // a 10-pixel margin.
        int textWidth = (area.Right - textX) - 10;
        string name = Ellipsize(SkillDatabase.GetSkillName(skill.SkillId), 17f, textWidth);
        OrnateDraw.Text(sb, name, new Vector2(textX, icon.Y + 4), 17f, OrnateStyle.Gold, alpha, shadow: true);

        // The level is shown only when it is positive.
        string line = skill.SkillLevel > 0 ? $"{kind}  ·  Level {skill.SkillLevel}" : kind;
        OrnateDraw.Text(sb, line, new Vector2(textX, icon.Y + 30), 12f, OrnateStyle.TextMuted, alpha);

        string? hotkey = HotbarKeyOf?.Invoke(skill.SkillId);
        if (!string.IsNullOrEmpty(hotkey))
        {
            OrnateDraw.Text(sb, "On hotbar: " + hotkey, new Vector2(textX, icon.Y + 46), 12f, OrnateStyle.GoldDim, alpha);
        }

        OrnateDraw.Divider(sb, new Rectangle(area.X + 12, icon.Bottom + 8, area.Width - 24, 12), alpha);

        int rowY = icon.Bottom + 28;

        // Local helper that captures rowY and moves it down 22 pixels per row, so rows stack in
        // call order.
        void Row(string label, string value, Color color)
        {
            var row = new Rectangle(area.X + 16, rowY, area.Width - 32, 20);
            OrnateDraw.TextLeft(sb, label, row, 13f, OrnateStyle.TextMuted, alpha);
            OrnateDraw.TextRight(sb, value, row, 13f, color, alpha, true);
            rowY += 22;
        }

        // Requirements of zero or less are skipped; a value is red only when a character state
        // exists and its stat is below the requirement.
        void Requirement(string label, int required, int have)
        {
            if (required <= 0)
            {
                return;
            }

            Row(label, required.ToString(System.Globalization.CultureInfo.InvariantCulture),
                _state != null && have < required ? UnmetColor : OrnateStyle.TextLight);
        }

        // Without a definition, only a placeholder row is drawn.
        if (definition == null)
        {
            Row("Details", "not available", OrnateStyle.TextMuted);
            return;
        }

        if (definition.ManaCost > 0)
        {
            Row("Mana cost", definition.ManaCost.ToString(System.Globalization.CultureInfo.InvariantCulture), ManaColor);
        }

        if (definition.AbilityGaugeCost > 0)
        {
            Row("AG cost", definition.AbilityGaugeCost.ToString(System.Globalization.CultureInfo.InvariantCulture), AgColor);
        }

        if (definition.Damage > 0)
        {
            Row("Base damage", definition.Damage.ToString(System.Globalization.CultureInfo.InvariantCulture), OrnateStyle.TextLight);
        }

        if (definition.Distance > 0)
        {
            Row("Range", definition.Distance.ToString(System.Globalization.CultureInfo.InvariantCulture), OrnateStyle.TextLight);
        }

        if (definition.Delay > 0)
        {
            // Delay is in milliseconds and is shown in seconds with up to two decimals; for
            // example, 1500 becomes "1.5 s".
            Row("Cooldown", (definition.Delay / 1000f).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " s", OrnateStyle.TextLight);
        }

        // Skips the whole requirements section, header included, when the skill has no positive
        // requirement.
        if (definition.RequiredLevel <= 0 && definition.RequiredStrength <= 0 && definition.RequiredDexterity <= 0 &&
            definition.RequiredEnergy <= 0 && definition.RequiredLeadership <= 0)
        {
            return;
        }

        rowY += 10;
        OrnateWidgets.SectionHeader(sb, new Rectangle(area.X + 10, rowY, area.Width - 20, 24), "Requirements", alpha);
        rowY += 30;

        // Compares against the character's total stats, with 0 when no state is known; the colour
        // check in Requirement stops that fallback from showing red.
        Requirement("Level", definition.RequiredLevel, _state?.Level ?? 0);
        Requirement("Strength", definition.RequiredStrength, _state?.TotalStrength ?? 0);
        Requirement("Agility", definition.RequiredDexterity, _state?.TotalAgility ?? 0);
        Requirement("Energy", definition.RequiredEnergy, _state?.TotalEnergy ?? 0);
        Requirement("Command", definition.RequiredLeadership, _state?.TotalLeadership ?? 0);
    }

    private void DrawFooter(SpriteBatch sb, Rectangle area, float alpha)
    {
        // The footer names the target slot only when a label has been set.
        string prompt = string.IsNullOrEmpty(TargetSlotLabel)
            ? "Click a skill to choose it   ·   Esc closes"
            : $"Click a skill to put it on slot {TargetSlotLabel}   ·   Esc closes";

        OrnateDraw.TextCentered(sb, prompt, area, 12f, OrnateStyle.TextMuted, alpha);
    }

    /// <summary>
    /// Drops characters from the end until the text plus "..." fits, trimming trailing spaces so no
    /// space comes before the dots. Each length is measured again, and when even one character does
    /// not fit, bare "..." is returned whatever its width.
    /// </summary>
    private static string Ellipsize(string text, float size, float maxWidth)
    {
        if (OrnateDraw.Measure(text, size).X <= maxWidth)
        {
            return text;
        }

        for (int length = text.Length - 1; length > 0; length--)
        {
            var candidate = text.Substring(0, length).TrimEnd() + "...";
            if (OrnateDraw.Measure(candidate, size).X <= maxWidth)
            {
                return candidate;
            }
        }

        return "...";
    }
}
