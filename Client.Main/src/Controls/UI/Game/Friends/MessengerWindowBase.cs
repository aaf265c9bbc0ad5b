/*
 * Gives every messenger window the same frame and input loop. Update runs only while the window is
 * visible and ready. It works out whether the mouse is inside and not covered by other UI, moves
 * the window during a held header drag, and passes hover and wheel to UpdateContent. On a fresh
 * click it then tries the close button, the subclass's HandleClick and a header drag, in that
 * order. Draw paints the frame, header and close button, then the content, the child controls and
 * the overlay.
 */
using Client.Main.Controls.UI.Game.Inventory;
using Client.Main.Controls.UI.Ornate;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Client.Main.Controls.UI.Game.Friends;

/// <summary>
/// The frame of the messenger windows (friends, chat, letters, event results): the ornate window
/// with a title, subtitle and close button, dragged by its header, hidden by Esc or the close
/// button. Subclasses draw their content in window-local coordinates (<see cref="Translate"/>)
/// and get the mouse through <see cref="UpdateContent"/> and <see cref="HandleClick"/>.
/// </summary>
public abstract class MessengerWindowBase : UIControl
{
    private const int HeaderHeight = 50;
    /// <summary>
    /// A negative X is measured from the right edge: on a 340-wide window, CloseBounds puts the
    /// button at x 300 to 327.
    /// </summary>
    private static readonly Rectangle CloseLocal = new(-40, 12, 28, 28);

    /// <summary>
    /// This holds the mouse position from the last frame of a drag, or null when no drag is under
    /// way.
    /// </summary>
    private Point? _dragFrom;
    private bool _closeHovered;

    protected MessengerWindowBase(int width, int height)
    {
        Interactive = true;
        AutoViewSize = false;
        ViewSize = ControlSize = new Point(width, height);
        Visible = false;
    }

    protected Point MousePosition => MuGame.Instance.UiMouseState.Position;

    protected virtual string Title => null;
    protected virtual string Subtitle => null;

    public virtual void Show()
    {
        Visible = true;
        BringToFront();
    }

    public virtual void Hide()
    {
        Visible = false;
        _dragFrom = null;
        // Blurring the fields unsubscribes their text handlers, so typing no longer reaches a
        // hidden window.
        foreach (var field in Controls.OfType<TextFieldControl>())
            field.Blur();
    }

    protected virtual void DrawContent(SpriteBatch sb, GameTime gameTime) { }
    protected virtual void DrawOverlay(SpriteBatch sb, GameTime gameTime) { }
    protected virtual void UpdateContent(GameTime gameTime, bool mouseInside, int wheel) { }

    /// <summary>A click in the window; true when the content used it.</summary>
    protected virtual bool HandleClick() => false;

    /// <summary>A window-local rectangle on the screen.</summary>
    protected Rectangle Translate(Rectangle local)
    {
        var origin = DisplayRectangle.Location;
        // Only the position moves: local (14, 60) on a window at (100, 50) lands at (114, 110).
        return new Rectangle(origin.X + local.X, origin.Y + local.Y, local.Width, local.Height);
    }

    protected TextFieldControl AddField(int x, int y, int width, int maxLength)
    {
        var field = TextFieldControl.Create();
        OrnateWidgets.StyleTextField(field, 12f);
        field.AutoViewSize = false;
        field.X = x;
        field.Y = y;
        field.ViewSize = field.ControlSize = new Point(width, 24);
        field.MaxLength = maxLength;
        Controls.Add(field);
        return field;
    }

    protected void FocusField(TextFieldControl field) => field.Focus();

    protected bool IsFocused(TextFieldControl field) => field.IsFocused;

