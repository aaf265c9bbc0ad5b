/*
 * A settings window that builds its categories from SettingsCatalog once, and turns the selected
 * category's Build result into a flat list of option rows. That list is rebuilt on a category
 * change, on Reopen, and in Update after the catalog callback raises _rebuildRequested. Input goes
 * through the base window's cycle. HitTest packs every target into one integer, OnActivate decodes
 * it to switch tabs, flip toggles or step choices, and TryBeginDrag and UpdateDrag move sliders.
 * Changes are saved through SettingsPersistence.Save: choices every time, toggles and sliders only
 * when their Persist flag is set.
 */
using Client.Main.Controls.UI.Ornate;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Client.Main.Controls.UI.Game.PauseMenu.Settings;

/// <summary>
/// The Settings window: a category rail on the left and the options of the
/// selected category on the right, with Back (returns to the System pane) and
/// Resume Game.
/// </summary>
internal sealed class SettingsWindow : OrnateWindowControl
{
    private const int WindowWidth = 880;
    private const int WindowHeight = 600;
    private const int TabX = 30, TabY = 76, TabWidth = 212, TabHeight = 44, TabStep = 52;
    private const int ContentX = 272, ContentRight = 854, RowsTop = 146, RowHeight = 34;
    private const int VisibleRows = 10, ControlWidth = 250;
    /// <summary>
    /// Hit codes: 10 and 11 are the buttons, 100 plus the index is a tab, and 1000 plus optionIndex
    /// times 4 plus a part is a row. Tabs stay clear of rows only while there are fewer than 900
    /// categories.
    /// </summary>
    private const int HitBack = 10, HitResume = 11, HitTab = 100, HitRow = 1000;
    /// <summary>
    /// Parts span 0 to 3, matching the stride of 4 that RowIndex and RowPart divide by.
    /// </summary>
    private const int PartRow = 0, PartLeft = 1, PartRight = 2, PartCenter = 3;

    private readonly List<SettingsCategory> _categories;
    private int _category;
    private int _scroll;
    private List<SettingOption> _options = new();
    /// <summary>
    /// Raised by the callback given to SettingsCatalog.Create and consumed by Update on the next
    /// frame in which the window is visible.
    /// </summary>
    private bool _rebuildRequested;
    /// <summary>
    /// While a drag is active, _dragValue holds the value under the pointer. For ApplyOnRelease
    /// sliders it reaches the option only on release.
    /// </summary>
    private SettingSlider _dragSlider;
    private float _dragValue;

    public SettingsWindow() : base(new Point(WindowWidth, WindowHeight))
    {
        Title = "SETTINGS";
        ShowCloseButton = true;
        _categories = SettingsCatalog.Create(
            () => _rebuildRequested = true);
        SelectCategory(0);
    }

    public event EventHandler BackRequested;
    public event EventHandler ResumeRequested;

    public int CategoryCount => _categories.Count;

    protected override IEnumerable<string> PreloadPaths =>
        _categories.Select(c => $"Icons/{c.Icon}");

    public void SelectCategory(int index)
    {
        // The index is clamped, so SelectCategory(99) with four categories selects the last one.
        // Scroll and any drag are reset because they refer to the old row list.
        _category = Math.Clamp(index, 0, _categories.Count - 1);
        _options = _categories[_category].Build();
        _scroll = 0;
        _dragSlider = null;
    }

    public void Reopen()
    {
        SelectCategory(_category);
        Clicks.Reset();
    }

    /// <summary>
    /// For example, 14 options with 10 visible rows allow a maximum scroll of 4.
    /// </summary>
    private int MaxScroll => Math.Max(0, _options.Count - VisibleRows);

    public override bool ProcessMouseScroll(int scrollDelta)
    {
        if (!Visible)
        {
            return false;
        }

        // Each wheel event moves exactly one row whatever its magnitude; a positive delta scrolls
        // toward the top.
        _scroll = Math.Clamp(_scroll + (scrollDelta > 0 ? -1 : 1), 0, MaxScroll);
        return true;
    }

