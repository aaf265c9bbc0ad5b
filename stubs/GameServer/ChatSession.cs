// Part of the game server stand-in (a plain stand-in for the game's server, which cannot be had here).
using System.Buffers;
using System.Net.Sockets;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using MUnique.OpenMU.Network;
using MUnique.OpenMU.Network.SimpleModulus;
using MUnique.OpenMU.Network.Xor;
using Pipelines.Sockets.Unofficial;

namespace GameServer;

/// <summary>
/// One connection to the chat server: like <see cref="ClientSession"/>, its decrypted packets go to the world one
/// after another and the packets queued for it leave in order through one send loop.
/// </summary>
internal sealed class ChatSession : IHostedSession
{
    private readonly Channel<byte[]> _outgoing = Channel.CreateUnbounded<byte[]>(new UnboundedChannelOptions { SingleReader = true });
    private readonly SocketConnection _socket;
    private readonly Connection _connection;
    private readonly World _world;
    private readonly ILogger _logger;
    private readonly string _remote;
    private volatile bool _closing;

    public ChatSession(Socket socket, World world, ILoggerFactory loggerFactory)
    {
        _remote = "chat " + (socket.RemoteEndPoint?.ToString() ?? "unknown");
        _world = world;
        _logger = loggerFactory.CreateLogger<ChatSession>();
        _socket = SocketConnection.Create(socket);
        var decryptor = new PipelinedXor32Decryptor(
            new PipelinedSimpleModulusDecryptor(_socket.Input, PipelinedSimpleModulusDecryptor.DefaultServerKey).Reader);
        _connection = new Connection(_socket, decryptor, null, loggerFactory.CreateLogger<Connection>());
        _connection.PacketReceived += OnPacketReceived;
        _connection.Disconnected += OnDisconnected;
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
            _outgoing.Writer.TryWrite(packet);
    }

    /// <summary>Closes the connection once the packets queued so far are sent (safe under the world's lock).</summary>
    public void Close()
    {
        _closing = true;
        _outgoing.Writer.TryComplete();
    }

    /// <summary>Receives until the client is gone.</summary>
    public async Task RunAsync()
    {
        var sending = SendLoopAsync();
        await _connection.BeginReceiveAsync();
        _outgoing.Writer.TryComplete();
        await sending;
    }

    public ValueTask CloseAsync() => _connection.DisconnectAsync();

    public override string ToString() => _remote;

    private ValueTask OnPacketReceived(ReadOnlySequence<byte> packet)
    {
        try
        {
            _world.HandleChat(this, packet.ToArray());
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "A packet from {Client} failed and was ignored.", this);
        }

        return ValueTask.CompletedTask;
    }

    private ValueTask OnDisconnected()
    {
        _logger.LogInformation("Client {Client} disconnected.", this);
        _world.LeaveChat(this);
        _outgoing.Writer.TryComplete();
        _socket.Dispose();
        return ValueTask.CompletedTask;
    }

    private async Task SendLoopAsync()
    {
        await foreach (var packet in _outgoing.Reader.ReadAllAsync())
        {
            try
            {
                await _connection.SendAsync(() =>
                {
                    packet.CopyTo(_connection.Output.GetSpan(packet.Length));
                    return packet.Length;
                });
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Sending to {Client} failed; it is gone.", this);
                break;
            }
        }

        // Either the connection ended, or Close asked to end it after the queued packets.
        await _connection.DisconnectAsync();
    }
}
