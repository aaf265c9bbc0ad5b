/*
 * Shows a fixed-size login window with two text fields and a CONNECT button. Enter in the account
 * field moves focus to the password field. Enter there, or a CONNECT click, raises one
 * LoginRequested carrying the trimmed account and the untrimmed password. The owner answers
 * through Status, IsError and Busy. The fields are child controls, while their frames, labels and
 * status line are painted in DrawContent from the same layout constants.
 */
using Client.Main.Controls.UI.Ornate;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Client.Main.Controls.UI.Login;

/// <summary>The login form: account, password and CONNECT, with a status line for refusals and errors.</summary>
public sealed class LoginWindow : OrnateWindowControl
{
    private const int WindowWidth = 380;
    private const int WindowHeight = 330;
    private const int FieldX = 28;
    private const int FieldHeight = 38;

    private readonly TextFieldControl _account;
    private readonly TextFieldControl _password;
    /// <summary>
    /// Centred horizontally: with a 182-wide button in a 380-wide window, X = (380 - 182) / 2 = 99.
    /// </summary>
    private readonly OrnateButtonControl _connect = new("CONNECT", OrnateButtonStyle.Primary, new Point(182, 46)) { X = (WindowWidth - 182) / 2, Y = 262 };

    public LoginWindow()
        : base(new Point(WindowWidth, WindowHeight))
    {
        Title = "LOGIN";
        // The two fields are 80 apart vertically; AddField places each one a pixel below the frame
        // row it is given.
        _account = AddField(96, masked: false);
        _password = AddField(176, masked: true);
        _account.EnterKeyPressed += (_, _) => _password.Focus();
        _password.EnterKeyPressed += (_, _) => RequestLogin();
        _connect.Clicked += (_, _) => RequestLogin();
        Controls.Add(_connect);
    }

    /// <summary>Raised with the account and password when CONNECT is chosen.</summary>
    public event EventHandler<(string Account, string Password)> LoginRequested;

    /// <summary>The line under the fields; <see cref="IsError"/> draws it in red.</summary>
    public string Status { get; set; }
    public bool IsError { get; set; }

    /// <summary>While busy, CONNECT is disabled.</summary>
    public bool Busy
    {
        // Busy keeps no value of its own: it is the button's Enabled flag inverted, so setting
        // either one changes the other.
        get => !_connect.Enabled;
        set => _connect.Enabled = !value;
    }

    public void FocusAccount() => _account.Focus();

    private TextFieldControl AddField(int y, bool masked)
    {
        var field = TextFieldControl.Create();
        OrnateWidgets.StyleTextField(field, 14f);
        field.Masked = masked;
        field.MaxLength = 10;
        field.AutoViewSize = false;
        field.X = FieldX + 10;
        field.Y = y + 1;
        // Width 380 - 28 * 2 - 20 = 304 and height 36 keep the field inside its frame from
        // FieldBounds, which is 324 by 38, leaving 10 pixels at each side and one at top and
        // bottom.
        field.ViewSize = field.ControlSize = new Point(WindowWidth - FieldX * 2 - 20, FieldHeight - 2);
        Controls.Add(field);
        return field;
    }

    /// <summary>
    /// Derived from the field's own Y so the frame follows the field: the account field at Y 97
    /// gets a frame starting at 96.
    /// </summary>
    private Rectangle FieldBounds(TextFieldControl field) => At(FieldX, field.Y - 1, WindowWidth - FieldX * 2, FieldHeight);

    private void RequestLogin()
    {
        // Enter in the password field also lands here, and it is not blocked by the disabled
        // button, so this Busy check is what stops a second request while one is pending.
        if (!Busy)
            LoginRequested?.Invoke(this, (_account.Value.Trim(), _password.Value));
    }

    /// <summary>
    /// The window exposes no hit regions of its own, so OnActivate has nothing to handle; the
    /// fields and the button take their own input.
    /// </summary>
    protected override int HitTest(Point position) => HitNone;

    protected override void OnActivate(int hit)
    {
    }

    protected override void DrawContent(SpriteBatch sb, float alpha)
    {
        OrnateWidgets.SectionHeader(sb, At(24, 60, WindowWidth - 48, 30), "Account", alpha);
        OrnateWidgets.InputFrame(sb, FieldBounds(_account), _account.IsFocused, false, alpha);
        OrnateWidgets.SectionHeader(sb, At(24, 140, WindowWidth - 48, 30), "Password", alpha);
        OrnateWidgets.InputFrame(sb, FieldBounds(_password), _password.IsFocused, false, alpha);

        // The status line is drawn only when Status has text; IsError only picks the colour.
        if (!string.IsNullOrEmpty(Status))
            OrnateDraw.TextCentered(sb, Status, At(20, 224, WindowWidth - 40, 30), 13f, IsError ? OrnateStyle.Danger : OrnateStyle.TextMuted, alpha);
    }
}
