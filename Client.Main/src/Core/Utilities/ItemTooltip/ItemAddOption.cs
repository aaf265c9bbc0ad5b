namespace Client.Main.Core.Utilities.ItemTooltip;

/// <summary>
/// One ItemAddOption.bmd record: two option numbers (1 to 8, 0 for none) with their values, the
/// record kind and a duration in seconds (0 for none).
/// </summary>
public struct ItemAddOption
{
    public byte m_byOption1;
    public ushort m_byValue1;
    public byte m_byOption2;
    public ushort m_byValue2;
    public byte m_Type;
    public uint m_Time;
}
