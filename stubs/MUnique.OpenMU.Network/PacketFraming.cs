// Stand-in helper of the network library: packet framing of the C1/C2/C3/C4 headers.
using System.Buffers;

namespace MUnique.OpenMU.Network;

/// <summary>
/// Reads the length of C1/C3 packets (one byte after the header) and C2/C4 packets (two bytes,
/// high byte first).
/// </summary>
public static class PacketFraming
{
    /// <summary>The header size: 2 for C1/C3, 3 for C2/C4; 0 for an unknown header.</summary>
    public static int HeaderSize(byte header) => header switch
    {
        0xC1 or 0xC3 => 2,
        0xC2 or 0xC4 => 3,
        _ => 0,
    };

    /// <summary>Takes the first whole packet off <paramref name="buffer"/>; false when it is not all there yet.</summary>
    public static bool TryReadPacket(ref ReadOnlySequence<byte> buffer, out ReadOnlySequence<byte> packet)
    {
        packet = default;
        if (buffer.Length < 3)
            return false;

        Span<byte> head = stackalloc byte[3];
        buffer.Slice(0, 3).CopyTo(head);
        int length = HeaderSize(head[0]) switch
        {
            2 => head[1],
            3 => (head[1] << 8) | head[2],
            _ => throw new InvalidDataException($"Unknown packet header 0x{head[0]:X2}."),
        };

        if (length < 3)
            throw new InvalidDataException($"Packet length {length} is too short.");
        if (buffer.Length < length)
            return false;

        packet = buffer.Slice(0, length);
        buffer = buffer.Slice(length);
        return true;
    }

    /// <summary>Writes a header and length for a packet of <paramref name="length"/> bytes into its first bytes.</summary>
    public static void WriteHeader(Span<byte> packet, byte header, int length)
    {
        packet[0] = header;
        if (HeaderSize(header) == 2)
        {
            packet[1] = (byte)length;
        }
        else
        {
            packet[1] = (byte)(length >> 8);
            packet[2] = (byte)length;
        }
    }
}
