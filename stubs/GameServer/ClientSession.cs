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
/// One connected client: its decrypted packets go to the world one after another, and the packets the world
/// queues for it leave in that same order through one send loop (so nothing is sent while the world's lock is held).
/// </summary>
internal sealed class ClientSession : IHostedSession
{
    private readonly Channel<byte[]> _outgoing = Channel.CreateUnbounded<byte[]>(new UnboundedChannelOptions { SingleReader = true });
    private readonly SocketConnection _socket;
    private readonly Connection _connection;
    private readonly World _world;
    private readonly ILogger _logger;
    private readonly string _remote;

    public ClientSession(Socket socket, World world, ILoggerFactory loggerFactory)
    {
        _remote = socket.RemoteEndPoint?.ToString() ?? "unknown";
        _world = world;
        _logger = loggerFactory.CreateLogger<ClientSession>();
        _socket = SocketConnection.Create(socket);
        var decryptor = new PipelinedXor32Decryptor(
            new PipelinedSimpleModulusDecryptor(_socket.Input, PipelinedSimpleModulusDecryptor.DefaultServerKey).Reader);
        _connection = new Connection(_socket, decryptor, null, loggerFactory.CreateLogger<Connection>());
        _connection.PacketReceived += OnPacketReceived;
        _connection.Disconnected += OnDisconnected;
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
    public void Send(byte[] packet) => _outgoing.Writer.TryWrite(packet);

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
            _world.Handle(this, packet.ToArray());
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
        _world.Leave(this);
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
                await _connection.DisconnectAsync();
                return;
            }
        }
    }
}
