/*
 * Loads two encoded tables once and answers set-name lookups from them. The per-type table gives
 * each item type up to two set option indexes and mix levels, and the per-set table gives a name,
 * option codes with values, and class bytes. After both tables load, a counting pass tallies how
 * many item types point at each set option. If a file is missing or too short, its table keeps
 * zeroed defaults and empty names, so lookups return false.
 */
using System;
using System.Threading;

namespace Client.Main.Core.Utilities.ItemTooltip;

public sealed class ItemSetOptionData
{
    /// <summary>
    /// ExecutionAndPublication runs the constructor and its file reads once, even when several
    /// threads first touch Instance together; the other threads wait for that result.
    /// </summary>
    private static readonly Lazy<ItemSetOptionData> s_instance = new(() => new ItemSetOptionData(),
        LazyThreadSafetyMode.ExecutionAndPublication);

    public static ItemSetOptionData Instance => s_instance.Value;

    public const int MAX_SET_OPTION = 64;
    public const int MASTERY_OPTION = 24;
    public const int MAX_ITEM_SET_STANDARD_OPTION_COUNT = 6;
    public const int MAX_ITEM_SET_STANDARD_OPTION_PER_ITEM_COUNT = 2;
    public const int MAX_ITEM_SET_EXT_OPTION_COUNT = 2;
    public const int MAX_ITEM_SETS_PER_ITEM = 2;
    public const int MAX_ITEM_SET_FULL_OPTION_COUNT = 5;

    /// <summary>byOption[0xFF] — unused slot.</summary>
    public const byte EMPTY_OPTION = 0xFF;

    public sealed class SetType
    {
        public readonly byte[] byOption = new byte[MAX_ITEM_SETS_PER_ITEM];
        public readonly byte[] byMixItemLevel = new byte[MAX_ITEM_SETS_PER_ITEM];
    }

    public sealed class SetOption
    {
        public int bySetItemCount;
        public int byOptionCount;
        public string strSetName = string.Empty;
        public readonly byte[,] byStandardOption = new byte[MAX_ITEM_SET_STANDARD_OPTION_COUNT, MAX_ITEM_SET_STANDARD_OPTION_PER_ITEM_COUNT];
        public readonly byte[,] byStandardOptionValue = new byte[MAX_ITEM_SET_STANDARD_OPTION_COUNT, MAX_ITEM_SET_STANDARD_OPTION_PER_ITEM_COUNT];
        public readonly byte[] byExtOption = new byte[MAX_ITEM_SET_EXT_OPTION_COUNT];
        public readonly byte[] byExtOptionValue = new byte[MAX_ITEM_SET_EXT_OPTION_COUNT];
        public readonly byte[] byFullOption = new byte[MAX_ITEM_SET_FULL_OPTION_COUNT];
        public readonly byte[] byFullOptionValue = new byte[MAX_ITEM_SET_FULL_OPTION_COUNT];
        public readonly byte[] byRequireClass = new byte[7];
    }

    /// <summary>
    /// Indexed directly by item type 0–8191 and filled in the constructor, so lookups never meet
    /// null.
    /// </summary>
    public readonly SetType[] m_ItemSetType = new SetType[8192];
    public readonly SetOption[] m_ItemSetOption = new SetOption[MAX_SET_OPTION];

