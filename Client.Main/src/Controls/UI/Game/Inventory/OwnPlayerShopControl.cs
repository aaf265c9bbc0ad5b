/*
 * Runs a draggable window where the player lays out items on an 8-by-4 shop grid, prices them, and
 * opens or closes the personal shop. Items arrive through StageItem or QuickAdd, pass slot and
 * space checks, and wait as a PricingRequest while the price field is edited. Confirming sends a
 * price request. Only after OnPriceResult reports success, with the source bytes unchanged, is a
 * move to the chosen shop slot sent, and OnMoveResult then carries the price to the destination.
 * Every frame, Update rebuilds the item view from CharacterState and handles focus, Escape,
 * dragging and clicks, while IsBusy blocks new edits during any request in flight.
 */
using Client;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Text;
using Client.Main.Controllers;
using Client.Main.Controls.UI.Ornate;
using Client.Main.Controls.UI.Game.Common;
using Client.Main.Core.Client;
using Client.Main.Core.Utilities;
using Client.Main.Core.Utilities.ItemTooltip;
using Client.Main.Models;
using Client.Main.Networking.Services;
using MUnique.OpenMU.Network.Packets.ServerToClient;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using UiCommon = Client.Main.Controls.UI.Common;

namespace Client.Main.Controls.UI.Game.Inventory;

/// <summary>
/// Visual editor for the classic personal-shop bench. The client decides the
/// footprint of every item, but the server remains the authority for positions,
/// prices and the final shop contents.
/// </summary>
public sealed class OwnPlayerShopControl : UIControl
{
    /// <summary>
    /// Slots at or above this value are refused by BeginPlacement, and slots below 12 are refused
    /// with an unequip message, so only slots between the two are accepted as sources.
    /// </summary>
    private const int FirstSlot = 204;
    /// <summary>
    /// The shop title limit is counted in UTF-8 bytes, not characters; LimitTitle trims to it,
    /// GetOpenBlocker rejects longer names, and Draw shows the byte counter against it.
    /// </summary>
    private const int MaxTitleBytes = 36;
    private const int Pad = 14, HeaderHeight = 48, WindowWidth = 300;
    private const int TitleLabelY = 56, TitleFieldY = 72;
    /// <summary>
    /// The grid area relative to the window is 272 by 136 pixels, and TryFindFreeCell scans it as 8
    /// columns by 4 rows.
    /// </summary>
    private static readonly Rectangle GridLocal = new(Pad, 108, 272, 4 * 34);
    /// <summary>
    /// The layout chains below the grid: its bottom is 108 + 136 = 244, so SummaryY is 254, EditorY
    /// is 284, ActionY is 346 and WindowHeight is 390.
    /// </summary>
    private static readonly int SummaryY = GridLocal.Bottom + 10, EditorY = SummaryY + 30, ActionY = EditorY + 62, WindowHeight = ActionY + 44;
    private static readonly Rectangle CloseLocal = new(260, 10, 28, 28);
    private static readonly Rectangle ActionLocal = new(Pad, ActionY, 272, 32);
    /// <summary>
    /// OK and Cancel sit on the same row as the price field, which CreateField places at EditorY +
    /// 26 with width 130, spanning x 14 to 144.
    /// </summary>
    private static readonly Rectangle ConfirmLocal = new(164, EditorY + 26, 54, 24);
    private static readonly Rectangle CancelLocal = new(224, EditorY + 26, 62, 24);

    private readonly CharacterState _state;
    /// <summary>
    /// Prices are keyed by shop slot as confirmed by the server; RefreshShopItems drops entries
    /// whose slot no longer holds an item.
    /// </summary>
    private readonly Dictionary<byte, uint> _prices = [];
    /// <summary>
    /// This is a view of the shop slots, rebuilt from CharacterState in each visible Update; values
    /// carry grid position and definition for drawing and hit tests.
    /// </summary>
    private readonly Dictionary<byte, InventoryItem> _shopItems = [];
    private readonly ItemTextureCache _textures = new();
    private readonly TextFieldControl _title, _price;
    /// <summary>
    /// Holds a copy of the item bytes sent with a price request; non-null marks the request as in
    /// flight and lets OnPriceResult check that the item did not change meanwhile.
    /// </summary>
    private byte[] _pendingItem;
    /// <summary>
    /// Holds the price waiting for a move into the shop; a non-zero value keeps IsBusy true until
    /// OnMoveResult stores it on the destination slot and resets it.
    /// </summary>
    private uint _movingPrice;
    /// <summary>
    /// Holds the item currently in the price editor, or null when the editor is closed; FromSlot
    /// equals ToSlot when an item already in the shop is being repriced.
    /// </summary>
    private PricingRequest _pricing;
    /// <summary>
    /// Holds the last confirmed price text, which prefills the editor for the next newly added item
    /// and for repricing an item that has no price yet.
    /// </summary>
    private string _lastPrice = string.Empty;
    /// <summary>
    /// Holds the text field that should have keyboard focus; EnsureFieldFocus keeps the scene's
    /// focus in line with it.
    /// </summary>
    private TextFieldControl _focusedField;
    private byte? _hoveredSlot;
    private bool _closeHovered, _actionHovered, _confirmHovered, _cancelHovered, _isDragging;
    private Point _dragOffset;
    /// <summary>
    /// Keeps the latest frame time so SetStatus can compute a status expiry when called outside
    /// Update.
    /// </summary>
    private GameTime _gameTime;
    private string _status;
    private Color _statusColor;
    /// <summary>
    /// The status line stops showing after this game-time second; SetStatus sets it four seconds
    /// ahead.
    /// </summary>
    private double _statusUntil;
    private InventoryControl _inventory;

    /// <summary>
    /// Describes one item waiting in the price editor: the item, a snapshot of its bytes, the slot
    /// it comes from, and the shop slot it should end up in.
    /// </summary>
    private sealed record PricingRequest(InventoryItem Item, byte[] RawData, byte FromSlot, byte ToSlot);