    private Rectangle BackBounds => At(496, 542, 150, 40);
    private Rectangle ResumeBounds => At(664, 542, 190, 40);
    private Rectangle TabBounds(int i) => At(TabX, TabY + i * TabStep, TabWidth, TabHeight);
    private Rectangle InfoBounds => At(ContentX, 490, ContentRight - ContentX, 40);
    /// <summary>
    /// 14 px are reserved for the scrollbar only when the list overflows the visible rows.
    /// </summary>
    private int RowsWidth => (ContentRight - ContentX) - (MaxScroll > 0 ? 14 : 0);
    private Rectangle RowBounds(int visibleIndex) =>
        At(ContentX, RowsTop + visibleIndex * RowHeight, RowsWidth, RowHeight - 2);

    private static Rectangle ControlBounds(Rectangle row) =>
        new Rectangle(row.Right - ControlWidth - 10, row.Y, ControlWidth, row.Height);

    public override void Update(GameTime gameTime)
    {
        // The rebuild waits while the window is hidden. Scroll is kept but clamped to the new
        // length, so scroll 4 becomes 2 if the list shrinks to 12 options.
        if (_rebuildRequested && Visible)
        {
            _rebuildRequested = false;
            var scroll = _scroll;
            _options = _categories[_category].Build();
            _scroll = Math.Clamp(scroll, 0, MaxScroll);
        }

        base.Update(gameTime);
    }

    protected override int HitTest(Point p)
    {
        // Buttons and tabs are tested before rows, so they win any overlap.
        if (ResumeBounds.Contains(p))
        {
            return HitResume;
        }

        if (BackBounds.Contains(p))
        {
            return HitBack;
        }

        for (var c = 0; c < _categories.Count; c++)
        {
            if (TabBounds(c).Contains(p))
            {
                return HitTab + c;
            }
        }

        // Choice rows split into their left/right cyclers and center box,
        // slider rows report their track as the drag target; everything else
        // reports PartRow, so a hit stride of 4 is always safe.
        for (var i = 0; i < VisibleRows && _scroll + i < _options.Count; i++)
        {
            var index = _scroll + i;
            var row = RowBounds(i);
            // Header rows are never hit targets, so they neither highlight nor activate.
            if (row.Contains(p) && _options[index] is not SettingHeader)
            {
                var part = PartRow;
                if (_options[index] is SettingChoice)
                {
                    var control = OrnateWidgets.ChoiceBox(ControlBounds(row));
                    part = OrnateWidgets.ChoiceLeft(control).Contains(p) ? PartLeft
                        : OrnateWidgets.ChoiceRight(control).Contains(p) ? PartRight
                        : control.Contains(p) ? PartCenter : PartRow;
                }
                else if (_options[index] is SettingSlider)
                {
                    var track = OrnateWidgets.SliderTrack(ControlBounds(row));
                    // Inflating by 10 px on each side widens the grab area beyond the thin track.
                    track.Inflate(10, 10);
                    part = track.Contains(p) ? PartCenter : PartRow;
                }

                // For example, the right cycler of option 5 gives 1000 + 20 + 2 = 1022, which
                // RowIndex decodes to 5 and RowPart to 2.
                return HitRow + index * 4 + part;
            }
        }

        return HitNone;
    }

    private static bool IsRow(int hit) => hit >= HitRow;

    private static int RowIndex(int hit) => (hit - HitRow) / 4;

    private static int RowPart(int hit) => (hit - HitRow) % 4;

    protected override bool TryBeginDrag(int hit, in OrnatePointer pointer)
    {
        // Only the center part of an available slider starts a drag. Other clicks on a slider row
        // fall through to OnActivate, which has no slider case.
        if (!IsRow(hit) || RowPart(hit) != PartCenter
            || _options[RowIndex(hit)] is not SettingSlider slider || !slider.Available)
        {
            return false;
        }

        _dragSlider = slider;
        // Seeding with the current value lets DragTo skip Set when the click lands on the current
        // position.
        _dragValue = slider.Get();
        DragTo(pointer.Position.X);
        return true;
    }

    protected override bool UpdateDrag(in OrnatePointer pointer)
    {
        if (_dragSlider is null)
        {
            return false;
        }

        DragTo(pointer.Position.X);
        // On release, ApplyOnRelease sliders commit the pending value and Persist sliders save.
        // The method keeps returning true until then so the drag stays captured.
        if (!pointer.Down)
        {
            if (_dragSlider.ApplyOnRelease)
            {
                _dragSlider.Set(_dragValue);
            }

            if (_dragSlider.Persist)
            {
                SettingsPersistence.Save();
            }

            _dragSlider = null;
        }

        return true;
    }

