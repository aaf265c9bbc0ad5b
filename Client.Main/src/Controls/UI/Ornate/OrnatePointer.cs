namespace Client.Main.Controls.UI.Ornate;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

/// <summary>The virtual-space pointer for one frame. Capture once per Draw and pass it
/// down: coordinates, button state and edges all come from the same snapshot.</summary>
public readonly struct OrnatePointer
{
    public Point Position { get; }
    public bool Down { get; }
    public bool Pressed { get; }
    public bool Released { get; }

    private OrnatePointer(Point position, bool down, bool wasDown)
    {
        Position = position;
        Down = down;
        // Pressed and Released are each true only on the frame where the button state differs from
        // the previous one.
        Pressed = down && !wasDown;
        Released = !down && wasDown;
    }

    /// <summary>Diagnostic pointer position override; null unless set.</summary>
    public static Point? DiagnosticPosition { get; set; }

    /// <summary>Reads the latest UI mouse state, using <see cref="DiagnosticPosition"/>
    /// for the position when it is set.</summary>
    public static OrnatePointer Capture()
    {
        var mouse = MuGame.Instance.UiMouseState;
        var prev = MuGame.Instance.PrevUiMouseState;
        // The diagnostic override replaces only the position; button state still comes from the
        // real mouse.
        var position = DiagnosticPosition ?? mouse.Position;
        return new OrnatePointer(
            position,
            mouse.LeftButton == ButtonState.Pressed,
            prev.LeftButton == ButtonState.Pressed);
    }
}

/// <summary>Tracks a stable widget id under the pointer across frames. Call
/// <see cref="Update"/> once per Draw with the configured hit test result.</summary>
public sealed class ClickTracker
{
    /// <summary>
    /// Zero means no widget, so hit tests must never use 0 as a real id.
    /// </summary>
    public const int None = 0;

    public int Hover { get; private set; }
    public int Pressed { get; private set; }

    /// <summary>Result of the most recent <see cref="Update"/> call.</summary>
    public bool IsHover(int id) => Hover == id && id != None;

    /// <summary>Id is currently held down (mouse button still down while hovering). Use this
    /// to render the pressed visual.</summary>
    public bool IsPressed(int id) => Pressed == id && Hover == id && id != None;

    /// <summary>Updates the hover id from <paramref name="hover"/>.
    /// Returns the id when a released pointer completed a press on it, else <see cref="None"/>.
    /// A press that slides off the widget before release reports nothing.</summary>
    public int Update(int hover, in OrnatePointer pointer)
    {
        Hover = hover;

        // A press records whatever is under the pointer, even None. Actions fire only on release.
        if (pointer.Pressed)
        {
            Pressed = hover;
            return None;
        }

        if (pointer.Released)
        {
            // Fires only when press and release land on the same non-None id, so a press that
            // started elsewhere never activates a widget.
            var fired = Pressed != None && Pressed == hover ? hover : None;
            Pressed = None;
            return fired;
        }

        return None;
    }

    /// <summary>Clears a held press without firing its action.</summary>
    public void CancelPress() => Pressed = None;

    public void Reset()
    {
        Hover = None;
        Pressed = None;
    }
}
