/*
 * Loads a fixed table of 8192 add-option records from ItemAddOption.bmd the first time Instance is
 * used, then serves them by item type. The constructor reads the file and converts it, then
 * unpacks each 16-byte record into an ItemAddOption. GetItemAddOptionInfo checks the type's range
 * before indexing the table. GetItemAddOptionInfoText turns a record's two option/value pairs into
 * lines through GlobalText.
 */
namespace Client.Main.Core.Utilities.ItemTooltip;

using System;
using System.Collections.Generic;
using System.Threading;

/// <summary>
/// Item add option info.
/// </summary>
public sealed class ItemAddOptionInfo
{
    /// <summary>
    /// With ExecutionAndPublication, concurrent first callers share one construction, so the file
    /// is read a single time.
    /// </summary>
    private static readonly Lazy<ItemAddOptionInfo> s_instance =
        new Lazy<ItemAddOptionInfo>(() => new ItemAddOptionInfo(), LazyThreadSafetyMode.ExecutionAndPublication);

    /// <summary>
    /// The item add options.
    /// </summary>
    private readonly ItemAddOption[] m_ItemAddOption = new ItemAddOption[8192];

    /// <summary>
    /// Initializes a new instance of the <see cref="ItemAddOptionInfo"/> class.
    /// </summary>
    private ItemAddOptionInfo()
    {
        var buf = SourceBmd.ReadAll("ItemAddOption.bmd");
        // 8192 records of 16 bytes need 131072 bytes. A shorter buffer leaves every table entry at
        // its default, and lookups return those defaults.
        if (buf.Length < 131072)
        {
            return; // file is truncated
        }

        // The conversion runs before the loop, so every field below is read from the buffer in the
        // state this call leaves it.
        SourceBmd.BuxConvert(buf, 0, 131072);

        for (var record = 0; record < 8192; ++record)
        {
            // Record 3, for example, starts at byte 48: option 1 at 48, value 1 at 50, option 2 at
            // 52, value 2 at 54, type at 56 and time at 60. Bytes 1, 5 and 9 to 11 of each record
            // are not read.
            var p = record * 16;
            this.m_ItemAddOption[record] = new ItemAddOption
            {
                m_byOption1 = buf[p + 0],
                m_byValue1 = BitConverter.ToUInt16(buf, p + 2),
                m_byOption2 = buf[p + 4],
                m_byValue2 = BitConverter.ToUInt16(buf, p + 6),
                m_Type = buf[p + 8],
                m_Time = BitConverter.ToUInt32(buf, p + 12),
            };
        }
    }

    /// <summary>
    /// Gets the instance.
    /// </summary>
    public static ItemAddOptionInfo Instance => s_instance.Value;

    /// <summary>
    /// Gets the item add otioninfo.
    /// </summary>
    /// <param name="type">The type.</param>
    /// <returns>ItemAddOption.</returns>
    public ItemAddOption GetItemAddOptionInfo(int type)
    {
        // A type outside 0 to 8191 returns the default value instead of an index exception.
        if (type is < 0 or >= 8192)
        {
            return default;
        }

        return this.m_ItemAddOption[type];
    }

    /// <summary>
    /// Get new option text information.
    /// </summary>
    /// <param name="outtextlist">The outtextlist.</param>
    /// <param name="type">Item type.</param>
    public void GetItemAddOptionInfoText(List<string> outtextlist, int type)
    {
        var iteminfo = this.GetItemAddOptionInfo(type);

        // Each call appends exactly two strings, one per option slot, in slot order. An option
        // outside 1 to 8 appends an empty string, so the count stays two.
        for (var i = 0; i < 2; i++)
        {
            var option = i == 0 ? iteminfo.m_byOption1 : iteminfo.m_byOption2;
            var value = i == 0 ? iteminfo.m_byValue1 : iteminfo.m_byValue2;
            var value_text = string.Empty;

            switch (option)
            {
                case 1:
                    value_text = GlobalText.Format(GlobalText.Get(0x888), value);
                    break;

                case 2:
                    value_text = GlobalText.Format(GlobalText.Get(0x889), value);
                    break;

                case 3:
                    value_text = GlobalText.Format(GlobalText.Get(0x88A), value);
                    break;

                case 4:
                    value_text = GlobalText.Format(GlobalText.Get(0x88B), value);
                    break;

                case 5:
                    value_text = GlobalText.Format(GlobalText.Get(0x88C), value);
                    break;

                case 6:
                    value_text = GlobalText.Format(GlobalText.Get(0x88D), value);
                    break;

                // Option 7 is formatted without its value.
                case 7:
                    value_text = GlobalText.Format(GlobalText.Get(0x88E));
                    break;

                case 8:
                    value_text = GlobalText.Format(GlobalText.Get(0x88F), value);
                    break;
            }

            outtextlist.Add(value_text);
        }
    }
}
