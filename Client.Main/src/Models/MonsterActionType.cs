/*
 * Monster actions stored as bytes; Attack3 and Attack4 come after Appear, as 8 and 9.
 */
namespace Client.Main.Models;

public enum MonsterActionType : byte
{
    Stop1  = 0,
    Stop2  = 1,
    Walk   = 2,
    Attack1 = 3,
    Attack2 = 4,
    Shock  = 5,
    Die    = 6,
    Appear = 7,
    Attack3 = 8,
    Attack4 = 9,
    Run    = 10
}
