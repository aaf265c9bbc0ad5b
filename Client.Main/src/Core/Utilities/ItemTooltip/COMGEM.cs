namespace Client.Main.Core.Utilities.ItemTooltip;

/// <summary>
/// Gem composition.
/// </summary>
public static class COMGEM
{
    public const int NOGEM = -1;
    public const int FIRST = 10;

    public const int eGEM_NAME = 0;

    public const int eGEM_INDEX = 1;

    // Blessing
    public const int eBLESS = 0;

    public const int eBLESS_C = 1;

    // Soul
    public const int eSOUL = 2;

    public const int eSOUL_C = 3;

    // Life
    public const int eLIFE = 4;

    public const int eLIFE_C = 5;

    // Creation
    public const int eCREATE = 6;

    public const int eCREATE_C = 7;
    public const int ePROTECT = 8;
    public const int ePROTECT_C = 9;
    public const int eGEMSTONE = 10;
    public const int eGEMSTONE_C = 11;
    public const int eHARMONY = 12;
    public const int eHARMONY_C = 13;
    public const int eCHAOS = 14;
    public const int eCHAOS_C = 15;
    public const int eLOW = 16;
    public const int eLOW_C = 17;
    public const int eUPPER = 18;
    public const int eUPPER_C = 19;

    /// <summary>
    /// Checks the jewel type.
    /// </summary>
    /// <param name="_nJewel">Jewel item type.</param>
    /// <param name="_nType">
    /// The type: 0 = check everything, 1 = single jewels only, 2 = compiled jewels only.
    /// </param>
    /// <returns>Inlay index.</returns>
    public static int Check_Jewel(int _nJewel, int _nType = 0)
    {
        // Bit 0 excludes compiled jewels.
        var flag_one = (_nType & 1) == 0;

        // Bit 1 excludes single jewels.
        var flag_all = (_nType & 2) == 0;

        // Single jewels return even codes.
        if (flag_all)
        {
            switch (_nJewel)
            {
                case 7181: // Blessing
                    return eBLESS; // 0

                case 7182: // Soul
                    return eSOUL; // 2

                case 7184: // Life
                    return eLIFE; // 4

                case 7190: // Creation
                    return eCREATE; // 6

                case 7199: // Guardian
                    return ePROTECT; // 8

                case 7209: // Mastery
                    return eGEMSTONE; // 10

                case 7210: // Harmony
                    return eHARMONY; // 12

                case 6159: // Chaos Gem
                    return eCHAOS; // 14

                case 7211: // Lowengrang
                    return eLOW; // 16

                case 7212: // Sting
                    return eUPPER; // 18
            }
        }

        // Compiled jewels return odd codes, each one above the code of its single form, so the
        // parity of a code tells the two forms apart.
        if (flag_one)
        {
            switch (_nJewel)
            {
                case 6174: // Blessing
                    return eBLESS_C; // 1

                case 6175: // Soul
                    return eSOUL_C; // 3

                case 6280: // Life
                    return eLIFE_C; // 5

                case 6281: // Creation
                    return eCREATE_C; // 7

                case 6282: // Guardian
                    return ePROTECT_C; // 9

                case 6283: // Mastery
                    return eGEMSTONE_C; // 11

                case 6284: // Harmony
                    return eHARMONY_C; // 13

                case 6285: // Chaos Gem
                    return eCHAOS_C; // 15

                case 6286: // Lowengrang
                    return eLOW_C; // 17

                case 6287: // Sting
                    return eUPPER_C; // 19
            }
        }

        return NOGEM;
    }

    /// <summary>
    /// Check whether it is an inlay.
    /// </summary>
    /// <param name="_nJewel">Item type..</param>
    /// <returns>-1 if it is Nogem.</returns>
    public static int Check_Jewel_Com(int _nJewel)
    {
        // Type 2 skips the single-jewel table, so a single jewel returns NOGEM here.
        return Check_Jewel(_nJewel, 2);
    }

    /// <summary>
    /// Determines whether gem is compiled.
    /// </summary>
    /// <param name="p">The p.</param>
    /// <returns>
    /// <c>true</c> if the specified p is compiled gem; otherwise, <c>false</c>.
    /// </returns>
    public static bool isCompiledGem(SourceItem p)
    {
        var nIndex = Check_Jewel_Com(p.Type);
        return nIndex != NOGEM;
    }

    /// <summary>
    /// Checks the 1 item.
    /// </summary>
    /// <param name="p">The p.</param>
    /// <returns>Check_Jewel value.</returns>
    public static int CheckOneItem(SourceItem p)
    {
        return Check_Jewel(p.Type);
    }

    /// <summary>
    /// Calculates the compiled count.
    /// </summary>
    /// <param name="p">The p.</param>
    /// <returns>Compiled amount.</returns>
    public static int CalcCompiledCount(SourceItem p)
    {
        var result = CheckOneItem(p);
        // An even code marks a single jewel, which counts as 0.
        if (result == NOGEM || (result % 2) == 0)
        {
            return 0;
        }

        // A compiled jewel counts ten per level step: level 0 gives 10, level 2 gives 30.
        return (p.Level + 1) * 10;
    }

    /// <summary>
    /// Gets the index of the jewel item.
    /// </summary>
    /// <param name="_nJewel">The n jewel.</param>
    /// <param name="_nType">The n type.</param>
    /// <returns>Item type.</returns>
    public static int GetJewelIndex(int _nJewel, int _nType)
    {
        // Only type 0 resolves; any other type returns -1 before the jewel code is examined.
        if (_nType != 0)
        {
            return -1;
        }

        // The single and compiled codes of a jewel map to the same item type; for example, eSOUL
        // and eSOUL_C both give 0x070F.
        switch (_nJewel)
        {
            case eBLESS:
            case eBLESS_C: // Blessing
                return 0x070E;

            case eSOUL:
            case eSOUL_C:
                return 0x070F;

            case eLIFE:
            case eLIFE_C: // Life
                return 0x0cf0;

            case eCREATE:
            case eCREATE_C:
                return 0x0cf1;

            case ePROTECT:
            case ePROTECT_C:
                return 0x0cf2;

            case eGEMSTONE:
            case eGEMSTONE_C:
                return 0x0821;

            case eHARMONY:
            case eHARMONY_C:
                return 0x0cf3;

            case eCHAOS:
            case eCHAOS_C: // Chaos Gem
                return 0x0cf4;

            case eLOW:
            case eLOW_C:
                return 0x0cf5;

            case eUPPER:
            case eUPPER_C:
                return 0x0cf6;

            default:
                return -1;
        }
    }
}
