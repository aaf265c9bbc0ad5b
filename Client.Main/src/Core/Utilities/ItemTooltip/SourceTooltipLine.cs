namespace Client.Main.Core.Utilities.ItemTooltip;

/// <summary>One tooltip line; Color is a SourceConstants.TEXT_COLOR_* index (0 to 13).</summary>
public readonly record struct SourceTooltipLine(string Text, int Color, bool Bold);
