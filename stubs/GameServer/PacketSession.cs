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
/// One connection to a server of the stand-in: its decrypted packets are handled one after another, and the
/// packets queued for it leave in that same order through one send loop (so nothing is sent while the world's
/// lock is held).
/// </summary>
internal abstract class PacketSession : IHostedSession
{
    private readonly Channel<byte[]> _outgoing = Channel.CreateUnbounded<byte[]>(new UnboundedChannelOptions { SingleReader = true });
    private readonly SocketConnection _socket;
    private readonly Connection _connection;
    private readonly ILogger _logger;
    private readonly string _remote;

    protected PacketSession(Socket socket, string remote, ILoggerFactory loggerFactory)
    {
        _remote = remote;
        _logger = loggerFactory.CreateLogger(GetType());
        _socket = SocketConnection.Create(socket);
        var decryptor = new PipelinedXor32Decryptor(
            new PipelinedSimpleModulusDecryptor(_socket.Input, PipelinedSimpleModulusDecryptor.DefaultServerKey).Reader);
        _connection = new Connection(_socket, decryptor, null, loggerFactory.CreateLogger<Connection>());
        _connection.PacketReceived += OnPacketReceived;
        _connection.Disconnected += OnDisconnected;
    }

    /// <summary>The queue of packets to send; completing it ends the connection once they are sent.</summary>
    protected ChannelWriter<byte[]> Outgoing => _outgoing.Writer;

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

    /// <summary>Handles one decrypted packet.</summary>
    protected abstract void Handle(byte[] packet);

    /// <summary>The client is gone.</summary>
    protected abstract void Left();

    private ValueTask OnPacketReceived(ReadOnlySequence<byte> packet)
    {
        try
        {
            Handle(packet.ToArray());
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
        Left();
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

        // The connection ended, sending failed, or the queue was completed to end it after the queued packets.
        await _connection.DisconnectAsync();
    }
}
