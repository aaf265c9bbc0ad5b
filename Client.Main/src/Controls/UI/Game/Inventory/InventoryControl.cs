/*
 * Shows the hero's inventory from the character state and turns clicks into server requests; it
 * never moves an item in its own list. InventoryChanged only sets a flag, and the next Update or
 * FindFreeSlot rebuilds the items and the slot map from the stored bytes, so a move appears once
 * the server's answer has changed the state. Update routes clicks to the buttons, to picking up
 * and dropping through the carried-item renderer, or to the own shop, vault and NPC shop windows.
 * Draw paints the window and items; DrawAfter paints the carried item or a tooltip above other
 * windows.
 */
using Client.Main.Controllers;
using Client.Main.Controls.UI.Game.Common;
using Client.Main.Controls.UI.Ornate;
using Client.Main.Core.Client;
using Client.Main.Core.Utilities;
using Client.Main.Core.Utilities.ItemTooltip;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Client.Main.Controls.UI.Game.Inventory;

/// <summary>
/// The hero's inventory (I or V): the worn items (slots 0–11), the 8×8 bag (slots 12–75) and the
/// zen. A click picks an item up and a second click puts it down — in the bag, on a worn slot, in
/// the own shop, the vault or, to sell it, the NPC shop; the server answers every move. In repair
/// mode a click repairs the item instead: at a merchant who repairs for his price, elsewhere at the
/// self-repair price. The worn slots stand around the figure as on a paper doll.
/// </summary>
public class InventoryControl : UIControl
{
    public const int Columns = 8;
    public const int Rows = 8;
    /// <summary>
    /// Slot numbers below this are worn items; a bag slot is 12 + row × 8 + column, so slot 29 is
    /// cell 17, column 1, row 2.
    /// </summary>
    private const int FirstBagSlot = 12;
    private const int Cell = PlayerShopUi.Cell;
    private const int WindowWidth = 396;
    private const int HeaderHeight = 48;
    /// <summary>
    /// Static fields are set in the order written, and each rectangle below builds on the one
    /// above: the bag is centred across the window, the zen row and the two buttons follow it, and
    /// the window's height ends under the buttons.
    /// </summary>
    private static readonly Rectangle GridLocal = new((WindowWidth - Columns * Cell) / 2, 290, Columns * Cell, Rows * Cell);
    private static readonly Rectangle ZenLocal = new(14, GridLocal.Bottom + 12, WindowWidth - 28, 26);
    private static readonly Rectangle ShopLocal = new(126, ZenLocal.Bottom + 46, 120, 34);
    private static readonly Rectangle RepairLocal = new(262, ZenLocal.Bottom + 46, 120, 34);
    private static readonly Rectangle CloseLocal = new(WindowWidth - 40, 10, 28, 28);
    private static readonly int WindowHeight = ShopLocal.Bottom + 14;

    /// <summary>
    /// The worn slots by slot number: the right hand, the left hand, helm, armor, pants, gloves, boots,
    /// wings, pet, pendant and the two rings; pet, pendant, helm and wings on top, the hands, rings and
    /// armor in the middle, gloves, pants and boots below.
    /// </summary>
    private static readonly Rectangle[] EquipLocal =
    {
        new(42, 140, 60, 96), new(294, 140, 60, 96), new(168, 80, 60, 52), new(168, 140, 60, 96),
        new(168, 244, 60, 40), new(42, 244, 60, 40), new(294, 244, 60, 40), new(264, 80, 100, 52),
        new(42, 80, 60, 52), new(112, 90, 40, 40), new(112, 172, 40, 40), new(244, 172, 40, 40),
    };

    private readonly CharacterState _state;
    private readonly List<InventoryItem> _items = new();
    /// <summary>
    /// Maps each shown item to its server slot; it is cleared and filled together with the item
    /// list, and hit tests and drawing look slots up here.
    /// </summary>
    private readonly Dictionary<InventoryItem, byte> _slots = new();
    private readonly ItemTextureCache _textures = new();
    /// <summary>
    /// Public so the storage windows can tell that an item is being carried and leave that click to
    /// this control.
    /// </summary>
    public PickedItemRenderer _pickedItemRenderer = new();
    private bool _isRepairMode;
    /// <summary>
    /// Starts set so the first Update or FindFreeSlot builds the items.
    /// </summary>
    private bool _dirty = true;
    private InventoryItem _hovered;
    private bool _closeHovered, _shopHovered, _repairHovered;

    public InventoryControl(CharacterState state)
    {
        _state = state;
        AutoViewSize = false;
        Interactive = true;
        ViewSize = ControlSize = new Point(WindowWidth, WindowHeight);
        Align = ControlAlign.Right | ControlAlign.VerticalCenter;
        Visible = false;
        _state.InventoryChanged += OnInventoryChanged;
    }

