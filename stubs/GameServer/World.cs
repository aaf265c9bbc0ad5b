// Part of the game server stand-in (a plain stand-in for the game's server, which cannot be had here).
using Microsoft.Extensions.Logging;
using MUnique.OpenMU.Network.Packets;

namespace GameServer;

/// <summary>All game state and rules of the stand-in. Every public member takes the one lock.</summary>
internal sealed class World
{
    private const int ViewRange = 15;
    private const int MaxCharacters = 5;

    private static readonly CharacterClassNumber[] CreatableClasses =
    [
        CharacterClassNumber.DarkWizard, CharacterClassNumber.DarkKnight, CharacterClassNumber.FairyElf,
        CharacterClassNumber.MagicGladiator, CharacterClassNumber.DarkLord, CharacterClassNumber.Summoner,
        CharacterClassNumber.RageFighter,
    ];

    private readonly object _sync = new();
    private readonly Dictionary<string, Account> _accounts = new(StringComparer.Ordinal);
    private readonly List<ClientSession> _players = new();
    private readonly List<Monster> _monsters =
    [
        new(100, 253, 133, 125, wanders: false),
        new(101, 250, 137, 125, wanders: false),
        new(102, 2, 140, 130, wanders: true),
        new(103, 3, 131, 133, wanders: true),
        new(104, 2, 142, 126, wanders: true),
    ];

    private readonly ILogger _logger;
    private ushort _nextPlayerId = 2000;

    public World(ILogger logger)
    {
        _logger = logger;
        foreach (var m in _monsters)
            m.NextMoveAt = Environment.TickCount64 + Random.Shared.Next(3000, 5001);
    }

    /// <summary>Handles one whole packet of a client; unknown and malformed ones are logged and ignored.</summary>
    public void Handle(ClientSession s, byte[] p)
    {
        lock (_sync)
        {
            switch (p)
            {
                case [0xC1, _, 0xF1, 0x01, ..] when p.Length >= 24: Login(s, p); break;
                case [0xC1, _, 0xF3, 0x00, ..]: CharacterList(s); break;
                case [0xC1, _, 0xF3, 0x01, ..] when p.Length >= 15: CreateCharacter(s, p); break;
                case [0xC1, _, 0xF3, 0x02, ..] when p.Length >= 14: DeleteCharacter(s, p); break;
                case [0xC1, _, 0xF3, 0x03, ..] when p.Length >= 14: EnterGame(s, p); break;
                case [0xC1, _, 0xD4, _, _, var n, ..] when p.Length >= 6 + 2 * n: Walk(s, p); break;
                case [0xC1, _, 0x19, ..] when p.Length >= 7: UseSkill(s, p); break;
                default: Ignore(s, "unknown or malformed packet " + Convert.ToHexString(p)); break;
            }
        }
    }

    /// <summary>Takes the client's character out of the world; the others in range see it go.</summary>
    public void Leave(ClientSession s)
    {
        lock (_sync)
        {
            if (s.Character is not { } c)
                return;
            _players.Remove(s);
            s.Character = null;
            foreach (var other in _players.Where(o => Sees(o.Character!, c.Map, c.X, c.Y)))
                other.Send(Packets.RemoveObjects([s.Id]));
            _logger.LogInformation("{Name} left the game.", c.Name);
        }
    }

    /// <summary>Steps each wandering monster whose time has come to a random tile near its spawn.</summary>
    public void Wander()
    {
        lock (_sync)
        {
            long now = Environment.TickCount64;
            foreach (var m in _monsters.Where(m => m.Wanders && now >= m.NextMoveAt))
            {
                m.NextMoveAt = now + Random.Shared.Next(3000, 5001);
                byte x, y;
                do
                {
                    x = (byte)(m.SpawnX + Random.Shared.Next(-3, 4));
                    y = (byte)(m.SpawnY + Random.Shared.Next(-3, 4));
                }
                while (x == m.X && y == m.Y);

                var (oldX, oldY) = (m.X, m.Y);
                (m.Direction, m.X, m.Y) = (DirectionOf(x - oldX, y - oldY), x, y);
                foreach (var player in _players)
                {
                    bool was = Sees(player.Character!, m.Map, oldX, oldY), isIn = Sees(player.Character!, m.Map, x, y);
                    if (was && isIn)
                        player.Send(Packets.ObjectWalked(m.Id, x, y, m.Direction));
                    else if (isIn)
                        player.Send(Packets.AddMonsters([m]));
                    else if (was)
                        player.Send(Packets.RemoveObjects([m.Id]));
                }
            }
        }
    }

