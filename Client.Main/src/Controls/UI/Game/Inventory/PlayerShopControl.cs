/*
 * Shows another player's personal shop to a buyer in a draggable window, places each listed item
 * on an 8 by 4 grid and lets a click start a purchase. A list arrives in two steps: ExpectShop
 * records which owner was asked for, and AcceptList opens the window only for that owner or
 * refreshes the window already open for it. A confirmed buy raises BuyRequested and blocks further
 * buys until PurchaseFinished. On success the window closes, the owner is expected again through
 * RefreshRequested, and the reopened window keeps its place and shows a status line. Update
 * handles escape, hover, dragging and clicks, while Draw and DrawAfter paint the window and the
 * hovered item's tooltip.
 */
using System;
using System.Collections.Generic;
using Client.Main.Controllers;
using Client.Main.Controls.UI.Game.Common;
using Client.Main.Core.Utilities;
using ItemTooltipService = Client.Main.Core.Utilities.ItemTooltip;
using Client.Main.Models;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Client.Main.Controls.UI.Game.Inventory
{
    /// <summary>The personal shop of another player as a buyer sees it, with a price on every item.</summary>
    public class PlayerShopControl : UIControl
    {
        /// <summary>
        /// Slot is the seller's slot number sent back with a purchase; Known is false when the
        /// content could not be turned into an item, and RequestPurchase refuses such entries.
        /// </summary>
        private sealed record ShopItemEntry(byte Slot, uint Price, InventoryItem Item, bool Known);

        private const int Pad = 14;
        private const int HeaderHeight = 48;
        private const int WindowWidth = 300;
        private static readonly Rectangle GridLocal = new Rectangle(Pad, 58, 272, 136);
        /// <summary>
        /// GridLocal.Bottom is 58 + 136 = 194, so the info area starts at 204 and the window is 254
        /// pixels high.
        /// </summary>
        private static readonly int InfoY = GridLocal.Bottom + 10;
        private static readonly int WindowHeight = InfoY + 50;
        /// <summary>
        /// Lies inside the 48 pixel header band; Update tests it before the header so a click on it
        /// closes rather than drags.
        /// </summary>
        private static readonly Rectangle CloseLocal = new Rectangle(260, 10, 28, 28);

        private ushort _ownerId;
        private string _storeName = string.Empty;
        private string _ownerName = string.Empty;
        /// <summary>
        /// Owner whose list is awaited, or null; only a non-update list from this owner can open
        /// the window.
        /// </summary>
        private ushort? _requestedOwner;
        private readonly List<ShopItemEntry> _items = new List<ShopItemEntry>();
        private readonly ItemTextureCache _textures = new ItemTextureCache();
        /// <summary>
        /// Cleared and recomputed on every Update, so it is null while dragging, while covered, or
        /// when the pointer is outside the grid.
        /// </summary>
        private ShopItemEntry? _hovered;
        private bool _closeHovered;
        private bool _isDragging;
        private Point _dragOffset;
        // The time of the last update, for status messages that are set outside of it.
        private GameTime? _gameTime;
        private string? _status;
        private Color _statusColor;
        /// <summary>
        /// Compared with the total game seconds of the last update.
        /// </summary>
        private double _statusUntil;
        /// <summary>
        /// Set when a confirmed buy is sent; it blocks further clicks on items and draws the
        /// "Purchasing..." overlay over the grid.
        /// </summary>
        private bool _purchasePending;
        /// <summary>
        /// Kept so that a successful answer can name the bought item in the status line.
        /// </summary>
        private byte? _pendingPurchaseSlot;
        /// <summary>
        /// Carried across the CloseShop and reopen after a successful purchase; both are reset by
        /// ExpectShop and at the end of OpenShop.
        /// </summary>
        private string? _reopenStatus;
        private bool _keepPosition;

        public PlayerShopControl()
        {
            // Starts hidden, at a fixed size, centered on screen.
            AutoViewSize = false;
            Interactive = true;
            ControlSize = new Point(WindowWidth, WindowHeight);
            ViewSize = ControlSize;
            Align = ControlAlign.HorizontalCenter | ControlAlign.VerticalCenter;
            Visible = false;
        }

        /// <summary>A buy was confirmed: the caller asks the server for the purchase.</summary>
        public event Action<ushort, string, byte>? BuyRequested;

        /// <summary>The shop was closed (escape, the close button or packets).</summary>
        public event Action<ushort, string>? ShopClosed;

        /// <summary>
        /// Raised after a successful purchase with the owner's id and name, so the caller can ask
        /// for the list again.
        /// </summary>
        public event Action<ushort, string>? RefreshRequested;

        private Rectangle Grid => Translate(GridLocal);

        /// <summary>
        /// Adds the window origin to a local rectangle; with the window at (100, 50), GridLocal
        /// becomes (114, 108, 272, 136).
        /// </summary>
        private Rectangle Translate(Rectangle local) => new Rectangle(DisplayRectangle.X + local.X, DisplayRectangle.Y + local.Y, local.Width, local.Height);

        /// <summary>Expects the item list of this shop; the window only opens once it has arrived.</summary>
        public void ExpectShop(ushort ownerId)
        {
            // Closing first raises ShopClosed for any shop still shown and clears pending purchase
            // state before the new owner is recorded.
            this.CloseShop();
            this._keepPosition = false;
            this._reopenStatus = null;
            this._requestedOwner = ownerId;
        }

        /// <summary>
        /// Uses the item list of a shop: either the answer to an expected request,
        /// or an update of the shop that is open.
        /// </summary>
        public bool AcceptList(ushort ownerId, string ownerName, string storeName, IReadOnlyList<(byte Slot, byte[] Content, uint Price)> items, bool isUpdate)
        {
            // Two cases are accepted: a first list from the awaited owner, or an update for the
            // owner whose window is visible. An update for a hidden window, or a first list from
            // another owner, returns false.
            var expected = !isUpdate && this._requestedOwner == ownerId;
            if (!expected && !(isUpdate && this.Visible && this._ownerId == ownerId))
            {
                return false;
            }

            // Clearing the expectation makes a second non-update list from the same owner be
            // refused.
            this._requestedOwner = null;
            this.OpenShop(ownerId, ownerName, storeName, items);
            return true;
        }

        /// <summary>Frees the input after the answer of a purchase.</summary>
        public void PurchaseFinished()
        {
            // Also called by CloseShop, so closing always frees the input.
            this._purchasePending = false;
            this._pendingPurchaseSlot = null;
        }

        /// <summary>The answer of a purchase: on success the shop is requested again.</summary>
        public void PurchaseFinished(ushort ownerId, bool success)
        {
            // Answers for another shop, or arriving after the window closed, are ignored.
            if (!this.Visible || this._ownerId != ownerId)
            {
                return;
            }

            if (!success)
            {
                this.PurchaseFinished();
                return;
            }

            // Read before CloseShop, which clears the item list and, through PurchaseFinished, the
            // pending slot.
            var slot = this._pendingPurchaseSlot;
            var purchased = slot == null ? null : this._items.Find(entry => entry.Slot == slot.Value);
            var owner = this._ownerName;
            this.CloseShop();
            // Set after CloseShop because CloseShop clears _requestedOwner; in the other order the
            // refreshed list would be refused.
            this._requestedOwner = ownerId;
            this._keepPosition = true;
            this._reopenStatus = purchased != null
                ? "Purchased " + PlayerShopUi.GetItemDisplayName(purchased.Item)
                : "Purchase completed";
            this.RefreshRequested?.Invoke(ownerId, owner);
        }

        /// <summary>Opens the shop window with the given items.</summary>
        public void OpenShop(ushort ownerId, string ownerName, string storeName, IReadOnlyList<(byte Slot, byte[] Content, uint Price)> items)
        {
            // True for an update of the shop already shown; then position, status and the opening
            // sound stay as they are.
            var wasOpen = this.Visible && this._ownerId == ownerId;
            this._ownerId = ownerId;
            this._ownerName = ownerName;
            this._storeName = storeName;
            this._items.Clear();
            this._textures.Clear();
            this._hovered = null;

            // Indexed [x, y]: 8 columns by 4 rows, the same bounds TryFindFree scans.
            var occupied = new bool[8, 4];
            foreach (var (slot, content, price) in items)
            {
                var item = PlayerShopUi.CreateItem(content, Point.Zero);
                var known = item != null;

                // An item with an unreadable definition still gets a place, but it can not be bought.
                item ??= new InventoryItem(new ItemDefinition(0, ItemDatabase.GetItemName(content) ?? "Unknown item", 1, 1), Point.Zero, content);
                var cell = PlayerShopUi.SlotToCell(slot);
                // The item goes to its slot's cell if that is free; only otherwise is the first
                // free cell searched, which overwrites cell. An item with no room anywhere is left
                // out of the list.
                if ((Fits(occupied, cell, item) || TryFindFree(occupied, item, out cell)) is false)
                {
                    continue;
                }

                item.GridPosition = cell;
                Mark(occupied, cell, item);
                this._items.Add(new ShopItemEntry(slot, price, item, known));
            }

            if (!wasOpen)
            {
                // A reopen after a purchase keeps the place the user dragged the window to; any
                // other fresh open re-centers it.
                if (!this._keepPosition)
                {
                    this.Align = ControlAlign.HorizontalCenter | ControlAlign.VerticalCenter;
                }

                this._status = null;
                if (this._reopenStatus != null)
                {
                    // The success message replaces the opening sound on a reopen after a purchase.
                    this.SetStatus(this._reopenStatus, ModernHudTheme.Success);
                }
                else
                {
                    SoundController.Instance.PlayBuffer("Sound/iCreateWindow.wav");
                }
            }

            // These two flags apply to a single opening only.
            this._keepPosition = false;
            this._reopenStatus = null;
            this.Visible = true;
        }

        public void CloseShop()
        {
            // ShopClosed fires only for a shown window, so closing a hidden one, as ExpectShop
            // does, raises nothing.
            if (this.Visible)
            {
                ShopClosed?.Invoke(this._ownerId, this._ownerName);
            }

            this.Visible = false;
            this._requestedOwner = null;
            this.PurchaseFinished();
            this._items.Clear();
            this._textures.Clear();
            this._hovered = null;
            this._isDragging = false;
        }

        /// <summary>Closes the shop view when its owner has closed the shop.</summary>
        public void CloseIfOwner(ushort ownerId)
        {
            if (this.Visible && this._ownerId == ownerId)
            {
                this.CloseShop();
                // _ownerName still holds the seller's name, since CloseShop does not clear it.
                RequestDialog.ShowInfo(this._ownerName + " closed the shop.");
            }
        }

        private void SetStatus(string text, Color color)
        {
            this._status = text;
            this._statusColor = color;
            // Messages last 4 seconds; set at 120.5 s, one expires at 124.5 s. Before the first
            // Update the time counts as 0.
            this._statusUntil = (this._gameTime?.TotalGameTime.TotalSeconds ?? 0) + 4;
        }

        /// <summary>
        /// Without a network or character state this is 0, so every item with a price above 0 is
        /// drawn as unaffordable.
        /// </summary>
        private static uint CurrentZen => MuGame.Network?.GetCharacterState()?.InventoryZen ?? 0;

        public override void Update(GameTime gameTime)
        {
            base.Update(gameTime);
            // Stored before the visibility check, so a status set by OpenShop while the window is
            // still hidden uses a recent time.
            this._gameTime = gameTime;
            if (!this.Visible)
            {
                return;
            }

            if (MuGame.Instance.Keyboard.IsKeyDown(Keys.Escape))
            {
                // Acts only on the press edge, so a held key closes once; the scene is told that
                // escape was used here.
                if (MuGame.Instance.PrevKeyboard.IsKeyUp(Keys.Escape))
                {
                    this.Scene?.ConsumeKeyboardEscape();
                    this.CloseShop();
                    return;
                }
            }

            var state = MuGame.Instance.UiMouseState;
            var previous = MuGame.Instance.PrevUiMouseState;
            var point = state.Position;
            var hitTestPointer = this.PointerForHitTest(point);
            var pressed = state.LeftButton == ButtonState.Pressed;
            // True only on the frame the button goes down; pressed stays true while it is held and
            // drives dragging.
            var leftDown = pressed && previous.LeftButton == ButtonState.Released;

            this._closeHovered = this.Translate(CloseLocal).Contains(hitTestPointer);
            this._hovered = null;
            if (!this._isDragging && this.Grid.Contains(hitTestPointer) && !this.IsCoveredByOtherUi())
            {
                // The first item whose rectangle holds the pointer wins.
                foreach (var entry in this._items)
                {
                    var item = entry.Item;
                    if (PlayerShopUi.CellRect(this.Grid, item.GridPosition, item.Definition.Width, item.Definition.Height).Contains(hitTestPointer))
                    {
                        this._hovered = entry;
                        break;
                    }
                }
            }

            // While dragging the window follows the mouse until release, and no click is handled
            // in that time.
            if (this._isDragging)
            {
                if (pressed)
                {
                    this.X = point.X - this._dragOffset.X;
                    this.Y = point.Y - this._dragOffset.Y;
                }
                else
                {
                    this._isDragging = false;
                }

                return;
            }

            // Only a new press inside the window, not under a window over it, is handled; clicks
            // outside stay available to other controls.
            if (leftDown is false || this.DisplayRectangle.Contains(hitTestPointer) is false || this.IsCoveredByOtherUi())
            {
                return;
            }

            // Marked as consumed before the target is known, so any new press inside the window is
            // kept from other controls.
            this.Scene?.SetMouseInputConsumed();
            if (this._closeHovered)
            {
                this.CloseShop();
                return;
            }

            if (this.Translate(new Rectangle(0, 0, WindowWidth, HeaderHeight)).Contains(hitTestPointer))
            {
                this._isDragging = true;
                // Window X 100 and a click at X 150 give an offset of 50; with the mouse at 200
                // the window moves to X 150. Align None keeps it from being re-aligned.
                this._dragOffset = new Point(point.X - this.X, point.Y - this.Y);
                this.Align = ControlAlign.None;
                return;
            }

            // Clicks on items are ignored while a purchase answer is pending.
            if (this._hovered != null && this._purchasePending is false)
            {
                this.RequestPurchase(this._hovered);
            }
        }

        private void RequestPurchase(ShopItemEntry entry)
        {
            var name = PlayerShopUi.GetItemDisplayName(entry.Item);
            // Price 0 is treated as unidentified, as is an item whose definition could not be
            // read.
            if (entry.Known is false || entry.Price == 0)
            {
                RequestDialog.ShowInfo("This item or its price cannot be identified. Purchase is unavailable.");
                return;
            }

            var zen = CurrentZen;
            // A price of 1500 with 1000 Zen shows the shortage and sends nothing.
            if (entry.Price > zen)
            {
                RequestDialog.ShowInfo($"Not enough Zen. {name} costs {PlayerShopUi.FormatZen(entry.Price)} Zen, you have {PlayerShopUi.FormatZen(zen)}.");
                return;
            }

            // Owner id and name are captured to check, in the callback, that the same shop is
            // still shown.
            var owner = this._ownerId;
            var ownerName = this._ownerName;
            RequestDialog.Show($"Buy {name} for {PlayerShopUi.FormatZen(entry.Price)} Zen?", () =>
            {
                // The dialog may be answered after the shop was closed, changed or refreshed; the
                // buy is sent only if an entry equal to the clicked one is still listed and no
                // other purchase is pending.
                if (this.Visible && this._purchasePending is false && this._ownerId == owner && this._ownerName == ownerName && this._items.Contains(entry))
                {
                    this._purchasePending = true;
                    this._pendingPurchaseSlot = entry.Slot;
                    this.BuyRequested?.Invoke(owner, ownerName, entry.Slot);
                }
            }, null, "Buy", "Cancel");
        }

        public override void Draw(GameTime gameTime)
        {
            // Nothing is drawn before the control is ready.
            if (this.Visible is false || this.Status != GameControlStatus.Ready)
            {
                return;
            }

            var sb = GraphicsManager.Instance.Sprite;
            var pixel = GraphicsManager.Instance.Pixel;
            if (sb is null || pixel is null)
            {
                return;
            }

            // The batch is disposed at the end of the method, after all window parts are drawn.
            using var uiBatch = PlayerShopUi.BeginUiBatch();
            var rectangle = this.DisplayRectangle;
            PlayerShopUi.DrawWindow(sb, rectangle, this.Alpha);
            var title = string.IsNullOrWhiteSpace(this._storeName) ? "Personal Shop" : this._storeName;
            PlayerShopUi.DrawHeader(sb, this.Translate(new Rectangle(0, 0, WindowWidth, HeaderHeight)), title, "Seller: " + this._ownerName, this.Alpha);
            PlayerShopUi.DrawCloseButton(sb, this.Translate(CloseLocal), this._closeHovered, this.Alpha);

            var grid = this.Grid;
            PlayerShopUi.DrawGrid(sb, grid, this.Alpha);
            var zen = CurrentZen;
            foreach (var entry in this._items)
            {
                var item = entry.Item;
                var cellRect = PlayerShopUi.CellRect(grid, item.GridPosition, item.Definition.Width, item.Definition.Height);
                // An unaffordable item is drawn with its dim flag set and its price tag in the
                // danger color.
                var affordable = entry.Price <= zen;
                PlayerShopUi.DrawItem(sb, this._textures, item, cellRect, entry == this._hovered, affordable is false, gameTime, this.Alpha);
                PlayerShopUi.DrawPriceTag(sb, cellRect, entry.Price, affordable ? null : ModernHudTheme.Danger, this.Alpha);
            }

            if (this._items.Count == 0)
            {
                PlayerShopUi.DrawTextCentered(sb, "This shop has no items left.", grid, ModernHudTheme.TextGray, 12f, this.Alpha);
            }

            if (this._purchasePending)
            {
                sb.Draw(pixel, grid, Color.Black * 0.55f * this.Alpha);
                PlayerShopUi.DrawTextCentered(sb, "Purchasing...", grid, ModernHudTheme.TextGold, 14f, this.Alpha);
            }

            this.DrawInfo(sb);
        }

        private void DrawInfo(SpriteBatch sb)
        {
            var zenRect = this.Translate(new Rectangle(10, InfoY, 280, 22));
            PlayerShopUi.DrawPanel(sb, zenRect, ModernHudTheme.BgMid, this.Alpha);
            PlayerShopUi.DrawText(sb, "Your Zen:", new Vector2(zenRect.X + 8, zenRect.Y + 4), ModernHudTheme.TextGray, 11f, this.Alpha, true);
            var zen = PlayerShopUi.FormatZen(CurrentZen);
            var zenSize = PlayerShopUi.Measure(zen, 12f);
            PlayerShopUi.DrawText(sb, zen, new Vector2(zenRect.Right - zenSize.X - 8, zenRect.Y + 3), ModernHudTheme.TextGold, 12f, this.Alpha, true);

            // The status shows only while it has not expired; with no recorded time the nullable
            // comparison is false and the item count line is shown instead, such as "3 items  |
            // Click an item to buy".
            var (line, color) = this._status != null && this._gameTime?.TotalGameTime.TotalSeconds < this._statusUntil
                ? (this._status, this._statusColor)
                : (this._items.Count == 1 ? "1 item  |  Click an item to buy" : $"{this._items.Count} items  |  Click an item to buy", ModernHudTheme.TextGray);
            var lineRect = this.Translate(new Rectangle(Pad, InfoY + 26, WindowWidth - Pad * 2, 18));
            // The line is shortened to the 272 pixels between the paddings.
            PlayerShopUi.DrawTextCentered(sb, PlayerShopUi.Ellipsize(line, 11f, lineRect.Width), lineRect, color, 11f, this.Alpha);
        }

        public override void DrawAfter(GameTime gameTime)
        {
            base.DrawAfter(gameTime);
            // No tooltip is drawn while the window is dragged.
            if (this.Visible is false || this._hovered == null || this._isDragging)
            {
                return;
            }

            var sb = GraphicsManager.Instance.Sprite;
            // The pattern copies _hovered into a local, so the lines below use one value.
            if (sb is null || this._hovered is not { } hovered)
            {
                return;
            }

            var lines = ItemUiHelper.BuildTooltipLines(hovered.Item, new ItemTooltipService.ItemTooltipContext
            {
                Type = ItemTooltipService.ItemTooltipType.PurchaseShop,
                PersonalShopPrice = (long)hovered.Price,
            });
            if (!hovered.Known)
            {
                lines.Add(("Unknown item - cannot be bought", ModernHudTheme.Danger));
            }

            var item = hovered.Item;
            var cellRect = PlayerShopUi.CellRect(this.Grid, item.GridPosition, item.Definition.Width, item.Definition.Height);
            using var uiBatch = PlayerShopUi.BeginUiBatch();
            PlayerShopUi.DrawTooltip(sb, lines, item, cellRect);
        }

        private static bool Fits(bool[,] occupied, Point cell, InventoryItem item)
        {
            var width = item.Definition.Width;
            var height = item.Definition.Height;
            // Bounds are checked first, so the loops below only index cells FitsInGrid accepts.
            if (PlayerShopUi.FitsInGrid(cell, width, height) is false)
            {
                return false;
            }

            // A 2 by 2 item at (3, 1) checks columns 3 and 4 on rows 1 and 2.
            for (var y = cell.Y; y < cell.Y + height; y++)
            {
                for (var x = cell.X; x < cell.X + width; x++)
                {
                    if (occupied[x, y])
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        private static bool TryFindFree(bool[,] occupied, InventoryItem item, out Point cell)
        {
            // Scans row by row, left to right, and returns the first fit; with only (0, 0) taken,
            // a 2 by 2 item lands at (1, 0).
            for (var y = 0; y < 4; y++)
            {
                for (var x = 0; x < 8; x++)
                {
                    cell = new Point(x, y);
                    if (Fits(occupied, cell, item))
                    {
                        return true;
                    }
                }
            }

            // Point.Zero here only fills the out parameter; the false result tells the caller to
            // skip the item.
            cell = Point.Zero;
            return false;
        }

        private static void Mark(bool[,] occupied, Point cell, InventoryItem item)
        {
            // Expects a placement already accepted by Fits; it marks every cell the item covers.
            for (var y = cell.Y; y < cell.Y + item.Definition.Height; y++)
            {
                for (var x = cell.X; x < cell.X + item.Definition.Width; x++)
                {
                    occupied[x, y] = true;
                }
            }
        }
    }
}
