using System;
using Client.Main.Controllers;
using Client.Main.Models;
using Microsoft.Xna.Framework;

namespace Client.Main.Controls.UI.Ornate;

/// <summary>
/// A framework <see cref="UIControl"/> rendered with the ornate kit's own button chrome
/// (<see cref="OrnateWidgets.PrimaryButton"/> / <see cref="OrnateWidgets.Button"/>).
/// </summary>
/// <remarks>
/// <para>
/// A plain click-forwarder that owns no chrome of its own. The owner constructs one, wires
/// <see cref="Clicked"/> to its action, and lets the control paint the ornate button. The
/// hover / press / disabled states come from one <see cref="ClickTracker"/> plus the element's
/// <see cref="Enabled"/> flag.
/// </para>
/// </remarks>
public sealed class OrnateButtonControl : UIControl
{
    private readonly ClickTracker _clicks = new();

    /// <summary>
    /// Creates an ornate button labelled <paramref name="label"/>, drawn in the given <paramref name="style"/>
    /// and sized to <paramref name="size"/>. It registers as interactive itself, so callers only add it to
    /// their control tree and subscribe to <see cref="Clicked"/>.
    /// </summary>
    public OrnateButtonControl(string label, OrnateButtonStyle style, Point size)
    {
        Label = label;
        Style = style;
        Interactive = true;
        // Auto sizing is off, so ControlSize and ViewSize both stay at the size given here.
        AutoViewSize = false;
        ControlSize = size;
        ViewSize = size;
    }

    /// <summary>The button's text, passed straight to the chrome helper the kit paints it with.</summary>
    public string Label { get; set; }

    /// <summary>Which chrome the button is drawn in: <see cref="OrnateButtonStyle.Primary"/> or the neutral one.</summary>
    public OrnateButtonStyle Style { get; set; }

    /// <summary>When <see langword="false"/> the button is drawn in its disabled state and <see cref="Clicked"/> never fires.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Overall alpha the button is drawn with.
    /// </summary>
    public float Opacity { get; set; } = 1f;

    /// <summary>Raised when the click tracker reports a click on an enabled button.</summary>
    public event EventHandler? Clicked;

    public override void Update(GameTime gameTime)
    {
        base.Update(gameTime);

        // Hidden or not-ready buttons take no input, so they can never raise Clicked.
        if (Status != GameControlStatus.Ready || !Visible)
        {
            return;
        }

        var pointer = OrnatePointer.Capture();
        // The tracker is fed 1 only while the button is enabled and under the pointer, and 0
        // otherwise. Draw asks about the same id 1, so the two must stay in step.
        var command = Enabled && DisplayRectangle.Contains(pointer.Position) ? 1 : 0;

        // Any nonzero result counts as a click. The sound plays before the handlers run.
        if (_clicks.Update(command, pointer) != 0)
        {
            SoundController.Instance?.PlayBuffer("Sound/iButtonClick.wav");
            Clicked?.Invoke(this, EventArgs.Empty);
        }
    }

    public override void Draw(GameTime gameTime)
    {
        if (Status != GameControlStatus.Ready || !Visible)
        {
            return;
        }

        // Hover and pressed reflect the tracker's last Update. The disabled flag is the inverse of
        // Enabled.
        var state = new WidgetState(_clicks.IsHover(1), _clicks.IsPressed(1), false, !Enabled);
        var sprite = GraphicsManager.Instance.Sprite;

        // Any style other than Primary falls back to the neutral chrome.
        if (Style == OrnateButtonStyle.Primary)
        {
            OrnateWidgets.PrimaryButton(sprite, DisplayRectangle, Label, state, Opacity);
        }
        else
        {
            OrnateWidgets.Button(sprite, DisplayRectangle, Label, state, Opacity);
        }
    }
}
