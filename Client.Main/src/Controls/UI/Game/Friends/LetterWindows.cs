/*
 * Provides the two letter windows of the messenger. The compose window keeps three text fields
 * capped by FriendManager's lengths and sends through the character service with a random request
 * number. It shows the server's result code as text once FriendManager raises LetterSendResult,
 * moving that work onto the main thread. The read window asks the server for a letter's text while
 * it is still null, passes REPLY to the scene's compose window and confirms DELETE in a dialog.
 */
using Client.Main.Controls.UI.Game.Common;
using Client.Main.Controls.UI.Game.Inventory;
using Client.Main.Core.Client;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Client.Main.Controls.UI.Game.Friends;

/// <summary>Writes a letter: receiver, subject and text; SEND hands it to the server, whose answer shows as the status.</summary>
public sealed class LetterComposeWindow : MessengerWindowBase
{
    private const int Width = 340;
    private const int Height = 300;
    /// <summary>
    /// In window-local coordinates the SEND button ends 14 pixels from the right and 20 from the
    /// bottom; Translate places it on the screen.
    /// </summary>
    private static readonly Rectangle SendLocal = new(Width - 124, Height - 52, 110, 32);

    private readonly FriendManager _friends;
    private readonly TextFieldControl _receiver;
    private readonly TextFieldControl _subject;
    private readonly TextFieldControl _message;
    private bool _sendHovered;
    private string _status;
    private uint _pendingLetter;

    public LetterComposeWindow(FriendManager friends)
        : base(Width, Height)
    {
        _friends = friends;
        Align = ControlAlign.HorizontalCenter | ControlAlign.VerticalCenter;
        _receiver = AddField(90, 70, Width - 104, FriendManager.MaxNameLength);
        _subject = AddField(90, 104, Width - 104, FriendManager.MaxSubjectLength);
        _message = AddField(14, 160, Width - 28, FriendManager.MaxLetterLength);
        // Only Enter in the message field sends the letter.
        _message.EnterKeyPressed += (_, _) => Send();
        // This is removed again in Dispose; otherwise FriendManager's event keeps a reference to
        // the window and calls it after disposal.
        _friends.LetterSendResult += OnSendResult;
    }

    protected override string Title => "WRITE LETTER";

    public void ShowFor(string receiver, string subject)
    {
        _receiver.Value = receiver ?? string.Empty;
        _subject.Value = subject ?? string.Empty;
        _message.Value = string.Empty;
        _status = null;
        Show();
        // Focus goes to the receiver when it is empty and to the message when a receiver was
        // given, as it is for a reply.
        FocusField(_receiver.Value.Length == 0 ? _receiver : _message);
    }

    private void Send()
    {
        // A receiver or message made only of whitespace counts as empty, while the subject may be
        // empty. Only the receiver is trimmed when sent.
        if (_receiver.Value.Trim().Length == 0 || _message.Value.Trim().Length == 0)
        {
            _status = "Enter a receiver and a message.";
            return;
        }

        // Next(1, int.MaxValue) returns 1 up to int.MaxValue - 1 and never 0.
        _pendingLetter = (uint)Random.Shared.Next(1, int.MaxValue);
        _status = "Sending...";
        _ = MuGame.Network.GetCharacterService().SendLetterAsync(_pendingLetter, _receiver.Value.Trim(), _subject.Value, _message.Value);
    }

    /// <summary>
    /// The status change runs on the main thread, where Draw reads it. Code 1 clears the message,
    /// code 2 reports a full box, and any other code is shown as an unknown name.
    /// </summary>
    private void OnSendResult(byte result) => MuGame.ScheduleOnMainThread(() =>
    {
        _status = result switch
        {
            1 => "The letter was sent.",
            2 => "The receiver's letter box is full.",
            _ => "There is no character of that name.",
        };
        if (result == 1)
            _message.Value = string.Empty;
    });

    protected override void UpdateContent(GameTime gameTime, bool mouseInside, int wheel)
        => _sendHovered = Translate(SendLocal).Contains(MousePosition);

    protected override bool HandleClick()
    {
        // Returning false lets the base class start a header drag.
        if (!_sendHovered)
            return false;
        Send();
        return true;
    }

