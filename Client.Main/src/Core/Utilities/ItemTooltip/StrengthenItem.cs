/*
 * Four strengthening categories: weapon, staff, defense and none, valued 0 to 3.
 */
namespace Client.Main.Core.Utilities.ItemTooltip
{
    public enum StrengthenItem
    {
        SI_Weapon = 0,
        SI_Staff = 1,
        SI_Defense = 2,
        SI_None = 3
    }
}
