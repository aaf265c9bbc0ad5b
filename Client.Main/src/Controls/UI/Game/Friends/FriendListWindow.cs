/*
 * Shows a two-tab messenger window over a FriendManager: a friend list with an add-by-name field,
 * a letter box, an online-state pill, and a row of three action buttons that change with the tab
 * and selection. Each frame UpdateContent works out from the mouse position which tab, visible
 * row, action button, ADD button or pill is hovered, and clamps the scroll. HandleClick acts only
 * on that stored hover state, so it relies on an update pass having run first. The window keeps no
 * copy of the lists and calls GetFriends or GetLetters whenever it needs them. Network actions go
 * through the character service and do nothing when no service is available.
 */
using System;
using System.Collections.Generic;
using Client.Main.Controllers;
using Client.Main.Controls.UI.Game.Common;
using Client.Main.Controls.UI.Game.Inventory;
using Client.Main.Core.Client;
using Client.Main.Models;
using Client.Main.Networking.Services;
using Client.Main.Scenes;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Client.Main.Controls.UI.Game.Friends;

/// <summary>
/// The friend & mail window.
///
/// Two tabs over one layout: FRIENDS, and LETTERS — the ingame letter box.
/// An OFFLINE / ONLINE pill toggles the own online state. The friends tab has an ADD button
/// and offers CHAT, LETTER and DELETE; the letters tab offers READ, WRITE and DELETE.
/// </summary>
public sealed class FriendListWindow : MessengerWindowBase
{
    private const int Width = 300;
    private static readonly string[] TabNames = { "FRIENDS", "LETTERS" };
    private const int TabY = 56;
    private const int TabHeight = 24;
    private const int ListY = 88;
    private const int RowHeight = 20;
    private const int VisibleRows = 12;
    /// <summary>
    /// One header row plus twelve rows of 20 px fills exactly 260 px, so RowHeight, VisibleRows and
    /// ListHeight must be changed together.
    /// </summary>
    private const int ListHeight = 260;
    private const int InputY = ListY + ListHeight + 8;     // 356
    private const int ButtonY = InputY + 32;               // 388
    private const int Height = ButtonY + 46;               // 434

    /// <summary>
    /// Sits 14 px in from each side of the 300 px window, so it ends at x 286, where the tabs also
    /// end.
    /// </summary>
    private static readonly Rectangle ListLocal = new(14, ListY, 272, ListHeight);
    private static readonly Rectangle OnlineLocal = new(16, 17, 56, 16);
    private static readonly Rectangle AddLocal = new(216, InputY, 70, 24);

    private readonly FriendManager _friends;
    private readonly TextFieldControl _nameField;

    /// <summary>
    /// Selects which list is shown, which buttons GetButtons builds and whether the name field and
    /// ADD button are active; resetting it also needs _scroll reset to 0.
    /// </summary>
    private Tab _tab = Tab.Friends;
    /// <summary>
    /// Absolute index of the first visible row, kept between 0 and RowCount - VisibleRows by
    /// UpdateContent.
    /// </summary>
    private int _scroll;
    /// <summary>
    /// Selection is stored by friend name and letter Index, not by row position, and is resolved
    /// again on every use through SelectedFriend and SelectedLetter.
    /// </summary>
    private string? _selectedFriend;
    private int? _selectedLetter;

    private bool _addHovered;
    private bool _onlineHovered;
    /// <summary>
    /// These hover fields hold -1 when nothing is hovered; UpdateContent recomputes all of them
    /// each frame.
    /// </summary>
    private int _hoveredTab = -1;
    private int _hoveredRow = -1;
    private int _hoveredButton = -1;

    public FriendListWindow(FriendManager friends)
        : base(Width, Height)
    {
        _friends = friends;
        Align = ControlAlign.Right | ControlAlign.VerticalCenter;
        Margin = new Margin { Right = 320 };

        _nameField = AddField(14, InputY, width: 194, maxLength: 10);
        // Pressing Enter queues AddFriend on the main thread, so it follows the same path as
        // clicking ADD.
        _nameField.EnterKeyPressed += (_, _) =>
            MuGame.ScheduleOnMainThread(
                AddFriend,
                MainThreadDispatcher.WorkPriority.Normal,
                null);
    }

    protected override string Title => "FRIENDS";
    /// <summary>
    /// Letters tab example: 3 letters with MaxLetters 50 reads "Letters 3 / 50"; friends tab
    /// example: 2 of 5 friends online reads "2 / 5 online".
    /// </summary>
    protected override string Subtitle =>
        _tab == Tab.Mail
            ? $"Letters {_friends.GetLetters().Count} / {_friends.MaxLetters}"
            : $"{CountOnline()} / {_friends.GetFriends().Count} online";

