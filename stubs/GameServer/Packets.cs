// Part of the game server stand-in (a plain stand-in for the game's server, which cannot be had here).
using System.Buffers.Binary;
using System.Text;
using MUnique.OpenMU.Network;
using MUnique.OpenMU.Network.Packets.ServerToClient;

namespace GameServer;

/// <summary>Reads fields of the client's packets and builds the server's, byte for byte as in protocol.md.</summary>
internal static class Packets
{
    public static ushort ReadUInt16(byte[] p, int at) => BinaryPrimitives.ReadUInt16BigEndian(p.AsSpan(at));

    public static uint ReadUInt32(byte[] p, int at) => BinaryPrimitives.ReadUInt32BigEndian(p.AsSpan(at));

    /// <summary>Applies the Xor3 key in place (the key index counts from the span's start); its own inverse.</summary>
    public static void Xor3(Span<byte> data)
    {
        for (int i = 0; i < data.Length; i++)
            data[i] ^= DefaultKeys.Xor3Keys[i % 3];
    }

    /// <summary>A 10-byte, zero-padded UTF-8 name field.</summary>
    public static string ReadName(ReadOnlySpan<byte> field)
    {
        int end = field.IndexOf((byte)0);
        return Encoding.UTF8.GetString(end < 0 ? field : field[..end]);
    }

    /// <summary>A name field hidden with the Xor3 key (the key index counts from the field's start).</summary>
    public static string ReadXor3Name(ReadOnlySpan<byte> field)
    {
        Span<byte> plain = stackalloc byte[field.Length];
        for (int i = 0; i < field.Length; i++)
            plain[i] = (byte)(field[i] ^ DefaultKeys.Xor3Keys[i % 3]);
        return ReadName(plain);
    }

    public static byte[] LoginResult(byte result) => C1(0xF1, 0x01, 5, p => p[4] = result);

    /// <summary>C2 F3 00: [5] count, then 40 bytes each from 6: slot, name, level, appearance (the class first).</summary>
    public static byte[] CharacterList(IReadOnlyList<Character> characters) => C2(0xF3, 0x00, 6 + 40 * characters.Count, p =>
    {
        p[5] = (byte)characters.Count;
        for (int i = 0; i < characters.Count; i++)
        {
            var c = characters[i];
            var e = p.AsSpan(6 + 40 * i, 40);
            e[0] = c.Slot;
            WriteName(e[1..11], c.Name);
            BinaryPrimitives.WriteUInt16BigEndian(e[11..], c.Level);
            WriteAppearance(e[13..], c);
        }
    });

