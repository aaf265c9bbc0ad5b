using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Client.Main.Controls.UI.Game.Inventory;

/// <summary>The item the hero carries on the mouse pointer between a pick-up and its drop.</summary>
public class PickedItemRenderer
{
    public InventoryItem Item { get; private set; }

    public void PickUpItem(InventoryItem item) => Item = item;

    public void Release() => Item = null;

    /// <summary>Draws the carried item centred on the pointer, at the grid's cell size.</summary>
    internal void Draw(SpriteBatch sb, ItemTextureCache textures, GameTime gameTime)
    {
        if (Item?.Definition == null)
            return;

        var pointer = MuGame.Instance.UiMouseState.Position;
        int width = Item.Definition.Width * PlayerShopUi.Cell, height = Item.Definition.Height * PlayerShopUi.Cell;
        PlayerShopUi.DrawItem(sb, textures, Item, new Rectangle(pointer.X - width / 2, pointer.Y - height / 2, width, height), true, false, gameTime, 0.85f);
    }
}