    private int CountOnline()
    {
        var n = 0;
        foreach (var friend in _friends.GetFriends())
            if (friend.IsOnline) n++;

        return n;
    }

    private enum Tab
    {
        Friends,
        Mail,
    }

    /// <summary>
    /// Switches to the letter tab at the top of the list before showing the window; any earlier
    /// letter selection is kept.
    /// </summary>
    public void ShowLetters()
    {
        _tab = Tab.Mail;
        _scroll = 0;
        Show();
    }

    // ------------------------------------------------------------------ layout

    private static Rectangle TabLocal(int index)
    {
        // (300 - 28 - 4) / 2 = 134, so tab 0 spans x 14–148 and tab 1 spans x 152–286 with a 4 px
        // gap.
        const int TabWidth = (Width - 28 - 4) / 2;
        return new Rectangle(14 + (index * (TabWidth + 4)), TabY, TabWidth, TabHeight);
    }

    private static Rectangle ButtonLocal(int index, int count)
    {
        const int Margin = 14, gap = 6;
        // For three buttons: (300 - 28 - 12) / 3 = 86, placing them at x 14, 106 and 198; integer
        // division leaves the last one ending at 284. count must be at least 1.
        var width = (Width - (Margin * 2) - ((count - 1) * gap)) / count;
        return new Rectangle(Margin + (index * (width + gap)), ButtonY, width, 32);
    }

    /// <summary>
    /// Visible index 0 starts one row below ListY (y 108), because the first 20 px of the list hold
    /// the column header.
    /// </summary>
    private static Rectangle RowLocal(int visibleIndex) => new(
        ListLocal.X + 1, ListLocal.Y + RowHeight + (visibleIndex * RowHeight),
        ListLocal.Width - 2, RowHeight);

    private int RowCount => _tab == Tab.Friends ? _friends.GetFriends().Count : _friends.GetLetters().Count;

    /// <summary>Whatever the action column offers for the current tab and selection.</summary>
    private readonly record struct ButtonSpec(string Text, bool Enabled, Color Accent, Action OnClick);

    /// <summary>
    /// The list is rebuilt on every call, and each lambda captures the selection found at that
    /// moment. The null-forgiving operators depend on Enabled being false whenever the selection is
    /// null, because HandleClick invokes only enabled buttons. CHAT additionally needs the friend
    /// to be online. WRITE is always enabled and opens the compose window with no receiver.
    /// </summary>
    private List<ButtonSpec> GetButtons()
    {
        if (_tab == Tab.Friends)
        {
            var friend = SelectedFriend;
            return new List<ButtonSpec>
            {
                new("CHAT", friend?.IsOnline == true, ModernHudTheme.Accent, () => OpenChat(friend!)),
                new("LETTER", friend != null, ModernHudTheme.Accent, () => ComposeTo(friend!.Name)),
                new("DELETE", friend != null, ModernHudTheme.Danger, () => ConfirmDelete(friend!))
            };
        }

        var letter = SelectedLetter;
        return new List<ButtonSpec>
        {
            new("READ", letter != null, ModernHudTheme.Accent, () => OpenLetter(letter!)),
            new("WRITE", true, ModernHudTheme.Success, () => ComposeTo(string.Empty)),
            new("DELETE", letter != null, ModernHudTheme.Danger, () => ConfirmDeleteLetter(letter!))
        };
    }

    /// <summary>
    /// Returns null when the stored name is no longer in the list, so a friend removed elsewhere
    /// disables CHAT, LETTER and DELETE without the field being cleared.
    /// </summary>
    private FriendEntry? SelectedFriend
    {
        get
        {
            if (_selectedFriend == null)
                return null;
            foreach (var entry in _friends.GetFriends())
                if (entry.Name == _selectedFriend)
                    return entry;

            return null;
        }
    }

    private LetterEntry? SelectedLetter
    {
        get
        {
            if (_selectedLetter == null)
                return null;
            foreach (var entry in _friends.GetLetters())
                if (entry.Index == _selectedLetter)
                    return entry;

            return null;
        }
    }

    /// <summary>
    /// Null when there is no network object; every action method checks for this and then silently
    /// does nothing.
    /// </summary>
    private static CharacterService? Service => MuGame.Network?.GetCharacterService();

    // ------------------------------------------------------------------ actions

