/*
 * Provides a single-line input that takes characters from the game window's text input event while
 * it holds the scene's focus. A fresh left click inside the field focuses it and subscribes the
 * handler; a click outside blurs it and unsubscribes. Only one text field receives text, because
 * focusing one first blurs the previous focused text field. Value trims input to MaxLength and
 * raises ValueChanged only on a real change. Draw shows the text, masked if asked, with a blinking
 * caret, cutting characters from the front until it fits.
 */
using Client.Main.Controllers;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Client.Main.Controls
{
    /// <summary>How a text field paints its box.</summary>
    public enum TextFieldSkin
    {
        /// <summary>A dark box with a border.</summary>
        Boxed,
        /// <summary>No box of its own; the window draws the frame around it.</summary>
        Flat,
    }

    /// <summary>
    /// A one-line text input: a click focuses it, typed characters are added, Backspace removes
    /// the last one, Enter raises <see cref="EnterKeyPressed"/>. One field of a scene has the focus.
    /// </summary>
    public class TextFieldControl : UIControl
    {
        private string _value = string.Empty;
        private float _caretTime;

        public TextFieldControl()
        {
            Interactive = true;
            BackgroundColor = new Color(0, 0, 0, 160);
            BorderColor = new Color(120, 100, 70);
            BorderThickness = 1;
            ViewSize = ControlSize = new Point(200, 28);
        }

        public static TextFieldControl Create() => new();

        public string Value
        {
            get => _value;
            set
            {
                // Null becomes empty, and an over-long value is cut before the comparison: with
                // MaxLength 4, setting "abcdef" stores "abcd", and nothing is raised if that was
                // already the value.
                value ??= string.Empty;
                if (MaxLength > 0 && value.Length > MaxLength)
                    value = value[..MaxLength];
                if (_value == value)
                    return;
                _value = value;
                ValueChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>The most characters the field takes; 0 for no limit.</summary>
        public int MaxLength { get; set; }

        /// <summary>Shows each character as '*' (passwords).</summary>
        public bool Masked { get; set; }

        public float FontSize { get; set; } = 14f;
        public Color TextColor { get; set; } = Color.White;
        public TextFieldSkin Skin { get; set; } = TextFieldSkin.Boxed;

        public bool IsFocused => Scene?.FocusControl == this;

        public event EventHandler ValueChanged;
        public event EventHandler EnterKeyPressed;

        public void Focus()
        {
            // The handler is subscribed only when focus really changes, so repeated clicks never
            // add it twice.
            if (Scene is { } scene && scene.FocusControl != this)
            {
                (scene.FocusControl as TextFieldControl)?.Blur();
                scene.FocusControl = this;
                MuGame.Instance.Window.TextInput += OnTextInput;
            }
        }

        public void Blur()
        {
            if (Scene is { } scene && scene.FocusControl == this)
            {
                scene.FocusControl = null;
                MuGame.Instance.Window.TextInput -= OnTextInput;
            }
        }

        private void OnTextInput(object sender, TextInputEventArgs e)
        {
            // A field that is hidden but still holds the focus ignores typing.
            if (!IsFocused || !Visible)
                return;

            switch (e.Character)
            {
                // Backspace arrives as a text character; on an empty value it does nothing.
                case '\b':
                    if (_value.Length > 0)
                        Value = _value[..^1];
                    break;
                case '\r':
                case '\n':
                    EnterKeyPressed?.Invoke(this, EventArgs.Empty);
                    break;
                default:
                    // Characters the UI font has no glyph for are dropped; with no font loaded the
                    // null compares unequal to false, so every non-control character is let
                    // through.
                    if (!char.IsControl(e.Character) && GraphicsManager.Instance.Font?.Characters.Contains(e.Character) != false)
                        Value = _value + e.Character;
                    break;
            }
        }

        public override void Update(GameTime gameTime)
        {
            base.Update(gameTime);
            _caretTime += (float)gameTime.ElapsedGameTime.TotalSeconds;

            var mouse = MuGame.Instance.UiMouseState;
            // Only the press edge counts: the button is down this frame and was up the last one.
            if (Visible && mouse.LeftButton == ButtonState.Pressed && MuGame.Instance.PrevUiMouseState.LeftButton == ButtonState.Released)
            {
                if (DisplayRectangle.Contains(mouse.Position))
                    Focus();
                else if (IsFocused)
                    Blur();
            }
        }

        public override void Draw(GameTime gameTime)
        {
            if (!Visible || Status != GameControlStatus.Ready)
                return;

            if (Skin == TextFieldSkin.Boxed)
                DrawBackground();

            var font = GraphicsManager.GetUiFont(FontSize, out float scale);
            if (font == null)
                return;

            var rect = DisplayRectangle;
            string shown = Masked ? new string('*', _value.Length) : _value;
            // The caret blinks twice a second: at 1.3 s, (int)(2.6) is 2, which is even, so the
            // caret shows; at 1.7 s it is 3, which is odd, so it is hidden.
            if (IsFocused && (int)(_caretTime * 2) % 2 == 0)
                shown += "|";

            // Long text keeps its end in view.
            while (shown.Length > 0 && font.MeasureString(shown).X * scale > rect.Width - 8)
                shown = shown[1..];

            // The height of "A" centres the line vertically; the 4-pixel left inset matches half
            // of the 8 pixels subtracted from the width in the fitting loop.
            var size = font.MeasureString("A") * scale;
            var position = new Vector2(rect.X + 4, rect.Y + (rect.Height - size.Y) / 2f);
            GraphicsManager.Instance.Sprite.DrawString(font, shown, position, TextColor * Alpha, 0f, Vector2.Zero, scale, SpriteEffects.None, 0f);
        }

        public override void Dispose()
        {
            // Blurring unsubscribes from the window event, which would otherwise keep a reference
            // to the disposed field and keep calling it.
            Blur();
            base.Dispose();
        }
    }
}
