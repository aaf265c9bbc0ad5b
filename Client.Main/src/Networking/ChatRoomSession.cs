/*
 * Keeps one encrypted TCP connection to a chat room server: it joins a room with a room id and
 * token, sends and receives text messages, and tracks the names of the other clients. ConnectAsync
 * builds the connection, starts receiving, sends the authentication packet and then starts a
 * 30-second keep-alive loop. Incoming packets go through HandlePacket, which updates the shared
 * index-to-name map under a lock and raises the events. Message text and the token are XORed with
 * a repeating 3-byte key on top of the connection's own encryption. LeaveAsync and DisposeAsync
 * tear everything down and can be called more than once.
 */
using System.Buffers;
using System.IO.Pipelines;
using System.Net;
using System.Net.Sockets;
using System.Text;
using MUnique.OpenMU.Network;
using MUnique.OpenMU.Network.SimpleModulus;
using MUnique.OpenMU.Network.Xor;
using Microsoft.Extensions.Logging;
using Pipelines.Sockets.Unofficial;

namespace Client.Main.Networking;

/// <summary>
/// Dedicated connection to a chat room server. Every client in the same room
/// receives every message.
/// </summary>
public sealed class ChatRoomSession : IAsyncDisposable
{
    public const int DefaultPort = 55980;

    /// <summary>
    /// The token starts here, right after the two little-endian room id bytes at offsets 4 and 5,
    /// and fills the rest of the 16-byte authentication packet.
    /// </summary>
    private const int TokenOffset = 6;
    /// <summary>
    /// Message text starts after the header bytes and the length byte at offset 4, in both sent and
    /// received message packets.
    /// </summary>
    private const int MessageOffset = 5;
    /// <summary>
    /// Longer UTF-8 text is cut to this many bytes, so a sent packet is at most 65 bytes and its
    /// size fits the single length byte.
    /// </summary>
    private const int MaxMessageBytes = 60;

    private static readonly TimeSpan KeepAliveInterval = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Maps the one-byte index that the server gives each client to that client's name; received
    /// messages carry this index to name their sender.
    /// </summary>
    private readonly Dictionary<byte, string> _clients = new();
    /// <summary>
    /// Guards _clients, which the receive callback writes while UI code may read it through
    /// GetClientNames.
    /// </summary>
    private readonly object _lock = new();

    private readonly ILogger _logger;
    private readonly ILoggerFactory _loggerFactory;
    private IConnection? _connection;
    private CancellationTokenSource? _keepAliveCts;
    private bool _leaving;

    private SocketConnection? _socket;

    public ChatRoomSession(ILoggerFactory loggerFactory, ushort roomId, uint token, string friendName)
    {
        this._logger = loggerFactory.CreateLogger<ChatRoomSession>();
        this._loggerFactory = loggerFactory;
        this.RoomId = roomId;
        this.Token = token;
        this.FriendName = friendName;
    }

    public ushort RoomId { get; }

    public uint Token { get; }

    public string FriendName { get; }

    public bool IsConnected => this._connection?.Connected == true;

    public event Action<string, string>? MessageReceived;

    public event Action? Disconnected;

    /// <summary>
    /// Called after another client enters or leaves. After a full client list update
    /// it is called with an empty name, so the UI then reads <see cref="GetClientNames"/>.
    /// </summary>
    public event Action<string, bool>? ClientChanged;

    public IReadOnlyList<string> GetClientNames()
    {
        lock (this._lock)
        {
            // Returns a copied list, so callers can enumerate it while packets keep changing the
            // map.
            return this._clients.Values.ToList();
        }
    }

    public async Task<bool> ConnectAsync(string host, int port = DefaultPort)
    {
        try
        {
            // A literal IP address is used as given; otherwise the first IPv4 address from DNS is
            // used, and a host with only IPv6 addresses ends up unresolved.
            IPAddress? address = IPAddress.TryParse(host, out IPAddress? parsed)
                ? parsed
                : (await Dns.GetHostAddressesAsync(host)).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
            if (address is null)
            {
                this._logger.LogError("Chat server address {Host} could not be resolved.", host);
                return false;
            }

            this._socket = await SocketConnection.ConnectAsync(new IPEndPoint(address, port));
            // Outgoing bytes pass through the XOR32 layer, then SimpleModulus with the default
            // client key, then the socket; no inbound decryptor is passed to the connection.
            var encryption = new PipelinedXor32Encryptor(new PipelinedSimpleModulusEncryptor(this._socket.Output, PipelinedSimpleModulusEncryptor.DefaultClientKey).Writer);
            var connection = new Connection(this._socket, null, encryption, this._loggerFactory.CreateLogger<Connection>());
            connection.PacketReceived += this.OnPacketReceivedAsync;
            connection.Disconnected += this.OnDisconnectedAsync;
            this._connection = connection;
            // Receiving starts before authentication, so packets the server sends in reply, such
            // as the client list, are not missed.
            connection.BeginReceiveAsync();

            await this.SendAuthenticateAsync();
            this.StartKeepAlive();
            this._logger.LogInformation("Connected to chat room {Room} on {Host}:{Port}.", this.RoomId, host, port);
            return true;
        }
        catch (Exception ex)
        {
            this._logger.LogError(ex, "Could not connect to the chat server {Host}:{Port}.", host, port);
            // Cleans up whatever part of the connection was already built before the failure.
            await this.DisposeAsync();
            return false;
        }
    }

