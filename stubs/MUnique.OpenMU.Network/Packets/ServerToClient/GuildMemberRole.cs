// Stand-in for the network library's guild roles; the numbers are the stand-in's own.
namespace MUnique.OpenMU.Network.Packets.ServerToClient;

public enum GuildMemberRole : byte
{
    Undefined = 0,
    Member = 1,
    BattleMaster = 2,
    AssistantGuildMaster = 3,
    GuildMaster = 4,
}
