/*
 * Turns the client's game actions into raw protocol packets and sends them over whatever
 * connection the supplied factory returns at send time. Nearly every public method builds a byte
 * array through NewC1, which writes the C1 header (marker, one-byte total length, code and
 * optional sub-code). It then fills the body with the big-endian and fixed-width name helpers and
 * hands the array to SendAsync. SendAsync never throws for a missing connection or a failed send;
 * it logs and yields false, and only the methods typed Task<bool> pass that result on. The letter
 * packet is the only one built by hand, with a C2 header and a two-byte length.
 */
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
        /// <summary>
        /// Resolved on every send rather than captured once, so a replaced or reconnected
        /// connection is used without rebuilding this service.
        /// </summary>
        private readonly Func<IConnection> _connection;
        private readonly ILogger _logger;

        public CharacterService(Func<IConnection> connection, ILoggerFactory loggerFactory)
        {
            _connection = connection;
            _logger = loggerFactory.CreateLogger<CharacterService>();
        }

        public Task SendLoginAsync(string account, string password)
        {
            // 24 bytes: header with sub-code in byte 3, then the account at 4–13 and the password
            // at 14–23, both Xor3'd.
            var packet = NewC1(24, 0xF1, 0x01);
            WriteName(packet, 4, account, xor3: true);
            WriteName(packet, 14, password, xor3: true);
            return SendAsync(packet);
        }

        public Task RequestCharacterListAsync() => SendAsync(NewC1(4, 0xF3, 0x00));

        /// <summary>Leaves the game; type 1 goes back to the character select (the account stays logged in).</summary>
        public Task SendLogoutAsync(byte type)
        {
            var packet = NewC1(5, 0xF1, 0x02);
            // The type byte follows the sub-code, so the packet is just header plus this one byte.
            packet[4] = type;
            return SendAsync(packet);
        }

        public Task SendCreateCharacterAsync(string name, CharacterClassNumber characterClass)
        {
            // 15 bytes: header with sub-code, name at 4–13, class number at 14.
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
            // Capping at 50 tiles keeps the packet at most 106 bytes, inside the single length
            // byte of a C1 header. The path must hold at least one tile, since steps - 1 indexes
            // the last sent tile.
            int steps = Math.Min(path.Count, 50);
            var packet = NewC1(6 + steps * 2, 0xD4);
            // Bytes 3–4 hold the last sent tile, which for a path longer than 50 is tile 50, not
            // the true end. A 3-tile path gives a 12-byte packet: end tile, count 3, then the
            // three X/Y pairs at 6–11.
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
            // Both ids are big-endian: skill at 3–4, target at 5–6.
            WriteUInt16(packet, 3, skillId);
            WriteUInt16(packet, 5, targetId);
            return SendAsync(packet);
        }

        /// <summary>Hits a walker with the hero's attack action (the server shows it to everyone in range).</summary>
        public Task SendHitRequestAsync(ushort targetId, byte action)
        {
            var packet = NewC1(6, 0x11);
            // Target id at 3–4, action at 5.
            WriteUInt16(packet, 3, targetId);
            packet[5] = action;
            return SendAsync(packet);
        }

        public Task SendFriendAddRequestAsync(string name) => SendNamed(0xC1, name);

        public Task SendFriendDeleteAsync(string name) => SendNamed(0xC3, name);

        public Task SendSetFriendOnlineStateAsync(bool online)
        {
            var packet = NewC1(4, 0xC9);
            packet[3] = online ? (byte)1 : (byte)0;
            return SendAsync(packet);
        }

        public Task SendLetterAsync(uint letterId, string receiver, string subject, string message)
        {
            // Length is counted in UTF-8 bytes and capped at MaxLetterLength, so an over-long text
            // is cut off rather than rejected.
            var text = Encoding.UTF8.GetBytes(message ?? string.Empty);
            int length = Math.Min(text.Length, Core.Client.FriendManager.MaxLetterLength);
            // The fixed part is 52 bytes: 4-byte header, letter id 4–7, receiver 8–17, subject
            // 18–49, text length 50–51. A 100-byte text makes a 152-byte packet.
            var packet = new byte[52 + length];
            packet[0] = 0xC2;
            // The C2 header stores the total length big-endian in two bytes instead of NewC1's
            // single byte; for 152 bytes this writes 0x00 then 0x98.
            packet[1] = (byte)(packet.Length >> 8);
            packet[2] = (byte)packet.Length;
            packet[3] = 0xC5;
            WriteUInt32(packet, 4, letterId);
            WriteName(packet, 8, receiver);
            var subjectBytes = Encoding.UTF8.GetBytes(subject ?? string.Empty);
            // The subject is truncated to its 32-byte field, and shorter subjects leave the zeros
            // of the new array.
            Array.Copy(subjectBytes, 0, packet, 18, Math.Min(subjectBytes.Length, 32));
            // Written length is the copied byte count, so it always matches the text that actually
            // follows at 52.
            WriteUInt16(packet, 50, (ushort)length);
            Array.Copy(text, 0, packet, 52, length);
            return SendAsync(packet);
        }

        public Task SendLetterReadRequestAsync(ushort letterIndex) => SendIndexed(0xC7, letterIndex);

        public Task SendLetterDeleteRequestAsync(ushort letterIndex) => SendIndexed(0xC8, letterIndex);

        public Task SendChatRoomCreateRequestAsync(string name) => SendNamed(0xCA, name);

        public Task SendChatRoomInvitationAsync(string name, ushort roomId, uint requestId)
        {
            // 19 bytes: name 3–12, room id 13–14, request id 15–18.
            var packet = NewC1(19, 0xCB);
            WriteName(packet, 3, name);
            WriteUInt16(packet, 13, roomId);
            WriteUInt32(packet, 15, requestId);
            return SendAsync(packet);
        }

        public Task SendGuildListRequestAsync() => SendAsync(NewC1(3, 0x51));

        public Task SendGuildInfoRequestAsync(uint guildId)
        {
            var packet = NewC1(7, 0x52);
            WriteUInt32(packet, 3, guildId);
            return SendAsync(packet);
        }

        public Task SendGuildKickPlayerAsync(string name, string securityCode)
        {
            // 33 bytes: name 3–12, then the security code as ASCII in the 20 bytes 13–32, cut or
            // zero padded.
            var packet = NewC1(33, 0x53);
            WriteName(packet, 3, name);
            var code = Encoding.ASCII.GetBytes(securityCode ?? string.Empty);
            Array.Copy(code, 0, packet, 13, Math.Min(code.Length, 20));
            return SendAsync(packet);
        }

        /// <summary>Stores the hotkeys on the server (it sends them back at the next enter game).</summary>
        public Task SendKeyConfigurationAsync(Core.Client.KeyConfiguration configuration)
        {
            var packet = NewC1(34, 0xF3, 0x30);
            // Copies exactly the first 30 bytes into 4–33; ToBytes must return at least 30 bytes
            // or AsSpan throws.
            configuration.ToBytes().AsSpan(0, 30).CopyTo(packet.AsSpan(4));
            return SendAsync(packet);
        }

        /// <summary>Moves an item between storages (0 inventory, 1 vault) and slots.</summary>
        public Task<bool> SendItemMoveAsync(byte fromStorage, byte fromSlot, byte toStorage, byte toSlot)
        {
            // Unlike most senders this returns SendAsync's bool, so callers can tell whether the
            // move request left the client.
            var packet = NewC1(7, 0x24);
            packet[3] = fromStorage;
            packet[4] = fromSlot;
            packet[5] = toStorage;
            packet[6] = toSlot;
            return SendAsync(packet);
        }

        public Task SendTalkToNpcAsync(ushort npcId)
        {
            var packet = NewC1(5, 0x30);
            WriteUInt16(packet, 3, npcId);
            return SendAsync(packet);
        }

        /// <summary>Asks to be moved through gate <paramref name="gateId"/> of the warp list.</summary>
        public Task SendWarpRequestAsync(ushort gateId)
        {
            // Gate id goes big-endian at 4–5, after the sub-code.
            var packet = NewC1(6, 0x8E, 0x02);
            WriteUInt16(packet, 4, gateId);
            return SendAsync(packet);
        }

        public Task SendNpcBuyAsync(byte shopSlot) => SendSlot(0x32, shopSlot);

        public Task SendNpcSellAsync(byte inventorySlot) => SendSlot(0x33, inventorySlot);

        /// <summary>Repairs an item at the merchant's, or (<paramref name="selfRepair"/>) by the hero himself at the self-repair price.</summary>
        public Task SendRepairAsync(byte inventorySlot, bool selfRepair)
        {
            var packet = NewC1(5, 0x34);
            packet[3] = inventorySlot;
            packet[4] = selfRepair ? (byte)1 : (byte)0;
            return SendAsync(packet);
        }

        /// <summary>A personal-shop move is an inventory move into or out of the shop slots 204–235.</summary>
        public Task<bool> SendPlayerShopMoveAsync(byte fromSlot, byte toSlot) => SendItemMoveAsync(0, fromSlot, 0, toSlot);

        public Task<bool> SendPlayerShopSetItemPriceAsync(byte slot, uint price)
        {
            // 9 bytes: slot at 4, price big-endian at 5–8.
            var packet = NewC1(9, 0x3F, 0x01);
            packet[4] = slot;
            WriteUInt32(packet, 5, price);
            return SendAsync(packet);
        }

        public Task SendPlayerShopOpenAsync(string title)
        {
            var packet = NewC1(40, 0x3F, 0x02);
            var bytes = Encoding.UTF8.GetBytes(title ?? string.Empty);
            // The title fills at most the 36 bytes 4–39, counted in UTF-8 bytes; the rest stays
            // zero.
            Array.Copy(bytes, 0, packet, 4, Math.Min(bytes.Length, 36));
            return SendAsync(packet);
        }

        public Task SendPlayerShopCloseAsync() => SendAsync(NewC1(4, 0x3F, 0x03));

        /// <summary>Asks for the items of another player's open shop.</summary>
        public Task SendPlayerShopItemListRequestAsync(ushort ownerId)
        {
            var packet = NewC1(6, 0x3F, 0x05);
            WriteUInt16(packet, 4, ownerId);
            return SendAsync(packet);
        }

        public Task SendPlayerShopBuyAsync(ushort ownerId, byte shopSlot)
        {
            var packet = NewC1(7, 0x3F, 0x06);
            // Owner id at 4–5, shop slot at 6.
            WriteUInt16(packet, 4, ownerId);
            packet[6] = shopSlot;
            return SendAsync(packet);
        }

        /// <summary>
        /// Shared layout for single-byte bodies: 4 bytes with the value at 3.
        /// </summary>
        private Task SendSlot(byte code, byte slot)
        {
            var packet = NewC1(4, code);
            packet[3] = slot;
            return SendAsync(packet);
        }

        /// <summary>
        /// Shared layout for name-only requests: 13 bytes, no sub-code, name field at 3–12.
        /// </summary>
        private Task SendNamed(byte code, string name)
        {
            var packet = NewC1(13, code);
            WriteName(packet, 3, name);
            return SendAsync(packet);
        }

        /// <summary>
        /// Shared layout for index requests: 5 bytes with the index big-endian at 3–4.
        /// </summary>
        private Task SendIndexed(byte code, ushort index)
        {
            var packet = NewC1(5, code);
            WriteUInt16(packet, 3, index);
            return SendAsync(packet);
        }

        /// <summary>
        /// High half first, so 0x12345678 becomes 12 34 56 78 at offset through offset + 3.
        /// </summary>
        internal static void WriteUInt32(byte[] packet, int offset, uint value)
        {
            WriteUInt16(packet, offset, (ushort)(value >> 16));
            WriteUInt16(packet, offset + 2, (ushort)value);
        }

        /// <summary>
        /// Only the low byte of length is stored, so every caller must keep the length at or below
        /// 255. Without a sub-code, byte 3 stays zero for the caller's body.
        /// </summary>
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

        /// <summary>
        /// Most significant byte first: 0x1234 is written as 0x12, 0x34.
        /// </summary>
        internal static void WriteUInt16(byte[] packet, int offset, ushort value)
        {
            packet[offset] = (byte)(value >> 8);
            packet[offset + 1] = (byte)value;
        }

        /// <summary>A name in its 10-byte field, zero padded; Xor3'd where the protocol hides it.</summary>
        internal static void WriteName(byte[] packet, int offset, string name, bool xor3 = false)
        {
            // A null name becomes empty, and at most 10 bytes are copied. The rest of the field
            // stays zero because callers always pass a freshly allocated array.
            var bytes = Encoding.UTF8.GetBytes(name ?? string.Empty);
            Array.Copy(bytes, 0, packet, offset, Math.Min(bytes.Length, 10));
            if (xor3)
            {
                // All 10 bytes are XORed, padding included, cycling through the first three keys
                // by i % 3; applying the same XOR again restores the name.
                for (int i = 0; i < 10; i++)
                    packet[offset + i] ^= DefaultKeys.Xor3Keys[i % 3];
            }
        }

        private async Task<bool> SendAsync(byte[] packet)
        {
            // Looked up per call; a null connection or one not connected gives false without
            // sending anything.
            var connection = _connection();
            if (connection is not { Connected: true })
            {
                _logger.LogWarning("Not connected: packet {Code:X2} not sent.", packet[2]);
                return false;
            }

            try
            {
                // The callback writes the whole packet into the connection's output buffer and
                // returns its byte count. Any exception from the send is logged and turned into
                // false instead of reaching the caller.
                await connection.SendAsync(() =>
                {
                    packet.CopyTo(connection.Output.GetSpan(packet.Length));
                    return packet.Length;
                });
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Packet {Code:X2} could not be sent.", packet[2]);
                return false;
            }
        }
    }
}