    private void Login(ClientSession s, byte[] p)
    {
        if (s.Character is not null)
        {
            Ignore(s, "login while in the game");
            return;
        }

        string name = Packets.ReadXor3Name(p.AsSpan(4, 10)), password = Packets.ReadXor3Name(p.AsSpan(14, 10));
        byte result = 2;
        if (!string.IsNullOrWhiteSpace(name) && !string.IsNullOrWhiteSpace(password))
        {
            if (!_accounts.TryGetValue(name, out var account))
                _accounts[name] = account = new Account(name, password);
            result = account.Password == password ? (byte)1 : (byte)0;
            if (result == 1)
                s.Account = account;
        }

        _logger.LogInformation("Login of {Account}: result {Result}.", name, result);
        s.Send(Packets.LoginResult(result));
    }

    private void CharacterList(ClientSession s)
    {
        if (s.Account is not { } account)
            Ignore(s, "character list before login");
        else
            s.Send(Packets.CharacterList(account.Characters.OrderBy(c => c.Slot).ToList()));
    }

    private void CreateCharacter(ClientSession s, byte[] p)
    {
        if (s.Account is not { } account)
        {
            Ignore(s, "create character before login");
            return;
        }

        var field = p.AsSpan(4, 10);
        string name = Packets.ReadName(field);
        var cls = (CharacterClassNumber)p[14];
        Character? created = null;
        byte result;
        if (name.Length is < 3 or > 10 || !name.All(char.IsAsciiLetterOrDigit) || !CreatableClasses.Contains(cls) || FindCharacter(name) is not null)
            result = 0;
        else if (account.Characters.Count >= MaxCharacters)
            result = 2;
        else
        {
            byte slot = (byte)Enumerable.Range(0, MaxCharacters).First(i => account.Characters.All(c => c.Slot != i));
            account.Characters.Add(created = Character.Create(name, cls, slot));
            result = 1;
        }

        _logger.LogInformation("Create character {Name} ({Class}) on {Account}: result {Result}.", name, cls, account.Name, result);
        s.Send(Packets.CreateResult(result, field, created));
    }

    private void DeleteCharacter(ClientSession s, byte[] p)
    {
        if (s.Account is not { } account)
        {
            Ignore(s, "delete character before login");
            return;
        }

        string name = Packets.ReadName(p.AsSpan(4, 10));
        var c = account.Characters.Find(c => NameEquals(c.Name, name));
        bool ok = c is not null && !IsInGame(c);
        if (ok)
            account.Characters.Remove(c!);
        _logger.LogInformation("Delete character {Name} on {Account}: {Result}.", name, account.Name, ok ? "done" : "refused");
        s.Send(Packets.DeleteResult(ok ? (byte)1 : (byte)0));
    }

    private void EnterGame(ClientSession s, byte[] p)
    {
        string name = Packets.ReadName(p.AsSpan(4, 10));
        var c = s.Account?.Characters.Find(c => NameEquals(c.Name, name));
        if (s.Character is not null || c is null || IsInGame(c))
        {
            Ignore(s, $"enter game as '{name}': not logged in, no such character, or already in the game");
            return;
        }

        (s.Character, s.Id) = (c, _nextPlayerId++);
        s.Send(Packets.EnterGame(c, s.Id));
        s.Send(Packets.EmptyInventory());
        s.Send(Packets.Skills(c.Skills));
        s.Send(Packets.KeyConfiguration(c.Skills));
        var monsters = _monsters.Where(m => Sees(c, m.Map, m.X, m.Y)).ToList();
        if (monsters.Count > 0)
            s.Send(Packets.AddMonsters(monsters));
        foreach (var other in _players.Where(o => Sees(c, o.Character!.Map, o.Character.X, o.Character.Y)))
        {
            s.Send(Packets.AddPlayer(other.Id, other.Character!));
            other.Send(Packets.AddPlayer(s.Id, c));
        }

        _players.Add(s);
        s.Send(Packets.Fireworks(c.X, c.Y));
        _logger.LogInformation("{Name} entered the game as object {Id} at {X},{Y}.", c.Name, s.Id, c.X, c.Y);
    }

