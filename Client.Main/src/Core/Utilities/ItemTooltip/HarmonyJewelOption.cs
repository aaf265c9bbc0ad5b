/*
 * Holds one option's type, name and minimum level, plus two 14-entry per-level tables.
 */
namespace Client.Main.Core.Utilities.ItemTooltip;

public sealed class HarmonyJewelOption
{
    public int OptionType = -1;
    public string Name = string.Empty;
    public int Minlevel = -1;
    public readonly int[] HarmonyJewelLevel = new int[14];
    public readonly int[] Zen = new int[14];
}