    protected override void DrawContent(SpriteBatch sb, GameTime gameTime)
    {
        PlayerShopUi.DrawText(sb, "To", Translate(new Rectangle(14, 74, 0, 0)).Location.ToVector2(), ModernHudTheme.TextGold, 12f, Alpha);
        PlayerShopUi.DrawText(sb, "Subject", Translate(new Rectangle(14, 108, 0, 0)).Location.ToVector2(), ModernHudTheme.TextGold, 12f, Alpha);
        PlayerShopUi.DrawText(sb, "Message", Translate(new Rectangle(14, 140, 0, 0)).Location.ToVector2(), ModernHudTheme.TextGold, 12f, Alpha);
        // The panels go under the fields, whose own text base.Draw paints later, on top.
        foreach (var field in new[] { _receiver, _subject, _message })
            PlayerShopUi.DrawPanel(sb, field.DisplayRectangle, ModernHudTheme.BgDarkest, Alpha);
        if (_status != null)
            PlayerShopUi.DrawText(sb, _status, Translate(new Rectangle(14, 200, 0, 0)).Location.ToVector2(), ModernHudTheme.TextGray, 12f, Alpha);
        PlayerShopUi.DrawButton(sb, Translate(SendLocal), "SEND", _sendHovered, true, ModernHudTheme.Success, Alpha, 13f);
    }

    public override void Dispose()
    {
        _friends.LetterSendResult -= OnSendResult;
        base.Dispose();
    }
}

/// <summary>Reads a letter (its text is asked of the server when not yet known); REPLY and DELETE act on it.</summary>
public sealed class LetterReadWindow : MessengerWindowBase
{
    private const int Width = 340;
    private const int Height = 320;
    private static readonly Rectangle ReplyLocal = new(14, Height - 52, 100, 32);
    private static readonly Rectangle DeleteLocal = new(Width - 114, Height - 52, 100, 32);

    private readonly FriendManager _friends;
    private LetterEntry _letter;
    private bool _replyHovered;
    private bool _deleteHovered;

    public LetterReadWindow(FriendManager friends)
        : base(Width, Height)
    {
        _friends = friends;
        Align = ControlAlign.HorizontalCenter | ControlAlign.VerticalCenter;
    }

    /// <summary>
    /// The pattern falls back to "LETTER" for a null or empty subject.
    /// </summary>
    protected override string Title => _letter?.Subject is { Length: > 0 } subject ? subject : "LETTER";

    protected override string Subtitle => _letter == null ? null : $"From {_letter.Sender}, {_letter.Timestamp}";

    public void Open(LetterEntry letter)
    {
        _letter = letter;
        // A null message means the text is not yet known; Draw shows "Loading..." until Message is
        // no longer null.
        if (letter.Message == null)
            _ = MuGame.Network.GetCharacterService().SendLetterReadRequestAsync(letter.Index);
        Show();
    }

    protected override void UpdateContent(GameTime gameTime, bool mouseInside, int wheel)
    {
        _replyHovered = Translate(ReplyLocal).Contains(MousePosition);
        _deleteHovered = Translate(DeleteLocal).Contains(MousePosition);
    }

    protected override bool HandleClick()
    {
        if (_letter == null)
            return false;

        // REPLY needs the scene to be a GameScene that has a compose window; otherwise the click
        // is not used.
        if (_replyHovered && Scene is Scenes.GameScene { LetterCompose: { } compose })
        {
            compose.ShowFor(_letter.Sender, "Re: " + _letter.Subject);
            Hide();
            return true;
        }

        if (_deleteHovered)
        {
            // The index is copied so that the confirmation deletes this letter even if another
            // letter is opened before the dialog is answered.
            var index = _letter.Index;
            RequestDialog.Show("Delete this letter?", () =>
            {
                _ = MuGame.Network.GetCharacterService().SendLetterDeleteRequestAsync(index);
                Hide();
            });
            return true;
        }

        return false;
    }

    protected override void DrawContent(SpriteBatch sb, GameTime gameTime)
    {
        var body = Translate(new Rectangle(14, 60, Width - 28, Height - 124));
        PlayerShopUi.DrawPanel(sb, body, ModernHudTheme.BgDarkest, Alpha);
        var text = _letter?.Message ?? "Loading...";
        int y = body.Y + 8;
        foreach (var line in PlayerShopUi.WrapText(text, 12f, body.Width - 16))
        {
            // Lines that would pass the panel's bottom margin are dropped, since the text does not
            // scroll.
            if (y > body.Bottom - 16)
                break;
            PlayerShopUi.DrawText(sb, line, new Vector2(body.X + 8, y), ModernHudTheme.TextWhite, 12f, Alpha);
            y += 17;
        }

        PlayerShopUi.DrawButton(sb, Translate(ReplyLocal), "REPLY", _replyHovered, true, ModernHudTheme.Accent, Alpha, 13f);
        PlayerShopUi.DrawButton(sb, Translate(DeleteLocal), "DELETE", _deleteHovered, true, ModernHudTheme.Danger, Alpha, 13f);
    }
}
