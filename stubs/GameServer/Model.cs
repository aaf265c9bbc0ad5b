// Part of the game server stand-in (a plain stand-in for the game's server, which cannot be had here).
using MUnique.OpenMU.Network.Packets;
using MUnique.OpenMU.Network.Packets.ServerToClient;

namespace GameServer;

/// <summary>An account, made by its first login.</summary>
internal sealed class Account(string name, string password)
{
    public string Name { get; } = name;
    public string Password { get; } = password;
    public List<Character> Characters { get; } = new();

    /// <summary>The account's vault: slot (0-119) -> item.</summary>
    public Dictionary<byte, Item> Vault { get; } = new();

    public uint VaultZen { get; set; }
}

/// <summary>A character of an account; its position is kept while it is away.</summary>
internal sealed class Character
{
    public required string Name { get; init; }
    public required CharacterClassNumber Class { get; init; }
    public required byte Slot { get; init; }
    public ushort Level { get; init; } = 1;
    public byte Map { get; set; }
    public byte X { get; set; } = 135;
    public byte Y { get; set; } = 128;
    public byte Direction { get; set; } = 2;
    public ushort Strength { get; init; }
    public ushort Agility { get; init; }
    public ushort Vitality { get; init; }
    public ushort Energy { get; init; }
    public ushort Leadership { get; init; }
    public uint Zen { get; set; }
    public ulong Experience { get; set; }
    public ushort[] Skills { get; init; } = [];

    /// <summary>The names of the characters this one added as friends (one-sided).</summary>
    public List<string> Friends { get; } = new();

    /// <summary>The letters this character received.</summary>
    public List<Letter> Letters { get; } = new();

    /// <summary>The index the next letter to this character gets (counting up from 1).</summary>
    public ushort NextLetterIndex { get; set; } = 1;

    /// <summary>The 30 bytes of the key configuration the client saved, or null for the default.</summary>
    public byte[]? KeyConfiguration { get; set; }

    /// <summary>The guild the character is in, or null.</summary>
    public Guild? Guild { get; set; }

    public GuildMemberRole GuildRole { get; set; }

    /// <summary>The inventory: slot (0-11 equipment, 12-75 bag, 204-235 personal shop) -> item.</summary>
    public Dictionary<byte, Item> Inventory { get; } = new();

    /// <summary>The prices the owner set on the items in the personal shop's slots.</summary>
    public Dictionary<byte, uint> ShopPrices { get; } = new();

    /// <summary>The title of the personal shop while it is open, else null.</summary>
    public string? ShopTitle { get; set; }

    public bool ShopOpen => ShopTitle is not null;

    public ushort MaxHealth => (ushort)(60 + Vitality);
    public ushort MaxMana => (ushort)(20 + Energy);
    public ulong ExperienceForNextLevel => (ulong)(Level + 10) * (ulong)(Level + 1) * (ulong)(Level + 1) * 10;

    /// <summary>
    /// A new level-1 character with the stats of its class and every skill the client shows for it (its first
    /// ten go on F1–F10); a Fairy Elf holds a bow, the others a sword.
    /// </summary>
    public static Character Create(string name, CharacterClassNumber cls, byte slot)
    {
        Character Make(int str, int agi, int vit, int ene, int lead, params ushort[] skills) => new()
        {
            Name = name, Class = cls, Slot = slot, Strength = (ushort)str, Agility = (ushort)agi,
            Vitality = (ushort)vit, Energy = (ushort)ene, Leadership = (ushort)lead, Skills = skills, Zen = 50000,
        };

        var c = cls switch
        {
            CharacterClassNumber.DarkWizard => Make(18, 18, 15, 30, 0, 1, 3, 8, 9, 16, 17, 2, 4, 6, 7, 10, 12, 13, 14, 15, 38, 39, 40, 233, 237),
            CharacterClassNumber.DarkKnight => Make(28, 20, 25, 10, 0, 41, 42, 43, 47, 48, 19, 20, 21, 22, 49, 232),
            CharacterClassNumber.FairyElf => Make(22, 25, 20, 15, 0, 24, 26, 27, 28, 77, 25, 46, 51, 52, 78, 235),
            CharacterClassNumber.MagicGladiator => Make(26, 26, 26, 26, 0, 55, 56, 57),
            CharacterClassNumber.DarkLord => Make(26, 20, 20, 15, 25, 61, 63, 65, 60, 62, 64, 66, 67, 69, 70, 71, 72, 73, 74, 76, 80, 81, 82, 83, 84, 238, 240),
            CharacterClassNumber.Summoner => Make(21, 21, 18, 23, 0, 214, 215, 218, 223, 216, 217, 219, 220, 221, 222, 224, 225, 226, 227, 230, 231),
            _ => Make(32, 27, 25, 20, 0, 260, 261, 264, 266, 262, 263, 265, 267, 268, 269, 270, 271),
        };

        // The starter items. The sword comes somewhat worn (30 of 36), so a repair has something to do; the jewel
        // sits at 22, clear of the 2x2 shield at 12 (which covers 12, 13, 20 and 21).
        c.Inventory[0] = cls == CharacterClassNumber.FairyElf ? Item.Create(4, 0)
            : Item.Create(0, 1, level: 9, durability: 30, skill: true, luck: true, optionLevel: 2);
        c.Inventory[12] = Item.Create(6, 0);
        c.Inventory[14] = Item.Create(14, 1, durability: 3);
        c.Inventory[22] = Item.Create(14, 13);
        return c;
    }
}