    /// <summary>
    /// Builds the fixed-size window hidden, creates the title and price fields, and subscribes to
    /// the character state's shop result events, which Dispose removes again.
    /// </summary>
    public OwnPlayerShopControl(CharacterState state)
    {
        _state = state;
        AutoViewSize = false;
        Interactive = true;
        ViewSize = ControlSize = new Point(WindowWidth, WindowHeight);
        Align = ControlAlign.Left | ControlAlign.VerticalCenter;
        Visible = false;

        _title = CreateField(Pad, TitleFieldY, 272);
        _title.ValueChanged += (_, _) => LimitTitle();
        _price = CreateField(Pad, EditorY + 26, 130);
        _price.Visible = false;
        _price.ValueChanged += (_, _) => SanitizePrice();
        // Enter in the price field confirms through the main-thread queue rather than inside the
        // field's own event.
        _price.EnterKeyPressed += (_, _) => MuGame.ScheduleOnMainThread(ConfirmPricing);

        Controls.Add(_title);
        Controls.Add(_price);
        // Server results reach the window through these events, and the handlers re-dispatch their
        // work to the main thread.
        _state.PlayerShopPriceResult += OnPriceResult;
        _state.PlayerShopMoveResult += OnMoveResult;
    }

    /// <summary>
    /// Creates a 24-pixel-high field at window-local coordinates, styled with the shared ornate
    /// look at 12-point text.
    /// </summary>
    private static TextFieldControl CreateField(int x, int y, int width)
    {
        var field = TextFieldControl.Create();
        field.X = x;
        field.Y = y;
        field.ViewSize = new Point(width, 24);
        OrnateWidgets.StyleTextField(field, 12f);
        return field;
    }

    /// <summary>
    /// Detaches from CharacterState so results arriving after disposal no longer reach this window.
    /// </summary>
    public override void Dispose()
    {
        _state.PlayerShopPriceResult -= OnPriceResult;
        _state.PlayerShopMoveResult -= OnMoveResult;
        base.Dispose();
    }

    /// <summary>
    /// When the inventory window is visible, this docks to its left with an 8-pixel gap, clamped to
    /// at least 10. For example, inventory.X of 500 gives 500 - 300 - 8 = 192, while inventory.X of
    /// 200 gives -108 and is clamped to 10.
    /// </summary>
    public void Show()
    {
        var inventory = FindInventory();
        if (inventory is { Visible: true })
        {
            Align = ControlAlign.None;
            X = Math.Max(10, inventory.X - WindowWidth - 8);
            Y = Math.Max(10, inventory.Y);
        }

        Visible = true;
        BringToFront();
    }

    /// <summary>
    /// Returns the cached inventory, or scans the parent's children for the first InventoryControl
    /// and caches it. It returns null without a parent or a match, and a miss is not cached, so
    /// later calls scan again.
    /// </summary>
    private InventoryControl FindInventory()
    {
        if (_inventory != null || Parent == null) return _inventory;
        foreach (var child in Parent.Controls.GetSnapshotArray())
        {
            if (child is InventoryControl inventory) return _inventory = inventory;
        }

        return null;
    }

    /// <summary>
    /// Returns the item held on the cursor by the inventory window, or null when nothing is held or
    /// no inventory is found.
    /// </summary>
    private InventoryItem CarriedInventoryItem => FindInventory()?._pickedItemRenderer?.Item;

    /// <summary>
    /// Hiding discards any unconfirmed price edit, drops title focus, and stops a window drag in
    /// progress.
    /// </summary>
    public void Hide()
    {
        CancelPricing();
        BlurField(_title);
        _isDragging = false;
        Visible = false;
    }

    public void Toggle()
    {
        if (Visible) Hide(); else Show();
    }

    /// <summary>
    /// Tests a drop target: the point must be inside the visible window and not under another
    /// window.
    /// </summary>
    public bool AcceptsDrop(Point position) => Visible && DisplayRectangle.Contains(position) && !IsCoveredByOtherUi();

    private Rectangle Grid => Translate(GridLocal);

    /// <summary>
    /// Converts a window-local rectangle to screen space by offsetting it with the window's current
    /// position, leaving the size unchanged.
    /// </summary>
    private Rectangle Translate(Rectangle local) => new(DisplayRectangle.X + local.X, DisplayRectangle.Y + local.Y, local.Width, local.Height);

    /// <summary>
    /// True while a shop request is unanswered: a price or move pending in CharacterState, a price
    /// request sent from here, or a move whose price still waits to be applied.
    /// </summary>
    private bool IsBusy => _state.IsPlayerShopMovePending
                          || _state.IsPlayerShopPricePending
                          || _pendingItem != null
                          || _movingPrice != 0U;

    /// <summary>
    /// A drop inside the grid targets the cell under the cursor for the item's size; a drop
    /// elsewhere in the window passes (-1, -1) so BeginPlacement looks for a free cell.
    /// </summary>
    public void StageItem(InventoryItem item, byte fromSlot, Point position)
    {
        var cell = new Point(-1, -1);
        if (Grid.Contains(position))
        {
            cell = PlayerShopUi.CellUnderCursor(Grid, position, item.Definition.Width, item.Definition.Height);
        }

        BeginPlacement(item, fromSlot, cell);
    }

    public void QuickAdd(InventoryItem item, byte fromSlot) => BeginPlacement(item, fromSlot, new Point(-1, -1));

    /// <summary>
    /// Checks in order that editing is allowed, that the source slot is between 12 and FirstSlot -
    /// 1, and that the shop has room, then opens the price editor; nothing is sent to the server
    /// here.
    /// </summary>
    private void BeginPlacement(InventoryItem item, byte fromSlot, Point cell)
    {
        if (!CanEditItems(out string reason))
        {
            RequestDialog.ShowInfo(reason);
            return;
        }

        if (fromSlot < 12)
        {
            RequestDialog.ShowInfo("Unequip the item before putting it in your shop.");
            return;
        }
        if (fromSlot >= FirstSlot)
        {
            RequestDialog.ShowInfo("This item cannot be placed in the shop.");
            return;
        }

        int width = item.Definition.Width, height = item.Definition.Height;
        // If the requested cell can't take the item, the first free cell in row-major order
        // replaces it.
        if (!CanPlace(cell.X, cell.Y, width, height) && !TryFindFreeCell(width, height, out cell))
        {
            RequestDialog.ShowInfo("There is no room for this item in your shop.");
            return;
        }

        // RawData is copied so that OnPriceResult can compare against the bytes as they were when
        // the item was staged.
        BeginPricing(new PricingRequest(item, item.RawData.ToArray(), fromSlot, PlayerShopUi.CellToSlot(cell)), _lastPrice);
    }