    private void AddFriend()
    {
        var name = _nameField.Value.Trim();
        if (name.Length == 0)
            return;

        if (_friends.IsFriend(name))
        {
            RequestDialog.ShowInfo($"{name} is already on your friend list.");
            return;
        }

        var service = Service;
        if (service != null)
        {
            _ = service.SendFriendAddRequestAsync(name);
            _nameField.Value = string.Empty;
        }
    }

    /// <summary>
    /// The local state flips right after the request is sent, without waiting for a reply; with no
    /// service neither the request nor the local state changes.
    /// </summary>
    private void ToggleOnline()
    {
        var next = !_friends.IsOnline;
        var service = Service;
        if (service != null)
        {
            _ = service.SendSetFriendOnlineStateAsync(next);
            _friends.SetOwnOnlineState(next);
        }
    }

    private static void OpenChat(FriendEntry friend)
    {
        var service = Service;
        if (service != null)
            _ = service.SendChatRoomCreateRequestAsync(friend.Name);
    }

    /// <summary>
    /// Does nothing unless the window belongs to a GameScene that has a compose window.
    /// </summary>
    private void ComposeTo(string receiver)
    {
        if (Scene is GameScene gameScene && gameScene.LetterCompose != null)
            gameScene.LetterCompose.ShowFor(receiver, string.Empty);
    }

    private void OpenLetter(LetterEntry letter)
    {
        if (Scene is GameScene gameScene && gameScene.LetterRead != null)
            gameScene.LetterRead.Open(letter);
    }

    /// <summary>
    /// The delete request goes out only after the dialog is confirmed; the local list is not
    /// changed here.
    /// </summary>
    private void ConfirmDelete(FriendEntry friend)
    {
        RequestDialog.Show(
            $"Remove {friend.Name} from your friend list?",
            () =>
            {
                var service = Service;
                if (service != null)
                    _ = service.SendFriendDeleteAsync(friend.Name);
            });
    }

    /// <summary>
    /// Same confirm-then-send pattern as ConfirmDelete, keyed by the letter's Index rather than by
    /// its position in the list.
    /// </summary>
    private static void ConfirmDeleteLetter(LetterEntry letter)
    {
        RequestDialog.Show(
            $"Delete the letter \"{letter.Subject}\" from {letter.Sender}?",
            () =>
            {
                var service = Service;
                if (service != null)
                    _ = service.SendLetterDeleteRequestAsync(letter.Index);
            });
    }

    // ------------------------------------------------------------------ update

    protected override void UpdateContent(GameTime gameTime, bool mouseInside, int wheel)
    {
        // The name field is hidden on the letters tab, so it cannot be typed into there.
        _nameField.Visible = _tab == Tab.Friends;

        var rowCount = RowCount;
        // Only the sign of the wheel delta is used, so each event moves 3 rows; a positive delta
        // scrolls toward the top.
        if (wheel != 0 && Translate(ListLocal).Contains(MousePosition))
            _scroll -= System.Math.Sign(wheel) * 3;

        // Also runs when the wheel is idle, which pulls _scroll back if the list shrank. Example:
        // 15 rows gives a maximum of 3; 5 rows gives 0.
        _scroll = System.Math.Clamp(_scroll, 0, System.Math.Max(0, rowCount - VisibleRows));

        _hoveredTab = -1;
        for (var i = 0; i < TabNames.Length; i++)
            if (Translate(TabLocal(i)).Contains(MousePosition))
                _hoveredTab = i;

        _hoveredRow = -1;
        // The stored hover index is absolute (_scroll + i), which lets HandleClick index the full
        // list directly.
        for (var i = 0; i < VisibleRows && _scroll + i < rowCount; i++)
            if (Translate(RowLocal(i)).Contains(MousePosition))
                _hoveredRow = _scroll + i;

        var buttons = GetButtons();
        _hoveredButton = -1;
        for (var i = 0; i < buttons.Count; i++)
            if (Translate(ButtonLocal(i, buttons.Count)).Contains(MousePosition))
                _hoveredButton = i;

        _addHovered = _tab == Tab.Friends && Translate(AddLocal).Contains(MousePosition);
        _onlineHovered = Translate(OnlineLocal).Contains(MousePosition);
    }