    /// <summary>Grey hint text in a shown, empty field that is not being typed in.</summary>
    protected void DrawPlaceholder(SpriteBatch sb, TextFieldControl field, string text)
    {
        if (field.Visible && string.IsNullOrEmpty(field.Value) && !field.IsFocused)
        {
            var rect = field.DisplayRectangle;
            // A long placeholder shrinks to stay inside its field.
            PlayerShopUi.DrawText(sb, text, new Vector2(rect.X + 4, rect.Y + 5), Common.ModernHudTheme.TextGray, OrnateDraw.FitSize(text, 11f, rect.Width - 8, 9f), Alpha * 0.8f);
        }
    }

    /// <summary>A thin scrollbar at the right edge of a list's <paramref name="area"/>.</summary>
    protected void DrawScrollBar(SpriteBatch sb, Rectangle area, int first, int visible, int total)
        => OrnateWidgets.Scrollbar(sb, new Rectangle(area.Right - ScrollBarWidth, area.Y, ScrollBarWidth, area.Height), first, visible, total, Alpha);

    private const int ScrollBarWidth = 5;

    public override void Update(GameTime gameTime)
    {
        if (!Visible || Status != GameControlStatus.Ready)
            return;

        base.Update(gameTime);
        var game = MuGame.Instance;
        var rect = DisplayRectangle;
        bool inside = rect.Contains(MousePosition) && !IsCoveredByOtherUi();
        // Sign keeps only the direction, so a change of +120 gives 1, -240 gives -1 and no change
        // gives 0.
        int wheel = Math.Sign(game.UiMouseState.ScrollWheelValue - game.PrevUiMouseState.ScrollWheelValue);
        bool pressed = game.UiMouseState.LeftButton == ButtonState.Pressed && game.PrevUiMouseState.LeftButton == ButtonState.Released;
        bool down = game.UiMouseState.LeftButton == ButtonState.Pressed;

        // Each frame adds only its own mouse step because the new position is stored; releasing
        // the button ends the drag.
        if (_dragFrom is { } from)
        {
            if (down)
            {
                X += MousePosition.X - from.X;
                Y += MousePosition.Y - from.Y;
                _dragFrom = MousePosition;
            }
            else
            {
                _dragFrom = null;
            }
        }

        // Content updates before the click is handled, so HandleClick sees hover flags from this
        // same frame.
        UpdateContent(gameTime, inside, inside ? wheel : 0);
        _closeHovered = CloseBounds.Contains(MousePosition);

        if (pressed && inside)
        {
            // Close comes before content, and a click the content did not use starts a drag only
            // inside the 50-pixel header.
            if (_closeHovered)
                Hide();
            else if (!HandleClick() && MousePosition.Y < rect.Y + HeaderHeight)
                _dragFrom = MousePosition;
        }

        if (inside)
            Scene?.SetMouseInputConsumed();

        // The first window to see the Escape press marks it consumed, so other windows that check
        // the flag in the same frame stay open.
        if (game.Keyboard.IsKeyDown(Keys.Escape) && game.PrevKeyboard.IsKeyUp(Keys.Escape) && Scene?.IsKeyboardEscapeConsumed == false)
        {
            Scene?.ConsumeKeyboardEscape();
            Hide();
        }
    }

    private Rectangle CloseBounds => Translate(new Rectangle(ViewSize.X + CloseLocal.X, CloseLocal.Y, CloseLocal.Width, CloseLocal.Height));

    public override void Draw(GameTime gameTime)
    {
        if (!Visible || Status != GameControlStatus.Ready)
            return;

        var sb = Controllers.GraphicsManager.Instance.Sprite;
        var rect = DisplayRectangle;
        PlayerShopUi.DrawWindow(sb, rect, Alpha);
        PlayerShopUi.DrawHeader(sb, new Rectangle(rect.X, rect.Y, rect.Width, HeaderHeight), Title ?? string.Empty, Subtitle, Alpha);
        PlayerShopUi.DrawCloseButton(sb, CloseBounds, _closeHovered, Alpha);
        DrawContent(sb, gameTime);
        // Children draw over the content, and the overlay comes last.
        base.Draw(gameTime);
        DrawOverlay(sb, gameTime);
    }
}