    /// <summary>
    /// Editing is blocked while the shop is open or while IsBusy holds, and the open-shop reason
    /// wins when both apply; reason is null exactly when true is returned.
    /// </summary>
    private bool CanEditItems(out string reason)
    {
        reason = _state.IsPlayerShopOpen ? "Close your shop before changing its items or prices."
            : IsBusy ? "Please wait until the previous item operation is confirmed." : null;
        return reason == null;
    }

    /// <summary>
    /// Scans rows top to bottom and columns left to right, returning the first top-left cell where
    /// the item fits, or (-1, -1) and false when none does.
    /// </summary>
    private bool TryFindFreeCell(int width, int height, out Point cell)
    {
        for (int y = 0; y < 4; y++)
        {
            for (int x = 0; x < 8; x++)
            {
                if (!CanPlace(x, y, width, height)) continue;
                cell = new Point(x, y);
                return true;
            }
        }

        cell = new Point(-1, -1);
        return false;
    }

    /// <summary>
    /// A cell is usable when the footprint fits the grid and overlaps no footprint stored in a shop
    /// slot. Shop items come from CharacterState, so an item moved within the shop still blocks its
    /// own old cells. A stored item with an unresolvable definition blocks every placement, since
    /// its size is unknown.
    /// </summary>
    private bool CanPlace(int x, int y, int width, int height)
    {
        if (!PlayerShopUi.FitsInGrid(new Point(x, y), width, height)) return false;
        var candidate = new Rectangle(x, y, width, height);
        foreach (var stored in _state.GetInventoryItems())
        {
            if (!PlayerShopUi.IsShopSlot(stored.Key)) continue;
            var definition = ItemDatabase.GetItemDefinition(stored.Value);
            if (definition == null) return false;

            var position = PlayerShopUi.SlotToCell(stored.Key);
            // For example, a 2x2 item stored at cell (1,0) covers x 1-2 and y 0-1, so a 1x1
            // candidate at (2,1) intersects and is refused, while one at (3,1) is accepted.
            if (candidate.Intersects(new Rectangle(position.X, position.Y, definition.Width, definition.Height))) return false;
        }

        return true;
    }

    /// <summary>
    /// Opens the editor for the request, replacing any earlier one, fills the price field and moves
    /// focus to it.
    /// </summary>
    private void BeginPricing(PricingRequest request, string initialPrice)
    {
        _pricing = request;
        _price.Value = initialPrice;
        _price.Visible = true;
        FocusField(_price);
    }

    /// <summary>
    /// Closes the editor without sending anything, so the item stays in its source slot.
    /// </summary>
    private void CancelPricing()
    {
        _pricing = null;
        BlurField(_price);
        _price.Visible = false;
    }

    /// <summary>
    /// Always calls Blur on the field, and clears the tracked focus and the scene focus only where
    /// they point at this field.
    /// </summary>
    private void BlurField(TextFieldControl field)
    {
        if (ReferenceEquals(_focusedField, field)) _focusedField = null;
        field.Blur();
        if (ReferenceEquals(Scene?.FocusControl, field)) Scene.FocusControl = null;
    }

    /// <summary>
    /// Blurs any other tracked field first, so at most one of the two fields is tracked as focused.
    /// </summary>
    private void FocusField(TextFieldControl field)
    {
        if (_focusedField != null && !ReferenceEquals(_focusedField, field))
        {
            BlurField(_focusedField);
        }

        _focusedField = field;
        EnsureFieldFocus();
    }

    /// <summary>
    /// Runs every frame. Focus is kept only while the window and field are visible and interactive;
    /// otherwise the field is blurred. When kept, both the field and the scene's focus pointer are
    /// set to it.
    /// </summary>
    private void EnsureFieldFocus()
    {
        var field = _focusedField;
        if (field == null) return;

        if (!Visible || !field.Visible || !field.Interactive)
        {
            BlurField(field);
            return;
        }

        if (!field.IsFocused) field.Focus();
        if (Scene != null && !ReferenceEquals(Scene.FocusControl, field)) Scene.FocusControl = field;
    }

    /// <summary>
    /// On a new left press, clicking a field focuses it, and a click elsewhere blurs the focused
    /// field. The exception is that during pricing the price field keeps focus for clicks inside
    /// the window, so pressing OK or Cancel does not lose it.
    /// </summary>
    private void UpdateFieldFocus(Point position, bool leftPressed)
    {
        if (leftPressed)
        {
            if (_title.Interactive && _title.DisplayRectangle.Contains(position))
                FocusField(_title);
            else if (_price.Visible && _price.DisplayRectangle.Contains(position))
                FocusField(_price);
            else if (_focusedField != null && (_pricing == null || !ReferenceEquals(_focusedField, _price) || !DisplayRectangle.Contains(position)))
                BlurField(_focusedField);
        }

        EnsureFieldFocus();
        _title.BorderColor = ReferenceEquals(_focusedField, _title)
            ? ModernHudTheme.AccentBright : ModernHudTheme.BorderInner;
        _price.BorderColor = ReferenceEquals(_focusedField, _price)
            ? ModernHudTheme.AccentBright : ModernHudTheme.BorderInner;
    }

    /// <summary>
    /// Confirming needs parsable Zen, editing still allowed, and, for a move, free target cells. On
    /// success the text becomes _lastPrice, the editor closes and only the price request is sent;
    /// the move follows in OnPriceResult.
    /// </summary>
    private void ConfirmPricing()
    {
        var request = _pricing;
        if (request == null) return;
        // An unparsable price keeps the editor open so the text can be corrected.
        if (!PlayerShopUi.TryParseZen(_price.Value, out uint price))
        {
            SetStatus("Enter a price between 1 and 2,147,483,647 Zen (e.g. 500k, 1.5kk).", ModernHudTheme.Danger);
            return;
        }

        if (!CanEditItems(out string blocker))
        {
            CancelPricing();
            RequestDialog.ShowInfo(blocker);
            return;
        }

        var target = PlayerShopUi.SlotToCell(request.ToSlot);
        // Repricing in place skips the space test, since CanPlace would count the item's own
        // footprint as occupied.
        if (request.FromSlot != request.ToSlot && !CanPlace(target.X, target.Y, request.Item.Definition.Width, request.Item.Definition.Height))
        {
            CancelPricing();
            RequestDialog.ShowInfo("That shop position is no longer free.");
            return;
        }

        _lastPrice = _price.Value.Trim();
        CancelPricing();
        _ = SetPrice(request.RawData, request.FromSlot, request.ToSlot, price);
    }

