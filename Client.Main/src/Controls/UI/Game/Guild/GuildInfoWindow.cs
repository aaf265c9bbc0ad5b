/*
 * Shows the player's guild in a movable window with three tabs: a summary, a scrollable member
 * list and the alliance. Update turns keyboard and mouse state into hover indices, scrolling, tab
 * changes, member selection, button actions and header dragging, and Draw reads those same fields.
 * Both build their action buttons through GetButtons and their rectangles through the same
 * local-layout helpers, so what is hit-tested matches what is drawn. Data comes from GuildManager.
 * It is re-requested on Show, when the Members tab is opened, and on the manager's change event
 * (posted to the main thread). Leave, disband and kick are confirmed in a dialog before the kick
 * request is sent.
 */
using Client.Main.Controls.UI.Game.Common;
using Client.Main.Controls.UI.Game.Inventory;
using Client.Main.Controllers;
using Client.Main.Core.Client;
using Client.Main.Graphics;
using Client.Main.Helpers;
using Client.Main.Models;
using Client.Main.Networking.Services;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using SpriteBatch = Microsoft.Xna.Framework.Graphics.SpriteBatch;
using GuildMemberRole = MUnique.OpenMU.Network.Packets.ServerToClient.GuildMemberRole;

namespace Client.Main.Controls.UI.Game.Guild;

/// <summary>
/// The guild info window: the guild name, the mark, guild master, size, score, rival guild
/// and alliance, the member list and the guild actions — leave, disband and kick members.
/// The window can be dragged by its header.
/// </summary>
public sealed class GuildInfoWindow : UIControl
{
    /// <summary>
    /// Layout is in window-local pixels, and the derived values follow from it: BodyWidth 300 -
    /// 2*14 = 272, ListHeight 13*20 + 20 = 280, ButtonY 88 + 280 + 12 = 380 and WindowHeight 380 +
    /// 46 = 426.
    /// </summary>
    private const int Pad = 14;
    private const int HeaderHeight = 48;
    private const int WindowWidth = 300;
    private const int TabY = 56;
    private const int TabHeight = 24;
    private const int BodyY = 88;
    private const int RowHeight = 20;
    private const int VisibleRows = 13;
    private const int ListHeaderHeight = 20;
    private const int ListHeight = VisibleRows * RowHeight + ListHeaderHeight;
    private const int ButtonY = BodyY + ListHeight + 12;
    private const int WindowHeight = ButtonY + 46;
    private const int BodyWidth = WindowWidth - 2 * Pad;

    /// <summary>
    /// A 22x22 box whose left edge is 34 px in from the right edge of the window, which places it
    /// inside the header strip; Update tests it before the header drag, so a click on it closes the
    /// window instead of starting a drag.
    /// </summary>
    private static readonly Rectangle CloseLocal = new(WindowWidth - 34, 12, 22, 22);
    /// <summary>Tab content area.</summary>
    private static readonly Rectangle BodyLocal = new(Pad, BodyY, BodyWidth, ListHeight);

    /// <summary>
    /// The declared order must stay in step with TabNames, because Update casts the hovered tab
    /// index straight to Tab and Draw compares (int)_tab with the loop index.
    /// </summary>
    private enum Tab
    {
        Guild,
        Members,
        Union,
    }

    private static readonly string[] TabNames = ["GUILD", "MEMBERS", "UNION"];

    private readonly GuildManager _guilds;
    private readonly CharacterState _state;

    private Tab _tab = Tab.Guild;
    /// <summary>
    /// Index of the first member row shown; Update clamps it to 0..members.Count-13 every frame.
    /// </summary>
    private int _scroll;
    /// <summary>
    /// The selection is kept by name rather than by index, so it stays on the same member after the
    /// list is refreshed or reordered; GetSelectedMember yields null once that name is gone.
    /// </summary>
    private string _selectedMember;

