/*
 * Holds a 3-by-10 table of harmony jewel options, read from JewelOfHarmonyOption_eng.bmd the first
 * time Instance is used, and applies an item's harmony option to a StrengthenCapability for the
 * tooltip. GetStrengthenCapability picks the table row with GetItemType and checks the option
 * number with IsHarmonyJewelOption. It then fetches the 1-based option with
 * GetHarmonyJewelOptionInfo and reads the value for the item's harmony level through LevelValue.
 * This class writes the table only in its constructor.
 */
namespace Client.Main.Core.Utilities.ItemTooltip;

using System;
using System.Threading;

/// <summary>
/// Jewel harmony info.
/// </summary>
public sealed class JewelHarmonyInfo
{
    /// <summary>
    /// These bounds size the table and every index check below. The row index is the StrengthenItem
    /// value cast to int.
    /// </summary>
    public const int MAXHARMONYJEWELOPTIONTYPE = 3;
    public const int MAXHARMONYJEWELOPTIONINDEX = 10;

    private static readonly Lazy<JewelHarmonyInfo> s_instance =
        new Lazy<JewelHarmonyInfo>(() => new JewelHarmonyInfo(), LazyThreadSafetyMode.ExecutionAndPublication);

    /// <summary>
    /// Option data.
    /// </summary>
    private readonly HarmonyJewelOption[,] m_OptionData = new HarmonyJewelOption[
        MAXHARMONYJEWELOPTIONTYPE,
        MAXHARMONYJEWELOPTIONINDEX
    ];

    /// <summary>
    /// Initializes a new instance of the <see cref="JewelHarmonyInfo"/> class.
    /// </summary>
    private JewelHarmonyInfo()
    {
        // Every slot gets its own object first, so a missing or short file still leaves non-null
        // entries with default contents.
        for (var i = 0; i < MAXHARMONYJEWELOPTIONTYPE; i++)
        {
            for (var j = 0; j < MAXHARMONYJEWELOPTIONINDEX; j++)
            {
                this.m_OptionData[i, j] = new HarmonyJewelOption();
            }
        }

        var buf = SourceBmd.ReadAll("JewelOfHarmonyOption_eng.bmd");
        // Three rows of ten options give 30 records, 5400 bytes in all.
        const int total = MAXHARMONYJEWELOPTIONTYPE * MAXHARMONYJEWELOPTIONINDEX;
        // The table has a fixed layout of 180 bytes per option; a shorter file is left unread.
        if (buf.Length < total * 180)
        {
            return;
        }

        // The conversion runs before the loop, so each field is read from the buffer in the state
        // this call leaves it. Bytes past 5400 are neither converted nor read.
        SourceBmd.BuxConvert(buf, 0, total * 180);
        for (var i = 0; i < total; ++i)
        {
            // Records fill the table row by row: record 13 goes to row 1, column 3, and starts at
            // byte 2340.
            var v = this.m_OptionData[i / MAXHARMONYJEWELOPTIONINDEX, i % MAXHARMONYJEWELOPTIONINDEX];
            var offset = i * 180;
            // Each record holds the type as an int at 0, a 60-byte name at 4, the minimum level at
            // 64, 14 level values from 68 and 14 zen values from 124, ending at 180.
            v.OptionType = BitConverter.ToInt32(buf, offset);
            v.Name = SourceBmd.Utf8Z(buf, offset + 4, 60);
            v.Minlevel = BitConverter.ToInt32(buf, offset + 4 + 60);
            // The loop writes 14 entries into HarmonyJewelLevel and Zen, so each
            // HarmonyJewelOption needs at least that many slots in both.
            for (var k = 0; k < 14; ++k)
            {
                v.HarmonyJewelLevel[k] = BitConverter.ToInt32(buf, offset + 4 + 60 + 4 + (k * 4));
                v.Zen[k] = BitConverter.ToInt32(buf, offset + 4 + 60 + 4 + 56 + (k * 4));
            }
        }
    }

    /// <summary>
    /// Gets the instance.
    /// </summary>
    public static JewelHarmonyInfo Instance => s_instance.Value;

    /// <summary>
    /// Gets the item type.
    /// </summary>
    /// <param name="type">The type.</param>
    /// <returns>Item type.</returns>
    public StrengthenItem GetItemType(int type)
    {
        // Types 0 to 2559 are weapons, 2560 to 3071 staffs and 3072 to 6143 defense items. For
        // example, 2600 is a staff, and a negative type or one from 6144 up is SI_None.
        if (type >= 0 && type < 2560)
        {
            return StrengthenItem.SI_Weapon;
        }

        if (type is >= 2560 and < 3072)
        {
            return StrengthenItem.SI_Staff;
        }

        if (type is >= 3072 and < 6144)
        {
            return StrengthenItem.SI_Defense;
        }

        return StrengthenItem.SI_None;
    }

    /// <summary>
    /// Determines whether the specified type is harmony jewel option.
    /// </summary>
    /// <param name="type">The type.</param>
    /// <param name="option">The option.</param>
    /// <returns>
    /// <c>true</c> if the specified type is harmony jewel option; otherwise, <c>false</c>.
    /// </returns>
    public bool IsHarmonyJewelOption(StrengthenItem type, int option)
    {
        // Option 0 passes this check for every section type. Weapons accept options up to 10;
        // staffs and defense items accept options only up to 8.
        return type switch
        {
            StrengthenItem.SI_Weapon => option is >= 0 and <= 10,
            StrengthenItem.SI_Staff => option is >= 0 and <= 8,
            StrengthenItem.SI_Defense => option is >= 0 and <= 8,
            _ => false
        };
    }

