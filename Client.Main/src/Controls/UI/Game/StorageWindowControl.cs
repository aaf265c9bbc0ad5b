/*
 * Keeps a list of the stored items and their slots, rebuilt from StoredItems on the first Update
 * after MarkChanged and shared by hover, drawing and tooltips. Each subclass supplies the title,
 * tooltip kind, stored bytes, zen and what a click on an item does; the shop buys by slot and the
 * vault moves items between vault and bag. Both subclasses expose their last built instance
 * through Instance, which the inventory uses to reach them. Clicks are taken only while the
 * inventory carries nothing, so a drop onto this window is left to the inventory.
 */
using Client.Main.Controllers;
using Client.Main.Controls.UI.Game.Inventory;
using Client.Main.Controls.UI.Ornate;
using Client.Main.Core.Utilities;
using Client.Main.Core.Utilities.ItemTooltip;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace Client.Main.Controls.UI.Game;

/// <summary>
/// A window over one of the server's item storages, 8 cells wide and 15 high (slot = y × 8 + x):
/// the NPC shop's goods or the vault. It shows the stored items with their tooltip, the zen under
/// them, and hands a click on an item to the window that owns it.
/// </summary>
public abstract class StorageWindowControl : UIControl
{
    /// <summary>
    /// The grid holds 8 × 15 = 120 cells, and a slot maps to column slot % 8 and row slot / 8, so
    /// slot 19 is (3, 2).
    /// </summary>
    protected const int Columns = 8;
    protected const int Rows = 15;
    private const int Cell = PlayerShopUi.Cell;
    /// <summary>
    /// The grid sits at (14, 56), the zen row under it, and the window's height ends 14 below the
    /// zen row.
    /// </summary>
    private static readonly Rectangle GridLocal = new(14, 56, Columns * Cell, Rows * Cell);
    private static readonly Rectangle ZenLocal = new(14, GridLocal.Bottom + 10, 272, 26);
    private static readonly Rectangle CloseLocal = new(260, 10, 28, 28);
    private readonly ItemTextureCache _textures = new();
    private readonly List<(InventoryItem Item, byte Slot)> _items = new();
    private (InventoryItem Item, byte Slot)? _hovered;
    /// <summary>
    /// _dirty starts set so the first visible Update reads the stored items.
    /// </summary>
    private bool _closeHovered, _dirty = true;

    protected StorageWindowControl()
    {
        AutoViewSize = false;
        Interactive = true;
        ViewSize = ControlSize = new Point(300, ZenLocal.Bottom + 14);
        Align = ControlAlign.Left | ControlAlign.VerticalCenter;
        Visible = false;
    }

    protected abstract string Title { get; }
    protected abstract ItemTooltipType TooltipType { get; }
    /// <summary>
    /// Read again at each rebuild and at every Fits call.
    /// </summary>
    protected abstract IReadOnlyDictionary<byte, byte[]> StoredItems { get; }
    protected abstract long Zen { get; }
    protected abstract void OnItemClicked(InventoryItem item, byte slot);

    /// <summary>The stored items changed: they are read again on the next update.</summary>
    protected void MarkChanged() => _dirty = true;

    private Rectangle Grid => Translate(GridLocal);

    private Rectangle Translate(Rectangle local) => new(DisplayRectangle.X + local.X, DisplayRectangle.Y + local.Y, local.Width, local.Height);

    public void Show()
    {
        Visible = true;
        BringToFront();
    }

    /// <summary>The top-left cell of an item footprint centred on <paramref name="position"/>, or null off the grid.</summary>
    protected Point? CellAt(Point position, ItemDefinition definition)
        => Grid.Contains(position) ? PlayerShopUi.CellUnderCursor(Grid, position, definition.Width, definition.Height) : null;

    /// <summary>Whether a footprint fits at <paramref name="cell"/> among the stored items.</summary>
    protected bool Fits(Point cell, ItemDefinition definition)
    {
        // The footprint must stay inside the grid: a 4-high item at row 12 fails, since 12 + 4 >
        // 15.
        if (cell.X < 0 || cell.Y < 0 || cell.X + definition.Width > Columns || cell.Y + definition.Height > Rows)
            return false;
        var footprint = new Rectangle(cell.X, cell.Y, definition.Width, definition.Height);
        // Reads the stored bytes directly rather than the built list, so it also sees items not
        // yet rebuilt; an item with no known definition blocks one cell.
        foreach (var (slot, data) in StoredItems)
        {
            var other = ItemDatabase.GetItemDefinition(data);
            if (footprint.Intersects(new Rectangle(slot % Columns, slot / Columns, other?.Width ?? 1, other?.Height ?? 1)))
                return false;
        }

        return true;
    }