    private bool _closeHovered;
    /// <summary>
    /// The hover indices are -1 when nothing is hovered. _hoveredRow is an absolute index into the
    /// member list (scroll included), and _hoveredButton is an index into the list GetButtons
    /// returns.
    /// </summary>
    private int _hoveredTab = -1;
    private int _hoveredRow = -1;
    private int _hoveredButton = -1;

    private bool _isDragging;
    /// <summary>
    /// Cursor position minus the window position at the moment the drag starts, so the grabbed
    /// point stays under the cursor while dragging.
    /// </summary>
    private Point _dragOffset;

    public GuildInfoWindow(GuildManager guilds, CharacterState state)
    {
        _guilds = guilds;
        _state = state;

        AutoViewSize = false;
        Interactive = true;
        ViewSize = new Point(WindowWidth, WindowHeight);
        ControlSize = new Point(WindowWidth, WindowHeight);

        // Managed region: the right edge, clear of the right-hand menus.
        Align = ControlAlign.Right | ControlAlign.VerticalCenter;
        Margin = new Margin { Right = 10 };
        Visible = false;

        // The subscription is removed again in Dispose, so the manager keeps no reference to a
        // disposed window.
        _guilds.GuildInfoChanged += OnGuildChanged;
    }

    public override void Dispose()
    {
        _guilds.GuildInfoChanged -= OnGuildChanged;
        base.Dispose();
    }

    private void OnGuildChanged()
    {
        // The manager raises this from its ingest; re-ask on the next pass so the
        // update loop (which may add follow-up packets) is not re-entered.
        MuGame.ScheduleOnMainThread(() =>
        {
            // Visibility is checked when the scheduled action runs, not when the event is raised,
            // so a window hidden in between sends no request.
            if (Visible && _guilds.HasGuild)
            {
                RequestData();
            }
        });
    }

    public void Show()
    {
        // Each opening starts at the top of the list with nothing selected, on whichever tab was
        // open last.
        _scroll = 0;
        _selectedMember = null;
        Visible = true;
        BringToFront();
        RequestData();
    }

    public void Hide()
    {
        _isDragging = false;
        Visible = false;
    }

    public void Toggle()
    {
        if (Visible) Hide(); else Show();
    }

    private void RequestData()
    {
        // Without a guild, or without a network character service, nothing is sent and the tabs
        // draw from whatever the manager already holds.
        if (!_guilds.HasGuild) return;

        var service = MuGame.Network?.GetCharacterService();
        if (service is null) return;

        // The member list is not part of the guild info, and it changes with online
        // status — asking every time the window shows is the only way to keep it fresh.
        service.SendGuildListRequestAsync();

        // The guild info is only re-asked when the manager says it is needed.
        if (_guilds.ShouldRequestGuild(_guilds.OwnGuildId))
        {
            // The sends are not awaited; results come back through the manager and its
            // GuildInfoChanged event.
            service.SendGuildInfoRequestAsync(_guilds.OwnGuildId);
        }
    }

    /// <summary>Anchor-relative rectangle converted to absolute UI space.</summary>
    private Rectangle Translate(Rectangle local) =>
        new(DisplayRectangle.X + local.X, DisplayRectangle.Y + local.Y, local.Width, local.Height);

    /// <summary>
    /// Three equal tabs with 4 px gaps: width (272 - 8) / 3 = 88, so the tabs start at x 14, 106
    /// and 198.
    /// </summary>
    private static Rectangle TabLocal(int index)
    {
        const int tabWidth = (BodyWidth - 8) / 3;
        return new Rectangle(Pad + index * (tabWidth + 4), TabY, tabWidth, TabHeight);
    }

    /// <summary>
    /// Buttons share the body width with 6 px gaps, rounded down by integer division: one button is
    /// 272 wide, and three are (272 - 12) / 3 = 86 wide at x 14, 106 and 198.
    /// </summary>
    private static Rectangle ButtonLocal(int index, int count)
    {
        var width = (BodyWidth - (count - 1) * 6) / count;
        return new Rectangle(Pad + index * (width + 6), ButtonY, width, 32);
    }

