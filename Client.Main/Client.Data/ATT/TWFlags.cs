/*
 * Bit flags that a terrain tile may combine with bitwise OR, held in a sixteen-bit value.
 */
namespace Client.Data.ATT
{
    /// <summary>Attributes of one terrain tile.</summary>
    [Flags]
    public enum TWFlags : ushort
    {
        None = 0,
        SafeZone = 1 << 0,
        Character = 1 << 1,
        NoMove = 1 << 2,
        NoGround = 1 << 3,
        Water = 1 << 4,
        NoWalk = 1 << 5,
        Unknown3 = 1 << 6,
    }
}