    /// <summary>
    /// Gets the harmony jewel option info.
    /// </summary>
    /// <param name="type">The type.</param>
    /// <param name="option">The option.</param>
    /// <returns>Harmony Jewel Option.</returns>
    public HarmonyJewelOption GetHarmonyJewelOptionInfo(StrengthenItem type, int option)
    {
        // Option numbers are 1-based: option 1 reads column 0 and option 10 reads column 9. Option
        // 0 or a row outside the table yields a new empty option instead of a table entry.
        var index = option - 1;
        if ((int)type < 0 || (int)type >= MAXHARMONYJEWELOPTIONTYPE || index < 0 || index >= MAXHARMONYJEWELOPTIONINDEX)
        {
            return new HarmonyJewelOption();
        }

        return this.m_OptionData[(int)type, index];
    }

    /// <summary>
    /// Fills the tooltip capability slot <paramref name="index"/> (<c>0</c> natural ability, <c>1</c> striking power,
    /// <c>2</c> defense) from the item's harmony option, using the option's value at the item's harmony level
    /// (<see cref="LevelValue"/>). The capability's <c>SI_is*</c> flags gate the tooltip sections.
    /// </summary>
    public void GetStrengthenCapability(StrengthenCapability pitemSC, SourceItem pitem, int index)
    {
        // An option of 0 leaves the capability untouched.
        if (pitem.Jewel_Of_Harmony_Option == 0)
        {
            return;
        }

        var type = this.GetItemType(pitem.Type);
        // Types beyond the table, and options outside the range the item type accepts, also leave
        // the capability untouched.
        if ((int)type >= MAXHARMONYJEWELOPTIONTYPE || !this.IsHarmonyJewelOption(type, pitem.Jewel_Of_Harmony_Option))
        {
            return;
        }

        var data = this.GetHarmonyJewelOptionInfo(type, pitem.Jewel_Of_Harmony_Option);
        // An unresolved level reads zero.
        var value = LevelValue(data, pitem.Jewel_Of_Harmony_OptionLevel);
        var option = pitem.Jewel_Of_Harmony_Option;
        // Indexes other than 0, 1 and 2 change nothing. Each index writes only its own section and
        // flag, so a caller fills all three sections by calling with 0, 1 and 2 on the same
        // capability.
        if (index is >= 0 and < 3)
        {
            switch (index)
            {
                case 0:
                    // For a weapon or staff, the natural-ability flag is set even when the option
                    // has no case here, and that section's values keep whatever they already held.
                    if (type == StrengthenItem.SI_Weapon)
                    {
                        pitemSC.SI_isNB = true;
                        switch (option)
                        {
                            case 3:
                                pitemSC.SI_NB.SI_force = value;
                                break;
                            case 4:
                                pitemSC.SI_NB.SI_activity = value;
                                break;
                        }
                    }
                    else if (type == StrengthenItem.SI_Staff)
                    {
                        pitemSC.SI_isNB = true;
                        switch (option)
                        {
                            case 2:
                                pitemSC.SI_NB.SI_force = value;
                                break;
                            case 3:
                                pitemSC.SI_NB.SI_activity = value;
                                break;
                        }
                    }

                    break;

                case 1:
                    if (type == StrengthenItem.SI_Weapon)
                    {
                        pitemSC.SI_isSP = true;
                        switch (option)
                        {
                            case 1:
                                pitemSC.SI_SP.SI_minattackpower = value;
                                break;
                            case 2:
                                pitemSC.SI_SP.SI_maxattackpower = value;
                                break;
                            // Option 5 sets both the minimum and the maximum attack field to the
                            // same value.
                            case 5:
                                pitemSC.SI_SP.SI_minattackpower = value;
                                pitemSC.SI_SP.SI_maxattackpower = value;
                                break;
                            case 7:
                                pitemSC.SI_SP.SI_skillattackpower = value;
                                break;
                            case 8:
                                pitemSC.SI_SP.SI_attackpowerRate = value;
                                break;
                        }
                    }
                    else if (type == StrengthenItem.SI_Staff)
                    {
                        // Example: item type 2600 with option 1 at harmony level 5, called with
                        // index 1, reads row SI_Staff, column 0, takes HarmonyJewelLevel[5] and
                        // stores it in SI_magicalpower.
                        pitemSC.SI_isSP = true;
                        switch (option)
                        {
                            case 1:
                                pitemSC.SI_SP.SI_magicalpower = value;
                                break;
                            case 4:
                                pitemSC.SI_SP.SI_skillattackpower = value;
                                break;
                            case 7:
                                pitemSC.SI_SP.SI_attackpowerRate = value;
                                break;
                        }
                    }

                    break;

                case 2:
                    // Index 2 applies only to defense items. For weapons and staffs, the defense
                    // section and its flag stay unchanged.
                    if (type == StrengthenItem.SI_Defense)
                    {
                        pitemSC.SI_isSD = true;
                        switch (option)
                        {
                            case 1:
                                pitemSC.SI_SD.SI_defense = value;
                                break;
                            case 2:
                                pitemSC.SI_SD.SI_AG = value;
                                break;
                            case 3:
                                pitemSC.SI_SD.SI_HP = value;
                                break;
                            case 6:
                                pitemSC.SI_SD.SI_defenseRate = value;
                                break;
                        }
                    }

                    break;
            }
        }
    }

    /// <summary>
    /// Reads the harmony value at the given level (an unresolved level reads 0).
    /// </summary>
    private static int LevelValue(HarmonyJewelOption data, int level)
    {
        // Level 3 returns HarmonyJewelLevel[3]. A negative level, or one at or past the array's
        // length, returns 0 instead of throwing.
        return level < 0 || level >= data.HarmonyJewelLevel.Length ? 0 : data.HarmonyJewelLevel[level];
    }
}