    /// <summary>
    /// Row 0 starts just under the list's column header, so visible row i is at y 88 + 20 + 20*i,
    /// inset by 1 px from the body border.
    /// </summary>
    private static Rectangle RowLocal(int visibleIndex) =>
        new(Pad + 1, BodyY + ListHeaderHeight + visibleIndex * RowHeight, BodyWidth - 2, RowHeight);

    /// <summary>The action buttons of the current tab, in display order.</summary>
    private List<ButtonSpec> GetButtons()
    {
        var buttons = new List<ButtonSpec>(3);
        // Without a guild, no buttons are returned, so Update has nothing to hit-test and Draw has
        // nothing to draw.
        if (!_guilds.HasGuild) return buttons;

        // The Union tab falls through the switch and therefore gets no buttons.
        switch (_tab)
        {
            case Tab.Guild:
                buttons.Add(_guilds.IsGuildMaster
                    ? new ButtonSpec("DISBAND GUILD", true, ModernHudTheme.Danger, ConfirmDisband)
                    : new ButtonSpec("LEAVE GUILD", true, ModernHudTheme.Danger, ConfirmLeave));
                break;

            case Tab.Members:
                // Kick is enabled only for a guild master with a selected member who is not the
                // guild master.
                var selected = GetSelectedMember();
                var canKick = _guilds.IsGuildMaster && selected is not null &&
                              selected.Role != GuildMemberRole.GuildMaster;
                buttons.Add(new ButtonSpec("APPOINT", false, ModernHudTheme.Accent, () => { }));
                buttons.Add(new ButtonSpec("DISMISS", false, ModernHudTheme.Accent, () => { }));
                buttons.Add(new ButtonSpec("KICK", canKick, ModernHudTheme.Danger, ConfirmKick));
                break;
        }

        return buttons;
    }

    private GuildMemberInfo GetSelectedMember()
    {
        // Searches the manager's current list for the stored name, so a selection that is no
        // longer in the list is treated as no selection.
        if (_selectedMember is null) return null;

        foreach (var member in _guilds.GetMembers())
        {
            if (member.Name == _selectedMember) return member;
        }

        return null;
    }

    /// <summary>
    /// Falls back to an empty string when the character name is unknown; SendKick then sends
    /// nothing.
    /// </summary>
    private string OwnName => _state.Name ?? string.Empty;

    private void ConfirmLeave()
    {
        // If the guild info has not arrived yet, the prompt uses a generic phrase in place of the
        // guild name.
        var guild = _guilds.OwnGuild?.Name ?? "the guild";
        RequestDialog.Show($"Do you really want to leave {guild}?", () => SendKick(OwnName));
    }

    private void ConfirmDisband()
    {
        // Same request as leaving; for a guild master, removing the own character
        // disbands the whole guild.
        var guild = _guilds.OwnGuild?.Name ?? "your guild";
        RequestDialog.Show($"Do you really want to disband {guild}? All members will be removed.",
            () => SendKick(OwnName));
    }

    private void ConfirmKick()
    {
        // The member is looked up again here rather than taken from the button state, so a member
        // removed since the last frame ends the action with no dialog.
        var member = GetSelectedMember();
        if (member is null) return;

        // The confirm callback captures this member's name, so changing the selection while the
        // dialog is open does not change whom it removes.
        RequestDialog.Show($"Remove {member.Name} from the guild?", () => SendKick(member.Name));
    }

    private static void SendKick(string name)
    {
        // An empty or null name ends the method without any network call.
        if (string.IsNullOrEmpty(name)) return;

        MuGame.Network?.GetCharacterService()?.SendGuildKickPlayerAsync(name, string.Empty);
    }

