using Microsoft.Xna.Framework;

namespace Client.Main.Controls.UI.Common;

/// <summary>How one tooltip line is drawn beyond its colour: a background chip and bold text.</summary>
public struct ItemTooltipLineStyle
{
    public Color? Background;
    public bool Bold;
}

/// <summary>Tooltip lines that carry a style for each line (the title bold, set names on a chip…).</summary>
public class ItemTooltipLines : List<(string Text, Color Color)>
{
    private readonly List<ItemTooltipLineStyle> _styles = new();

    public void Add(string text, Color color, ItemTooltipLineStyle style)
    {
        Add((text, color));
        while (_styles.Count < Count - 1)
            _styles.Add(default);
        _styles.Add(style);
    }

    /// <summary>The style of line <paramref name="index"/>; plain lists draw only their first line bold.</summary>
    public static ItemTooltipLineStyle StyleOf(IReadOnlyList<(string Text, Color Color)> lines, int index)
        => lines is ItemTooltipLines styled && index < styled._styles.Count
            ? styled._styles[index]
            : new ItemTooltipLineStyle { Bold = index == 0 };
}