    public override void Update(GameTime gameTime)
    {
        base.Update(gameTime);
        if (!Visible)
            return;
        // A hidden window keeps its flag and catches up on the first Update after it is shown
        // again.
        if (_dirty)
        {
            _dirty = false;
            _items.Clear();
            _textures.Clear();
            foreach (var (slot, data) in StoredItems)
            {
                // Entries CreateItem cannot build are left out and cannot be hovered or clicked,
                // yet they still block cells in Fits.
                if (PlayerShopUi.CreateItem(data, new Point(slot % Columns, slot / Columns)) is { } item)
                    _items.Add((item, slot));
            }
        }

        var game = MuGame.Instance;
        // Escape closes the window on the frame it goes down, unless another window already took
        // it.
        if (game.Keyboard.IsKeyDown(Keys.Escape) && game.PrevKeyboard.IsKeyUp(Keys.Escape) && Scene?.IsKeyboardEscapeConsumed == false)
        {
            Scene.ConsumeKeyboardEscape();
            Visible = false;
            return;
        }

        var mouse = PointerForHitTest(game.UiMouseState.Position);
        bool covered = IsCoveredByOtherUi();
        _closeHovered = !covered && Translate(CloseLocal).Contains(mouse);
        // With no item under the pointer FirstOrDefault yields the default tuple, whose Item is
        // null, which the next check turns into null.
        _hovered = covered ? null
            : _items.FirstOrDefault(entry => PlayerShopUi.CellRect(Grid, entry.Item.GridPosition, entry.Item.Definition.Width, entry.Item.Definition.Height).Contains(mouse));
        if (_hovered?.Item == null)
            _hovered = null;

        // A click that drops a carried item here belongs to the inventory.
        bool click = game.UiMouseState.LeftButton == ButtonState.Pressed && game.PrevUiMouseState.LeftButton == ButtonState.Released;
        // Only a fresh left click inside an uncovered window that no other control took counts,
        // and none while the inventory carries an item.
        if (!click || covered || Scene?.IsMouseInputConsumed == true || !DisplayRectangle.Contains(mouse)
            || Parent?.Controls.GetSnapshotArray().OfType<InventoryControl>().FirstOrDefault()?._pickedItemRenderer.Item != null)
            return;
        // The click is taken even on an empty cell, where it does nothing.
        Scene?.SetMouseInputConsumed();
        if (_closeHovered)
            Visible = false;
        else if (_hovered is { } hovered)
            OnItemClicked(hovered.Item, hovered.Slot);
    }

    public override void Draw(GameTime gameTime)
    {
        if (!Visible || Status != GameControlStatus.Ready || GraphicsManager.Instance.Pixel == null)
            return;

        var sb = GraphicsManager.Instance.Sprite;
        using var uiBatch = PlayerShopUi.BeginUiBatch();
        PlayerShopUi.DrawWindow(sb, DisplayRectangle, Alpha);
        // The header spans the window's full 300-pixel width.
        PlayerShopUi.DrawHeader(sb, new Rectangle(DisplayRectangle.X, DisplayRectangle.Y, 300, 48), Title, null, Alpha);
        PlayerShopUi.DrawCloseButton(sb, Translate(CloseLocal), _closeHovered, Alpha);
        OrnateItemUi.Grid(sb, Grid, Columns, Rows, Cell, Alpha);
        foreach (var (item, _) in _items)
            PlayerShopUi.DrawItem(sb, _textures, item, PlayerShopUi.CellRect(Grid, item.GridPosition, item.Definition.Width, item.Definition.Height), item == _hovered?.Item, false, gameTime, Alpha);
        OrnateItemUi.ZenField(sb, Translate(ZenLocal), Zen, Alpha);
    }

    public override void DrawAfter(GameTime gameTime)
    {
        base.DrawAfter(gameTime);
        if (!Visible || _hovered is not { } hovered)
            return;

        // Only the subclass's tooltip kind and whether the NPC shop is shown go into the tooltip
        // context.
        var lines = ItemUiHelper.BuildTooltipLines(hovered.Item, new ItemTooltipContext { Type = TooltipType, NpcShopOpen = NpcShopControl.Instance?.Visible == true });
        using var uiBatch = PlayerShopUi.BeginUiBatch();
        PlayerShopUi.DrawTooltip(GraphicsManager.Instance.Sprite, lines, hovered.Item,
            PlayerShopUi.CellRect(Grid, hovered.Item.GridPosition, hovered.Item.Definition.Width, hovered.Item.Definition.Height));
    }
}