    public override void Update(GameTime gameTime)
    {
        // The base update runs even while the window is hidden; everything below it only runs
        // while the window is visible.
        base.Update(gameTime);

        if (!Visible) return;

        // The current state is compared with the previous frame's, so holding Escape closes the
        // window once instead of on every frame.
        if (MuGame.Instance.Keyboard.IsKeyDown(Keys.Escape)
            && MuGame.Instance.PrevKeyboard.IsKeyUp(Keys.Escape))
        {
            // The Escape press is consumed before hiding, so other handlers in the scene do not
            // act on the same press.
            Scene?.ConsumeKeyboardEscape();
            Hide();
            return;
        }

        var mouseState = MuGame.Instance.UiMouseState;
        var prevMouseState = MuGame.Instance.PrevUiMouseState;
        var mouse = mouseState.Position;
        var isPressed = mouseState.LeftButton == ButtonState.Pressed;
        // A click is a press edge: pressed now and released in the previous frame. This stops a
        // held button from acting again on every frame.
        var isClick = isPressed && prevMouseState.LeftButton == ButtonState.Released;

        // While a drag is active, no hover, scroll or click handling runs. The drag ends on the
        // first frame the button is up.
        if (_isDragging)
        {
            if (isPressed)
            {
                X = mouse.X - _dragOffset.X;
                Y = mouse.Y - _dragOffset.Y;
            }
            else
            {
                _isDragging = false;
            }
            return;
        }

        var members = _guilds.GetMembers();
        // For example, 20 members give maxScroll 7, while 13 or fewer give 0.
        var maxScroll = Math.Max(0, members.Count - VisibleRows);

        if (_tab == Tab.Members && Translate(BodyLocal).Contains(mouse)
                                && mouseState.ScrollWheelValue != prevMouseState.ScrollWheelValue)
        {
            // Each wheel change moves three rows; scrolling up (a positive delta) lowers _scroll,
            // so the list moves toward its top.
            _scroll -= Math.Sign(mouseState.ScrollWheelValue - prevMouseState.ScrollWheelValue) * 3;
        }
        // The clamp runs every frame, not only after a wheel change, so a list that shrinks pulls
        // the scroll back into range.
        _scroll = Math.Clamp(_scroll, 0, maxScroll);

        _closeHovered = Translate(CloseLocal).Contains(mouse);

        _hoveredTab = -1;
        for (var i = 0; i < TabNames.Length; i++)
        {
            if (Translate(TabLocal(i)).Contains(mouse)) _hoveredTab = i;
        }

        _hoveredRow = -1;
        if (_tab == Tab.Members)
        {
            // The loop stops at the end of the list, so rows past the last member are never
            // hovered and _hoveredRow is always a valid index into members.
            for (var i = 0; i < VisibleRows && _scroll + i < members.Count; i++)
            {
                if (Translate(RowLocal(i)).Contains(mouse)) _hoveredRow = _scroll + i;
            }
        }

        // The buttons are rebuilt from the current tab and selection, so the indices found here
        // refer to the same list used by the click below.
        var buttons = GetButtons();
        _hoveredButton = -1;
        for (var i = 0; i < buttons.Count; i++)
        {
            if (Translate(ButtonLocal(i, buttons.Count)).Contains(mouse)) _hoveredButton = i;
        }

        // The hover states above are updated even outside the window. Only a fresh press inside it,
        // not under a window over it, acts, and that press is consumed.
        if (!DisplayRectangle.Contains(mouse) || !isClick || IsCoveredByOtherUi()) return;

        // Input is consumed for any fresh click inside the window, including clicks that land on
        // no control.
        Scene?.SetMouseInputConsumed();

        // Click targets are checked in this order: close, tab, row, button and finally the header
        // drag. The first match handles the click and ends the frame's handling.
        if (_closeHovered)
        {
            Hide();
            return;
        }

        if (_hoveredTab >= 0)
        {
            var tab = (Tab)_hoveredTab;
            if (tab != _tab)
            {
                _tab = tab;
                _scroll = 0;
                // Switching to the Members tab asks for the list again, so online states shown
                // there are current. The scroll resets on every tab change, but the selection is
                // kept.
                if (tab == Tab.Members) RequestData();
            }
            return;
        }

        if (_hoveredRow >= 0)
        {
            // _hoveredRow was computed from the same members list in this frame, so the index is
            // in range.
            _selectedMember = members[_hoveredRow].Name;
            return;
        }

        // A disabled button still swallows the click, because input was already consumed above; it
        // just does nothing.
        if (_hoveredButton >= 0 && buttons[_hoveredButton].Enabled)
        {
            buttons[_hoveredButton].OnClick();
            return;
        }

        if (Translate(new Rectangle(0, 0, WindowWidth, HeaderHeight)).Contains(mouse))
        {
            _isDragging = true;
            _dragOffset = new Point(mouse.X - X, mouse.Y - Y);
            // Alignment is cleared once the window is dragged. Show and Hide do not restore it, so
            // later openings keep the dragged position.
            Align = ControlAlign.None;
        }
    }

