/*
 * Thirteen cursor states, valued from 0 to 12 in declaration order.
 */
namespace Client.Main.Models;

public enum CursorStatus
{
    Normal,     //0
    AddIn,
    Attack,
    Attack2,
    DontMove,
    Eye,
    Get,
    Id,
    LeanAgainst,
    Push,
    Repair,
    SitDown,
    Talk        //C
}