    /// <summary>
    /// Keeps only digits, space, comma, dot and the letters b, k and m after lower-casing, then
    /// cuts to 16 characters; for example, "1.5KK Zen" becomes "1.5kk ". The field is written back
    /// only when the result differs, so clean text is left alone.
    /// </summary>
    private void SanitizePrice()
    {
        var raw = _price.Value;
        var text = new StringBuilder(raw.Length);
        var normalized = raw.ToLowerInvariant();
        for (int i = 0; i < normalized.Length; i++)
        {
            char character = normalized[i];
            bool allowed = char.IsDigit(character) || character is ' ' or ',' or '.' or 'b' or 'k' or 'm';
            if (allowed) text.Append(character);
        }
        if (text.Length > 16) text.Length = 16;
        if (text.ToString() != raw) _price.Value = text.ToString();
    }

    /// <summary>
    /// Removes characters from the end until the UTF-8 byte count is at most 36, and text already
    /// within the limit returns early; a multi-byte character counts for all its bytes.
    /// </summary>
    private void LimitTitle()
    {
        string value = _title.Value;
        if (Encoding.UTF8.GetByteCount(value) <= MaxTitleBytes) return;
        while (value.Length > 0 && Encoding.UTF8.GetByteCount(value) > MaxTitleBytes) value = value[..^1];
        _title.Value = value;
    }

    /// <summary>
    /// Registers the price request with CharacterState, marks it in flight with the byte snapshot,
    /// and sends it; a missing network service or a failed send completes the request as failed.
    /// </summary>
    private async Task SetPrice(byte[] rawData, byte fromSlot, byte toSlot, uint price)
    {
        // The server rejects everything else too, but issuing another slot
        // mutation before this response would make the whole edit ambiguous.
        if (!_state.TryBeginPlayerShopPrice(fromSlot, toSlot, price))
        {
            RequestDialog.ShowInfo("Another item operation is pending or this item is unavailable.");
            return;
        }

        // This is set only after the state accepted the request, so a refused request leaves
        // IsBusy unchanged.
        _pendingItem = rawData;
        CharacterService service = MuGame.Network?.GetCharacterService();
        if (service == null || !await service.SendPlayerShopSetItemPriceAsync(fromSlot, price))
        {
            _state.CompletePlayerShopPrice(fromSlot, false);
        }
    }

    /// <summary>
    /// The price counts only if it succeeded, was sent from here, the shop is still closed and the
    /// source slot still holds exactly the staged bytes. A price for an item already in place is
    /// stored directly; otherwise the move to the chosen shop slot is sent next, with the price
    /// waiting in _movingPrice.
    /// </summary>
    private void OnPriceResult(byte from, byte to, uint price, bool success)
    {
        MuGame.ScheduleOnMainThread(async () =>
        {
            byte[] expected = _pendingItem;
            // This is cleared before any check, so a rejected result also ends the busy state this
            // request caused.
            _pendingItem = null;
            if (!success || expected == null || _state.IsPlayerShopOpen
                || !_state.GetInventoryItems().TryGetValue(from, out byte[] current)
                || !current.AsSpan().SequenceEqual(expected))
            {
                RequestDialog.ShowInfo("The item price was not confirmed or the item changed. Nothing was moved.");
                return;
            }

            if (from == to)
            {
                _prices[to] = price;
                SetStatus($"Price set to {PlayerShopUi.FormatZen(price)} Zen.", ModernHudTheme.Success);
                return;
            }

            // The server contract has no atomic "set price while moving".
            // Start the move only after a successful price response.
            if (!_state.TryBeginPlayerShopMove(from, to))
            {
                RequestDialog.ShowInfo("Another item operation is pending. Nothing was moved.");
                return;
            }

            _movingPrice = price;
            CharacterService service = MuGame.Network?.GetCharacterService();
            if (service == null || !await service.SendPlayerShopMoveAsync(from, to))
            {
                // When the move could not be sent, this releases the move registered in
                // CharacterState and the waiting price.
                _state.TryFinishPlayerShopMove(to, out _);
                _movingPrice = 0;
                RequestDialog.ShowInfo("Could not send the item move.");
            }
        });
    }

    /// <summary>
    /// Moving into a shop slot with a waiting price stores that price on the destination, and
    /// moving out of a shop slot drops the source price. A shop-to-shop move does both, so the
    /// price follows the item. The waiting price is cleared after every result.
    /// </summary>
    private void OnMoveResult(byte from, byte to, bool success)
    {
        MuGame.ScheduleOnMainThread(() =>
        {
            if (success && PlayerShopUi.IsShopSlot(to) && _movingPrice > 0)
            {
                _prices[to] = _movingPrice;
                SetStatus($"Item added for {PlayerShopUi.FormatZen(_movingPrice)} Zen.", ModernHudTheme.Success);
            }
            if (success && PlayerShopUi.IsShopSlot(from))
            {
                _prices.Remove(from);
                if (!PlayerShopUi.IsShopSlot(to)) SetStatus("Item returned to your inventory.", ModernHudTheme.TextWhite);
            }
            _movingPrice = 0;
        });
    }

    /// <summary>
    /// Sends the open request only while closed, idle and with no GetOpenBlocker reason, storing
    /// the trimmed title in the state first. Without a network service it does nothing, and the
    /// outcome is seen only through IsPlayerShopOpen.
    /// </summary>
    private async void OpenShop()
    {
        if (_state.IsPlayerShopOpen || IsBusy) return;
        var blocker = GetOpenBlocker();
        if (blocker != null)
        {
            RequestDialog.ShowInfo(blocker);
            return;
        }

        CharacterService service = MuGame.Network?.GetCharacterService();
        if (service != null)
        {
            SetStatus("Opening shop...", ModernHudTheme.TextGold);
            _state.PendingPlayerShopTitle = _title.Value.Trim();
            await service.SendPlayerShopOpenAsync(_state.PendingPlayerShopTitle);
        }
    }

    /// <summary>
    /// Sends the close request only while the shop is open; nothing changes locally until the state
    /// reports the shop closed.
    /// </summary>
    private async void CloseShop()
    {
        if (!_state.IsPlayerShopOpen) return;
        CharacterService service = MuGame.Network?.GetCharacterService();
        if (service != null)
        {
            SetStatus("Closing shop...", ModernHudTheme.TextGold);
            await service.SendPlayerShopCloseAsync();
        }
    }

