/*
 * Holds one set lookup's result: set number, two item counts, type index, name and option entries.
 */
using System.Collections.Generic;

namespace Client.Main.Core.Utilities.ItemTooltip;

public sealed class SetSearchResult
{
    public int SetNumber;
    public int CompleteSetItemCount;
    public int ItemCount;
    public int SetTypeIndex;
    public string SetName = string.Empty;
    public readonly List<SetOptionEntry> SetOption = new();
}
