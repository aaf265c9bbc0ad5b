namespace Client.Main.Core.Utilities.ItemTooltip;

/// <summary>
/// One item as the tooltip maths sees it: the decoded item bytes (CreateSourceItem) plus the
/// numbers SourceItemAttributes works out from its item-table row.
/// </summary>
public sealed class SourceItem
{
    /// <summary>
    /// Room for the wing, skill, luck, option and six excellent codes with some to spare; codes
    /// past the end are dropped.
    /// </summary>
    public const int MAX_SPECIAL = 16;

    /// <summary>Group * 512 + index; -1 marks an empty equipment slot.</summary>
    public int Type;
    public int Level;
    public int Durability;
    public int OptionLevel;
    public int OptionType;
    public int ExcellentFlags;
    public int AncientDiscriminator;
    public int AncientBonusOption;
    public int Jewel_Of_Harmony_Option;
    public int Jewel_Of_Harmony_OptionLevel;
    public int SocketCount;
    public int SocketSeedSetOption;
    public readonly int[] SocketSeedID = new int[5];
    public readonly int[] SocketSphereLv = new int[5];

    public bool HasLuck;
    public bool HasSkill;
    public bool option_380;
    public bool bPeriodItem;
    public bool TwoHand;

    public SourcePetInfo? PetInfo;
    public SourceItemAttribute Attribute = new();

    public int WeaponSpeed;
    public int DamageMin;
    public int DamageMax;
    public int SuccessfulBlocking;
    public int Defense;
    public int MagicDefense;
    public int WalkSpeed;
    public int MagicPower;
    public int RequireLevel;
    public int RequireStrength;
    public int RequireDexterity;
    public int RequireVitality;
    public int RequireEnergy;
    public int RequireCharisma;

    /// <summary>Option codes (AT_* ids or skill numbers) and their values, SpecialNum of them.</summary>
    public int SpecialNum;
    public readonly int[] Special = new int[MAX_SPECIAL];
    public readonly int[] SpecialValue = new int[MAX_SPECIAL];

    public void AddSpecial(int code, int value = 0)
    {
        if (SpecialNum >= MAX_SPECIAL)
            return;
        Special[SpecialNum] = code;
        SpecialValue[SpecialNum] = value;
        SpecialNum++;
    }
}