    /// <summary>The zen shown under the bag; it follows the hero's zen whenever the inventory changes.</summary>
    public long ZenAmount { get; set; }

    /// <summary>
    /// True only while the NPC shop window is shown and marked as a repair shop; otherwise repairs
    /// ask for the self-repair price.
    /// </summary>
    private bool AtRepairShop => NpcShopControl.Instance is { Visible: true } shop && shop.IsRepairShop;

    public void Show()
    {
        Visible = true;
        BringToFront();
    }

    public void Hide()
    {
        // Closing lets go of the carried item on the client only; nothing is sent, so it stays in
        // its slot.
        _pickedItemRenderer.Release();
        _isRepairMode = false;
        Visible = false;
    }

    public void Toggle()
    {
        if (Visible) Hide(); else Show();
    }

    /// <summary>
    /// The rebuild waits for the next Update or FindFreeSlot, so several changes in one frame cost
    /// one rebuild.
    /// </summary>
    private void OnInventoryChanged() => _dirty = true;

    private Rectangle Translate(Rectangle local) => new(DisplayRectangle.X + local.X, DisplayRectangle.Y + local.Y, local.Width, local.Height);

    private Rectangle EquipRect(int slot) => Translate(EquipLocal[slot]);

    private Rectangle ItemRect(InventoryItem item, byte slot) => slot < FirstBagSlot
        ? EquipRect(slot)
        : PlayerShopUi.CellRect(Translate(GridLocal), item.GridPosition, item.Definition.Width, item.Definition.Height);

    /// <summary>Builds the items from the hero's stored inventory; the carried item is dropped if its slot changed.</summary>
    private void Refresh()
    {
        _dirty = false;
        ZenAmount = _state.InventoryZen;
        var picked = _pickedItemRenderer.Item;
        // The carried item's slot is read before the map is cleared, since the old item objects
        // are thrown away below.
        byte? pickedSlot = picked != null && _slots.TryGetValue(picked, out byte at) ? at : null;
        _items.Clear();
        _slots.Clear();
        _textures.Clear();
        // Ordered by slot, so worn items come first and bag items follow row by row; hit tests and
        // drawing keep this order.
        foreach (var (slot, data) in _state.GetInventoryItems().OrderBy(entry => entry.Key))
        {
            // Slots 76 and above lie past the bag and are not shown.
            if (slot >= FirstBagSlot + Columns * Rows)
                continue;
            int cell = slot - FirstBagSlot;
            // Worn slots give a negative cell and get grid position zero; their place comes from
            // EquipLocal instead.
            var item = PlayerShopUi.CreateItem(data, cell < 0 ? Point.Zero : new Point(cell % Columns, cell / Columns));
            if (item == null)
                continue;
            // The carried item is carried on only if its slot still holds the very same bytes; the
            // new object takes the old one's place in the renderer.
            if (pickedSlot == slot && picked.RawData.AsSpan().SequenceEqual(data))
                _pickedItemRenderer.PickUpItem(item);
            _items.Add(item);
            _slots[item] = slot;
        }

        // Any other carried object is no longer in the map and is let go, for example after the
        // server moved or changed the item.
        if (_pickedItemRenderer.Item is { } carried && !_slots.ContainsKey(carried))
            _pickedItemRenderer.Release();
    }

    private (InventoryItem Item, byte Slot)? ItemAt(Point position)
    {
        foreach (var item in _items)
        {
            // The carried item is skipped so the pointer reaches whatever lies under it; the first
            // match in list order wins.
            if (item != _pickedItemRenderer.Item && ItemRect(item, _slots[item]).Contains(position))
                return (item, _slots[item]);
        }

        return null;
    }

    /// <summary>Whether a width×height item fits at the bag cell, not counting the item being moved.</summary>
    private bool FitsInBag(Point cell, int width, int height, InventoryItem moving)
    {
        // The footprint must lie inside the 8 × 8 bag: a 2-wide item at column 7 fails, since 7 +
        // 2 > 8.
        if (cell.X < 0 || cell.Y < 0 || cell.X + width > Columns || cell.Y + height > Rows)
            return false;
        var footprint = new Rectangle(cell.X, cell.Y, width, height);
        // Worn items and the item being moved do not block; the rest are compared as rectangles in
        // cell units.
        return _items.All(item => item == moving || _slots[item] < FirstBagSlot
            || !footprint.Intersects(new Rectangle(item.GridPosition, new Point(item.Definition.Width, item.Definition.Height))));
    }

    /// <summary>The first bag slot, row by row, where an item of this size fits.</summary>
    public byte? FindFreeSlot(ItemDefinition definition)
    {
        // Refreshes first because the vault window calls this too, not only this control's Update.
        if (_dirty)
            Refresh();
        // Tries each cell as the top-left corner, left to right and top to bottom; in an empty bag
        // the answer is slot 12.
        for (int cell = 0; cell < Columns * Rows; cell++)
        {
            if (FitsInBag(new Point(cell % Columns, cell / Columns), definition.Width, definition.Height, null))
                return (byte)(FirstBagSlot + cell);
        }

        return null;
    }