    public override void Draw(GameTime gameTime)
    {
        // Nothing is drawn until the control is ready, and nothing is drawn if the sprite batch or
        // pixel texture is missing.
        if (!Visible || Status != GameControlStatus.Ready) return;

        var sb = GraphicsManager.Instance.Sprite;
        var pixel = GraphicsManager.Instance.Pixel;
        if (sb is null || pixel is null) return;

        var guild = _guilds.OwnGuild;

        using (PlayerShopUi.BeginUiBatch())
        {
            PlayerShopUi.DrawWindow(sb, DisplayRectangle, Alpha);
            // The subtitle is null without a guild, and "Loading..." while membership is known but
            // the guild info has not arrived.
            PlayerShopUi.DrawHeader(
                sb,
                Translate(new Rectangle(0, 0, WindowWidth, HeaderHeight)),
                "GUILD",
                _guilds.HasGuild
                    ? guild?.Name ?? "Loading..."
                    : null,
                Alpha);
            PlayerShopUi.DrawCloseButton(sb, Translate(CloseLocal), _closeHovered, Alpha);

            for (var i = 0; i < TabNames.Length; i++)
            {
                var active = (int)_tab == i;
                // The active tab is drawn highlighted like a hovered one and gets the brighter
                // accent.
                PlayerShopUi.DrawButton(sb, Translate(TabLocal(i)), TabNames[i],
                    _hoveredTab == i || active, true,
                    active ? ModernHudTheme.AccentBright : ModernHudTheme.Accent, Alpha, 12f);
            }

            var body = Translate(BodyLocal);
            PlayerShopUi.DrawPanel(sb, body, ModernHudTheme.BgDarkest, Alpha);

            if (!_guilds.HasGuild)
            {
                DrawNoGuild(sb, body);
            }
            else
            {
                switch (_tab)
                {
                    case Tab.Guild:
                        DrawGuildTab(sb, body, guild);
                        break;
                    case Tab.Members:
                        DrawMembersTab(sb, body);
                        break;
                    case Tab.Union:
                        DrawUnionTab(sb, body, guild);
                        break;
                }
            }

            var buttons = GetButtons();
            for (var i = 0; i < buttons.Count; i++)
            {
                var button = buttons[i];
                PlayerShopUi.DrawButton(sb, Translate(ButtonLocal(i, buttons.Count)), button.Text,
                    _hoveredButton == i, button.Enabled, button.Accent, Alpha, 13f);
            }
        }

        // The mark is drawn after the UI batch has closed, in its own batch with point sampling
        // and non-premultiplied blending, so it is layered over the body panel. It shows only on
        // the Guild tab once the guild info is known.
        if (_guilds.HasGuild && _tab == Tab.Guild && guild is not null)
        {
            using var markScope = new SpriteBatchScope(sb,
                samplerState: Microsoft.Xna.Framework.Graphics.SamplerState.PointClamp,
                blendState: Microsoft.Xna.Framework.Graphics.BlendState.NonPremultiplied,
                transformMatrix: UiScaler.SpriteTransform);

            // The rectangle comes from MarkRect, the same helper DrawGuildTab uses to place the
            // text beside the mark, so image and text stay aligned.
            GuildMarkTextureCache.Draw(sb, GuildMarkTextureCache.Get(guild),
                MarkRect(Translate(BodyLocal)), Alpha);
        }

        base.Draw(gameTime);
    }

