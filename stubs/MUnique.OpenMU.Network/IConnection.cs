// Stand-in for the network library's connection interface, with the members the client calls.
using System.Buffers;
using System.IO.Pipelines;

namespace MUnique.OpenMU.Network;

/// <summary>A connection that sends and receives whole C1/C2/C3/C4 packets.</summary>
public interface IConnection : IDisposable
{
    bool Connected { get; }

    /// <summary>Where a packet is written before <see cref="SendAsync"/> sends it.</summary>
    PipeWriter Output { get; }

    /// <summary>Raised once per received packet, with the whole packet.</summary>
    event Func<ReadOnlySequence<byte>, ValueTask>? PacketReceived;

    event Func<ValueTask>? Disconnected;

    Task BeginReceiveAsync();

    /// <summary>Writes a packet with <paramref name="writer"/> (which returns its length) into <see cref="Output"/> and flushes it.</summary>
    ValueTask SendAsync(Func<int> writer);

    ValueTask DisconnectAsync();
}

/// <summary>An encrypting stage: what is written to <see cref="Writer"/> leaves encrypted.</summary>
public interface IPipelinedEncryptor
{
    PipeWriter Writer { get; }
}

/// <summary>A decrypting stage: <see cref="Reader"/> yields the decrypted packets.</summary>
public interface IPipelinedDecryptor
{
    PipeReader Reader { get; }
}
