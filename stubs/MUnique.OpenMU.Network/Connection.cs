// Stand-in for the network library's connection: packet framing over a duplex pipe, with
// optional encrypting and decrypting stages.
using System.Buffers;
using System.IO.Pipelines;
using Microsoft.Extensions.Logging;

namespace MUnique.OpenMU.Network;

public sealed class Connection : IConnection
{
    private readonly IDuplexPipe _duplexPipe;
    private readonly PipeReader _input;
    private readonly ILogger<Connection> _logger;
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private int _disconnected;

    public Connection(IDuplexPipe duplexPipe, IPipelinedDecryptor? decryptor, IPipelinedEncryptor? encryptor, ILogger<Connection> logger)
    {
        _duplexPipe = duplexPipe;
        _input = decryptor?.Reader ?? duplexPipe.Input;
        Output = encryptor?.Writer ?? duplexPipe.Output;
        _logger = logger;
    }

    public bool Connected => _disconnected == 0;

    public PipeWriter Output { get; }

    public event Func<ReadOnlySequence<byte>, ValueTask>? PacketReceived;

    public event Func<ValueTask>? Disconnected;

    /// <summary>Reads packets until the other side closes, raising <see cref="PacketReceived"/> for each.</summary>
    public async Task BeginReceiveAsync()
    {
        try
        {
            while (true)
            {
                var result = await _input.ReadAsync().ConfigureAwait(false);
                var buffer = result.Buffer;
                while (PacketFraming.TryReadPacket(ref buffer, out var packet))
                {
                    if (PacketReceived is { } handler)
                        await handler(packet).ConfigureAwait(false);
                }

                _input.AdvanceTo(buffer.Start, buffer.End);
                if (result.IsCompleted || result.IsCanceled)
                    break;
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Receiving ended.");
        }

        await DisconnectAsync().ConfigureAwait(false);
    }

    public async ValueTask SendAsync(Func<int> writer)
    {
        if (!Connected)
            throw new InvalidOperationException("The connection is closed.");

        await _sendLock.WaitAsync().ConfigureAwait(false);
        try
        {
            Output.Advance(writer());
            await Output.FlushAsync().ConfigureAwait(false);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    public async ValueTask DisconnectAsync()
    {
        if (Interlocked.Exchange(ref _disconnected, 1) != 0)
            return;

        await Output.CompleteAsync().ConfigureAwait(false);
        await _duplexPipe.Output.CompleteAsync().ConfigureAwait(false);
        _input.CancelPendingRead();
        if (Disconnected is { } handler)
            await handler().ConfigureAwait(false);
    }

    public void Dispose()
    {
        _ = DisconnectAsync();
        _sendLock.Dispose();
    }
}
