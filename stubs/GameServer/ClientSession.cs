// Part of the game server stand-in (a plain stand-in for the game's server, which cannot be had here).
using System.Net.Sockets;
using Microsoft.Extensions.Logging;

namespace GameServer;

/// <summary>One connected client of the game server; its packets go to the world.</summary>
internal sealed class ClientSession : PacketSession
{
    private readonly World _world;

    public ClientSession(Socket socket, World world, ILoggerFactory loggerFactory)
        : base(socket, socket.RemoteEndPoint?.ToString() ?? "unknown", loggerFactory)
    {
        _world = world;
    }

    public Account? Account { get; set; }

    /// <summary>The character in the game, or null while outside it.</summary>
    public Character? Character { get; set; }

    /// <summary>The object id of the character in the game.</summary>
    public ushort Id { get; set; }

    /// <summary>Whether the player set itself offline for its friends (until it leaves the game).</summary>
    public bool AppearsOffline { get; set; }

    /// <summary>The NPC whose dialog the player opened last (the merchant or the vault keeper), or null.</summary>
    public Monster? TalkingTo { get; set; }

    /// <summary>Queues a packet; after the client is gone it is dropped.</summary>
    public void Send(byte[] packet) => Outgoing.TryWrite(packet);

    protected override void Handle(byte[] packet) => _world.Handle(this, packet);

    protected override void Left() => _world.Leave(this);
}