    /// <summary>
    /// Returns the first reason the shop can't open, or null when it can, checking for an empty
    /// name, a name over 36 bytes, no items, then unpriced items. For example, three items with one
    /// price give "2 items have no price.".
    /// </summary>
    private string GetOpenBlocker()
    {
        string title = _title.Value.Trim();
        if (string.IsNullOrWhiteSpace(title)) return "Enter a shop name.";
        if (Encoding.UTF8.GetByteCount(title) > MaxTitleBytes) return "The shop name is too long.";
        if (_shopItems.Count == 0) return "Add at least one item.";
        int unpriced = _shopItems.Keys.Count(slot => !_prices.ContainsKey(slot));
        return unpriced switch
        {
            0 => null,
            1 => "1 item has no price.",
            _ => $"{unpriced} items have no price."
        };
    }

    /// <summary>
    /// Sends an item from a shop slot to the first free spot in the inventory grid. Inventory slot
    /// 12 + y * Columns + x is cell (x, y), and each stored item marks its footprint as occupied,
    /// clipped at the grid edge; keys outside that range are skipped.
    /// </summary>
    private async void ReturnToInventory(byte fromSlot, ItemDefinition item)
    {
        // Inventory/shop positions are independent coordinate spaces.
        int width = InventoryControl.Columns, height = InventoryControl.Rows;
        var occupied = new bool[width, height];
        foreach (var stored in _state.GetInventoryItems())
        {
            int cell = stored.Key - 12;
            if (cell < 0 || cell >= width * height) continue;
            var definition = ItemDatabase.GetItemDefinition(stored.Value);
            // An unknown item size makes the free-space map unreliable, so the search stops.
            if (definition == null) { RequestDialog.ShowInfo("Cannot determine free inventory space."); return; }
            int x = cell % width, y = cell / width;
            for (int yy = y; yy < Math.Min(height, y + definition.Height); yy++)
                for (int xx = x; xx < Math.Min(width, x + definition.Width); xx++) occupied[xx, yy] = true;
        }

        // The first spot whose whole footprint is free gets the move request, and the method then
        // returns whether sending worked or not.
        for (int y = 0; y + item.Height <= height; y++)
        {
            for (int x = 0; x + item.Width <= width; x++)
            {
                bool free = true;
                for (int yy = 0; yy < item.Height; yy++)
                    for (int xx = 0; xx < item.Width; xx++) free &= !occupied[x + xx, y + yy];
                if (!free) continue;

                // For example, a free spot at x 2, y 1 gives target slot 12 + Columns + 2.
                byte target = (byte)(12 + y * width + x);
                // If CharacterState refuses the move, the method returns without a message.
                if (!_state.TryBeginPlayerShopMove(fromSlot, target)) return;
                var service = MuGame.Network?.GetCharacterService();
                if (service == null || !await service.SendPlayerShopMoveAsync(fromSlot, target))
                {
                    _state.TryFinishPlayerShopMove(target, out _);
                    RequestDialog.ShowInfo("Could not send the item move.");
                }
                return;
            }
        }

        RequestDialog.ShowInfo("There is not enough room in your inventory.");
    }

    /// <summary>
    /// Each frame keeps focus, updates children and rebuilds the shop view, then handles Escape,
    /// dragging, hover and clicks in that order. A stage that acts returns, so one frame performs
    /// at most one action.
    /// </summary>
    public override void Update(GameTime gameTime)
    {
        if (Visible) EnsureFieldFocus();
        base.Update(gameTime);
        // This is stored before the Visible check, so SetStatus has a time even while the window
        // is hidden.
        _gameTime = gameTime;
        if (!Visible) return;

        RefreshShopItems();
        bool shopOpen = _state.IsPlayerShopOpen;
        // The title locks while the shop is open, and an open pricing edit ends once the shop
        // opens or its source slot empties.
        _title.Interactive = !shopOpen;
        if (shopOpen && _title.IsFocused) BlurField(_title);
        if (_pricing != null && (shopOpen || !_state.GetInventoryItems().ContainsKey(_pricing.FromSlot))) CancelPricing();

        // Escape acts only on the press edge and undoes one layer at a time: pricing first, then
        // field focus, then the window itself.
        if (MuGame.Instance.Keyboard.IsKeyDown(Keys.Escape) && MuGame.Instance.PrevKeyboard.IsKeyUp(Keys.Escape))
        {
            Scene?.ConsumeKeyboardEscape();
            if (_pricing != null) CancelPricing();
            else if (_focusedField != null) BlurField(_focusedField);
            else Hide();
            return;
        }

        var m = MuGame.Instance.UiMouseState;
        var prev = MuGame.Instance.PrevUiMouseState;
        var mousePos = m.Position;
        // Window dragging uses the raw mouse position, while hit tests use the point returned by
        // PointerForHitTest.
        var mouse = PointerForHitTest(mousePos);
        bool pressed = m.LeftButton == ButtonState.Pressed;
        bool click = pressed && prev.LeftButton == ButtonState.Released;
        bool rightClick = m.RightButton == ButtonState.Pressed && prev.RightButton == ButtonState.Released;

        // Focus changes only on a fresh press and never while the window is being dragged.
        UpdateFieldFocus(mouse, click && !_isDragging);

        if (_isDragging)
        {
            // While the button stays down, the window follows the mouse and keeps the grab offset;
            // releasing ends the drag.
            if (pressed) { X = mousePos.X - _dragOffset.X; Y = mousePos.Y - _dragOffset.Y; }
            else _isDragging = false;
            return;
        }

        _closeHovered = Translate(CloseLocal).Contains(mouse);
        _actionHovered = Translate(ActionLocal).Contains(mouse);
        // OK and Cancel react only while the editor is open.
        _confirmHovered = _pricing != null && Translate(ConfirmLocal).Contains(mouse);
        _cancelHovered = _pricing != null && Translate(CancelLocal).Contains(mouse);
        _hoveredSlot = FindShopSlotAt(mouse);

        // Clicks outside the window or under a window over it, and frames without a new press, change
        // nothing here. A click while an inventory item is carried is left unconsumed.
        if (!DisplayRectangle.Contains(mouse) || (!click && !rightClick) || IsCoveredByOtherUi()) return;
        // Our own window is modal inside its rectangle. Otherwise backpack or
        // other game UI below it could receive the same click.
        if (CarriedInventoryItem != null) return;
        Scene?.SetMouseInputConsumed();

        if (click)
        {
            if (_closeHovered) { Hide(); return; }
            if (_confirmHovered) { ConfirmPricing(); return; }
            if (_cancelHovered) { CancelPricing(); return; }
            if (_actionHovered)
            {
                if (shopOpen) CloseShop(); else OpenShop();
                return;
            }

            // A press on the 48-pixel header starts a drag; the offset keeps the grabbed point
            // under the cursor, and alignment is turned off so the manual position holds.
            var dragHandle = Translate(new Rectangle(0, 0, WindowWidth, HeaderHeight));
            if (dragHandle.Contains(mouse))
            {
                _isDragging = true;
                _dragOffset = new Point(mousePos.X - X, mousePos.Y - Y);
                Align = ControlAlign.None;
                return;
            }
        }

        // From here on the press is on a stored shop item, so editing rules apply and a refusal
        // shows as a status line.
        if (_hoveredSlot is not { } slot || !_shopItems.TryGetValue(slot, out var hoveredItem)) return;
        if (!CanEditItems(out string reason))
        {
            SetStatus(reason, ModernHudTheme.Warning);
            return;
        }

        // A left click opens the editor with matching from and to slots, prefilled with the item's
        // price or else the last used price. A right click closes any editor and sends the item
        // back to the inventory.
        if (click)
        {
            // Price the actual stored stack. Do not create a second staged
            // footprint.
            string initialPrice = _prices.TryGetValue(slot, out uint currentPrice) ? currentPrice.ToString() : _lastPrice;
            BeginPricing(new PricingRequest(hoveredItem, hoveredItem.RawData.ToArray(), slot, slot), initialPrice);
        }
        else
        {
            CancelPricing();
            ReturnToInventory(slot, hoveredItem.Definition);
        }
    }