    private void DragTo(int mouseX)
    {
        var index = _options.IndexOf(_dragSlider);
        // If the dragged slider has been scrolled out of view, pointer moves are ignored and the
        // value stays put.
        if (index < _scroll || index >= _scroll + VisibleRows)
        {
            return;
        }

        var track = OrnateWidgets.SliderTrack(ControlBounds(RowBounds(index - _scroll)));
        // Example: a track at X 600 and 200 wide with the mouse at 650 gives a fraction of 0.25,
        // which with Min 0 and Max 100 maps to 25 before Quantize. Max(1, width) prevents division
        // by zero.
        float fraction = MathHelper.Clamp((float)(mouseX - track.X) / Math.Max(1, track.Width), 0f, 1f);
        float value = _dragSlider.Quantize(_dragSlider.Min + (fraction * (_dragSlider.Max - _dragSlider.Min)));
        if (MathF.Abs(value - _dragValue) < 0.0001f)
        {
            return;
        }

        _dragValue = value;
        // Live sliders apply every change immediately; for ApplyOnRelease sliders, UpdateDrag
        // applies the value on release.
        if (!_dragSlider.ApplyOnRelease)
        {
            _dragSlider.Set(value);
        }
    }

    protected override void OnActivate(int hit)
    {
        if (hit == HitResume || hit == HitBack)
        {
            PlayClickSound();
            (hit == HitResume ? ResumeRequested : BackRequested)?.Invoke(this, EventArgs.Empty);
            return;
        }

        if (hit >= HitTab && hit < HitRow)
        {
            if (hit - HitTab != _category)
            {
                PlayClickSound();
                SelectCategory(hit - HitTab);
            }

            return;
        }

        // Unavailable rows ignore clicks entirely.
        if (!IsRow(hit) || !_options[RowIndex(hit)].Available)
        {
            return;
        }

        var option = _options[RowIndex(hit)];
        switch (option)
        {
            case SettingToggle toggle:
                toggle.Set(!toggle.Get());
                PlayClickSound();
                if (toggle.Persist)
                {
                    SettingsPersistence.Save();
                }

                break;
            // The Count guard keeps an empty choice list from reaching the modulo below.
            case SettingChoice choice when choice.Choices.Count > 0:
                // Negative (Custom) values jump to the first preset.
                var index = choice.GetIndex();
                var count = choice.Choices.Count;
                // The arrows stop at the ends while a center click wraps. With 3 choices at index
                // 2, left gives 1, right gives 2 (no change, so no sound or save), and center
                // gives 0. From index -1, every part gives 0.
                var next = RowPart(hit) switch
                {
                    PartLeft => index < 0 ? 0 : Math.Max(0, index - 1),
                    PartRight => index < 0 ? 0 : Math.Min(count - 1, index + 1),
                    _ => (index + 1) % count,
                };
                if (next != index)
                {
                    choice.SetIndex(next);
                    PlayClickSound();
                    // Choices save on every change, unlike toggles and sliders, which check
                    // Persist.
                    SettingsPersistence.Save();
                }

                break;
        }
    }