    private ItemSetOptionData()
    {
        for (int i = 0; i < 8192; i++)
            m_ItemSetType[i] = new SetType();
        for (int i = 0; i < MAX_SET_OPTION; i++)
            m_ItemSetOption[i] = new SetOption();

        byte[] setTypeBytes = SourceBmd.ReadAll("itemsettype.bmd");
        // 32768 is 8192 records of 4 bytes; a shorter file leaves every SetType zeroed.
        if (setTypeBytes.Length >= 32768)
        {
            for (int i = 0; i < 8192; i++)
            {
                int o = i * 4;
                // Each record is XOR-decoded in place with the key cycle restarting at the record
                // start, so the buffer must not be decoded twice.
                SourceBmd.BuxConvert(setTypeBytes, o, 4);
                m_ItemSetType[i].byOption[0] = setTypeBytes[o];
                m_ItemSetType[i].byOption[1] = setTypeBytes[o + 1];
                m_ItemSetType[i].byMixItemLevel[0] = setTypeBytes[o + 2];
                m_ItemSetType[i].byMixItemLevel[1] = setTypeBytes[o + 3];
            }
        }

        byte[] setOptionBytes = SourceBmd.ReadAll("itemsetoption_eng.bmd");
        // 7040 is 64 records of 110 bytes: a 64-byte name followed by 46 bytes of fields, read in
        // order below.
        if (setOptionBytes.Length >= 7040)
        {
            for (int i = 0; i < MAX_SET_OPTION; i++)
            {
                int o = i * 110;
                SourceBmd.BuxConvert(setOptionBytes, o, 110);
                var so = m_ItemSetOption[i];
                // The name stops at the first zero byte or after 64 bytes, and j skips the whole
                // 64-byte slot either way.
                so.strSetName = SourceBmd.Utf8Z(setOptionBytes, o, MAX_SET_OPTION);
                int j = o + MAX_SET_OPTION;
                for (int a = 0; a < MAX_ITEM_SET_STANDARD_OPTION_COUNT; a++)
                for (int b = 0; b < MAX_ITEM_SET_STANDARD_OPTION_PER_ITEM_COUNT; b++)
                    so.byStandardOption[a, b] = setOptionBytes[j++];
                for (int a = 0; a < MAX_ITEM_SET_STANDARD_OPTION_COUNT; a++)
                for (int b = 0; b < MAX_ITEM_SET_STANDARD_OPTION_PER_ITEM_COUNT; b++)
                    so.byStandardOptionValue[a, b] = setOptionBytes[j++];
                for (int a = 0; a < MAX_ITEM_SET_EXT_OPTION_COUNT; a++)
                    so.byExtOption[a] = setOptionBytes[j++];
                for (int a = 0; a < MAX_ITEM_SET_EXT_OPTION_COUNT; a++)
                    so.byExtOptionValue[a] = setOptionBytes[j++];
                so.byOptionCount = setOptionBytes[j++];
                for (int a = 0; a < MAX_ITEM_SET_FULL_OPTION_COUNT; a++)
                    so.byFullOption[a] = setOptionBytes[j++];
                for (int a = 0; a < MAX_ITEM_SET_FULL_OPTION_COUNT; a++)
                    so.byFullOptionValue[a] = setOptionBytes[j++];
                for (int a = 0; a < 7; a++)
                    so.byRequireClass[a] = setOptionBytes[j++];
                // Reset before the counting pass below, which runs only when this file loaded.
                so.bySetItemCount = 0;
            }

            for (int i = 0; i < 8192; i++)
            {
                for (int a = 0; a < MAX_ITEM_SETS_PER_ITEM; a++)
                {
                    int o = m_ItemSetType[i].byOption[a];
                    // EMPTY_OPTION (255) and any other index of 64 or more are not counted.
                    if (o < MAX_SET_OPTION)
                        m_ItemSetOption[o].bySetItemCount++;
                }
            }
        }
    }

    /// <summary>
    /// On success, writes the set name plus one trailing space into strName and returns true; on
    /// failure, strName stays as passed.
    /// </summary>
    public bool GetSetItemName(ref string strName, int iType, int setType)
    {
        // The low two bits of setType pick the slot: 5 gives a = 1 and reads byOption[0], 6 reads
        // byOption[1], and a = 0 means no set.
        int a = setType % 4;
        if (a > 0 && iType is >= 0 and < 8192)
        {
            var t = m_ItemSetType[iType];
            // Both 0 and 255 mean no set, so zeroed data from a failed load always returns false.
            if (t.byOption[a - 1] != EMPTY_OPTION && t.byOption[a - 1] != 0)
            {
                // The modulo keeps the index inside the 64-entry table, e.g. 70 becomes 6.
                var opt = m_ItemSetOption[t.byOption[a - 1] % MAX_SET_OPTION];
                strName = opt.strSetName + " ";
                return true;
            }
        }

        return false;
    }
}