    /// <summary>
    /// Syncs with CharacterState in three passes: drop entries whose slot emptied or whose bytes
    /// changed, add items for newly filled shop slots, then drop prices for slots without an item.
    /// </summary>
    private void RefreshShopItems()
    {
        var stored = _state.GetInventoryItems();

        foreach (byte slot in _shopItems.Keys.ToList())
        {
            // An entry is kept when the stored array is the same reference or has equal content;
            // any other change forces that item to be rebuilt.
            if (!stored.TryGetValue(slot, out var bytes) || bytes != _shopItems[slot].RawData && !bytes.AsSpan().SequenceEqual(_shopItems[slot].RawData))
                _shopItems.Remove(slot);
        }

        foreach (var entry in stored)
        {
            if (!PlayerShopUi.IsShopSlot(entry.Key) || _shopItems.ContainsKey(entry.Key)) continue;
            var position = PlayerShopUi.SlotToCell(entry.Key);
            // If no item can be built from the bytes, a 1x1 placeholder with the looked-up name,
            // or "Unknown item", still shows and takes the slot.
            var item = PlayerShopUi.CreateItem(entry.Value, position) ?? new InventoryItem(
                new ItemDefinition(0, ItemDatabase.GetItemName(entry.Value) ?? "Unknown item", 1, 1, null),
                position, entry.Value);
            _shopItems[entry.Key] = item;
        }

        foreach (byte slot in _prices.Keys.ToList())
        {
            if (!_shopItems.ContainsKey(slot)) _prices.Remove(slot);
        }
    }

    /// <summary>
    /// Returns the first shop item whose drawn rectangle holds the point, or null outside the grid
    /// or over empty cells.
    /// </summary>
    private byte? FindShopSlotAt(Point position)
    {
        var grid = Grid;
        if (!grid.Contains(position)) return null;
        foreach (var entry in _shopItems)
        {
            var itemRect = PlayerShopUi.CellRect(grid, entry.Value.GridPosition, entry.Value.Definition.Width, entry.Value.Definition.Height);
            if (itemRect.Contains(position)) return entry.Key;
        }
        return null;
    }

    /// <summary>
    /// A status line shows for four seconds of game time, and before the first Update the clock
    /// counts from zero.
    /// </summary>
    private void SetStatus(string text, Color color)
    {
        _status = text; _statusColor = color; _statusUntil = (_gameTime?.TotalGameTime.TotalSeconds ?? 0) + 4;
    }

    /// <summary>
    /// Draws in two batch scopes around base.Draw. The window, field frames, grid, summary, editor
    /// and action button come first, then the child fields, then placeholder texts over empty
    /// fields.
    /// </summary>
    public override void Draw(GameTime gameTime)
    {
        if (!Visible || Status != GameControlStatus.Ready) return;
        var spriteBatch = GraphicsManager.Instance.Sprite;
        var pixel = GraphicsManager.Instance.Pixel;
        if (spriteBatch == null || pixel == null) return;

        bool shopOpen = _state.IsPlayerShopOpen;
        using (PlayerShopUi.BeginUiBatch())
        {
        PlayerShopUi.DrawWindow(spriteBatch, DisplayRectangle, Alpha);
        var header = Translate(new Rectangle(0, 0, WindowWidth, HeaderHeight));
        PlayerShopUi.DrawHeader(spriteBatch, header, "My Personal Shop", null, Alpha);
        PlayerShopUi.DrawCloseButton(spriteBatch, Translate(CloseLocal), _closeHovered, Alpha);
        PlayerShopUi.DrawPill(spriteBatch, Translate(new Rectangle(18, 13, 22, 22)), string.Empty, shopOpen ? ModernHudTheme.Success : ModernHudTheme.TextGray, Alpha);

        OrnateWidgets.InputFrame(spriteBatch, _title.DisplayRectangle, _title.IsFocused, false, Alpha);
        if (_price.Visible)
        {
            OrnateWidgets.InputFrame(spriteBatch, _price.DisplayRectangle, _price.IsFocused,
                _price.Value.Length > 0 && !PlayerShopUi.TryParseZen(_price.Value, out _), Alpha);
        }
        PlayerShopUi.DrawText(spriteBatch, "Shop name", Translate(new Rectangle(Pad, TitleLabelY, 0, 0)).Location.ToVector2(),
            ModernHudTheme.TextGray, 11f, Alpha);
        // The counter shows the title's UTF-8 byte count against 36, right-aligned to the grid's
        // right edge.
        string counter = $"{Encoding.UTF8.GetByteCount(_title.Value)}/{MaxTitleBytes}";
        var counterSize = PlayerShopUi.Measure(counter, 10f);
        PlayerShopUi.DrawText(spriteBatch, counter, new Vector2(Translate(GridLocal).Right - counterSize.X, Translate(new Rectangle(0, TitleLabelY, 0, 0)).Y + 1),
            ModernHudTheme.TextGray * 0.8f, 10f, Alpha);

        DrawGrid(spriteBatch, pixel, gameTime, shopOpen);
        DrawSummary(spriteBatch, shopOpen);
        DrawEditor(spriteBatch, shopOpen);

        // The action button is enabled while the shop is open, or when nothing is pending and
        // GetOpenBlocker has no objection.
        bool canAct = shopOpen || (!IsBusy && GetOpenBlocker() == null);
        PlayerShopUi.DrawButton(spriteBatch, Translate(ActionLocal), shopOpen ? "Close Shop" : "Open Shop", _actionHovered,
            canAct, shopOpen ? ModernHudTheme.Danger : ModernHudTheme.Success, Alpha, 14f);
        }

        // Core text fields draw themselves after our background. Draw their
        // placeholders after the base render, but keep them in the correct
        // batching state for the surrounding children.
        base.Draw(gameTime);
        using (PlayerShopUi.BeginUiBatch())
        {
        if (_title.Value.Length == 0 && !_title.IsFocused)
            PlayerShopUi.DrawText(spriteBatch, "Enter a name visible to other players", new Vector2(_title.DisplayRectangle.X + 6, _title.DisplayRectangle.Y + 5),
                ModernHudTheme.TextGray * 0.7f, 11f, Alpha, false);
        if (_price.Visible && _price.Value.Length == 0)
            PlayerShopUi.DrawText(spriteBatch, "e.g. 500k, 1.5kk", new Vector2(_price.DisplayRectangle.X + Pad, _price.DisplayRectangle.Y + 5),
                ModernHudTheme.TextGray * 0.7f, 11f, Alpha, false);
        }
    }