    private T FindSibling<T>() where T : UIControl => Parent?.Controls.GetSnapshotArray().OfType<T>().FirstOrDefault();

    public override void Update(GameTime gameTime)
    {
        base.Update(gameTime);
        if (!Visible)
            return;
        if (_dirty)
            Refresh();

        var game = MuGame.Instance;
        // Escape counts only on the frame it goes down and only if no other window took it; the
        // first press lets go of a carried item, the next closes the window.
        if (game.Keyboard.IsKeyDown(Keys.Escape) && game.PrevKeyboard.IsKeyUp(Keys.Escape) && Scene?.IsKeyboardEscapeConsumed == false)
        {
            Scene.ConsumeKeyboardEscape();
            if (_pickedItemRenderer.Item != null) _pickedItemRenderer.Release(); else Hide();
            return;
        }

        var mouse = PointerForHitTest(game.UiMouseState.Position);
        bool click = game.UiMouseState.LeftButton == ButtonState.Pressed && game.PrevUiMouseState.LeftButton == ButtonState.Released;
        bool rightClick = game.UiMouseState.RightButton == ButtonState.Pressed && game.PrevUiMouseState.RightButton == ButtonState.Released;
        // A window over this one under the pointer, or an open notice or question, takes the pointer.
        bool covered = IsCoveredByOtherUi();
        _closeHovered = !covered && Translate(CloseLocal).Contains(mouse);
        _shopHovered = !covered && Translate(ShopLocal).Contains(mouse);
        _repairHovered = !covered && Translate(RepairLocal).Contains(mouse);
        var hit = !covered && DisplayRectangle.Contains(mouse) ? ItemAt(mouse) : null;
        _hovered = hit?.Item;

        if (covered || !click && !rightClick)
            return;
        // While carrying, every fresh click is taken here, even outside the window and without
        // checking whether another control took it: left drops the item, right just lets go.
        if (_pickedItemRenderer.Item is { } carried)
        {
            if (click)
                DropCarried(carried, mouse);
            else
                _pickedItemRenderer.Release();
            Scene?.SetMouseInputConsumed();
            return;
        }

        if (!DisplayRectangle.Contains(mouse) || Scene?.IsMouseInputConsumed == true)
            return;
        Scene?.SetMouseInputConsumed();
        // Without a network the service is null and every request below is skipped.
        var service = MuGame.Network?.GetCharacterService();
        // The buttons come first; in repair mode either button repairs the item hit; otherwise a
        // left click picks it up, and a right click goes to a shown own shop, else sells to a
        // shown NPC shop, else stores in a shown vault, else does nothing.
        if (click && _closeHovered) Hide();
        else if (click && _shopHovered) FindSibling<OwnPlayerShopControl>()?.Toggle();
        else if (click && _repairHovered) _isRepairMode = !_isRepairMode;
        else if (hit is not { } target) return;
        else if (_isRepairMode) _ = service?.SendRepairAsync(target.Slot, selfRepair: !AtRepairShop);
        else if (click)
            _pickedItemRenderer.PickUpItem(target.Item);
        else if (FindSibling<OwnPlayerShopControl>() is { Visible: true } ownShop) ownShop.QuickAdd(target.Item, target.Slot);
        else if (NpcShopControl.Instance is { Visible: true }) _ = service?.SendNpcSellAsync(target.Slot);
        else if (VaultControl.Instance is { Visible: true } vault) vault.Store(target.Item, target.Slot, null);
    }

