// Part of the game server stand-in (a plain stand-in for the game's server, which cannot be had here).
using System.Net.Sockets;
using Microsoft.Extensions.Logging;

namespace GameServer;

/// <summary>One connection to the chat server; its packets go to the world's chat rooms.</summary>
internal sealed class ChatSession : PacketSession
{
    private readonly World _world;
    private volatile bool _closing;

    public ChatSession(Socket socket, World world, ILoggerFactory loggerFactory)
        : base(socket, "chat " + (socket.RemoteEndPoint?.ToString() ?? "unknown"), loggerFactory)
    {
        _world = world;
    }

    /// <summary>The room joined with a valid token, or null before that (and after leaving).</summary>
    public ChatRoom? Room { get; set; }

    /// <summary>The member index in the room.</summary>
    public byte Index { get; set; }

    /// <summary>The name of the character the token was given to.</summary>
    public string Name { get; set; } = "";

    /// <summary>True once <see cref="Close"/> was called: later packets are ignored.</summary>
    public bool IsClosing => _closing;

    /// <summary>Queues a packet; after the client is gone it is dropped.</summary>
    public void Send(byte[] packet)
    {
        if (!_closing)
            Outgoing.TryWrite(packet);
    }

    /// <summary>Closes the connection once the packets queued so far are sent (safe under the world's lock).</summary>
    public void Close()
    {
        _closing = true;
        Outgoing.TryComplete();
    }

    protected override void Handle(byte[] packet) => _world.HandleChat(this, packet);

    protected override void Left() => _world.LeaveChat(this);
}