    /// <summary>
    /// Draws each shop item with its price tag, highlighting the hovered item and the one being
    /// priced. It then draws the empty-shop hint, a planned move's destination, a carried item's
    /// drop footprint, and an overlay for the open or busy state.
    /// </summary>
    private void DrawGrid(SpriteBatch spriteBatch, Texture2D pixel, GameTime gameTime, bool shopOpen)
    {
        var grid = Grid;
        PlayerShopUi.DrawGrid(spriteBatch, grid, Alpha);

        foreach (var entry in _shopItems)
        {
            byte slot = entry.Key;
            var item = entry.Value;
            var itemRect = PlayerShopUi.CellRect(grid, item.GridPosition, item.Definition.Width, item.Definition.Height);
            bool pricing = _pricing != null && _pricing.FromSlot == slot;
            PlayerShopUi.DrawItem(spriteBatch, _textures, item, itemRect,
                _hoveredSlot is { } hovered && hovered == slot || pricing, false, gameTime, Alpha);
            PlayerShopUi.DrawPriceTag(spriteBatch, itemRect, _prices.TryGetValue(slot, out uint price) ? price : null, null, Alpha);
            if (pricing) UiCommon.UiDrawHelper.DrawBorder(spriteBatch, itemRect, ModernHudTheme.AccentBright * Alpha, 2);
        }

        if (_shopItems.Count == 0 && _pricing == null)
        {
            PlayerShopUi.DrawTextCentered(spriteBatch, "Drag items here from your inventory", new Rectangle(grid.X, grid.Y + grid.Height / 2 - 16, grid.Width, 16),
                ModernHudTheme.TextGray, 12f, Alpha);
            PlayerShopUi.DrawTextCentered(spriteBatch, "or right-click them", new Rectangle(grid.X, grid.Y + grid.Height / 2 + 2, grid.Width, 16),
                ModernHudTheme.TextGray * 0.8f, 11f, Alpha);
        }

        // The source slot stays unchanged until the server confirms the move.
        // The editor and footprint let the user choose the actual destination.
        if (_pricing is { FromSlot: var source, ToSlot: var target } && source != target)
        {
            var pos = PlayerShopUi.SlotToCell(target);
            var rect = PlayerShopUi.CellRect(grid, pos, _pricing.Item.Definition.Width, _pricing.Item.Definition.Height);
            PlayerShopUi.DrawItem(spriteBatch, _textures, _pricing.Item, rect, true, true, gameTime, Alpha);
            UiCommon.UiDrawHelper.DrawBorder(spriteBatch, rect, ModernHudTheme.AccentBright * Alpha, 2);
        }

        var carriedItem = CarriedInventoryItem;
        var mousePos = MuGame.Instance.UiMouseState.Position;
        // The footprint shows only while the shop is closed and the cursor is over the grid, and
        // its look reflects CanPlace for the cell under the cursor.
        if (carriedItem != null && !shopOpen && grid.Contains(mousePos))
        {
            int width = carriedItem.Definition.Width, height = carriedItem.Definition.Height;
            var cell = PlayerShopUi.CellUnderCursor(grid, mousePos, width, height);
            PlayerShopUi.DrawFootprint(spriteBatch, grid, cell, width, height, CanPlace(cell.X, cell.Y, width, height), Alpha);
        }

        // An open shop gets a faint green tint; otherwise a busy state dims the grid and shows a
        // waiting message.
        if (shopOpen)
        {
            spriteBatch.Draw(pixel, grid, ModernHudTheme.Success * 0.08f * Alpha);
            UiCommon.UiDrawHelper.DrawBorder(spriteBatch, grid, ModernHudTheme.Success * 0.6f * Alpha, 1);
        }
        else if (IsBusy)
        {
            spriteBatch.Draw(pixel, grid, Color.Black * 0.5f * Alpha);
            PlayerShopUi.DrawTextCentered(spriteBatch, "Waiting for server...", grid, ModernHudTheme.TextGold, 13f, Alpha);
        }
    }