/// <summary>A monster or NPC; wandering ones step around their spawn tile.</summary>
internal sealed class Monster(ushort id, ushort type, byte x, byte y, bool wanders)
{
    public ushort Id { get; } = id;
    public ushort Type { get; } = type;
    public byte Map => 0;
    public byte SpawnX { get; } = x;
    public byte SpawnY { get; } = y;
    public byte X { get; set; } = x;
    public byte Y { get; set; } = y;
    public byte Direction { get; set; } = 2;
    public bool Wanders { get; } = wanders;

    public const byte MaxHealth = 100;

    /// <summary>The health left, in percent of <see cref="MaxHealth"/>.</summary>
    public byte Health { get; set; } = MaxHealth;
    public long NextMoveAt { get; set; }
}

/// <summary>A letter in a character's box.</summary>
internal sealed class Letter
{
    public required ushort Index { get; init; }
    public required string Sender { get; init; }
    public required string Timestamp { get; init; }
    public required string Subject { get; init; }
    public required string Text { get; init; }
    public bool Read { get; set; }
}

/// <summary>A guild and its members (the stand-in has just one, "Lorencia").</summary>
internal sealed class Guild
{
    public required uint Id { get; init; }
    public required string Name { get; init; }
    public byte Type { get; init; }

    /// <summary>8x8 colour indexes, packed 4 bits each, high nibble first (32 bytes).</summary>
    public required byte[] Mark { get; init; }

    public List<Character> Members { get; } = new();

    /// <summary>The one guild of the stand-in, with a diamond in its mark.</summary>
    public static Guild CreateLorencia()
    {
        var mark = new byte[32];
        for (int i = 0; i < 64; i++)
        {
            int x = i % 8, y = i / 8;
            int distance = Math.Abs(2 * x - 7) + Math.Abs(2 * y - 7); // 2..14 from the middle
            byte colour = distance <= 6 ? (byte)4 : distance <= 8 ? (byte)1 : (byte)0;
            mark[i / 2] |= (byte)(i % 2 == 0 ? colour << 4 : colour);
        }

        return new Guild { Id = 1, Name = "Lorencia", Type = 0, Mark = mark };
    }
}

/// <summary>A private chat room on the chat server: the tokens handed out for it and who is in it.</summary>
internal sealed class ChatRoom(ushort id)
{
    public ushort Id { get; } = id;

    /// <summary>Token -> the name of the character it was given to.</summary>
    public Dictionary<uint, string> Tokens { get; } = new();

    public List<ChatSession> Members { get; } = new();
}

/// <summary>An item lying on the ground (nobody picks it up in the stand-in).</summary>
internal sealed class GroundItem(ushort id, byte map, byte x, byte y, Item item)
{
    public ushort Id { get; } = id;
    public byte Map { get; } = map;
    public byte X { get; } = x;
    public byte Y { get; } = y;
    public Item Item { get; } = item;
}
