namespace Client.Main.Core.Utilities.ItemTooltip;

/// <summary>One set option found for the worn equipment; OptionNumber is the 0-35 set option.</summary>
public sealed class SetOptionEntry
{
    public int OptionNumber { get; set; }
    public int Value { get; set; }
    public bool FulfillsClassRequirement { get; set; }
    public bool IsActive { get; set; }
    public bool IsFullOption { get; set; }
    public bool IsExtOption { get; set; }
}