    /// <summary>The mark draw rectangle — left of the guild name and information.</summary>
    private static Rectangle MarkRect(Rectangle body) =>
        new(body.X + 12, body.Y + Pad, 64, 64);

    /// <summary>
    /// The three lines are centered around the middle of the body, at offsets -30, -4 and +12 from
    /// it.
    /// </summary>
    private void DrawNoGuild(SpriteBatch sb, Rectangle body)
    {
        PlayerShopUi.DrawTextCentered(sb, "You are not a member of a guild.",
            new Rectangle(body.X, body.Y + body.Height / 2 - 30, body.Width, 18),
            ModernHudTheme.TextWhite, 13f, Alpha);
        PlayerShopUi.DrawTextCentered(sb, "Talk to the Guild Master NPC to create one,",
            new Rectangle(body.X, body.Y + body.Height / 2 - 4, body.Width, 16),
            ModernHudTheme.TextGray, 11f, Alpha);
        PlayerShopUi.DrawTextCentered(sb, "or ask a guild master to accept you.",
            new Rectangle(body.X, body.Y + body.Height / 2 + 12, body.Width, 16),
            ModernHudTheme.TextGray, 11f, Alpha);
    }

    private void DrawGuildTab(SpriteBatch sb, Rectangle body, GuildInfo guild)
    {
        // The mark on the left, the name and the own role to its right,
        // the guild information below.
        var mark = MarkRect(body);
        // With the mark at body.X + 12 and 64 wide, the text starts at body.X + 90 and has 272 -
        // 90 - 8 = 174 px before the right margin.
        var infoX = mark.Right + Pad;
        var textWidth = body.Right - infoX - 8;

        PlayerShopUi.DrawText(sb, PlayerShopUi.Ellipsize(guild?.Name ?? "Loading...", 16f, textWidth),
            new Vector2(infoX, mark.Y),
            ModernHudTheme.TextGold, 16f, Alpha);
        // The role line sits 24 px below the name.
        PlayerShopUi.DrawText(sb,
            GuildManager.GetRoleName(_guilds.OwnRole),
            new Vector2(infoX, mark.Y + 24),
            new Color(200, 255, 100), 12f, Alpha);

        var members = _guilds.GetMembers();
        var masterName = "-";
        var online = 0;
        // The master's name is taken from the member list, not from the guild info, so it shows
        // "-" until the list has arrived. If several members held that role, the last one would
        // win.
        foreach (var member in members)
        {
            if (member.Role == GuildMemberRole.GuildMaster) masterName = member.Name;
            if (member.IsOnline) online++;
        }

        // The lines begin 22 px under the mark, at body.Y + 100. Each of the five lines advances y
        // by 26, so the last starts at body.Y + 204, inside the 280 px body.
        var y = mark.Bottom + 22;
        DrawInfoLine(sb, body, ref y, "Guild Master", masterName, ModernHudTheme.TextWhite);
        DrawInfoLine(sb, body, ref y, "Members",
            members.Count > 0 ? $"{members.Count} ({online} online)" : "-", ModernHudTheme.TextWhite);
        DrawInfoLine(sb, body, ref y, "Score", _guilds.TotalScore.ToString(), ModernHudTheme.TextWhite);

        var rival = string.IsNullOrEmpty(_guilds.RivalGuildName) ? "None" : _guilds.RivalGuildName;
        // Without a rival, "None" is shown in gray; a named rival is shown in red.
        DrawInfoLine(sb, body, ref y, "Rival guild", rival,
            string.IsNullOrEmpty(_guilds.RivalGuildName) ? ModernHudTheme.TextGray : new Color(255, 30, 0));

        var alliance = string.IsNullOrEmpty(guild?.AllianceName) ? "None" : guild.AllianceName;
        DrawInfoLine(sb, body, ref y, "Alliance", alliance,
            string.IsNullOrEmpty(guild?.AllianceName) ? ModernHudTheme.TextGray : ModernHudTheme.TextWhite);
    }