/// <summary>The merchant's goods (kind 0 NPC): a click buys the item; a merchant who repairs enables the inventory's repair mode.</summary>
public class NpcShopControl : StorageWindowControl
{
    private readonly Core.Client.CharacterState _state;

    public NpcShopControl(Core.Client.CharacterState state)
    {
        _state = state;
        // Instance holds the last shop window built; the inventory reads it to sell, to pick the
        // repair price and to find a shop under the pointer.
        Instance = this;
        _state.ShopItemsChanged += MarkChanged;
        // Either event marks the list for a rebuild.
        _state.InventoryChanged += MarkChanged;
    }

    public static NpcShopControl Instance { get; private set; }

    public bool IsRepairShop { get; private set; }

    /// <summary>
    /// Set from outside; the inventory reads it to choose between the merchant's price and
    /// self-repair.
    /// </summary>
    public void SetRepairShop(bool isRepairShop) => IsRepairShop = isRepairShop;

    protected override string Title => "Shop";
    protected override ItemTooltipType TooltipType => ItemTooltipType.NpcShop;
    protected override IReadOnlyDictionary<byte, byte[]> StoredItems => _state.GetShopItems();
    protected override long Zen => _state.InventoryZen;

    /// <summary>
    /// Only the shop slot is sent; the server answers the purchase.
    /// </summary>
    protected override void OnItemClicked(InventoryItem item, byte slot) => _ = MuGame.Network?.GetCharacterService().SendNpcBuyAsync(slot);

    public override void Dispose()
    {
        _state.ShopItemsChanged -= MarkChanged;
        _state.InventoryChanged -= MarkChanged;
        base.Dispose();
    }
}

/// <summary>The account's vault (kind 1 NPC): an item dropped on it is stored, a click takes an item back into the bag.</summary>
public class VaultControl : StorageWindowControl
{
    private readonly Core.Client.CharacterState _state;

    public VaultControl(Core.Client.CharacterState state)
    {
        _state = state;
        Instance = this;
        _state.VaultItemsChanged += OnVaultChanged;
    }

    public static VaultControl Instance { get; private set; }

    /// <summary>
    /// The vault zen is kept in the character state as uint.
    /// </summary>
    public void SetVaultZen(int zen) => _state.VaultZen = (uint)zen;

    protected override string Title => "Vault";
    protected override ItemTooltipType TooltipType => ItemTooltipType.Inventory;
    protected override IReadOnlyDictionary<byte, byte[]> StoredItems => _state.GetVaultItems();
    protected override long Zen => _state.VaultZen;

    /// <summary>The vault's items arrived (or moved): the window shows them.</summary>
    private void OnVaultChanged()
    {
        MarkChanged();
        // The window opens through ScheduleOnMainThread rather than inside the handler, so any
        // change to the vault items opens it.
        MuGame.ScheduleOnMainThread(Show);
    }

    /// <summary>Stores an inventory item at the cell under <paramref name="position"/>, or in the first free cell.</summary>
    public void Store(InventoryItem item, byte fromSlot, Point? position)
    {
        // The cell under the pointer is tried first; with no pointer, off the grid, or where the
        // item does not fit, the first free cell row by row is used.
        var cell = position is { } at ? CellAt(at, item.Definition) : null;
        if (cell is not { } target || !Fits(target, item.Definition))
        {
            // Cast to Point? so that no free cell yields null instead of a default (0, 0).
            cell = Enumerable.Range(0, Columns * Rows).Select(slot => new Point(slot % Columns, slot / Columns))
                .Cast<Point?>().FirstOrDefault(candidate => Fits(candidate.Value, item.Definition));
        }

        // Moves from inventory storage 0 at fromSlot to vault storage 1 at row × 8 + column, so
        // cell (3, 2) becomes slot 19.
        if (cell is { } free)
            _ = MuGame.Network?.GetCharacterService().SendItemMoveAsync(0, fromSlot, 1, (byte)(free.Y * Columns + free.X));
        else
            Common.RequestDialog.ShowInfo("There is no room for this item in your vault.");
    }

    protected override void OnItemClicked(InventoryItem item, byte slot)
    {
        // The item goes to the inventory's first free bag slot; with no inventory control or no
        // room the player sees a message instead.
        var inventory = Parent?.Controls.GetSnapshotArray().OfType<InventoryControl>().FirstOrDefault();
        if (inventory?.FindFreeSlot(item.Definition) is { } target)
            _ = MuGame.Network?.GetCharacterService().SendItemMoveAsync(1, slot, 0, target);
        else
            Common.RequestDialog.ShowInfo("There is not enough room in your inventory.");
    }

    public override void Dispose()
    {
        _state.VaultItemsChanged -= OnVaultChanged;
        base.Dispose();
    }
}