    private Task SendAuthenticateAsync()
    {
        var connection = this._connection!;
        return connection.SendAsync(() =>
        {
            Span<byte> span = connection.Output.GetSpan(16)[..16];
            span.Clear();
            span[0] = 0xC1;
            span[1] = 16;
            span[2] = 0x00;
            // Room id is little-endian: for 0x1234, byte 4 is 0x34 and byte 5 is 0x12.
            span[4] = (byte)(this.RoomId & 0xFF);
            span[5] = (byte)(this.RoomId >> 8);
            // The token goes as decimal ASCII digits, zero-padded. For example, 12345 fills
            // offsets 6 to 10 and leaves 11 to 15 zero. A uint has at most 10 digits, so the cut
            // to 10 bytes always keeps all of them.
            byte[] token = Encoding.ASCII.GetBytes(this.Token.ToString());
            token.AsSpan(0, Math.Min(token.Length, 10)).CopyTo(span[TokenOffset..]);
            // The XOR runs over all 10 token bytes, including the zero padding.
            Xor3(span[TokenOffset..]);
            return 16;
        }).AsTask();
    }

    public async Task<bool> SendMessageAsync(string message)
    {
        var connection = this._connection;
        // Blank messages and calls while disconnected return false without sending anything.
        if (connection is not { Connected: true } || string.IsNullOrWhiteSpace(message))
        {
            return false;
        }

        byte[] bytes = Encoding.UTF8.GetBytes(message);
        int messageLength = Math.Min(bytes.Length, MaxMessageBytes);
        try
        {
            await connection.SendAsync(() =>
            {
                // For "hi", the two UTF-8 bytes give length 7, with byte 1 = 7 and byte 4 = 2.
                int length = MessageOffset + messageLength;
                Span<byte> span = connection.Output.GetSpan(length)[..length];
                span[0] = 0xC1;
                span[1] = (byte)length;
                span[2] = 0x04;
                span[3] = 0x00;
                span[4] = (byte)messageLength;
                bytes.AsSpan(0, messageLength).CopyTo(span[MessageOffset..]);
                Xor3(span[MessageOffset..]);
                return length;
            });
            return true;
        }
        catch (Exception ex)
        {
            this._logger.LogWarning(ex, "Could not send chat message.");
            return false;
        }
    }

    public async Task LeaveAsync()
    {
        // A second call does nothing, including one made while the first call is still sending.
        if (this._leaving)
        {
            return;
        }

        this._leaving = true;
        var connection = this._connection;
        if (connection is { Connected: true })
        {
            try
            {
                await connection.SendAsync(() =>
                {
                    Span<byte> span = connection.Output.GetSpan(3)[..3];
                    span[0] = 0xC1;
                    span[1] = 3;
                    span[2] = 0x01;
                    return 3;
                });
            }
            catch (Exception ex)
            {
                // A failed leave notice is only logged; the session is still disposed below.
                this._logger.LogDebug(ex, "Could not send LeaveChatRoom.");
            }
        }

        await this.DisposeAsync();
    }

