// Stand-in for the network library's Xor32 stages: a packet scramble chained over the bytes
// after the header, with a 32-byte key of the stand-in's own (DefaultKeys.Xor32Key).
using System.IO.Pipelines;

namespace MUnique.OpenMU.Network.Xor;

public sealed class PipelinedXor32Encryptor : PipelinedEncryptorBase
{
    public PipelinedXor32Encryptor(PipeWriter target)
        : base(target)
    {
    }

    /// <summary>Each byte after the code is mixed with the key and the byte before it (already scrambled).</summary>
    protected override byte[] Transform(byte[] packet)
    {
        int start = PacketFraming.HeaderSize(packet[0]) + 1;
        for (int i = start; i < packet.Length; i++)
            packet[i] ^= (byte)(packet[i - 1] ^ DefaultKeys.Xor32Key[i % 32]);
        return packet;
    }
}

public sealed class PipelinedXor32Decryptor : PipelinedDecryptorBase
{
    public PipelinedXor32Decryptor(PipeReader source)
        : base(source)
    {
    }

    /// <summary>Undoes the scramble from the last byte back, while each previous byte is still scrambled.</summary>
    protected override byte[] Transform(byte[] packet)
    {
        int start = PacketFraming.HeaderSize(packet[0]) + 1;
        for (int i = packet.Length - 1; i >= start; i--)
            packet[i] ^= (byte)(packet[i - 1] ^ DefaultKeys.Xor32Key[i % 32]);
        return packet;
    }
}
