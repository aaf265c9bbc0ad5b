// Stand-in for the network library's SimpleModulus stages: a block cipher of the stand-in's own
// that turns C1/C2 packets into C3/C4 and back. Each 8-byte block of the original header and
// payload becomes four 16-bit words ((w ^ xor) + add) mod 65536 and one byte for its length.
using System.IO.Pipelines;

namespace MUnique.OpenMU.Network.SimpleModulus;

/// <summary>The word keys of the cipher.</summary>
public sealed class SimpleModulusKeys
{
    public SimpleModulusKeys(ushort[] xorKeys, ushort[] addKeys)
    {
        XorKeys = xorKeys;
        AddKeys = addKeys;
    }

    public ushort[] XorKeys { get; }
    public ushort[] AddKeys { get; }

    internal static readonly SimpleModulusKeys Default = new(
        new ushort[] { 0x71A3, 0x0E5D, 0xC4F2, 0x3B86 },
        new ushort[] { 0x2D19, 0x9A47, 0x55E0, 0xE30B });

    internal const byte LengthMask = 0x3D;
}

public sealed class PipelinedSimpleModulusEncryptor : PipelinedEncryptorBase
{
    private readonly SimpleModulusKeys _keys;

    public PipelinedSimpleModulusEncryptor(PipeWriter target, SimpleModulusKeys keys)
        : base(target) => _keys = keys;

    /// <summary>The key the client encrypts with (the server's decryption key matches it).</summary>
    public static SimpleModulusKeys DefaultClientKey => SimpleModulusKeys.Default;

    protected override byte[] Transform(byte[] packet)
    {
        if (packet[0] is 0xC3 or 0xC4)
            return packet;

        // The original header byte travels inside the blocks, then the payload after the length.
        int headerSize = PacketFraming.HeaderSize(packet[0]);
        var plain = new byte[1 + packet.Length - headerSize];
        plain[0] = packet[0];
        Array.Copy(packet, headerSize, plain, 1, packet.Length - headerSize);

        int blocks = (plain.Length + 7) / 8;
        int size = blocks * 9;
        byte header = size + 2 <= 255 ? (byte)0xC3 : (byte)0xC4;
        int outHeader = PacketFraming.HeaderSize(header);
        var result = new byte[outHeader + size];
        PacketFraming.WriteHeader(result, header, result.Length);

        for (int b = 0; b < blocks; b++)
        {
            int count = Math.Min(8, plain.Length - b * 8);
            var block = new byte[8];
            Array.Copy(plain, b * 8, block, 0, count);
            int at = outHeader + b * 9;
            for (int w = 0; w < 4; w++)
            {
                int word = (block[w * 2] << 8) | block[w * 2 + 1];
                int encrypted = ((word ^ _keys.XorKeys[w]) + _keys.AddKeys[w]) & 0xFFFF;
                result[at + w * 2] = (byte)(encrypted >> 8);
                result[at + w * 2 + 1] = (byte)encrypted;
            }

            result[at + 8] = (byte)(count ^ SimpleModulusKeys.LengthMask);
        }

        return result;
    }
}

public sealed class PipelinedSimpleModulusDecryptor : PipelinedDecryptorBase
{
    private readonly SimpleModulusKeys _keys;

    public PipelinedSimpleModulusDecryptor(PipeReader source, SimpleModulusKeys keys)
        : base(source) => _keys = keys;

    /// <summary>The key the server decrypts the client's packets with.</summary>
    public static SimpleModulusKeys DefaultServerKey => SimpleModulusKeys.Default;

    protected override byte[] Transform(byte[] packet)
    {
        if (packet[0] is not (0xC3 or 0xC4))
            return packet;

        int headerSize = PacketFraming.HeaderSize(packet[0]);
        int blocks = (packet.Length - headerSize) / 9;
        var plain = new List<byte>(blocks * 8);
        for (int b = 0; b < blocks; b++)
        {
            int at = headerSize + b * 9;
            int count = Math.Clamp(packet[at + 8] ^ SimpleModulusKeys.LengthMask, 0, 8);
            var block = new byte[8];
            for (int w = 0; w < 4; w++)
            {
                int encrypted = (packet[at + w * 2] << 8) | packet[at + w * 2 + 1];
                int word = ((encrypted - _keys.AddKeys[w]) & 0xFFFF) ^ _keys.XorKeys[w];
                block[w * 2] = (byte)(word >> 8);
                block[w * 2 + 1] = (byte)word;
            }

            plain.AddRange(block.Take(count));
        }

        if (plain.Count == 0 || PacketFraming.HeaderSize(plain[0]) == 0)
            throw new InvalidDataException("The block cipher's packet is damaged.");

        byte header = plain[0];
        int originalHeader = PacketFraming.HeaderSize(header);
        var result = new byte[originalHeader + plain.Count - 1];
        PacketFraming.WriteHeader(result, header, result.Length);
        plain.CopyTo(1, result, originalHeader, plain.Count - 1);
        return result;
    }
}