    /// <summary>
    /// Checked in a fixed priority order: pill, tab, ADD, row, action button. A return of true
    /// means the click was consumed; clicks on disabled action buttons fall through to false.
    /// </summary>
    protected override bool HandleClick()
    {
        if (_onlineHovered)
        {
            ToggleOnline();
            return true;
        }

        if (_hoveredTab >= 0)
        {
            // The cast depends on TabNames having the same order as the Tab enum.
            _tab = (Tab)_hoveredTab;
            _scroll = 0;
            return true;
        }

        if (_addHovered)
        {
            AddFriend();
            return true;
        }

        if (_hoveredRow >= 0)
        {
            if (_tab == Tab.Friends)
            {
                var friend = _friends.GetFriends()[_hoveredRow];
                _selectedFriend = friend.Name;
            }
            else
            {
                var letter = _friends.GetLetters()[_hoveredRow];
                // Clicking a letter that is already selected opens it, so the first click selects
                // and a second click reads.
                if (_selectedLetter == letter.Index)
                    OpenLetter(letter);

                _selectedLetter = letter.Index;
            }

            return true;
        }

        var buttons = GetButtons();
        if (_hoveredButton >= 0 && buttons[_hoveredButton].Enabled)
        {
            buttons[_hoveredButton].OnClick();
            return true;
        }

        return false;
    }

    // ------------------------------------------------------------------ draw

    protected override void DrawContent(SpriteBatch sb, GameTime gameTime)
    {
        var pixel = GraphicsManager.Instance.Pixel;

        // OFFLINE / ONLINE pill.
        PlayerShopUi.DrawPill(
            sb,
            Translate(OnlineLocal),
            _friends.IsOnline ? "ONLINE" : "OFFLINE",
            _friends.IsOnline ? ModernHudTheme.Success : ModernHudTheme.TextGray,
            Alpha);

        for (var i = 0; i < TabNames.Length; i++)
        {
            var selected = _tab == (Tab)i;
            // On the letters tab the unread count is appended, e.g. "LETTERS (2)"; nothing is
            // added when there are no unread letters.
            var label = i == 1 && _friends.UnreadLetterCount > 0
                ? $"{TabNames[i]} ({_friends.UnreadLetterCount})"
                : TabNames[i];
            PlayerShopUi.DrawButton(
                sb,
                Translate(TabLocal(i)),
                label,
                _hoveredTab == i || selected,
                enabled: true,
                selected ? ModernHudTheme.AccentBright : ModernHudTheme.Accent,
                Alpha,
                textSize: 12f);
        }

        // List panel.
        var list = Translate(ListLocal);
        PlayerShopUi.DrawPanel(sb, list, ModernHudTheme.BgDarkest, Alpha);

        // This strip is the same height as the row slot that RowLocal skips, and column titles are
        // written into it.
        var header = new Rectangle(list.X + 1, list.Y + 1, list.Width - 2, RowHeight - 1);
        sb.Draw(pixel, header, ModernHudTheme.BgMid * Alpha);

        if (_tab == Tab.Friends)
            DrawFriends(sb, list, header);
        else
            DrawLetters(sb, list, header);

        // Scrollbar.
        DrawScrollBar(
            sb,
            new Rectangle(list.X, list.Y + RowHeight, list.Width, ListHeight - RowHeight),
            _scroll,
            VisibleRows,
            RowCount);

        // ADD is only drawn as enabled while the trimmed name is non-empty; a click on it still
        // reaches AddFriend, which returns early on empty input.
        if (_tab == Tab.Friends)
            PlayerShopUi.DrawButton(
                sb,
                Translate(AddLocal),
                "ADD",
                _addHovered,
                enabled: _nameField.Value.Trim().Length > 0,
                ModernHudTheme.Success,
                Alpha,
                textSize: 12f);

        var buttons = GetButtons();
        for (var i = 0; i < buttons.Count; i++)
        {
            var button = buttons[i];
            PlayerShopUi.DrawButton(
                sb,
                Translate(ButtonLocal(i, buttons.Count)),
                button.Text,
                _hoveredButton == i,
                button.Enabled,
                button.Accent,
                Alpha,
                textSize: 13f);
        }
    }

    /// <summary>
    /// Selection takes precedence over hover, which takes precedence over the stripe on odd rows.
    /// The index is absolute, so stripes stay with their rows while scrolling.
    /// </summary>
    private void DrawRowBackground(SpriteBatch sb, Rectangle row, int index, bool selected)
    {
        var pixel = GraphicsManager.Instance.Pixel;
        if (selected)
            sb.Draw(pixel, row, ModernHudTheme.Accent * 0.35f * Alpha);
        else if (_hoveredRow == index)
            sb.Draw(pixel, row, Color.White * 0.06f * Alpha);
        else if (index % 2 == 1)
            sb.Draw(pixel, row, Color.White * 0.025f * Alpha);
    }

