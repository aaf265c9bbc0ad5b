using System.Text;
using Microsoft.Extensions.Logging;
using Microsoft.Xna.Framework;
using MUnique.OpenMU.Network;
using MUnique.OpenMU.Network.Packets;

namespace Client.Main.Networking.Services
{
    /// <summary>Builds the client's requests and sends them over the game connection.</summary>
    public class CharacterService
    {
        private readonly Func<IConnection> _connection;
        private readonly ILogger _logger;

        public CharacterService(Func<IConnection> connection, ILoggerFactory loggerFactory)
        {
            _connection = connection;
            _logger = loggerFactory.CreateLogger<CharacterService>();
        }

        public Task SendLoginAsync(string account, string password)
        {
            var packet = NewC1(24, 0xF1, 0x01);
            WriteName(packet, 4, account, xor3: true);
            WriteName(packet, 14, password, xor3: true);
            return SendAsync(packet);
        }

        public Task RequestCharacterListAsync() => SendAsync(NewC1(4, 0xF3, 0x00));

        public Task SendCreateCharacterAsync(string name, CharacterClassNumber characterClass)
        {
            var packet = NewC1(15, 0xF3, 0x01);
            WriteName(packet, 4, name);
            packet[14] = (byte)characterClass;
            return SendAsync(packet);
        }

        public Task SendDeleteCharacterAsync(string name)
        {
            var packet = NewC1(14, 0xF3, 0x02);
            WriteName(packet, 4, name);
            return SendAsync(packet);
        }

        public Task SendSelectCharacterAsync(string name)
        {
            var packet = NewC1(14, 0xF3, 0x03);
            WriteName(packet, 4, name);
            return SendAsync(packet);
        }

        /// <summary>Tells the server the hero walks along <paramref name="path"/> (at most 50 tiles are sent).</summary>
        public Task SendWalkRequestAsync(IReadOnlyList<Point> path)
        {
            int steps = Math.Min(path.Count, 50);
            var packet = NewC1(6 + steps * 2, 0xD4);
            packet[3] = (byte)path[steps - 1].X;
            packet[4] = (byte)path[steps - 1].Y;
            packet[5] = (byte)steps;
            for (int i = 0; i < steps; i++)
            {
                packet[6 + i * 2] = (byte)path[i].X;
                packet[7 + i * 2] = (byte)path[i].Y;
            }

            return SendAsync(packet);
        }

        public Task SendSkillUseAsync(ushort skillId, ushort targetId)
        {
            var packet = NewC1(7, 0x19);
            WriteUInt16(packet, 3, skillId);
            WriteUInt16(packet, 5, targetId);
            return SendAsync(packet);
        }

        private static byte[] NewC1(int length, byte code, byte? subCode = null)
        {
            var packet = new byte[length];
            packet[0] = 0xC1;
            packet[1] = (byte)length;
            packet[2] = code;
            if (subCode is { } sub)
                packet[3] = sub;
            return packet;
        }

        internal static void WriteUInt16(byte[] packet, int offset, ushort value)
        {
            packet[offset] = (byte)(value >> 8);
            packet[offset + 1] = (byte)value;
        }

        /// <summary>A name in its 10-byte field, zero padded; Xor3'd where the protocol hides it.</summary>
        internal static void WriteName(byte[] packet, int offset, string name, bool xor3 = false)
        {
            var bytes = Encoding.UTF8.GetBytes(name ?? string.Empty);
            Array.Copy(bytes, 0, packet, offset, Math.Min(bytes.Length, 10));
            if (xor3)
            {
                for (int i = 0; i < 10; i++)
                    packet[offset + i] ^= DefaultKeys.Xor3Keys[i % 3];
            }
        }

        private async Task SendAsync(byte[] packet)
        {
            var connection = _connection();
            if (connection is not { Connected: true })
            {
                _logger.LogWarning("Not connected: packet {Code:X2} not sent.", packet[2]);
                return;
            }

            try
            {
                await connection.SendAsync(() =>
                {
                    packet.CopyTo(connection.Output.GetSpan(packet.Length));
                    return packet.Length;
                });
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Packet {Code:X2} could not be sent.", packet[2]);
            }
        }
    }
}