    protected override void DrawContent(SpriteBatch sb, float a)
    {
        OrnateDraw.Inset(sb, At(18, 62, ContentX - 36, WindowHeight - 84), a, 0.5f);
        for (var i = 0; i < _categories.Count; i++)
        {
            var state = new WidgetState(Clicks.IsHover(HitTab + i), false, i == _category);
            OrnateWidgets.Tab(sb, TabBounds(i), _categories[i].Name, _categories[i].Icon, state, a);
        }

        OrnateDraw.TextCentered(
            sb,
            "ESC  -  Back",
            At(18, WindowHeight - 60, ContentX - 36, 30),
            12f,
            OrnateStyle.TextMuted,
            a,
            false);

        var category = _categories[_category];
        OrnateDraw.Text(sb, category.Name.ToUpperInvariant(), new Vector2(Frame.X + ContentX + 4, Frame.Y + 64), 22f, OrnateStyle.Gold, a, true, true);
        OrnateDraw.Text(sb, category.Subtitle, new Vector2(Frame.X + ContentX + 4, Frame.Y + 97), 12.5f, OrnateStyle.TextMuted, a, false, true);
        OrnateDraw.Divider(sb, At(ContentX - 6, 116, ContentRight - ContentX + 12, 26), a);

        // Only the slice from _scroll onward, at most VisibleRows long, is drawn.
        for (var i = 0; i < VisibleRows && _scroll + i < _options.Count; i++)
        {
            DrawRow(sb, _scroll + i, RowBounds(i), a);
        }

        OrnateWidgets.Scrollbar(sb, At(848, RowsTop, 5, VisibleRows * RowHeight - 2), _scroll, VisibleRows, _options.Count, a);

        var info = InfoBounds;
        OrnateDraw.Inset(sb, info, a, 0.4f);
        var hovered = HoveredOption();
        OrnateDraw.TextLeft(
            sb,
            hovered?.Description ?? "Hover over an option to see what it does.",
            new Rectangle(info.X + 14, info.Y, info.Width - 28, info.Height),
            12.5f,
            hovered is not null ? OrnateStyle.TextLight : OrnateStyle.TextMuted,
            a);

        OrnateWidgets.Button(sb, BackBounds, "Back", new WidgetState(Clicks.IsHover(HitBack), Clicks.IsPressed(HitBack), false), a);
        OrnateWidgets.Button(sb, ResumeBounds, "Resume Game", new WidgetState(Clicks.IsHover(HitResume), Clicks.IsPressed(HitResume), false), a);
    }

    private SettingOption HoveredOption()
    {
        // During a drag the slider's description stays shown even when the pointer leaves its row.
        if (_dragSlider is not null)
        {
            return _dragSlider;
        }

        // The bounds check guards against a hover code left over after the option list shrank.
        return IsRow(Clicks.Hover) && RowIndex(Clicks.Hover) < _options.Count
            ? _options[RowIndex(Clicks.Hover)]
            : null;
    }

    private void DrawRow(SpriteBatch sb, int index, Rectangle row, float a)
    {
        var option = _options[index];
        if (option is SettingHeader)
        {
            OrnateWidgets.SectionHeader(sb, row, option.Label, a);
            return;
        }

        var available = option.Available;
        // The dragged slider stays highlighted regardless of where the pointer is.
        var hovered = ReferenceEquals(_dragSlider, option)
            || (available && IsRow(Clicks.Hover) && RowIndex(Clicks.Hover) == index);
        OrnateWidgets.RowBackground(sb, row, index, hovered, a);

        var color = !available ? OrnateStyle.TextDisabled : hovered ? Color.White : OrnateStyle.TextLight;
        OrnateDraw.TextLeft(sb, option.Label, new Rectangle(row.X + 16, row.Y, row.Width - ControlWidth - 30, row.Height), 14f, color, a);

        var alpha = (available ? 1f : 0.4f) * a;
        var box = ControlBounds(row);
        switch (option)
        {
            case SettingToggle toggle:
                OrnateWidgets.Toggle(sb, box, toggle.Get(), alpha);
                break;
            case SettingSlider slider:
                // Showing _dragValue displays the pending position for sliders that apply only on
                // release.
                var value = ReferenceEquals(_dragSlider, slider) ? _dragValue : slider.Get();
                OrnateWidgets.Slider(sb, box, slider.Fraction(value), slider.Format(value), alpha);
                break;
            case SettingChoice choice:
                var selected = choice.GetIndex();
                // Any index outside the list is labelled "Custom", and both arrows are enabled for
                // -1, matching OnActivate's jump to the first preset.
                var label = selected >= 0 && selected < choice.Choices.Count ? choice.Choices[selected] : "Custom";
                OrnateWidgets.Choice(
                    sb,
                    box,
                    label,
                    selected != 0 && choice.Choices.Count > 0,
                    selected < choice.Choices.Count - 1,
                    Clicks.Hover == HitRow + (index * 4) + PartLeft,
                    Clicks.Hover == HitRow + (index * 4) + PartRight,
                    alpha);
                break;
        }
    }
}