    private void DrawFriends(SpriteBatch sb, Rectangle list, Rectangle header)
    {
        var left = list.X + 10;
        var statusX = list.Right - 90;
        PlayerShopUi.DrawText(sb, "Name", new Vector2(left, header.Y + 3), ModernHudTheme.TextGold, 11f, Alpha);
        PlayerShopUi.DrawText(sb, "Server", new Vector2(statusX, header.Y + 3), ModernHudTheme.TextGold, 11f, Alpha);

        var friends = _friends.GetFriends();
        if (friends.Count == 0)
        {
            // An empty list shows "Loading..." until the manager reports IsInitialized, and only
            // then the empty-list message.
            PlayerShopUi.DrawTextCentered(
                sb,
                _friends.IsInitialized ? "Your friend list is empty." : "Loading...",
                new Rectangle(list.X, list.Y + (list.Height / 2) - 8, list.Width, 16),
                ModernHudTheme.TextGray,
                12f,
                Alpha);

            return;
        }

        for (var i = 0; i < VisibleRows && _scroll + i < friends.Count; i++)
        {
            var friend = friends[_scroll + i];
            var row = Translate(RowLocal(i));
            DrawRowBackground(sb, row, _scroll + i, friend.Name == _selectedFriend);

            // online dot
            var dot = new Rectangle(row.X + 4, row.Y + (RowHeight / 2) - 3, 6, 6);
            sb.Draw(GraphicsManager.Instance.Pixel, dot, (friend.IsOnline ? ModernHudTheme.Success : ModernHudTheme.TextGray * 0.5f) * Alpha);

            PlayerShopUi.DrawText(
                sb,
                friend.Name,
                new Vector2(left + 6, row.Y + 3),
                friend.IsOnline ? ModernHudTheme.TextWhite : ModernHudTheme.TextGray * 0.8f,
                12f,
                Alpha);

            // ServerId is shown one-based, so ServerId 0 appears as "Server 1".
            PlayerShopUi.DrawText(
                sb,
                friend.IsOnline ? $"Server {friend.ServerId + 1}" : "Offline",
                new Vector2(statusX, row.Y + 3),
                friend.IsOnline ? ModernHudTheme.Success : ModernHudTheme.TextGray * 0.7f,
                11f,
                Alpha);
        }
    }

    private void DrawLetters(SpriteBatch sb, Rectangle list, Rectangle header)
    {
        var left = list.X + 10;
        var subjectX = list.X + 100;
        PlayerShopUi.DrawText(sb, "From", new Vector2(left, header.Y + 3), ModernHudTheme.TextGold, 11f, Alpha);
        PlayerShopUi.DrawText(sb, "Subject", new Vector2(subjectX, header.Y + 3), ModernHudTheme.TextGold, 11f, Alpha);

        var letters = _friends.GetLetters();
        if (letters.Count == 0)
        {
            PlayerShopUi.DrawTextCentered(
                sb,
                "Your letter box is empty.",
                new Rectangle(list.X, list.Y + (list.Height / 2) - 8, list.Width, 16),
                ModernHudTheme.TextGray,
                12f,
                Alpha);

            return;
        }

        for (var i = 0; i < VisibleRows && _scroll + i < letters.Count; i++)
        {
            var letter = letters[_scroll + i];
            var row = Translate(RowLocal(i));
            DrawRowBackground(sb, row, _scroll + i, letter.Index == _selectedLetter);

            // Unread letters get white text and a gold dot in the same place where the friend tab
            // draws the online dot.
            var color = letter.IsRead ? ModernHudTheme.TextGray : ModernHudTheme.TextWhite;
            if (!letter.IsRead)
                sb.Draw(GraphicsManager.Instance.Pixel, new Rectangle(row.X + 4, row.Y + (RowHeight / 2) - 3, 6, 6), ModernHudTheme.TextGold * Alpha);

            PlayerShopUi.DrawText(
                sb,
                PlayerShopUi.Ellipsize(letter.Sender, 12f, subjectX - left - 12),
                new Vector2(left + 6, row.Y + 3),
                color,
                12f,
                Alpha);

            PlayerShopUi.DrawText(
                sb,
                PlayerShopUi.Ellipsize(letter.Subject, 12f, row.Right - subjectX - 8),
                new Vector2(subjectX, row.Y + 3),
                color,
                12f,
                Alpha);
        }
    }

    /// <summary>
    /// The hint text appears in the name field.
    /// </summary>
    protected override void DrawOverlay(SpriteBatch sb, GameTime gameTime) =>
        DrawPlaceholder(sb, _nameField, "Character name to add");
}
