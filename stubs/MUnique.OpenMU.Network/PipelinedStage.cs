// Stand-in helper of the network library: a pipe stage that rewrites each packet passing through.
using System.Buffers;
using System.IO.Pipelines;

namespace MUnique.OpenMU.Network;

/// <summary>Copies whole packets from a reader to a writer, rewriting each on the way.</summary>
public abstract class PipelinedStage
{
    /// <summary>Returns the rewritten packet.</summary>
    protected abstract byte[] Transform(byte[] packet);

    protected async Task PumpAsync(PipeReader source, PipeWriter target)
    {
        try
        {
            while (true)
            {
                var result = await source.ReadAsync().ConfigureAwait(false);
                var buffer = result.Buffer;
                while (PacketFraming.TryReadPacket(ref buffer, out var packet))
                {
                    var rewritten = Transform(packet.ToArray());
                    rewritten.CopyTo(target.GetSpan(rewritten.Length));
                    target.Advance(rewritten.Length);
                }

                source.AdvanceTo(buffer.Start, buffer.End);
                var flush = await target.FlushAsync().ConfigureAwait(false);
                if (result.IsCompleted || result.IsCanceled || flush.IsCompleted)
                    break;
            }

            await source.CompleteAsync().ConfigureAwait(false);
            await target.CompleteAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            await source.CompleteAsync(ex).ConfigureAwait(false);
            await target.CompleteAsync(ex).ConfigureAwait(false);
        }
    }
}

/// <summary>An encrypting stage in front of <c>target</c>.</summary>
public abstract class PipelinedEncryptorBase : PipelinedStage, IPipelinedEncryptor
{
    private readonly Pipe _pipe = new();
    private readonly Lazy<PipeWriter> _writer;

    /// <summary>The pump starts at the first use of <see cref="Writer"/>, once the subclass is fully built.</summary>
    protected PipelinedEncryptorBase(PipeWriter target)
        => _writer = new(() => { _ = PumpAsync(_pipe.Reader, target); return _pipe.Writer; });

    public PipeWriter Writer => _writer.Value;
}

/// <summary>A decrypting stage behind <c>source</c>.</summary>
public abstract class PipelinedDecryptorBase : PipelinedStage, IPipelinedDecryptor
{
    private readonly Pipe _pipe = new();
    private readonly Lazy<PipeReader> _reader;

    /// <summary>The pump starts at the first use of <see cref="Reader"/>, once the subclass is fully built.</summary>
    protected PipelinedDecryptorBase(PipeReader source)
        => _reader = new(() => { _ = PumpAsync(source, _pipe.Writer); return _pipe.Reader; });

    public PipeReader Reader => _reader.Value;
}