    /// <summary>
    /// y is passed by reference and advanced by 26, so consecutive calls stack lines without the
    /// caller tracking offsets. Each line gets a faint separator 20 px below its text top.
    /// </summary>
    private void DrawInfoLine(SpriteBatch sb, Rectangle body, ref int y, string label, string value, Color valueColor)
    {
        var pixel = GraphicsManager.Instance.Pixel;
        sb.Draw(pixel, new Rectangle(body.X + 10, y + 20, body.Width - 20, 1),
            ModernHudTheme.BorderInner * 0.35f * Alpha);
        PlayerShopUi.DrawText(sb, label, new Vector2(body.X + 12, y), ModernHudTheme.TextGray, 12f, Alpha);

        // The value is cut to body.Width - 130 = 142 px and then right-aligned to 12 px from the
        // body edge, which leaves room for the label on the left.
        var shownValue = PlayerShopUi.Ellipsize(value, 12f, body.Width - 130);
        var width = PlayerShopUi.Measure(shownValue, 12f).X;
        PlayerShopUi.DrawText(sb, shownValue,
            new Vector2(body.Right - 12 - width, y), valueColor, 12f, Alpha);
        y += 26;
    }

    private void DrawMembersTab(SpriteBatch sb, Rectangle body)
    {
        var pixel = GraphicsManager.Instance.Pixel;

        // Column headers sit above the scrollbar so a full list does not cover them.
        const int nameX = 10;
        const int roleX = 108;

        var header = new Rectangle(body.X + 1, body.Y + 1, body.Width - 2, ListHeaderHeight - 1);
        sb.Draw(pixel, header, ModernHudTheme.BgMid * Alpha);
        PlayerShopUi.DrawText(sb, "Name", new Vector2(body.X + nameX, header.Y + 3), ModernHudTheme.TextGold,
            11f, Alpha);
        PlayerShopUi.DrawText(sb, "Position", new Vector2(body.X + roleX, header.Y + 3), ModernHudTheme.TextGold,
            11f, Alpha);
        PlayerShopUi.DrawText(sb, "Server", new Vector2(body.Right - 54, header.Y + 3),
            ModernHudTheme.TextGold, 11f, Alpha);

        var members = _guilds.GetMembers();
        // An empty list is reported as loading, because the list is only filled by the request
        // sent when the window or tab opens.
        if (members.Count == 0)
        {
            PlayerShopUi.DrawTextCentered(sb, "Loading member list...",
                new Rectangle(body.X, body.Y + ListHeight / 2 - 8, body.Width, 16),
                ModernHudTheme.TextGray, 12f, Alpha);
            return;
        }

        // This walks the same window of rows as Update's hover loop, so visible row i is member
        // _scroll + i in both.
        for (var i = 0; i < VisibleRows && _scroll + i < members.Count; i++)
        {
            var member = members[_scroll + i];
            var row = Translate(RowLocal(i));

            // Row backgrounds go by priority: selected first, then hovered, then a faint stripe on
            // odd visible rows.
            if (member.Name == _selectedMember)
            {
                sb.Draw(pixel, row, ModernHudTheme.Accent * 0.35f * Alpha);
            }
            else if (_hoveredRow == _scroll + i)
            {
                sb.Draw(pixel, row, Color.White * 0.06f * Alpha);
            }
            else if (i % 2 == 1)
            {
                sb.Draw(pixel, row, Color.White * 0.025f * Alpha);
            }

            var isSelf = member.Name == OwnName;
            // Offline members are dimmed, and the player's own row is tinted when online.
            var nameColor = member.IsOnline
                ? (isSelf ? new Color(200, 255, 0) : ModernHudTheme.TextWhite)
                : ModernHudTheme.TextGray * 0.8f;

            // The name column is 108 - 10 - 6 = 92 px wide, so the position ends before the server column.
            PlayerShopUi.DrawText(sb, PlayerShopUi.Ellipsize(member.Name, 12f, roleX - nameX - 6),
                new Vector2(body.X + nameX, row.Y + 3), nameColor, 12f, Alpha);

            var roleColor = member.Role == GuildMemberRole.GuildMaster ? ModernHudTheme.TextGold
                : member.Role == GuildMemberRole.BattleMaster ? new Color(255, 160, 70)
                : ModernHudTheme.TextGray;
            PlayerShopUi.DrawText(sb, GuildManager.GetRoleName(member.Role),
                new Vector2(body.X + roleX, row.Y + 3), roleColor, 11f, Alpha);

            // The server number is shown one-based, so ServerId 0 appears as "GS 1".
            var serverText = member.IsOnline ? $"GS {member.ServerId + 1}" : "Offline";
            PlayerShopUi.DrawText(sb, serverText, new Vector2(body.Right - 54, row.Y + 3),
                member.IsOnline ? ModernHudTheme.Success : ModernHudTheme.TextGray * 0.7f, 11f, Alpha);
        }

        // Thin scrollbar when the list is longer than the visible area.
        if (members.Count > VisibleRows)
        {
            var track = bodyTrackHeight();
            // The thumb is proportional to the visible share of the list, with a minimum of 16 px.
            // For 20 members, the track is 260 and the thumb 260*13/20 = 169; at _scroll 7 of
            // maxScroll 7 it sits (260 - 169)*7/7 = 91 px down.
            var thumbHeight = Math.Max(16, track * VisibleRows / members.Count);
            var maxScroll = members.Count - VisibleRows;
            // Math.Max(1, ...) only guards the division; inside this branch maxScroll is already
            // at least 1.
            var thumbY = body.Y + ListHeaderHeight + (track - thumbHeight) * _scroll / Math.Max(1, maxScroll);

            sb.Draw(pixel, new Rectangle(body.Right - 4, body.Y + ListHeaderHeight, 2, track),
                ModernHudTheme.BorderInner * 0.4f * Alpha);
            sb.Draw(pixel, new Rectangle(body.Right - 5, thumbY, 4, thumbHeight),
                ModernHudTheme.AccentBright * Alpha);
        }

        // The track spans only the row area, from under the column header to the end of the list.
        static int bodyTrackHeight() => VisibleRows * RowHeight;
    }

