// Stand-in for the network library's character class numbers, as the client's callers use them.
namespace MUnique.OpenMU.Network.Packets;

/// <summary>
/// A character's class. Each base class owns a block of four numbers (base, then its evolutions),
/// so <c>(int)class / 4</c> is the base class's index.
/// </summary>
public enum CharacterClassNumber : byte
{
    DarkWizard = 0,
    SoulMaster = 2,
    GrandMaster = 3,
    DarkKnight = 4,
    BladeKnight = 6,
    BladeMaster = 7,
    FairyElf = 8,
    MuseElf = 10,
    HighElf = 11,
    MagicGladiator = 12,
    DuelMaster = 13,
    DarkLord = 16,
    LordEmperor = 17,
    Summoner = 20,
    BloodySummoner = 22,
    DimensionMaster = 23,
    RageFighter = 24,
    FistMaster = 25,
}
