/*
 * Shows a modal where the player picks one of the creatable classes from a grid of emblems, types
 * a name, and then raises a create or cancel event. The geometry helpers build window-local
 * rectangles through At. HitTest, OnActivate and the draw methods all use these same rectangles,
 * so what is clicked always matches what is drawn. Shared state is small: _selected indexes
 * CharacterClasses.Creatable, _error holds the last validation message, and _time drives the
 * spinning sigil. The Create button and Enter in the name field both go through TryCreate, while
 * Escape and the Cancel button both raise CancelRequested.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Client.Main.Content;
using Client.Main.Controls.UI.Ornate;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using MUnique.OpenMU.Network.Packets;

namespace Client.Main.Controls.UI.SelectCharacter;

/// <summary>
/// The create-character modal: pick a class by its emblem, type a name, create.
/// Built as an <see cref="OrnateWindowControl"/> drawn with the shared ornate widgets.
/// </summary>
public sealed class CharacterCreationWindow : OrnateWindowControl
{
    private const int WindowWidth = 380;
    private const int WindowHeight = 560;

    private const int EmblemSize = 64;
    private const int EmblemGap = 18;
    private const int EmblemRowTop = 98;
    /// <summary>
    /// Distance in pixels from one emblem's origin to the next, used both across a row and between
    /// rows.
    /// </summary>
    private const int EmblemRowStep = EmblemSize + EmblemGap;

    private const int FieldX = 28;
    private const int FieldY = 418;
    private const int FieldHeight = 38;

    /// <summary>
    /// OnActivate treats any id of HitClass or above as a class choice, so button ids must stay
    /// below 20.
    /// </summary>
    private const int HitCreate = 10;
    private const int HitCancel = 11;
    private const int HitClass = 20;
    // class hit ids are HitClass + index

    private static readonly string NamePlaceholder =
        $"{CharacterClasses.MinNameLength}-{CharacterClasses.MaxNameLength} letters or digits";

    private readonly TextFieldControl _nameField;

    /// <summary>
    /// Index into CharacterClasses.Creatable; starting at zero, the first creatable class is
    /// selected when the window opens.
    /// </summary>
    private int _selected;
    /// <summary>
    /// Null means no error; otherwise it is the message from ValidateName, which turns the input
    /// frame to its error state and is drawn under the field.
    /// </summary>
    private string? _error;
    /// <summary>
    /// Seconds accumulated in Update, used as the sigil's rotation angle at half a radian per
    /// second.
    /// </summary>
    private float _time;

    public CharacterCreationWindow()
        : base(new Point(WindowWidth, WindowHeight))
    {
        this.Title = "CREATE CHARACTER";
        // Sits toward the right edge rather than in the centre.
        this.Align = Models.ControlAlign.Right | Models.ControlAlign.VerticalCenter;
        this.Margin = new Models.Margin { Right = 34 };

        this._nameField = TextFieldControl.Create();
        OrnateWidgets.StyleTextField(this._nameField, 14f);
        this._nameField.AutoViewSize = false;
        this._nameField.X = FieldX + 10;
        this._nameField.Y = FieldY + 1;
        // Leaves 10 px of padding on each side of the frame: with the frame 324 wide and 38 high,
        // the text area is 304 by 36.
        this._nameField.ViewSize = new Point(FieldBounds.Width - 20, FieldHeight - 2);
        this._nameField.ControlSize = this._nameField.ViewSize;
        this._nameField.ValueChanged += this.OnNameChanged;
        // Enter creates from the name box, the same as the button.
        this._nameField.EnterKeyPressed += (_, _) => this.TryCreate();
        this.Controls.Add(this._nameField);
    }

    /// <summary>Fired with the trimmed, validated name and the chosen class.</summary>
    public event EventHandler<(string Name, CharacterClassNumber Class)>? CreateRequested;

    public event EventHandler? CancelRequested;

    /// <summary>Fired whenever the highlighted class changes;
    /// <see cref="SelectedClass"/> is then it.</summary>
    public event EventHandler? SelectionChanged;

    public CharacterClasses.Info SelectedClass => CharacterClasses.Creatable[this._selected];

    public void FocusName() => this._nameField.Focus();

    /// <summary>
    /// Loads the emblem of every creatable class plus the sigil that DrawEmblem puts behind the
    /// selected one.
    /// </summary>
    protected override IEnumerable<string> PreloadPaths =>
        CharacterClasses.Creatable.Select(c => "Icons/" + c.Emblem).Append("Controls/loading_sigil");

    #region Geometry — all window-local

    // The chooser is rows of up to four, each centred in the window.
    private Rectangle EmblemBounds(int index)
    {
        const int perRow = 4;
        int row = index / perRow;
        // Traced with six classes: row 0 holds four, so its width is 4*64+3*18=310 and rowX=35;
        // row 1 holds Count-4=2, so its width is 146 and rowX=117; index 5 lands at x 199, y 180.
        int rowCount = row == 0 ? perRow : CharacterClasses.Creatable.Count - perRow;
        int col = index % perRow;
        int rowWidth = (rowCount * EmblemSize) + ((rowCount - 1) * EmblemGap);
        int rowX = (WindowWidth - rowWidth) / 2;
        return this.At(
            rowX + (col * EmblemRowStep),
            EmblemRowTop + (row * EmblemRowStep),
            EmblemSize,
            EmblemSize);
    }

    /// <summary>
    /// Spans the window with a 28 px margin on each side, so it is 324 wide.
    /// </summary>
    private Rectangle FieldBounds => this.At(FieldX, FieldY, WindowWidth - (FieldX * 2), FieldHeight);

    private Rectangle CancelBounds => this.At(FieldX, 484, 130, 40);

    /// <summary>
    /// Right edge is 380-28=352, which lines up with the field's right edge; being 6 px taller and
    /// 4 px higher than Cancel, both buttons are centred at y 504.
    /// </summary>
    private Rectangle CreateBounds => this.At(WindowWidth - FieldX - 182, 480, 182, 46);

    #endregion

    public override void Update(GameTime gameTime)
    {
        base.Update(gameTime);
        // Advanced before the status check, so the angle keeps growing even while the window is
        // hidden or not ready.
        this._time += (float)gameTime.ElapsedGameTime.TotalSeconds;

        if (this.Status != Models.GameControlStatus.Ready || !this.Visible)
        {
            return;
        }

        var kb = MuGame.Instance.Keyboard;
        // Compares against the previous keyboard state, so Escape fires only on the frame it is
        // pressed, not on every frame it is held down.
        if (kb.IsKeyDown(Keys.Escape) && MuGame.Instance.PrevKeyboard.IsKeyUp(Keys.Escape))
        {
            this.CancelRequested?.Invoke(this, EventArgs.Empty);
        }
    }

    protected override int HitTest(Point position)
    {
        if (this.CreateBounds.Contains(position))
        {
            return HitCreate;
        }

        if (this.CancelBounds.Contains(position))
        {
            return HitCancel;
        }

        for (int i = 0; i < CharacterClasses.Creatable.Count; i++)
        {
            if (this.EmblemBounds(i).Contains(position))
            {
                return HitClass + i;
            }
        }

        // Returned when the position is over no button and no emblem.
        return HitNone;
    }

    protected override void OnActivate(int hit)
    {
        if (hit == HitCreate)
        {
            PlayClickSound();
            this.TryCreate();
        }
        else if (hit == HitCancel)
        {
            PlayClickSound();
            this.CancelRequested?.Invoke(this, EventArgs.Empty);
        }
        else if (hit >= HitClass && hit - HitClass != this._selected)
        {
            PlayClickSound();
            this._selected = hit - HitClass;
            this.SelectionChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// The typed name is sanitized as it is typed; any previous error is cleared.
    /// </summary>
    private void OnNameChanged(object? sender, EventArgs e)
    {
        var clean = CharacterClasses.SanitizeName(this._nameField.Value);
        // Writes back only when sanitizing changed the text, so input that is already clean is
        // never reassigned.
        if (!string.Equals(clean, this._nameField.Value, StringComparison.Ordinal))
        {
            this._nameField.Value = clean;
        }

        // Any edit clears the error, so the frame leaves its error state until the next create
        // attempt.
        this._error = null;
    }

    private void TryCreate()
    {
        // A null value counts as empty, and the trimmed name is both what gets validated and what
        // the event carries.
        var name = this._nameField.Value?.Trim() ?? string.Empty;
        // ValidateName returns null when the name is valid; only then is CreateRequested raised,
        // and the window itself stays open.
        this._error = CharacterClasses.ValidateName(name);
        if (this._error is null)
        {
            this.CreateRequested?.Invoke(this, (name, this.SelectedClass.Class));
        }
    }

    protected override void DrawContent(SpriteBatch sb, float opacity)
    {
        // Chooser: the emblem row, then class name and description. The
        // selected class sits on a spinning sigil; the others stay muted until hovered.
        OrnateWidgets.SectionHeader(sb, this.At(24, 58, WindowWidth - 48, 30), "Class", opacity);

        for (int i = 0; i < CharacterClasses.Creatable.Count; i++)
        {
            this.DrawEmblem(sb, i, opacity);
        }

        var selected = this.SelectedClass;
        OrnateDraw.TextCentered(sb, selected.Name, this.At(0, 262, WindowWidth, 30), 20f, OrnateStyle.Gold, opacity, true);
        // Each newline-separated line of the description gets its own 20 px row, starting at y
        // 296.
        var description = selected.Description.Split('\n');
        for (int i = 0; i < description.Length; i++)
        {
            OrnateDraw.TextCentered(sb, description[i], this.At(20, 296 + (i * 20), WindowWidth - 40, 20), 12.5f, OrnateStyle.TextMuted, opacity);
        }

        // Name entry.
        OrnateWidgets.SectionHeader(sb, this.At(24, 378, WindowWidth - 48, 30), "Name", opacity);
        OrnateWidgets.InputFrame(sb, this.FieldBounds, this._nameField.IsFocused, this._error is not null, opacity);
        // The placeholder shows only while the field is empty and is drawn in the disabled text
        // colour inside the frame.
        if (string.IsNullOrEmpty(this._nameField.Value))
        {
            OrnateDraw.TextLeft(
                sb,
                NamePlaceholder,
                new Rectangle(this.FieldBounds.X + 20, this.FieldBounds.Y, this.FieldBounds.Width - 32, this.FieldBounds.Height),
                13f,
                OrnateStyle.TextDisabled,
                opacity);
        }

        if (this._error is not null)
        {
            // Placed at y 460, between the bottom of the field at 456 and the buttons that start
            // at 480.
            OrnateDraw.TextLeft(sb, this._error, this.At(30, 460, WindowWidth - 56, 20), 12f, OrnateStyle.Danger, opacity);
        }

        // Actions.
        OrnateWidgets.Button(sb, this.CancelBounds, "Cancel", new WidgetState(this.Clicks.IsHover(HitCancel), this.Clicks.IsPressed(HitCancel)), opacity);
        OrnateWidgets.PrimaryButton(sb, this.CreateBounds, "CREATE", new WidgetState(this.Clicks.IsHover(HitCreate), this.Clicks.IsPressed(HitCreate)), opacity);
    }

    private void DrawEmblem(SpriteBatch sb, int index, float opacity)
    {
        var bounds = this.EmblemBounds(index);
        bool isSelected = index == this._selected;
        bool isHover = this.Clicks.IsHover(HitClass + index);

        if (isSelected)
        {
            var sigil = OrnateAssets.LoadingSigil;
            if (sigil is not null)
            {
                var origin = new Vector2(sigil.Width / 2f, sigil.Height / 2f);
                // Scales the sigil to 94 px wide, larger than the 64 px emblem, so it shows as a
                // ring around the icon.
                float scale = 94f / sigil.Width;
                sb.Draw(sigil, bounds.Center.ToVector2(), null, Color.White * (0.9f * opacity), this._time * 0.5f, origin, scale, SpriteEffects.None, 0f);
            }
        }

        var frame = bounds;
        // Grows the icon frame by 4 px on each side when selected (72 px) or by 2 px when hovered
        // (68 px).
        int grow = isSelected ? 4 : isHover ? 2 : 0;
        frame.Inflate(grow, grow);
        // Emblems that are neither selected nor hovered are dimmed to 62% of the window opacity.
        float iconOpacity = isSelected || isHover ? 1f : 0.62f;
        OrnateDraw.Icon(sb, CharacterClasses.Creatable[index].Emblem, frame, iconOpacity * opacity);
    }
}