    private void DrawUnionTab(SpriteBatch sb, Rectangle body, GuildInfo guild)
    {
        var message = string.IsNullOrEmpty(guild?.AllianceName)
            ? "Your guild is not part of an alliance."
            : "Alliance: " + guild.AllianceName;

        // The line wraps inside the body, its last part where a single line stands.
        var lines = PlayerShopUi.WrapText(message, 12f, body.Width - 16).ToList();
        // For two wrapped lines, the first is centered at body middle - 38 and the second at body
        // middle - 20, which puts the two notes below them at +4 and +22.
        for (var i = 0; i < lines.Count; i++)
            PlayerShopUi.DrawTextCentered(sb, lines[i],
                new Rectangle(body.X, body.Y + body.Height / 2 - 20 - (lines.Count - 1 - i) * 18, body.Width, 18),
                ModernHudTheme.TextWhite, 12f, Alpha);
        PlayerShopUi.DrawTextCentered(sb, "Alliances are not supported",
            new Rectangle(body.X, body.Y + body.Height / 2 + 4, body.Width, 16),
            ModernHudTheme.TextGray, 11f, Alpha);
        PlayerShopUi.DrawTextCentered(sb, "by this server yet.",
            new Rectangle(body.X, body.Y + body.Height / 2 + 22, body.Width, 16),
            ModernHudTheme.TextGray, 11f, Alpha);
    }

    /// <summary>
    /// Enabled controls both the drawn state and whether Update invokes OnClick; Accent is the
    /// button's color.
    /// </summary>
    private readonly record struct ButtonSpec(string Text, bool Enabled, Color Accent, Action OnClick);
}
