// Part of the game server stand-in (a plain stand-in for the game's server, which cannot be had here).
using System.Buffers.Binary;
using System.Text;
using MUnique.OpenMU.Network;

namespace GameServer;

/// <summary>Reads fields of the client's packets and builds the server's, byte for byte as in protocol.md.</summary>
internal static class Packets
{
    public static ushort ReadUInt16(byte[] p, int at) => BinaryPrimitives.ReadUInt16BigEndian(p.AsSpan(at));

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

    public static byte[] CharacterList(IReadOnlyList<Character> characters) => C2(0xF3, 0x00, 6 + 14 * characters.Count, p =>
    {
        p[5] = (byte)characters.Count;
        for (int i = 0; i < characters.Count; i++)
        {
            var c = characters[i];
            var e = p.AsSpan(6 + 14 * i, 14);
            e[0] = c.Slot;
            WriteName(e[1..11], c.Name);
            BinaryPrimitives.WriteUInt16BigEndian(e[11..], c.Level);
            e[13] = (byte)c.Class;
        }
    });

    /// <summary>On failure the requested name field is echoed and slot, level and class stay 0.</summary>
    public static byte[] CreateResult(byte result, ReadOnlySpan<byte> requestedName, Character? c)
    {
        var p = C1(0xF3, 0x01, 19, _ => { });
        p[4] = result;
        if (c is null)
        {
            requestedName[..10].CopyTo(p.AsSpan(5));
            return p;
        }

        WriteName(p.AsSpan(5, 10), c.Name);
        p[15] = c.Slot;
        BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(16), c.Level);
        p[18] = (byte)c.Class;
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

    /// <summary>The stand-in's characters carry no items.</summary>
    public static byte[] EmptyInventory() => C2(0xF3, 0x10, 6, p => p[5] = 0);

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
    public static byte[] KeyConfiguration(ushort[] skills) => C1(0xF3, 0x30, 34, p =>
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
        p[26] = (byte)c.Class;
        p.AsSpan(28, 25).Fill(0xFF); // no items to show
    });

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

    private static void WriteName(Span<byte> field, string name)
    {
        var bytes = Encoding.UTF8.GetBytes(name);
        field[..10].Clear();
        bytes.AsSpan(0, Math.Min(10, bytes.Length)).CopyTo(field);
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