    /// <summary>Puts the carried item where the pointer is: a bag cell, a worn slot, the own shop, the vault or the NPC shop.</summary>
    private void DropCarried(InventoryItem carried, Point mouse)
    {
        // The carried item is let go before any request is sent.
        byte from = _slots.GetValueOrDefault(carried);
        _pickedItemRenderer.Release();
        var service = MuGame.Network?.GetCharacterService();
        // Outside this window the drop goes to the own shop, a shown vault or a shown NPC shop;
        // anywhere else the item simply stays where it was.
        if (DisplayRectangle.Contains(mouse))
        {
            var grid = Translate(GridLocal);
            // The worn slot under the pointer, or -1 when there is none.
            int worn = Enumerable.Range(0, FirstBagSlot).FirstOrDefault(slot => EquipRect(slot).Contains(mouse), -1);
            // The bag cell is shifted so the footprint centres on the pointer: a 2 × 3 item with
            // the pointer in cell (4, 5) starts at (4 − 0, 5 − 1) = (4, 4).
            var cell = new Point((mouse.X - grid.X) / Cell - (carried.Definition.Width - 1) / 2, (mouse.Y - grid.Y) / Cell - (carried.Definition.Height - 1) / 2);
            // A worn slot wins over the bag, and dropping onto the slot it came from sends
            // nothing; storage 0 on both sides is the inventory, as in the vault's moves, which
            // use 1 for the vault.
            if (worn >= 0 && worn != from)
                _ = service?.SendItemMoveAsync(0, from, 0, (byte)worn);
            else if (grid.Contains(mouse) && FitsInBag(cell, carried.Definition.Width, carried.Definition.Height, carried)
                     && FirstBagSlot + cell.Y * Columns + cell.X != from)
                _ = service?.SendItemMoveAsync(0, from, 0, (byte)(FirstBagSlot + cell.Y * Columns + cell.X));
        }
        else if (FindSibling<OwnPlayerShopControl>() is { } ownShop && ownShop.AcceptsDrop(mouse))
            ownShop.StageItem(carried, from, mouse);
        else if (VaultControl.Instance is { Visible: true } vault && vault.DisplayRectangle.Contains(mouse))
            vault.Store(carried, from, mouse);
        else if (NpcShopControl.Instance is { Visible: true } shop && shop.DisplayRectangle.Contains(mouse))
            _ = service?.SendNpcSellAsync(from);
    }

    public override void Draw(GameTime gameTime)
    {
        if (!Visible || Status != GameControlStatus.Ready || GraphicsManager.Instance.Pixel == null)
            return;

        var sb = GraphicsManager.Instance.Sprite;
        using var uiBatch = PlayerShopUi.BeginUiBatch();
        PlayerShopUi.DrawWindow(sb, DisplayRectangle, Alpha);
        PlayerShopUi.DrawHeader(sb, Translate(new Rectangle(0, 0, WindowWidth, HeaderHeight)), "Inventory", _isRepairMode ? "Click an item to repair it" : null, Alpha);
        PlayerShopUi.DrawCloseButton(sb, Translate(CloseLocal), _closeHovered, Alpha);
        // All twelve worn frames are drawn empty first, and the worn items are drawn over them
        // along with the bag items.
        for (int slot = 0; slot < FirstBagSlot; slot++)
            OrnateItemUi.EquipSlot(sb, EquipRect(slot), null, true, false, false, Alpha);
        var grid = Translate(GridLocal);
        OrnateItemUi.Grid(sb, grid, Columns, Rows, Cell, Alpha);
        foreach (var item in _items)
        {
            // The carried item is drawn later under the pointer, not in its slot.
            if (item != _pickedItemRenderer.Item)
                PlayerShopUi.DrawItem(sb, _textures, item, ItemRect(item, _slots[item]), item == _hovered, false, gameTime, Alpha);
        }

        OrnateItemUi.ZenField(sb, Translate(ZenLocal), ZenAmount, Alpha);
        bool shopOpen = FindSibling<OwnPlayerShopControl>()?.Visible == true;
        OrnateItemUi.ActionButton(sb, Translate(ShopLocal), "shop", "Shop", new WidgetState(_shopHovered, Selected: shopOpen), Alpha);
        OrnateItemUi.ActionButton(sb, Translate(RepairLocal), "repair", "Repair", new WidgetState(_repairHovered, Selected: _isRepairMode), Alpha);
    }

    public override void DrawAfter(GameTime gameTime)
    {
        base.DrawAfter(gameTime);
        if (!Visible)
            return;

        var sb = GraphicsManager.Instance.Sprite;
        using var uiBatch = PlayerShopUi.BeginUiBatch();
        if (_pickedItemRenderer.Item != null)
        {
            _pickedItemRenderer.Draw(sb, _textures, gameTime);
            return;
        }

        if (_shopHovered || _repairHovered)
            OrnateItemUi.Hint(sb, Translate(_shopHovered ? ShopLocal : RepairLocal), _shopHovered ? "Open or close your personal shop" : "Repair items", Alpha);

        // Skips when nothing is hovered or the hovered item is not among the current items.
        if (_hovered == null || !_slots.TryGetValue(_hovered, out byte slot))
            return;
        var lines = ItemUiHelper.BuildTooltipLines(_hovered, new ItemTooltipContext
        {
            Type = _isRepairMode ? ItemTooltipType.Repair : ItemTooltipType.Inventory,
            NpcShopOpen = NpcShopControl.Instance?.Visible == true,
            NpcRepairShop = AtRepairShop,
            IsEquipped = slot < FirstBagSlot,
        });
        PlayerShopUi.DrawTooltip(sb, lines, _hovered, ItemRect(_hovered, slot));
    }

    public override void Dispose()
    {
        // Unsubscribing keeps the character state from calling into a disposed control.
        _state.InventoryChanged -= OnInventoryChanged;
        base.Dispose();
    }
}
