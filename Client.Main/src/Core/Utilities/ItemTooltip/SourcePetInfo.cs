/*
 * Holds one pet's level, experience, life and combat stats; the type starts at -1, matching
 * neither type constant.
 */
namespace Client.Main.Core.Utilities.ItemTooltip;

public sealed class SourcePetInfo
{
    public const int PET_TYPE_DARK_SPIRIT = 0;
    public const int PET_TYPE_DARK_HORSE = 1;

    public int m_wLevel;
    public long m_dwExp1;
    public long m_dwExp2;
    public int m_wLife;
    public int m_wDamageMin;
    public int m_wDamageMax;
    public int m_wAttackSpeed;
    public int m_wAttackSuccess;
    public int m_dwPetType = -1;
}