    private void StartKeepAlive()
    {
        this._keepAliveCts = new CancellationTokenSource();
        CancellationToken token = this._keepAliveCts.Token;
        _ = Task.Run(async () =>
        {
            try
            {
                while (!token.IsCancellationRequested)
                {
                    // Cancellation throws OperationCanceledException out of the delay, which the
                    // empty catch below treats as a normal stop.
                    await Task.Delay(KeepAliveInterval, token);
                    var connection = this._connection;
                    // The loop also ends when the connection has been cleared by DisposeAsync or
                    // has dropped.
                    if (connection is not { Connected: true })
                    {
                        break;
                    }

                    await connection.SendAsync(() =>
                    {
                        Span<byte> span = connection.Output.GetSpan(3)[..3];
                        span[0] = 0xC1;
                        span[1] = 3;
                        span[2] = 0x05;
                        return 3;
                    });
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                this._logger.LogDebug(ex, "Chat keep-alive stopped.");
            }
        }, token);
    }

    private ValueTask OnPacketReceivedAsync(ReadOnlySequence<byte> sequence)
    {
        try
        {
            // The sequence is copied to an array, so parsing does not depend on the pipeline
            // buffer after this callback returns.
            this.HandlePacket(sequence.ToArray());
        }
        catch (Exception ex)
        {
            this._logger.LogWarning(ex, "Invalid chat server packet.");
        }

        return ValueTask.CompletedTask;
    }

    private void HandlePacket(byte[] data)
    {
        if (data.Length < 3)
        {
            return;
        }

        byte headCode = data[0];
        // Packets with a 0xC2 first byte have their sub code one byte later than 0xC1 packets, so
        // each kind is read from its own offset.
        byte subCode = data[0] == 0xC2 ? data[3] : data[2];
        switch (headCode, subCode)
        {
            case (0xC1, 0x04):
                if (data.Length < MessageOffset)
                {
                    break;
                }

                // The declared length is capped at the bytes actually received, so a short packet
                // decodes only what is present.
                int messageLength = Math.Min(data[4], data.Length - MessageOffset);
                byte[] encrypted = data.AsSpan(MessageOffset, messageLength).ToArray();
                // XOR is its own inverse, so the same Xor3 used to send also restores received
                // text; the key index restarts at 0 at the first text byte.
                Xor3(encrypted);
                string sender;
                lock (this._lock)
                {
                    // A sender index that is not in the map shows as "?".
                    sender = this._clients.TryGetValue(data[3], out string? name) ? name : "?";
                }

                this.MessageReceived?.Invoke(sender, Encoding.UTF8.GetString(encrypted).TrimEnd('\0'));
                break;

            case (0xC1, 0x01):
                if (data.Length < 15)
                {
                    break;
                }

                string memberName = ReadString(data.AsSpan(5, 10));
                // Byte 3 equal to 0 adds the client at index data[4]; any other value removes that
                // index. The name in bytes 5 to 14 is reported either way.
                bool addClient = data[3] == 0x00;
                lock (this._lock)
                {
                    if (addClient)
                    {
                        this._clients[data[4]] = memberName;
                    }
                    else
                    {
                        this._clients.Remove(data[4]);
                    }
                }

                this.ClientChanged?.Invoke(memberName, addClient);
                break;

            case (0xC2, 0x02):
                if (data.Length < 8)
                {
                    break;
                }

                // Count is byte 6; entries are 11 bytes from offset 8, an index byte followed by a
                // 10-byte name. The loop takes only entries that fit completely: with 30 bytes,
                // entries end at 19 and 30, so 2 are read even if count is larger.
                int count = data[6];
                lock (this._lock)
                {
                    // The list replaces the whole map, so clients missing from it are dropped.
                    this._clients.Clear();
                    for (int i = 0; i < count && 8 + (i + 1) * 11 <= data.Length; i++)
                    {
                        this._clients[data[8 + (i * 11)]] = ReadString(data.AsSpan(9 + (i * 11), 10));
                    }
                }

                // Keep the UI on one code path: empty + add=true means "refresh from GetClientNames".
                this.ClientChanged?.Invoke(string.Empty, true);
                break;
        }
    }

    private ValueTask OnDisconnectedAsync()
    {
        this._logger.LogInformation("Chat room {Room} disconnected.", this.RoomId);
        this.Disconnected?.Invoke();
        return ValueTask.CompletedTask;
    }

    private static string ReadString(ReadOnlySpan<byte> data)
    {
        // A name stops at its first zero byte; a name with no zero byte uses all 10 bytes.
        int end = data.IndexOf((byte)0);
        return Encoding.UTF8.GetString(end < 0 ? data : data[..end]);
    }

    private static void Xor3(Span<byte> data)
    {
        byte[] key = DefaultKeys.Xor3Keys;
        for (int i = 0; i < data.Length; i++)
        {
            data[i] ^= key[i % 3];
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling stops the keep-alive loop; the fields are cleared before any await, so a
        // second call finds nothing left to dispose.
        this._keepAliveCts?.Cancel();
        this._keepAliveCts = null;
        var connection = this._connection;
        this._connection = null;
        if (connection is not null)
        {
            // Unsubscribing before disconnecting keeps packets that arrive during teardown from
            // reaching HandlePacket and raising events.
            connection.PacketReceived -= this.OnPacketReceivedAsync;
            try
            {
                // Disconnect errors are ignored, so the connection and the socket are still
                // disposed.
                await connection.DisconnectAsync();
            }
            catch
            {
            }

            connection.Dispose();
        }

        this._socket?.Dispose();
        this._socket = null;
    }
}
