using Client.Main.Controls.UI.Common;
using Client.Main.Core.Utilities.ItemTooltip;
using Microsoft.Xna.Framework;

namespace Client.Main.Controls.UI.Game.Inventory;

/// <summary>Item helpers shared by the item windows (inventory, shops, vault).</summary>
public static class ItemUiHelper
{
    /// <summary>The builder keeps its text buffers between calls; the UI builds on one thread.</summary>
    private static readonly SourceItemTooltip Tooltip = new();

    /// <summary>The colours of the tooltip's TEXT_COLOR_* indexes 0 to 13.</summary>
    private static readonly Color[] TextColors =
    [
        new Color(235, 235, 235), // white
        new Color(110, 170, 255), // blue
        new Color(255, 80, 80), // red
        new Color(255, 210, 80), // yellow
        new Color(100, 230, 110), // green
        new Color(190, 50, 50), // dark red
        new Color(215, 120, 255), // purple
        new Color(70, 100, 200), // dark blue
        new Color(190, 160, 60), // dark yellow
        new Color(80, 220, 200), // green-blue
        new Color(140, 140, 140), // gray
        new Color(220, 80, 150), // red-purple
        new Color(170, 130, 255), // violet
        new Color(255, 160, 60), // orange
    ];

    public static Color TextColor(int index) => index >= 0 && index < TextColors.Length ? TextColors[index] : TextColors[0];

    /// <summary>
    /// The item's tooltip (the repair tooltip for <see cref="ItemTooltipType.Repair"/>) as coloured
    /// lines, the title and other bold lines marked bold. Runs of blank lines become one blank
    /// line, and blanks right after the title or at the end are dropped, since the tooltip draws
    /// a rule for each. An item without a kind gives no lines.
    /// </summary>
    public static ItemTooltipLines BuildTooltipLines(InventoryItem item, ItemTooltipContext context)
    {
        var result = new ItemTooltipLines();
        if (item?.Definition == null)
            return result;

        var lines = (context ?? ItemTooltipContext.Default).Type == ItemTooltipType.Repair
            ? Tooltip.BuildRepair(item, context)
            : Tooltip.Build(item, context);
        foreach (var line in lines)
        {
            bool blank = line.Text.Length == 0;
            if (blank && (result.Count <= 1 || result[^1].Text.Length == 0))
                continue;
            result.Add(line.Text, TextColor(line.Color), new ItemTooltipLineStyle { Bold = line.Bold });
        }
        while (result.Count > 0 && result[^1].Text.Length == 0)
            result.RemoveAt(result.Count - 1);
        return result;
    }
}
