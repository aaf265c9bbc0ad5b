namespace Client.Main.Core.Utilities.ItemTooltip;

/// <summary>Where the tooltip is shown; the values are the tooltip's TOOLTIP_TYPE_* numbers.</summary>
public enum ItemTooltipType
{
    Inventory = 1,
    Repair = 2,
    NpcShop = 3,
    MyShop = 4,
    PurchaseShop = 5,
}
