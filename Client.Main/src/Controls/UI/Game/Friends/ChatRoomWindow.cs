/*
 * Mirrors one chat-room session in a window: session events are queued onto the main thread and
 * appended to a bounded message history, which is re-wrapped into display lines and drawn
 * bottom-up from a scroll offset. Trimmed text from the compose field goes out through the session
 * on Enter or the SEND button, and a failed send adds a red notice. INVITE toggles a dropdown of
 * online friends not yet in the room; picking one sends an invitation through the character
 * service under a random request id, and the friend manager's result for that id is logged. The
 * first Hide detaches the handlers, leaves the session and queues removal and disposal.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Client.Main.Controllers;
using Client.Main.Controls;
using Client.Main.Controls.UI.Game.Common;
using Client.Main.Controls.UI.Game.Inventory;
using Client.Main.Core.Client;
using Client.Main.Models;
using Client.Main.Networking;
using Client.Main.Networking.Services;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Client.Main.Controls.UI.Game.Friends
{
    /// <summary>
    /// Mini chat: the participant list, the message log and the compose line.
    /// The chat runs over the chat-room's own session
    /// (<see cref="ChatRoomSession"/>); inviting a character routes through
    /// the classic game session.
    /// </summary>
    public sealed class ChatRoomWindow : MessengerWindowBase
    {
        private const int Width = 320;
        private const int LogY = 56;
        private const int LogHeight = 230;
        /// <summary>
        /// Layout is derived from the log box: InputY = 56 + 230 + 8 = 294, so Height = 294 + 38 =
        /// 332.
        /// </summary>
        private const int InputY = LogY + LogHeight + 8;
        private const int Height = InputY + 38;
        private const float TextSize = 12f;
        private const int LineHeight = 17;
        /// <summary>
        /// Caps stored messages, not wrapped lines, so one long message may still take several
        /// lines.
        /// </summary>
        private const int MaxHistory = 200;
        private const int PickerRowHeight = 20;

        /// <summary>
        /// Rectangles are window-local; Translate converts them to screen space for drawing and hit
        /// tests.
        /// </summary>
        private static readonly Rectangle LogLocal = new(14, LogY, 292, LogHeight);
        private static readonly Rectangle SendLocal = new(242, InputY, 64, 24);
        private static readonly Rectangle InviteLocal = new(220, 14, 60, 18);

        private readonly ChatRoomSession _session;
        private readonly string _ownName;
        private readonly TextFieldControl _input;
        private readonly List<(string Sender, string Text, Color Color)> _messages = [];
        /// <summary>
        /// Derived from _messages and rebuilt in full on every added line.
        /// </summary>
        private List<(string Text, Color Color)> _lines = [];
        /// <summary>
        /// Number of wrapped lines hidden below the view; 0 keeps the newest line at the bottom.
        /// </summary>
        private int _scrollFromBottom;
        private bool _sendHovered;
        private bool _inviteHovered;
        private bool _pickerOpen;
        private int _hoveredPick = -1;
        private readonly List<string> _pickable = [];
        /// <summary>
        /// Maps each invitation request id to the invited name, so results for requests this window
        /// did not send are ignored.
        /// </summary>
        private readonly Dictionary<uint, string> _pendingInvites = new();
        private static readonly Random InviteIds = new();
        /// <summary>
        /// Keeps the cleanup in Hide from running more than once.
        /// </summary>
        private bool _closing;

        /// <summary>
        /// Re-read on each access and may be null when there is no network object.
        /// </summary>
        private FriendManager? Friends => MuGame.Network?.GetFriendManager();

        public ChatRoomWindow(ChatRoomSession session, string ownName)
            : base(Width, Height)
        {
            _session = session;
            _ownName = ownName;
            Align = ControlAlign.HorizontalCenter | ControlAlign.VerticalCenter;

            _input = AddField(14, InputY, 222, 60);
            // Enter goes through the main-thread queue, the same path the session callbacks use
            // before touching the log.
            _input.EnterKeyPressed += (_, _) => MuGame.ScheduleOnMainThread(SendInput);

            _session.MessageReceived += OnMessage;
            _session.ClientChanged += OnClientChanged;
            _session.Disconnected += OnDisconnected;
            if (Friends != null)
            {
                Friends.ChatInvitationResult += OnInvitationResult;
            }

            // An empty sender marks a status line, drawn without a "name: " prefix.
            AddLine(string.Empty, $"Connecting to the chat with {session.FriendName}...", ModernHudTheme.TextGray);
        }

        public ushort RoomId => _session.RoomId;

        protected override string Title => "CHAT";

        protected override string Subtitle
        {
            get
            {
                // Example: clients "Me", "Ann", "Bo" with own name "Me" give "Ann, Bo"; with no
                // other participant the friend's name is shown.
                IReadOnlyList<string> clients = _session.GetClientNames();
                List<string> others = [];
                foreach (string name in clients)
                {
                    if (name != _ownName)
                    {
                        others.Add(name);
                    }
                }

                return others.Count > 0 ? string.Join(", ", others) : _session.FriendName;
            }
        }

        public override void Show()
        {
            base.Show();
            FocusField(_input);
        }

        public override void Hide()
        {
            // Base hiding runs on every call, while the teardown below happens only on the first.
            base.Hide();
            if (_closing)
            {
                return;
            }

            _closing = true;
            _session.MessageReceived -= OnMessage;
            _session.ClientChanged -= OnClientChanged;
            _session.Disconnected -= OnDisconnected;
            if (Friends != null)
            {
                Friends.ChatInvitationResult -= OnInvitationResult;
            }

            // The leave task is not awaited; the window goes on closing at once.
            _session.LeaveAsync();
            // Removal from the parent and disposal are queued rather than done inside Hide.
            MuGame.ScheduleOnMainThread(() =>
            {
                Parent?.Controls.Remove(this);
                Dispose();
            });
        }

        private void SendInput()
        {
            // Blank or whitespace-only input is ignored and stays in the field.
            string text = _input.Value.Trim();
            if (text.Length == 0)
            {
                return;
            }

            // The field is cleared before the send finishes, so a failed message is not restored,
            // only reported.
            _input.Value = string.Empty;
            _ = SendAsync(text);
        }

        private async Task SendAsync(string text)
        {
            // A false result from the session adds a notice on the main thread; nothing is
            // retried.
            if (!await _session.SendMessageAsync(text))
            {
                MuGame.ScheduleOnMainThread(() => AddLine(string.Empty, "The message could not be sent.", ModernHudTheme.Danger));
            }
        }

        private void OnMessage(string sender, string text)
        {
            // Our own messages come back from the server with our own name.
            MuGame.ScheduleOnMainThread(() =>
            {
                // Own messages get a green-yellow colour and never play the alert; others play it
                // only when the compose field lacks focus.
                bool own = sender == _ownName;
                AddLine(sender, text, own ? new Color(200, 255, 0) : ModernHudTheme.TextWhite);
                if (!own && !IsFocused(_input))
                {
                    SoundController.Instance.PlayBuffer("Sound/iFMSGAlert.wav");
                }
            });
        }

        private void OnInvitationResult(bool success, uint requestId)
        {
            // Remove both checks and consumes the id, so each request is reported at most once.
            if (!_pendingInvites.Remove(requestId, out string? name))
            {
                return;
            }

            AddLine(string.Empty, success ? $"{name} has been invited." : $"{name} could not be invited.",
                success ? ModernHudTheme.TextGray : ModernHudTheme.Danger);
        }

        private void RefreshPickable()
        {
            _pickable.Clear();
            // Room membership is compared case-insensitively against friend names.
            HashSet<string> inRoom = new(_session.GetClientNames(), StringComparer.OrdinalIgnoreCase);
            FriendManager? friends = Friends;
            // With no friend manager the list stays empty and the dropdown shows its empty
            // message.
            if (friends == null)
            {
                return;
            }

            foreach (FriendEntry friend in friends.GetFriends())
            {
                if (friend.IsOnline && !inRoom.Contains(friend.Name))
                {
                    _pickable.Add(friend.Name);
                }
            }
        }

        private void Invite(string name)
        {
            _pickerOpen = false;
            CharacterService? service = MuGame.Network?.GetCharacterService();
            if (service == null)
            {
                return;
            }

            // Next(1, int.MaxValue) never yields 0 or a value above int.MaxValue, so the uint cast
            // keeps the number unchanged.
            uint requestId = (uint)InviteIds.Next(1, int.MaxValue);
            _pendingInvites[requestId] = name;
            // The send is not awaited; its outcome arrives later through OnInvitationResult.
            service.SendChatRoomInvitationAsync(name, _session.RoomId, requestId);
            AddLine(string.Empty, $"Inviting {name}...", ModernHudTheme.TextGray);
        }

        private Rectangle PickerRowLocal(int index)
        {
            // Rows hang from the log's right edge: x = 14 + 292 − 150 = 156 and width 146, so they
            // end 4 pixels inside the log; row i starts at y = 60 + 20·i.
            return new Rectangle(LogLocal.Right - 150, LogLocal.Y + 4 + index * PickerRowHeight, 146, PickerRowHeight);
        }

        private void OnClientChanged(string name, bool joined)
        {
            // Joins and leaves of our own character, or with no name, are not logged.
            if (string.IsNullOrEmpty(name) || name == _ownName)
            {
                return;
            }

            MuGame.ScheduleOnMainThread(() =>
                AddLine(string.Empty, joined ? $"{name} joined the chat." : $"{name} left the chat.", ModernHudTheme.TextGray));
        }

        private void OnDisconnected()
        {
            MuGame.ScheduleOnMainThread(() =>
                AddLine(string.Empty, "The chat connection was closed.", ModernHudTheme.Danger));
        }

        private void AddLine(string sender, string text, Color color)
        {
            _messages.Add((sender, text, color));
            // Dropping one oldest entry per add keeps the count at most 200.
            if (_messages.Count > MaxHistory)
            {
                _messages.RemoveAt(0);
            }

            RebuildLines();
            // Any new line snaps the view back to the newest lines, even if the user had scrolled
            // up.
            _scrollFromBottom = 0;
        }

        private void RebuildLines()
        {
            _lines = [];
            foreach ((string sender, string text, Color color) in _messages)
            {
                string line = sender.Length > 0 ? $"{sender}: {text}" : text;
                // Lines wrap to the log width less 20 pixels of padding, 272 pixels here.
                foreach (string wrapped in PlayerShopUi.WrapText(line, TextSize, LogLocal.Width - 20))
                {
                    _lines.Add((wrapped, color));
                }
            }
        }

        protected override void UpdateContent(GameTime gameTime, bool mouseInside, int wheel)
        {
            // 230 / 17 = 13 full lines, minus one for the margins, leaves 12 visible.
            int visible = LogHeight / LineHeight - 1;
            if (wheel != 0)
            {
                // Each wheel event moves two lines whatever its size; positive values scroll
                // toward older lines.
                _scrollFromBottom += Math.Sign(wheel) * 2;
            }

            // Example: 30 lines with 12 visible allow at most 18 lines hidden below.
            _scrollFromBottom = Math.Clamp(_scrollFromBottom, 0, Math.Max(0, _lines.Count - visible));

            _sendHovered = Translate(SendLocal).Contains(MousePosition);
            _inviteHovered = Translate(InviteLocal).Contains(MousePosition);
            _hoveredPick = -1;
            if (_pickerOpen)
            {
                // Refreshed every frame while open, so friends who go offline or join the room
                // drop out of the list.
                RefreshPickable();
                for (int i = 0; i < _pickable.Count; i++)
                {
                    if (Translate(PickerRowLocal(i)).Contains(MousePosition))
                    {
                        _hoveredPick = i;
                    }
                }
            }
        }

        protected override bool HandleClick()
        {
            // The dropdown is drawn over the log, so its rows take a click before the buttons.
            if (_pickerOpen && _hoveredPick >= 0)
            {
                Invite(_pickable[_hoveredPick]);
                return true;
            }

            if (_inviteHovered)
            {
                // A click on INVITE closes an open dropdown and opens it only while the session is
                // connected.
                _pickerOpen = !_pickerOpen && _session.IsConnected;
                RefreshPickable();
                return true;
            }

            // Any other click closes the dropdown.
            _pickerOpen = false;
            if (_sendHovered)
            {
                // The button draws as disabled for blank text, and SendInput also rejects it.
                SendInput();
                return true;
            }

            return false;
        }

        protected override void DrawContent(SpriteBatch sb, GameTime gameTime)
        {
            Rectangle logRect = Translate(LogLocal);
            PlayerShopUi.DrawPanel(sb, logRect, ModernHudTheme.BgDarkest, Alpha);
            int visible = LogLocal.Height / LineHeight - 1;
            int end = _lines.Count - _scrollFromBottom;
            int start = Math.Max(0, end - visible);
            for (int i = start; i < end; i++)
            {
                PlayerShopUi.DrawText(sb, _lines[i].Text, new Vector2(logRect.X + 10, logRect.Y + 8 + (i - start) * LineHeight), _lines[i].Color, TextSize, Alpha);
            }

            // The thumb position counts lines above the view: 30 − 12 − 5 = 13 in the example
            // above.
            DrawScrollBar(sb, new Rectangle(logRect.X, logRect.Y + 4, logRect.Width - 2, logRect.Height - 8), Math.Max(0, _lines.Count - visible - _scrollFromBottom), visible, _lines.Count);

            PlayerShopUi.DrawButton(sb, Translate(SendLocal), "SEND", _sendHovered, _session.IsConnected && _input.Value.Trim().Length > 0, ModernHudTheme.Success, Alpha, TextSize);
            PlayerShopUi.DrawButton(sb, Translate(InviteLocal), "INVITE", _inviteHovered || _pickerOpen, _session.IsConnected, ModernHudTheme.Accent, Alpha, 10f);

            // Friend picker dropdown for inviting (drawn over the log).
            if (_pickerOpen)
            {
                Texture2D pixel = GraphicsManager.Instance.Pixel;
                // At least one row is framed so the empty-list message has a box.
                int rows = Math.Max(1, _pickable.Count);
                Rectangle box = Translate(PickerRowLocal(0));
                Rectangle frame = new(box.X - 2, box.Y - 2, box.Width + 4, rows * PickerRowHeight + 4);
                PlayerShopUi.DrawPanel(sb, frame, ModernHudTheme.BgMid, Alpha);
                if (_pickable.Count == 0)
                {
                    PlayerShopUi.DrawTextCentered(sb, "No other friend online", box, ModernHudTheme.TextGray, 11f, Alpha);
                }
                else
                {
                    for (int i = 0; i < _pickable.Count; i++)
                    {
                        Rectangle row = Translate(PickerRowLocal(i));
                        if (_hoveredPick == i)
                        {
                            sb.Draw(pixel, row, ModernHudTheme.Accent * 0.4f * Alpha);
                        }

                        PlayerShopUi.DrawText(sb, _pickable[i], new Vector2(row.X + 8, row.Y + 3), ModernHudTheme.TextWhite, TextSize, Alpha);
                    }
                }
            }
        }

        protected override void DrawOverlay(SpriteBatch sb, GameTime gameTime)
        {
            DrawPlaceholder(sb, _input, "Type a message and press Enter");
        }
    }
}