    /// <summary>
    /// C1 F3 01 (length 45): [4] result [5..14] name [15] slot [16..17] level [18..44] appearance (the class first).
    /// On failure the requested name field is echoed and the rest stays 0.
    /// </summary>
    public static byte[] CreateResult(byte result, ReadOnlySpan<byte> requestedName, Character? c)
    {
        var p = C1(0xF3, 0x01, 45, _ => { });
        p[4] = result;
        if (c is null)
        {
            requestedName[..10].CopyTo(p.AsSpan(5));
            return p;
        }

        WriteName(p.AsSpan(5, 10), c.Name);
        p[15] = c.Slot;
        BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(16), c.Level);
        WriteAppearance(p.AsSpan(18), c);
        return p;
    }

    public static byte[] DeleteResult(byte result) => C1(0xF3, 0x02, 5, p => p[4] = result);

    public static byte[] EnterGame(Character c, ushort id) => C1(0xF3, 0x03, 56, p =>
    {
        var s = p.AsSpan();
        (p[4], p[5], p[6], p[7]) = (c.X, c.Y, c.Map, c.Direction);
        BinaryPrimitives.WriteUInt16BigEndian(s[8..], id);
        BinaryPrimitives.WriteUInt16BigEndian(s[10..], c.Level);
        BinaryPrimitives.WriteUInt16BigEndian(s[12..], c.Strength);
        BinaryPrimitives.WriteUInt16BigEndian(s[14..], c.Agility);
        BinaryPrimitives.WriteUInt16BigEndian(s[16..], c.Vitality);
        BinaryPrimitives.WriteUInt16BigEndian(s[18..], c.Energy);
        BinaryPrimitives.WriteUInt16BigEndian(s[20..], c.Leadership);
        BinaryPrimitives.WriteUInt32BigEndian(s[22..], c.Zen);
        BinaryPrimitives.WriteUInt16BigEndian(s[26..], c.MaxHealth);
        BinaryPrimitives.WriteUInt16BigEndian(s[28..], c.MaxHealth);
        BinaryPrimitives.WriteUInt16BigEndian(s[30..], c.MaxMana);
        BinaryPrimitives.WriteUInt16BigEndian(s[32..], c.MaxMana);
        BinaryPrimitives.WriteUInt16BigEndian(s[34..], 0); // level-up points
        BinaryPrimitives.WriteUInt64BigEndian(s[36..], c.Experience);
        BinaryPrimitives.WriteUInt64BigEndian(s[44..], c.ExperienceForNextLevel);
        BinaryPrimitives.WriteUInt16BigEndian(s[52..], 20); // ability
        BinaryPrimitives.WriteUInt16BigEndian(s[54..], 20);
    });

    /// <summary>C1 8E 03, the answer to a warp: [4] result (1 done, 0 no such gate, 2 level too low, 3 not enough zen), [5] map, [6] x, [7] y of the character.</summary>
    public static byte[] WarpResult(byte result, Character c) => C1(0x8E, 0x03, 8, p => (p[4], p[5], p[6], p[7]) = (result, c.Map, c.X, c.Y));

    /// <summary>C2 F3 10: [5] count, then 13 bytes each from 6: slot, item (ordered by slot).</summary>
    public static byte[] Inventory(IReadOnlyDictionary<byte, Item> items) => SlotItems(0xF3, 0x10, 6, items, p => p[5] = (byte)items.Count);

    public static byte[] Skills(ushort[] skills) => C1(0xF3, 0x11, 5 + 3 * skills.Length, p =>
    {
        p[4] = (byte)skills.Length;
        for (int i = 0; i < skills.Length; i++)
            BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(5 + 3 * i), skills[i]); // level byte stays 0
    });

    /// <summary>
    /// In the client's KeyConfiguration layout: [0..19] skill hotkeys (the character's skills on F1.., the rest 0xFFFF),
    /// [20] game options 1, [21..23] potion hotkeys 0xFF, [24] chat log box 0, [25] Ctrl+F4 potion hotkey 0xFF,
    /// [26..29] potion levels 0.
    /// </summary>
    public static byte[] DefaultKeyConfiguration(ushort[] skills) => C1(0xF3, 0x30, 34, p =>
    {
        p.AsSpan(4, 20).Fill(0xFF);
        for (int i = 0; i < Math.Min(skills.Length, 10); i++)
        {
            p[4 + i * 2] = (byte)(skills[i] >> 8);
            p[5 + i * 2] = (byte)skills[i];
        }

        p[24] = 1;
        p.AsSpan(25, 3).Fill(0xFF);
        p[29] = 0xFF;
    });

    /// <summary>The key configuration the client saved (30 bytes).</summary>
    public static byte[] KeyConfiguration(byte[] saved) => C1(0xF3, 0x30, 34, p => saved.AsSpan(0, 30).CopyTo(p.AsSpan(4)));

    public static byte[] AddMonsters(IReadOnlyList<Monster> monsters) => C2(0x13, null, 5 + 10 * monsters.Count, p =>
    {
        p[4] = (byte)monsters.Count;
        for (int i = 0; i < monsters.Count; i++)
        {
            var m = monsters[i];
            var e = p.AsSpan(5 + 10 * i, 10);
            BinaryPrimitives.WriteUInt16BigEndian(e, m.Id);
            BinaryPrimitives.WriteUInt16BigEndian(e[2..], m.Type);
            (e[4], e[5], e[6], e[7], e[8]) = (m.X, m.Y, m.X, m.Y, (byte)(m.Direction << 4));
        }
    });

    public static byte[] AddPlayer(ushort id, Character c) => C2(0x12, null, 54, p =>
    {
        (p[4], p[5]) = ((byte)id, (byte)(id >> 8)); // low byte first
        (p[6], p[7], p[8], p[9], p[10]) = (c.X, c.Y, c.X, c.Y, (byte)(c.Direction << 4));
        WriteName(p.AsSpan(16, 10), c.Name);
        WriteAppearance(p.AsSpan(26), c);
    });

    /// <summary>C1 25 (length 32): [3..4] player id [5..31] its appearance after a worn item changed.</summary>
    public static byte[] AppearanceChanged(ushort id, Character c) => C1(0x25, null, 32, p =>
    {
        BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(3), id);
        WriteAppearance(p.AsSpan(5), c);
    });

    /// <summary>
    /// The 27 appearance bytes: the class, a zero, then 3 bytes for each hand, the helm, armor, pants, gloves and
    /// boots (group &lt;&lt; 4 | number &gt;&gt; 8, the number's low byte, level &lt;&lt; 4 | 8 excellent | 4 ancient)
    /// and 2 for the wings; FF FF is an empty slot.
    /// </summary>
    private static void WriteAppearance(Span<byte> field, Character c)
    {
        field[0] = (byte)c.Class;
        field[1] = 0;
        field[2..27].Fill(0xFF);
        for (byte slot = 0; slot <= WingsSlot; slot++)
        {
            if (!c.Inventory.TryGetValue(slot, out var item))
                continue;
            var at = field[(2 + 3 * slot)..];
            (at[0], at[1]) = (item.Data[0], item.Data[1]);
            if (slot < WingsSlot)
                at[2] = (byte)(item.Level << 4 | (item.Data[5] != 0 ? 0x08 : 0) | ((item.Data[6] & 0x0F) != 0 ? 0x04 : 0));
        }
    }

    /// <summary>The worn slots the appearance shows: 0-6 the hands and the armor, 7 the wings.</summary>
    public const byte WingsSlot = 7;

    public static byte[] RemoveObjects(IReadOnlyList<ushort> ids) => C1(0x14, null, 4 + 2 * ids.Count, p =>
    {
        p[3] = (byte)ids.Count;
        for (int i = 0; i < ids.Count; i++)
            BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(4 + 2 * i), ids[i]);
    });

    public static byte[] ObjectWalked(ushort id, byte x, byte y, byte direction) => C1(0xD4, null, 8, p =>
    {
        BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(3), id);
        (p[5], p[6], p[7]) = (x, y, (byte)(direction << 4));
    });

    public static byte[] SkillAnimation(ushort skill, ushort caster, ushort target) => C1(0x19, null, 9, p =>
    {
        BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(3), skill);
        BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(5), caster);
        BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(7), target);
    });

    /// <summary>C1 18 (length 8): [3..4] attacker id [5] its attack action [6..7] target id.</summary>
    public static byte[] AttackAnimation(ushort attacker, byte action, ushort target) => C1(0x18, null, 8, p =>
    {
        BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(3), attacker);
        p[5] = action;
        BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(6), target);
    });

    /// <summary>C1 11 (length 6): [3..4] the id of the walker hit [5] its health left, in percent.</summary>
    public static byte[] ObjectHit(ushort id, byte healthPercent) => C1(0x11, null, 6, p =>
    {
        BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(3), id);
        p[5] = healthPercent;
    });

    /// <summary>C1 1A (length 6): [3..4] caster id [5] the stage its Nova's charge reached.</summary>
    public static byte[] NovaStage(ushort caster, byte stage) => C1(0x1A, null, 6, p =>
    {
        BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(3), caster);
        p[5] = stage;
    });

    private static void WriteName(Span<byte> field, string name) => WriteText(field[..10], name);

    /// <summary>Text into a fixed, zero-padded field (cut at the field's end).</summary>
    private static void WriteText(Span<byte> field, string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        field.Clear();
        bytes.AsSpan(0, Math.Min(field.Length, bytes.Length)).CopyTo(field);
    }

    /// <summary>C1 [len] 07 (length 7): [3] 1 starts / 0 ends, [4..5] holder id, [6] effect number.</summary>
    public static byte[] BuffStatus(bool active, ushort holder, byte effect) => C1(0x07, null, 7, p =>
    {
        p[3] = active ? (byte)1 : (byte)0;
        p[4] = (byte)(holder >> 8);
        p[5] = (byte)holder;
        p[6] = effect;
    });

    /// <summary>C1 [len] F3 40 (length 7): fireworks over tile [4],[5] of kind [6].</summary>
    public static byte[] Fireworks(byte x, byte y) => C1(0xF3, 0x40, 7, p =>
    {
        p[4] = x;
        p[5] = y;
    });

    // ---- Messenger ----

    /// <summary>C2 C0: [4] max letters [5] count, then 11 bytes each from 6: name, server id.</summary>
    public static byte[] FriendList(IReadOnlyList<(string Name, byte ServerId)> friends) => C2(0xC0, null, 6 + 11 * friends.Count, p =>
    {
        p[4] = 50;
        p[5] = (byte)friends.Count;
        for (int i = 0; i < friends.Count; i++)
        {
            WriteName(p.AsSpan(6 + 11 * i), friends[i].Name);
            p[16 + 11 * i] = friends[i].ServerId;
        }
    });

    public static byte[] AddFriendResult(byte result, string name, byte serverId) => C1(0xC1, null, 15, p =>
    {
        p[3] = result;
        WriteName(p.AsSpan(4), name);
        p[14] = serverId;
    });

    public static byte[] DeleteFriendResult(byte result, string name) => C1(0xC3, null, 14, p =>
    {
        p[3] = result;
        WriteName(p.AsSpan(4), name);
    });

    public static byte[] FriendOnlineState(string name, byte serverId) => C1(0xC4, null, 14, p =>
    {
        WriteName(p.AsSpan(3), name);
        p[13] = serverId;
    });

    public static byte[] LetterSendResult(byte result, uint letterId) => C1(0xC5, null, 8, p =>
    {
        p[3] = result;
        BinaryPrimitives.WriteUInt32BigEndian(p.AsSpan(4), letterId);
    });

    public static byte[] LetterHeader(Letter l, bool isNew) => C1(0xC6, null, 69, p =>
    {
        BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(3), l.Index);
        WriteName(p.AsSpan(5), l.Sender);
        WriteText(p.AsSpan(15, 20), l.Timestamp);
        WriteText(p.AsSpan(35, 32), l.Subject);
        p[67] = l.Read ? (byte)1 : (byte)0;
        p[68] = isNew ? (byte)1 : (byte)0;
    });

    public static byte[] LetterText(Letter l)
    {
        var text = Encoding.UTF8.GetBytes(l.Text);
        return C2(0xC7, null, 8 + text.Length, p =>
        {
            BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(4), l.Index);
            BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(6), (ushort)text.Length);
            text.CopyTo(p.AsSpan(8));
        });
    }

    public static byte[] DeleteLetterResult(byte result, ushort index) => C1(0xC8, null, 6, p =>
    {
        p[3] = result;
        BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(4), index);
    });

    /// <summary>C1 CA (length 35): [3] result [4..18] chat host (ASCII) [19..20] room id [21..24] token [25..34] other party.</summary>
    public static byte[] ChatRoomOpened(byte result, string host, ushort roomId, uint token, string otherParty) => C1(0xCA, null, 35, p =>
    {
        p[3] = result;
        var hostBytes = Encoding.ASCII.GetBytes(host);
        hostBytes.AsSpan(0, Math.Min(15, hostBytes.Length)).CopyTo(p.AsSpan(4));
        BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(19), roomId);
        BinaryPrimitives.WriteUInt32BigEndian(p.AsSpan(21), token);
        WriteName(p.AsSpan(25), otherParty);
    });

    public static byte[] ChatInvitationResult(byte result, uint requestId) => C1(0xCB, null, 8, p =>
    {
        p[3] = result;
        BinaryPrimitives.WriteUInt32BigEndian(p.AsSpan(4), requestId);
    });

    // ---- Chat server ----

    /// <summary>C2 02: [4..5] 0 [6] count [7] 0, then 11 bytes each from 8: member index, name.</summary>
    public static byte[] ChatMemberList(IReadOnlyList<ChatSession> members) => C2(0x02, null, 8 + 11 * members.Count, p =>
    {
        p[6] = (byte)members.Count;
        for (int i = 0; i < members.Count; i++)
        {
            p[8 + 11 * i] = members[i].Index;
            WriteName(p.AsSpan(9 + 11 * i), members[i].Name);
        }
    });

    /// <summary>C1 01 (length 15): [3] 0 joined / 1 left [4] member index [5..14] name.</summary>
    public static byte[] ChatMemberChanged(bool left, byte index, string name) => C1(0x01, null, 15, p =>
    {
        p[3] = left ? (byte)1 : (byte)0;
        p[4] = index;
        WriteName(p.AsSpan(5), name);
    });

    /// <summary>C1 04: [3] sender's member index [4] n [5..] the (still Xor3'd) text bytes.</summary>
    public static byte[] ChatMessage(byte senderIndex, ReadOnlySpan<byte> hiddenText)
    {
        var text = hiddenText.ToArray();
        return C1(0x04, null, 5 + text.Length, p =>
        {
            p[3] = senderIndex;
            p[4] = (byte)text.Length;
            text.CopyTo(p.AsSpan(5));
        });
    }

    // ---- Guild ----

    public static byte[] PlayerGuild(ushort playerId, Guild? guild, GuildMemberRole role) => C1(0x65, null, 10, p =>
    {
        BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(3), playerId);
        BinaryPrimitives.WriteUInt32BigEndian(p.AsSpan(5), guild?.Id ?? 0);
        p[9] = guild is null ? (byte)0 : (byte)role;
    });

    public static byte[] GuildInfo(Guild g) => C1(0x52, null, 56, p =>
    {
        BinaryPrimitives.WriteUInt32BigEndian(p.AsSpan(3), g.Id);
        p[7] = g.Type;
        WriteText(p.AsSpan(8, 8), g.Name);
        // [16..23] alliance name: none
        g.Mark.AsSpan(0, 32).CopyTo(p.AsSpan(24));
    });

    /// <summary>C2 51: [4] in a guild [5..8] total score [9] current score [10..17] rival [18] count, then 12 bytes each from 19.</summary>
    public static byte[] GuildMemberList(Guild? g, IReadOnlyList<(string Name, byte ServerId, GuildMemberRole Role)> members) =>
        C2(0x51, null, 19 + 12 * members.Count, p =>
        {
            p[4] = g is null ? (byte)0 : (byte)1;
            BinaryPrimitives.WriteUInt32BigEndian(p.AsSpan(5), g is null ? 0u : (uint)(100 * members.Count));
            p[9] = g is null ? (byte)0 : (byte)members.Count;
            p[18] = (byte)members.Count;
            for (int i = 0; i < members.Count; i++)
            {
                var e = p.AsSpan(19 + 12 * i, 12);
                WriteName(e, members[i].Name);
                e[10] = members[i].ServerId;
                e[11] = (byte)members[i].Role;
            }
        });

    public static byte[] KickResult(byte result) => C1(0x53, null, 4, p => p[3] = result);

    // ---- Mini-game ----

    /// <summary>C2 93: [4] event type 1 [5] own rank [6] count, then 22 bytes each from 7: name, score, experience, zen.</summary>
    public static byte[] EventScore(byte ownRank, IReadOnlyList<(string Name, uint Score, uint Experience, uint Zen)> rows) =>
        C2(0x93, null, 7 + 22 * rows.Count, p =>
        {
            p[4] = 1;
            p[5] = ownRank;
            p[6] = (byte)rows.Count;
            for (int i = 0; i < rows.Count; i++)
            {
                var e = p.AsSpan(7 + 22 * i, 22);
                WriteName(e, rows[i].Name);
                BinaryPrimitives.WriteUInt32BigEndian(e[10..], rows[i].Score);
                BinaryPrimitives.WriteUInt32BigEndian(e[14..], rows[i].Experience);
                BinaryPrimitives.WriteUInt32BigEndian(e[18..], rows[i].Zen);
            }
        });

    // ---- Items, NPC shop and vault ----

    /// <summary>C1 F3 20 (length 8): [4..7] the inventory's zen.</summary>
    public static byte[] Zen(uint zen) => C1(0xF3, 0x20, 8, p => BinaryPrimitives.WriteUInt32BigEndian(p.AsSpan(4), zen));

    /// <summary>C1 F3 13 (length 17): [4] slot [5..16] item.</summary>
    public static byte[] ItemAdded(byte slot, Item item) => C1(0xF3, 0x13, 17, p =>
    {
        p[4] = slot;
        item.Data.CopyTo(p, 5);
    });

    /// <summary>C1 F3 14 (length 5): [4] slot.</summary>
    public static byte[] ItemRemoved(byte slot) => C1(0xF3, 0x14, 5, p => p[4] = slot);

    /// <summary>C1 24 (length 8): [3] 1 ok / 0 refused [4] from storage [5] from slot [6] to storage [7] to slot.</summary>
    public static byte[] MoveResult(bool ok, byte fromStorage, byte fromSlot, byte toStorage, byte toSlot) => C1(0x24, null, 8, p =>
        (p[3], p[4], p[5], p[6], p[7]) = (ok ? (byte)1 : (byte)0, fromStorage, fromSlot, toStorage, toSlot));

    /// <summary>C1 30 (length 7): [3..4] NPC id [5] kind (0 merchant, 1 vault keeper) [6] 0.</summary>
    public static byte[] NpcDialog(ushort npcId, byte kind) => C1(0x30, null, 7, p =>
    {
        BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(3), npcId);
        p[5] = kind;
    });

    /// <summary>C2 31: [4] storage (0 NPC shop, 1 vault) [5..8] vault zen [9] count, then 13 bytes each from 10: slot, item.</summary>
    public static byte[] StorageContents(byte storage, uint vaultZen, IReadOnlyDictionary<byte, Item> items) => SlotItems(0x31, null, 10, items, p =>
    {
        p[4] = storage;
        BinaryPrimitives.WriteUInt32BigEndian(p.AsSpan(5), vaultZen);
        p[9] = (byte)items.Count;
    });

    /// <summary>C1 32 (length 5): [3] 1 ok / 0 no room / 2 not enough zen [4] shop slot.</summary>
    public static byte[] NpcBuyResult(byte result, byte slot) => C1(0x32, null, 5, p => (p[3], p[4]) = (result, slot));

    /// <summary>C1 33 (length 5): [3] 1 ok / 0 refused [4] slot.</summary>
    public static byte[] NpcSellResult(byte result, byte slot) => C1(0x33, null, 5, p => (p[3], p[4]) = (result, slot));

    /// <summary>C1 34 (length 5): [3] 1 ok / 0 nothing to repair / 2 not enough zen [4] slot.</summary>
    public static byte[] RepairResult(byte result, byte slot) => C1(0x34, null, 5, p => (p[3], p[4]) = (result, slot));

    // ---- Personal shops ----

    /// <summary>C1 3F 01 (length 10): [4] 1 ok / 0 refused [5] slot [6..9] price.</summary>
    public static byte[] ShopPriceResult(bool ok, byte slot, uint price) => C1(0x3F, 0x01, 10, p =>
    {
        (p[4], p[5]) = (ok ? (byte)1 : (byte)0, slot);
        BinaryPrimitives.WriteUInt32BigEndian(p.AsSpan(6), price);
    });

    /// <summary>C1 3F 02 (length 5): [4] 1 ok / 0 refused.</summary>
    public static byte[] ShopOpenResult(bool ok) => C1(0x3F, 0x02, 5, p => p[4] = ok ? (byte)1 : (byte)0);

    /// <summary>C1 3F 03 (length 5): [4] 1.</summary>
    public static byte[] ShopCloseResult() => C1(0x3F, 0x03, 5, p => p[4] = 1);

    /// <summary>C1 3F 10 (length 42): [4..5] owner id [6..41] title.</summary>
    public static byte[] ShopOpened(ushort ownerId, string title) => C1(0x3F, 0x10, 42, p =>
    {
        BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(4), ownerId);
        WriteText(p.AsSpan(6, 36), title);
    });

    /// <summary>C1 3F 11 (length 6): [4..5] owner id.</summary>
    public static byte[] ShopClosed(ushort ownerId) => C1(0x3F, 0x11, 6, p => BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(4), ownerId));

    /// <summary>
    /// C2 3F 05: [5..6] owner id [7..16] owner name [17..52] title [53] count, then 17 bytes each from 54:
    /// shop slot, item, price.
    /// </summary>
    public static byte[] ShopItems(ushort ownerId, string ownerName, string title, IReadOnlyList<(byte Slot, Item Item, uint Price)> items) =>
        C2(0x3F, 0x05, 54 + 17 * items.Count, p =>
        {
            BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(5), ownerId);
            WriteName(p.AsSpan(7, 10), ownerName);
            WriteText(p.AsSpan(17, 36), title);
            p[53] = (byte)items.Count;
            for (int i = 0; i < items.Count; i++)
            {
                var e = p.AsSpan(54 + 17 * i, 17);
                e[0] = items[i].Slot;
                items[i].Item.Data.CopyTo(e[1..]);
                BinaryPrimitives.WriteUInt32BigEndian(e[13..], items[i].Price);
            }
        });

    /// <summary>C1 3F 06 (length 8): [4] 1 ok / 0 gone or closed / 2 not enough zen / 3 no room [5..6] owner id [7] shop slot.</summary>
    public static byte[] ShopBuyResult(byte result, ushort ownerId, byte slot) => C1(0x3F, 0x06, 8, p =>
    {
        p[4] = result;
        BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(5), ownerId);
        p[7] = slot;
    });

    /// <summary>C1 3F 07 (length 7), to the seller: [4..5] buyer id [6] sold slot.</summary>
    public static byte[] ShopItemSold(ushort buyerId, byte slot) => C1(0x3F, 0x07, 7, p =>
    {
        BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(4), buyerId);
        p[6] = slot;
    });

    /// <summary>C2 20: [4] count, then 16 bytes each from 5: id, x, y, item.</summary>
    public static byte[] DroppedItems(IReadOnlyList<GroundItem> items) => C2(0x20, null, 5 + 16 * items.Count, p =>
    {
        p[4] = (byte)items.Count;
        for (int i = 0; i < items.Count; i++)
        {
            var e = p.AsSpan(5 + 16 * i, 16);
            BinaryPrimitives.WriteUInt16BigEndian(e, items[i].Id);
            (e[2], e[3]) = (items[i].X, items[i].Y);
            items[i].Item.Data.CopyTo(e[4..]);
        }
    });

    /// <summary>A packet whose items start at <paramref name="at"/>, 13 bytes each (slot, item), ordered by slot.</summary>
    private static byte[] SlotItems(byte code, byte? subCode, int at, IReadOnlyDictionary<byte, Item> items, Action<byte[]> fillHead) =>
        C2(code, subCode, at + 13 * items.Count, p =>
        {
            fillHead(p);
            int i = 0;
            foreach (var (slot, item) in items.OrderBy(e => e.Key))
            {
                p[at + 13 * i] = slot;
                item.Data.CopyTo(p, at + 13 * i + 1);
                i++;
            }
        });

    private static byte[] C1(byte code, byte? subCode, int length, Action<byte[]> fill) => Build(0xC1, code, subCode, length, fill);

    private static byte[] C2(byte code, byte? subCode, int length, Action<byte[]> fill) => Build(0xC2, code, subCode, length, fill);

    private static byte[] Build(byte header, byte code, byte? subCode, int length, Action<byte[]> fill)
    {
        var p = new byte[length];
        PacketFraming.WriteHeader(p, header, length);
        int at = PacketFraming.HeaderSize(header);
        p[at] = code;
        if (subCode is { } sub)
            p[at + 1] = sub;
        fill(p);
        return p;
    }
}