    private void Walk(ClientSession s, byte[] p)
    {
        if (s.Character is not { } c)
        {
            Ignore(s, "walk outside the game");
            return;
        }

        // The facing comes from the last path tile before the target (or the start when there is none).
        byte tx = p[3], ty = p[4], prevX = c.X, prevY = c.Y;
        for (int i = 0; i < p[5]; i++)
        {
            if (p[6 + 2 * i] != tx || p[7 + 2 * i] != ty)
                (prevX, prevY) = (p[6 + 2 * i], p[7 + 2 * i]);
        }

        if (prevX != tx || prevY != ty)
            c.Direction = DirectionOf(tx - prevX, ty - prevY);
        var (oldX, oldY) = (c.X, c.Y);
        (c.X, c.Y) = (tx, ty);

        var gone = new List<ushort>();
        foreach (var other in _players.Where(o => o != s))
        {
            var oc = other.Character!;
            bool was = Sees(oc, c.Map, oldX, oldY), now = Sees(oc, c.Map, tx, ty);
            if (was && now)
                other.Send(Packets.ObjectWalked(s.Id, tx, ty, c.Direction));
            else if (now)
            {
                other.Send(Packets.AddPlayer(s.Id, c));
                s.Send(Packets.AddPlayer(other.Id, oc));
            }
            else if (was)
            {
                other.Send(Packets.RemoveObjects([s.Id]));
                gone.Add(other.Id);
            }
        }

        var came = _monsters.Where(m => !InRange(c.Map, oldX, oldY, m.Map, m.X, m.Y) && Sees(c, m.Map, m.X, m.Y)).ToList();
        gone.AddRange(_monsters.Where(m => InRange(c.Map, oldX, oldY, m.Map, m.X, m.Y) && !Sees(c, m.Map, m.X, m.Y)).Select(m => m.Id));
        if (came.Count > 0)
            s.Send(Packets.AddMonsters(came));
        foreach (var chunk in gone.Chunk(100))
            s.Send(Packets.RemoveObjects(chunk));
    }

    private void UseSkill(ClientSession s, byte[] p)
    {
        if (s.Character is not { } c)
        {
            Ignore(s, "skill use outside the game");
            return;
        }

        ushort skill = Packets.ReadUInt16(p, 3), target = Packets.ReadUInt16(p, 5);
        SendToRange(c, Packets.SkillAnimation(skill, s.Id, target));

        // A buff skill puts its effect on the target (or the caster) for a while.
        if (BuffEffects.TryGetValue(skill, out byte effect))
        {
            ushort holder = target != 0 ? target : s.Id;
            SendToRange(c, Packets.BuffStatus(true, holder, effect));
            _ = Task.Delay(BuffDuration).ContinueWith(_ =>
            {
                lock (_sync)
                    SendToRange(c, Packets.BuffStatus(false, holder, effect));
            });
        }
    }

    /// <summary>Buff skills and the effect number each puts on its holder.</summary>
    private static readonly Dictionary<ushort, byte> BuffEffects = new() { [16] = 8, [27] = 2, [28] = 1, [218] = 81, [266] = 82 };

    private static readonly TimeSpan BuffDuration = TimeSpan.FromSeconds(10);

    /// <summary>Sends a packet to every player who sees the character, itself included.</summary>
    private void SendToRange(Character c, byte[] packet)
    {
        foreach (var player in _players.Where(o => Sees(o.Character!, c.Map, c.X, c.Y)))
            player.Send(packet);
    }

    private void Ignore(ClientSession s, string what) => _logger.LogWarning("Ignored from {Client}: {What}.", s, what);

    private Character? FindCharacter(string name) =>
        _accounts.Values.SelectMany(a => a.Characters).FirstOrDefault(c => NameEquals(c.Name, name));

    private bool IsInGame(Character c) => _players.Any(p => p.Character == c);

    private static bool NameEquals(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether the viewer sees a tile: same map and at most 15 tiles away in x and in y.</summary>
    private static bool Sees(Character viewer, byte map, int x, int y) => InRange(viewer.Map, viewer.X, viewer.Y, map, x, y);

    private static bool InRange(byte map1, int x1, int y1, byte map2, int x2, int y2) =>
        map1 == map2 && Math.Max(Math.Abs(x1 - x2), Math.Abs(y1 - y2)) <= ViewRange;

    /// <summary>The client's compass numbering: 0 faces -y (West), each next number turns 45° (2 = +x, 4 = +y, 6 = -x).</summary>
    private static byte DirectionOf(int dx, int dy)
    {
        int octant = (int)Math.Round(Math.Atan2(dx, -dy) / (Math.PI / 4));
        return (byte)(((octant % 8) + 8) % 8);
    }
}

