/*
 * Shows a window with a column of menu buttons built from a list of OrnateMenuEntry records; the
 * window grows 64 px taller per entry. HitTest maps the pointer to FirstHitId plus the entry's
 * index, and OnActivate subtracts FirstHitId again to find the entry whose action it calls.
 * DrawContent draws the optional info line, then the buttons, then a divider and footer under the
 * last one. Busy turns off input, greys the buttons, suppresses hover and swaps the footer text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Client.Main.Controllers;
using Client.Main.Controls.UI.Game.Inventory;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Client.Main.Controls.UI.Ornate;

/// <summary>
/// Danger is passed through to MenuButton unchanged.
/// </summary>
public sealed record OrnateMenuEntry(string Label, string Icon, Action OnClick, bool Danger = false);

/// <summary>An action-menu window: one title, a column of icon + label rows,
/// and a footer line.</summary>
public sealed class OrnateMenuWindow : OrnateWindowControl
{
    /// <summary>
    /// Layout in window pixels; buttons are 50 px tall on a 64 px step, which leaves a 14 px gap
    /// between them.
    /// </summary>
    private const int Width = 380;
    private const int ButtonWidth = 310;
    private const int ButtonHeight = 50;
    private const int ButtonTop = 80;
    private const int ButtonStep = 64;
    private const int FooterHeight = 70;

    private readonly IReadOnlyList<OrnateMenuEntry> _entries;

    public OrnateMenuWindow(string title, IReadOnlyList<OrnateMenuEntry> entries)
        : base(new Point(Width, ButtonTop + entries.Count * ButtonStep + FooterHeight))
    {
        Title = title;
        _entries = entries;
        SlideDistance = 14;
    }

    /// <summary>Optional second line under the title (for example the NPC's greeting).</summary>
    public Func<string?>? InfoLine { get; set; }

    /// <summary>Footer line shown beneath the buttons when the menu is idle.</summary>
    public string? Footer { get; set; }

    /// <summary>Shown instead of <see cref="Footer"/> while an action is in flight.</summary>
    public string BusyFooter { get; set; } = "Please wait...";

    public bool Busy { get; set; }

    /// <summary>
    /// Each entry's icon is loaded from "Icons/" plus its Icon name.
    /// </summary>
    protected override IEnumerable<string> PreloadPaths => _entries.Select(e => "Icons/" + e.Icon);

    protected override bool InputEnabled => !Busy;

    /// <summary>
    /// A left offset of 35 centres the 310 px button in the 380 px window.
    /// </summary>
    private Rectangle ButtonBounds(int index) =>
        At(35, ButtonTop + index * ButtonStep, ButtonWidth, ButtonHeight);

    protected override int HitTest(Point position)
    {
        for (var i = 0; i < _entries.Count; i++)
        {
            if (ButtonBounds(i).Contains(position))
            {
                return FirstHitId + i;
            }
        }

        return ClickTracker.None;
    }

    protected override void OnActivate(int hit)
    {
        PlayClickSound();
        // The null-conditional call tolerates an entry without an action.
        _entries[hit - FirstHitId].OnClick?.Invoke();
    }

    protected override void DrawContent(SpriteBatch sb, float alpha)
    {
        var frame = Frame;
        var info = InfoLine?.Invoke();
        if (!string.IsNullOrEmpty(info))
        {
            // The line wraps inside the window, its lines centred where a single line stands.
            var lines = PlayerShopUi.WrapText(info, 13f, frame.Width - 48).ToList();
            for (var i = 0; i < lines.Count; i++)
            {
                // Lines sit 16 px apart and are centred on offset 42; with two lines the offsets
                // are -8 and +8.
                OrnateDraw.TextCentered(sb, lines[i], At(0, 42 + (2 * i - lines.Count + 1) * 8, frame.Width, 24), 13f, OrnateStyle.TextMuted, alpha);
            }
        }

        // The hovered entry is held back and drawn last so it sits on top of its neighbours; while
        // Busy, nothing counts as hovered.
        var hoverIndex = -1;
        for (var i = 0; i < _entries.Count; i++)
        {
            if (!Busy && Clicks.IsHover(FirstHitId + i))
            {
                hoverIndex = i;
            }
            else
            {
                DrawEntry(sb, i, alpha);
            }
        }

        if (hoverIndex >= 0)
        {
            DrawEntry(sb, hoverIndex, alpha);
        }

        // The footer begins where the next button slot would start, with the divider 4 px above
        // it.
        var footerTop = ButtonTop + _entries.Count * ButtonStep;
        OrnateDraw.Divider(sb, At(24, footerTop - 4, frame.Width - 48, 26), alpha);
        OrnateDraw.TextCentered(sb, Busy ? BusyFooter : Footer,
            At(0, footerTop + 26, frame.Width, 24), 12f, OrnateStyle.TextMuted, alpha);
    }

    private void DrawEntry(SpriteBatch sb, int index, float alpha)
    {
        var entry = _entries[index];
        var id = FirstHitId + index;
        // Busy disables every button, so they all render greyed while an action is in flight.
        var state = new WidgetState(Clicks.IsHover(id), Clicks.IsPressed(id), Disabled: Busy);
        OrnateWidgets.MenuButton(sb, ButtonBounds(index), entry.Label, entry.Icon, state, alpha, entry.Danger);
    }
}