    /// <summary>
    /// Shows the item count on the left, readiness on the right and, when it fits, the price total
    /// between them. The sum is a ulong clamped to uint.MaxValue before formatting, so large prices
    /// can't wrap around.
    /// </summary>
    private void DrawSummary(SpriteBatch spriteBatch, bool shopOpen)
    {
        var rect = Translate(new Rectangle(10, SummaryY, 280, 22));
        PlayerShopUi.DrawPanel(spriteBatch, rect, ModernHudTheme.BgMid, Alpha);
        ulong total = 0;
        foreach (byte slot in _shopItems.Keys)
        {
            if (_prices.TryGetValue(slot, out uint price)) total += price;
        }
        string count = _shopItems.Count == 1 ? "1 item" : $"{_shopItems.Count} items";
        PlayerShopUi.DrawText(spriteBatch, count, new Vector2(rect.X + 8, rect.Y + 4), ModernHudTheme.TextWhite, 11f, Alpha);
        string readyText = shopOpen ? "Selling" : GetOpenBlocker();
        var readyColor = shopOpen ? ModernHudTheme.Success : ModernHudTheme.Warning;
        if (readyText == null) { readyText = "Ready to open"; readyColor = ModernHudTheme.Success; }
        var readySize = PlayerShopUi.Measure(readyText, 11f);
        PlayerShopUi.DrawText(spriteBatch, readyText, new Vector2(rect.Right - readySize.X - 8, rect.Y + 4), readyColor, 11f, Alpha);
        if (total > 0)
        {
            string summary = "Total: " + PlayerShopUi.FormatZenShort((uint)Math.Min(total, uint.MaxValue));
            float x = rect.X + 16 + PlayerShopUi.Measure(count, 11f).X;
            // The total is skipped if it would run into the readiness text, keeping a 10-pixel
            // gap.
            if (x + PlayerShopUi.Measure(summary, 11f).X + 10 <= rect.Right - readySize.X - 8)
                PlayerShopUi.DrawText(spriteBatch, summary, new Vector2(x, rect.Y + 4), ModernHudTheme.TextGold, 11f, Alpha);
        }
    }

    /// <summary>
    /// In pricing mode this shows the item name, either a recent status or a live preview of the
    /// parsed price, and OK and Cancel, with OK enabled only for parsable text. Otherwise it shows
    /// two lines: a status, the open-shop notice, or usage help.
    /// </summary>
    private void DrawEditor(SpriteBatch spriteBatch, bool shopOpen)
    {
        var panel = Translate(new Rectangle(10, EditorY, 280, 56));
        PlayerShopUi.DrawPanel(spriteBatch, panel, ModernHudTheme.BgDark, Alpha);

        // A status counts as visible only once a frame time exists and before its expiry.
        bool statusVisible = _status != null && _gameTime != null && _gameTime.TotalGameTime.TotalSeconds < _statusUntil;
        if (_pricing != null)
        {
            var priced = PlayerShopUi.Ellipsize("Price: " + PlayerShopUi.GetItemDisplayName(_pricing.Item), 11f, 150f);
            PlayerShopUi.DrawText(spriteBatch, priced, new Vector2(panel.X + 8, panel.Y + 6), ModernHudTheme.TextWhite, 11f, Alpha);
            string preview;
            Color previewColor;
            if (statusVisible)
            {
                string shortStatus = PlayerShopUi.Ellipsize(_status, 10f, 110f);
                var size = PlayerShopUi.Measure(shortStatus, 10f);
                PlayerShopUi.DrawText(spriteBatch, shortStatus, new Vector2(panel.Right - size.X - 8, panel.Y + 7), _statusColor, 10f, Alpha);
                preview = string.Empty;
                previewColor = Color.Transparent;
            }
            else if (PlayerShopUi.TryParseZen(_price.Value, out uint parsed))
            {
                preview = "= " + PlayerShopUi.FormatZen(parsed) + " Zen";
                previewColor = PlayerShopUi.GetPriceColor(parsed);
            }
            else
            {
                preview = _price.Value.Length == 0 ? "Enter a price" : "Invalid price";
                previewColor = _price.Value.Length == 0 ? ModernHudTheme.TextGray : ModernHudTheme.Danger;
            }
            if (!statusVisible)
            {
                var size = PlayerShopUi.Measure(preview, 11f);
                PlayerShopUi.DrawText(spriteBatch, preview, new Vector2(panel.Right - size.X - 8, panel.Y + 6), previewColor, 11f, Alpha);
            }
            PlayerShopUi.DrawButton(spriteBatch, Translate(ConfirmLocal), "OK", _confirmHovered, PlayerShopUi.TryParseZen(_price.Value, out _), ModernHudTheme.Success, Alpha, 12f);
            PlayerShopUi.DrawButton(spriteBatch, Translate(CancelLocal), "Cancel", _cancelHovered, true, ModernHudTheme.Danger, Alpha, 12f);
            return;
        }

        string line1, line2;
        var statusColor = ModernHudTheme.TextGray;
        if (statusVisible)
        {
            line1 = _status;
            statusColor = _statusColor;
            line2 = shopOpen ? "Other players can now buy your items." : "Click an item to change its price.";
        }
        else if (shopOpen)
        {
            line1 = "Your shop is open.";
            statusColor = ModernHudTheme.Success;
            line2 = "Close it to change items or prices.";
        }
        else
        {
            line1 = "Drag or right-click items to add them.";
            line2 = "Click: price   |   Right-click: take back";
        }
        PlayerShopUi.DrawTextCentered(spriteBatch, PlayerShopUi.Ellipsize(line1, 11f, panel.Width - 16), new Rectangle(panel.X, panel.Y + 8, panel.Width, 18), statusColor, 11f, Alpha);
        PlayerShopUi.DrawTextCentered(spriteBatch, PlayerShopUi.Ellipsize(line2, 11f, panel.Width - 16), new Rectangle(panel.X, panel.Y + 30, panel.Width, 18), ModernHudTheme.TextGray * 0.85f, 11f, Alpha);
    }

    /// <summary>
    /// Shows the hovered shop item's tooltip with its price, unless a window drag or a carried item
    /// is in the way; while the shop is closed, a click and right-click hint line is appended.
    /// </summary>
    public override void DrawAfter(GameTime gameTime)
    {
        base.DrawAfter(gameTime);
        if (!Visible || _isDragging
            || _hoveredSlot is not { } slot
            || !_shopItems.TryGetValue(slot, out var item)
            || CarriedInventoryItem != null) return;

        var spriteBatch = GraphicsManager.Instance.Sprite;
        if (spriteBatch == null) return;
        var lines = ItemUiHelper.BuildTooltipLines(item, new ItemTooltipContext
        {
            Type = ItemTooltipType.MyShop,
            PersonalShopPrice = _prices.TryGetValue(slot, out uint price) ? price : null
        });
        if (!_state.IsPlayerShopOpen) lines.Add(("Click: change price  |  Right-click: take back", ModernHudTheme.TextGray));
        using var uiScope = PlayerShopUi.BeginUiBatch();
        PlayerShopUi.DrawTooltip(spriteBatch, lines, item,
            PlayerShopUi.CellRect(Grid, item.GridPosition, item.Definition.Width, item.Definition.Height));
    }
}
