// Part of the game server stand-in (a plain stand-in for the game's server, which cannot be had here).
using Microsoft.Extensions.Logging;
using System.Text;
using MUnique.OpenMU.Network.Packets;
using MUnique.OpenMU.Network.Packets.ServerToClient;

namespace GameServer;

/// <summary>All game state and rules of the stand-in. Every public member takes the one lock.</summary>
internal sealed partial class World
{
    private const int ViewRange = 15;
    private const int MaxCharacters = 5;
    private const int MaxLetters = 50;
    private const int MaxLetterLength = 1000;
    private const int MaxChatMessageLength = 60;
    private const byte Online = 0, Offline = 0xFF;
    private const byte MiniGameGoalX = 130, MiniGameGoalY = 120;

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
        new(100, MerchantType, 133, 125, wanders: false),
        new(101, VaultKeeperType, 137, 125, wanders: false),
        new(102, 2, 140, 130, wanders: true),
        new(103, 3, 131, 133, wanders: true),
        new(104, 2, 142, 126, wanders: true),
    ];

    private readonly Dictionary<ushort, ChatRoom> _chatRooms = new();
    /// <summary>
    /// Every created character joins this one fixed guild. In the game, characters start without a
    /// guild, and guilds are founded by players.
    /// </summary>
    private readonly Guild _guild = Guild.CreateLorencia();
    private readonly ILogger _logger;
    private readonly string _chatHost;
    private ushort _nextPlayerId = 2000;
    private ushort _nextChatRoomId = 1;

    /// <param name="chatHost">The host of the chat listener, told to clients in "chat room opened".</param>
    public World(ILogger logger, string chatHost = "127.0.0.1")
    {
        _logger = logger;
        _chatHost = chatHost;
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
                case [0xC1, _, 0xF1, 0x02, ..] when p.Length >= 5: Logout(s, p); break;
                case [0xC1, _, 0xF3, 0x00, ..]: CharacterList(s); break;
                case [0xC1, _, 0xF3, 0x01, ..] when p.Length >= 15: CreateCharacter(s, p); break;
                case [0xC1, _, 0xF3, 0x02, ..] when p.Length >= 14: DeleteCharacter(s, p); break;
                case [0xC1, _, 0xF3, 0x03, ..] when p.Length >= 14: EnterGame(s, p); break;
                case [0xC1, _, 0xD4, _, _, var n, ..] when p.Length >= 6 + 2 * n: Walk(s, p); break;
                case [0xC1, _, 0x19, ..] when p.Length >= 7: UseSkill(s, p); break;
                case [0xC1, _, 0x11, ..] when p.Length >= 6: Hit(s, p); break;
                case [0xC1, _, 0xF3, 0x30, ..] when p.Length >= 34: SaveKeyConfiguration(s, p); break;
                case [0xC1, _, 0xC1, ..] when p.Length >= 13: AddFriend(s, p); break;
                case [0xC1, _, 0xC3, ..] when p.Length >= 13: DeleteFriend(s, p); break;
                case [0xC2, _, _, 0xC5, ..] when p.Length >= 52: SendLetter(s, p); break;
                case [0xC1, _, 0xC7, ..] when p.Length >= 5: ReadLetter(s, p); break;
                case [0xC1, _, 0xC8, ..] when p.Length >= 5: DeleteLetter(s, p); break;
                case [0xC1, _, 0xC9, ..] when p.Length >= 4: SetOnlineState(s, p); break;
                case [0xC1, _, 0xCA, ..] when p.Length >= 13: OpenChatRoom(s, p); break;
                case [0xC1, _, 0xCB, ..] when p.Length >= 19: InviteToChatRoom(s, p); break;
                case [0xC1, _, 0x52, ..] when p.Length >= 7: GuildInfo(s, p); break;
                case [0xC1, _, 0x51, ..]: GuildMemberList(s); break;
                case [0xC1, _, 0x53, ..] when p.Length >= 33: KickGuildMember(s, p); break;
                case [0xC1, _, 0x24, ..] when p.Length >= 7: MoveItem(s, p); break;
                case [0xC1, _, 0x30, ..] when p.Length >= 5: TalkToNpc(s, p); break;
                case [0xC1, _, 0x32, ..] when p.Length >= 4: BuyFromMerchant(s, p); break;
                case [0xC1, _, 0x33, ..] when p.Length >= 4: SellToMerchant(s, p); break;
                case [0xC1, _, 0x34, ..] when p.Length >= 4: Repair(s, p); break;
                case [0xC1, _, 0x3F, 0x01, ..] when p.Length >= 9: SetShopPrice(s, p); break;
                case [0xC1, _, 0x3F, 0x02, ..] when p.Length >= 40: OpenShop(s, p); break;
                case [0xC1, _, 0x3F, 0x03, ..]: CloseShop(s); break;
                case [0xC1, _, 0x3F, 0x05, ..] when p.Length >= 6: ShopList(s, p); break;
                case [0xC1, _, 0x3F, 0x06, ..] when p.Length >= 7: BuyFromPlayer(s, p); break;
                case [0xC1, _, 0x8E, 0x02, ..] when p.Length >= 6: Warp(s, p); break;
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
            s.AppearsOffline = false;
            s.TalkingTo = null;
            c.ShopTitle = null; // the others see the owner go anyway
            foreach (var other in _players.Where(o => Sees(o.Character!, c.Map, c.X, c.Y)))
                other.Send(Packets.RemoveObjects([s.Id]));
            TellFriendsOf(c, Offline);
            _logger.LogInformation("{Name} left the game.", c.Name);
        }
    }

    /// <summary>Steps each wandering monster whose time has come to a random tile near its spawn.</summary>
    public void Wander()
    {
        lock (_sync)
        {
            long now = Environment.TickCount64;
            // Monsters step to any tile within 3 of their spawn, with no check that the tile is
            // walkable. In the game, monsters only move over walkable ground.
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

    /// <summary>
    /// Logout of type 1 (back to the character select): the character leaves the world, the
    /// account stays logged in and may ask for its list and enter again.
    /// </summary>
    private void Logout(ClientSession s, byte[] p)
    {
        if (p[4] != 1 || s.Character is null)
            Ignore(s, $"logout of type {p[4]}: only type 1 in the game is handled");
        else
            Leave(s);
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
            JoinGuild(created);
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
        {
            account.Characters.Remove(c!);
            c!.Guild?.Members.Remove(c);
        }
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
        s.Send(Packets.Inventory(c.Inventory));
        s.Send(Packets.Skills(c.Skills));
        s.Send(c.KeyConfiguration is { } keys ? Packets.KeyConfiguration(keys) : Packets.DefaultKeyConfiguration(c.Skills));
        s.Send(Packets.FriendList(c.Friends.Select(f => (f, ServerIdOf(f))).ToList()));
        foreach (var letter in c.Letters)
            s.Send(Packets.LetterHeader(letter, isNew: false));
        s.Send(Packets.PlayerGuild(s.Id, c.Guild, c.GuildRole));
        ShowSurroundings(s, c);

        _players.Add(s);
        TellFriendsOf(c, Online);
        s.Send(Packets.Fireworks(c.X, c.Y));
        _logger.LogInformation("{Name} entered the game as object {Id} at {X},{Y}.", c.Name, s.Id, c.X, c.Y);
    }

    /// <summary>Sends the character what is in view at its place, and the other players there the character.</summary>
    private void ShowSurroundings(ClientSession s, Character c)
    {
        var monsters = _monsters.Where(m => Sees(c, m.Map, m.X, m.Y)).ToList();
        if (monsters.Count > 0)
            s.Send(Packets.AddMonsters(monsters));
        var groundItems = _groundItems.Where(g => Sees(c, g.Map, g.X, g.Y)).ToList();
        if (groundItems.Count > 0)
            s.Send(Packets.DroppedItems(groundItems));
        foreach (var other in _players.Where(o => o != s && Sees(c, o.Character!.Map, o.Character.X, o.Character.Y)))
        {
            s.Send(Packets.AddPlayer(other.Id, other.Character!));
            s.Send(Packets.PlayerGuild(other.Id, other.Character!.Guild, other.Character.GuildRole));
            if (other.Character.ShopTitle is { } title)
                s.Send(Packets.ShopOpened(other.Id, title));
            other.Send(Packets.AddPlayer(s.Id, c));
            other.Send(Packets.PlayerGuild(s.Id, c.Guild, c.GuildRole));
            if (c.ShopTitle is { } ownTitle)
                other.Send(Packets.ShopOpened(s.Id, ownTitle));
        }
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
                other.Send(Packets.PlayerGuild(s.Id, c.Guild, c.GuildRole));
                if (c.ShopTitle is { } title)
                    other.Send(Packets.ShopOpened(s.Id, title));
                s.Send(Packets.AddPlayer(other.Id, oc));
                s.Send(Packets.PlayerGuild(other.Id, oc.Guild, oc.GuildRole));
                if (oc.ShopTitle is { } otherTitle)
                    s.Send(Packets.ShopOpened(other.Id, otherTitle));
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
        var cameItems = _groundItems.Where(g => !InRange(c.Map, oldX, oldY, g.Map, g.X, g.Y) && Sees(c, g.Map, g.X, g.Y)).ToList();
        gone.AddRange(_groundItems.Where(g => InRange(c.Map, oldX, oldY, g.Map, g.X, g.Y) && !Sees(c, g.Map, g.X, g.Y)).Select(g => g.Id));
        if (cameItems.Count > 0)
            s.Send(Packets.DroppedItems(cameItems));
        foreach (var chunk in gone.Chunk(100))
            s.Send(Packets.RemoveObjects(chunk));

        if (c.Map == 0 && tx == MiniGameGoalX && ty == MiniGameGoalY)
            FinishMiniGame(s);
    }

    private void UseSkill(ClientSession s, byte[] p)
    {
        if (s.Character is not { } c)
        {
            Ignore(s, "skill use outside the game");
            return;
        }

        ushort skill = Packets.ReadUInt16(p, 3), target = Packets.ReadUInt16(p, 5);
        if (skill == Nova)
        {
            _ = ChargeNovaAsync(c, s.Id, target);
            return;
        }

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

    /// <summary>Nova charges first: everyone in range sees its stages rise, then its release.</summary>
    private async Task ChargeNovaAsync(Character c, ushort caster, ushort target)
    {
        for (byte stage = 1; stage <= NovaStages; stage++)
        {
            await Task.Delay(NovaStageDelay);
            lock (_sync)
                SendToRange(c, Packets.NovaStage(caster, stage));
        }

        lock (_sync)
            SendToRange(c, Packets.SkillAnimation(Nova, caster, target));
    }

    /// <summary>
    /// A hit on a monster in view: everyone in range sees the attack (with the action the client chose) and the
    /// health the monster has left; at none it leaves, and comes back on its spawn tile a while later.
    /// </summary>
    private void Hit(ClientSession s, byte[] p)
    {
        ushort target = Packets.ReadUInt16(p, 3);
        if (s.Character is not { } c || _monsters.Find(m => m.Id == target) is not { Type: not (MerchantType or VaultKeeperType) } m || !Sees(c, m.Map, m.X, m.Y))
        {
            Ignore(s, $"hit on {target}: outside the game, no monster, or out of view");
            return;
        }

        // Damage is a fixed 10 plus half the strength, and a kill gives nothing. In the game,
        // killing a monster grants experience.
        m.Health = (byte)Math.Max(0, m.Health - (10 + c.Strength / 2));
        SendToRange(c, Packets.AttackAnimation(s.Id, p[5], target));
        SendToRange(c, Packets.ObjectHit(target, m.Health));
        _logger.LogInformation("{Name} hits monster {Id}: {Health}% health left.", c.Name, target, m.Health);
        if (m.Health > 0)
            return;

        _monsters.Remove(m);
        SendToViewers(m.Map, m.X, m.Y, Packets.RemoveObjects([m.Id]));
        _ = Task.Delay(MonsterRespawn).ContinueWith(_ =>
        {
            lock (_sync)
            {
                (m.Health, m.X, m.Y) = (Monster.MaxHealth, m.SpawnX, m.SpawnY);
                _monsters.Add(m);
                SendToViewers(m.Map, m.X, m.Y, Packets.AddMonsters([m]));
            }
        });
    }

    private void SaveKeyConfiguration(ClientSession s, byte[] p)
    {
        if (s.Character is not { } c)
        {
            Ignore(s, "key configuration outside the game");
            return;
        }

        c.KeyConfiguration = p.AsSpan(4, 30).ToArray();
        _logger.LogInformation("{Name} saved a key configuration.", c.Name);
    }

    // ---- Messenger ----

    private void AddFriend(ClientSession s, byte[] p)
    {
        if (s.Character is not { } c)
        {
            Ignore(s, "add friend outside the game");
            return;
        }

        string name = Packets.ReadName(p.AsSpan(3, 10));
        var friend = FindCharacter(name);
        byte result;
        if (friend is null)
            result = 0;
        else if (friend == c)
            result = 3;
        else if (c.Friends.Any(f => NameEquals(f, friend.Name)))
            result = 2;
        else
        {
            c.Friends.Add(friend.Name);
            result = 1;
        }

        _logger.LogInformation("{Name} adds friend {Friend}: result {Result}.", c.Name, name, result);
        s.Send(Packets.AddFriendResult(result, friend?.Name ?? name, friend is null ? Offline : ServerIdOf(friend.Name)));
    }

    private void DeleteFriend(ClientSession s, byte[] p)
    {
        if (s.Character is not { } c)
        {
            Ignore(s, "delete friend outside the game");
            return;
        }

        string name = Packets.ReadName(p.AsSpan(3, 10));
        int removed = c.Friends.RemoveAll(f => NameEquals(f, name));
        _logger.LogInformation("{Name} deletes friend {Friend}: {Result}.", c.Name, name, removed > 0 ? "done" : "not a friend");
        s.Send(Packets.DeleteFriendResult(removed > 0 ? (byte)1 : (byte)0, name));
    }

    private void SendLetter(ClientSession s, byte[] p)
    {
        if (s.Character is not { } c)
        {
            Ignore(s, "letter outside the game");
            return;
        }

        uint letterId = Packets.ReadUInt32(p, 4);
        string receiverName = Packets.ReadName(p.AsSpan(8, 10));
        string subject = Packets.ReadName(p.AsSpan(18, 32));
        int n = Packets.ReadUInt16(p, 50);
        if (n > MaxLetterLength || p.Length < 52 + n)
        {
            Ignore(s, $"letter with message length {n} in a packet of {p.Length} bytes");
            return;
        }

        var receiver = FindCharacter(receiverName);
        byte result = receiver is null ? (byte)0 : receiver.Letters.Count >= MaxLetters ? (byte)2 : (byte)1;
        _logger.LogInformation("{Name} sends letter {Id} to {Receiver}: result {Result}.", c.Name, letterId, receiverName, result);
        s.Send(Packets.LetterSendResult(result, letterId));
        if (result != 1)
            return;

        var letter = new Letter
        {
            Index = receiver!.NextLetterIndex++,
            Sender = c.Name,
            Timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture),
            Subject = subject,
            Text = Encoding.UTF8.GetString(p, 52, n),
        };
        receiver.Letters.Add(letter);
        SessionOf(receiver.Name)?.Send(Packets.LetterHeader(letter, isNew: true));
    }

    private void ReadLetter(ClientSession s, byte[] p)
    {
        ushort index = Packets.ReadUInt16(p, 3);
        if (s.Character?.Letters.Find(l => l.Index == index) is not { } letter)
        {
            Ignore(s, $"read letter {index}: outside the game or no such letter");
            return;
        }

        letter.Read = true;
        s.Send(Packets.LetterText(letter));
    }

    private void DeleteLetter(ClientSession s, byte[] p)
    {
        if (s.Character is not { } c)
        {
            Ignore(s, "delete letter outside the game");
            return;
        }

        ushort index = Packets.ReadUInt16(p, 3);
        bool ok = c.Letters.RemoveAll(l => l.Index == index) > 0;
        s.Send(Packets.DeleteLetterResult(ok ? (byte)1 : (byte)0, index));
    }

    private void SetOnlineState(ClientSession s, byte[] p)
    {
        if (s.Character is not { } c || p[3] > 1)
        {
            Ignore(s, $"online state {p[3]}: outside the game or not 0/1");
            return;
        }

        s.AppearsOffline = p[3] == 0;
        _logger.LogInformation("{Name} sets itself {State}.", c.Name, s.AppearsOffline ? "offline" : "online");
        TellFriendsOf(c, ServerIdOf(c.Name));
    }

    private void OpenChatRoom(ClientSession s, byte[] p)
    {
        if (s.Character is not { } c)
        {
            Ignore(s, "open chat room outside the game");
            return;
        }

        string name = Packets.ReadName(p.AsSpan(3, 10));
        var friend = SessionOf(name);
        if (friend is null || friend == s || friend.AppearsOffline)
        {
            _logger.LogInformation("{Name} opens a chat room with {Friend}: offline.", c.Name, name);
            s.Send(Packets.ChatRoomOpened(0, "", 0, 0, name));
            return;
        }

        var fc = friend.Character!;
        var room = NewChatRoom();
        _logger.LogInformation("{Name} opens chat room {Room} with {Friend}.", c.Name, room.Id, fc.Name);
        s.Send(Packets.ChatRoomOpened(1, _chatHost, room.Id, IssueToken(room, c.Name), fc.Name));
        friend.Send(Packets.ChatRoomOpened(1, _chatHost, room.Id, IssueToken(room, fc.Name), c.Name));
    }

    private void InviteToChatRoom(ClientSession s, byte[] p)
    {
        if (s.Character is not { } c)
        {
            Ignore(s, "chat invitation outside the game");
            return;
        }

        string name = Packets.ReadName(p.AsSpan(3, 10));
        ushort roomId = Packets.ReadUInt16(p, 13);
        uint requestId = Packets.ReadUInt32(p, 15);
        var invitee = SessionOf(name);
        bool ok = _chatRooms.TryGetValue(roomId, out var room) && room.Tokens.Values.Any(n => NameEquals(n, c.Name))
            && invitee is not null && invitee != s && !invitee.AppearsOffline;
        _logger.LogInformation("{Name} invites {Invitee} to chat room {Room}: {Result}.", c.Name, name, roomId, ok ? "ok" : "failed");
        s.Send(Packets.ChatInvitationResult(ok ? (byte)1 : (byte)0, requestId));
        if (ok)
            invitee!.Send(Packets.ChatRoomOpened(1, _chatHost, roomId, IssueToken(room!, invitee.Character!.Name), c.Name));
    }

    private ChatRoom NewChatRoom()
    {
        while (_nextChatRoomId == 0 || _chatRooms.ContainsKey(_nextChatRoomId))
            _nextChatRoomId++;
        var room = new ChatRoom(_nextChatRoomId++);
        _chatRooms.Add(room.Id, room);
        return room;
    }

    private static uint IssueToken(ChatRoom room, string characterName)
    {
        uint token;
        do
            token = (uint)Random.Shared.NextInt64(1, uint.MaxValue);
        while (room.Tokens.ContainsKey(token));
        room.Tokens[token] = characterName;
        return token;
    }

    /// <summary>The state friends see: online only while in the game and not set offline.</summary>
    private byte ServerIdOf(string name) => SessionOf(name) is { AppearsOffline: false } ? Online : Offline;

    /// <summary>Tells everyone in the game who has the character as a friend its online state.</summary>
    private void TellFriendsOf(Character c, byte serverId)
    {
        var packet = Packets.FriendOnlineState(c.Name, serverId);
        foreach (var player in _players.Where(o => o.Character!.Friends.Any(f => NameEquals(f, c.Name))))
            player.Send(packet);
    }

    private ClientSession? SessionOf(string name) => _players.Find(o => NameEquals(o.Character!.Name, name));

    // ---- Chat server ----

    /// <summary>Handles one whole packet of a chat client; unknown and malformed ones are logged and ignored.</summary>
    public void HandleChat(ChatSession cs, byte[] p)
    {
        lock (_sync)
        {
            if (cs.IsClosing)
                return;
            switch (p)
            {
                case [0xC1, _, 0x00, ..] when p.Length >= 16: ChatAuthenticate(cs, p); break;
                case [0xC1, _, 0x04, _, var n, ..] when n <= MaxChatMessageLength && p.Length >= 5 + n: ChatMessage(cs, p, n); break;
                case [0xC1, _, 0x01, ..]: ChatLeave(cs); break;
                case [0xC1, _, 0x05, ..]: break; // keep-alive
                default: IgnoreChat(cs, "unknown or malformed packet " + Convert.ToHexString(p)); break;
            }
        }
    }

    /// <summary>Takes a gone chat client out of its room.</summary>
    public void LeaveChat(ChatSession cs)
    {
        lock (_sync)
            RemoveFromChatRoom(cs);
    }

    private void ChatAuthenticate(ChatSession cs, byte[] p)
    {
        if (cs.Room is not null)
        {
            IgnoreChat(cs, "second authentication");
            return;
        }

        ushort roomId = (ushort)(p[4] | (p[5] << 8)); // low byte first
        var field = p.AsSpan(6, 10).ToArray();
        Packets.Xor3(field);
        string tokenText = Packets.ReadName(field);
        if (!_chatRooms.TryGetValue(roomId, out var room)
            || !uint.TryParse(tokenText, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out uint token)
            || !room.Tokens.TryGetValue(token, out var name))
        {
            _logger.LogWarning("Chat client {Client} gave a wrong token '{Token}' for room {Room}; closing it.", cs, tokenText, roomId);
            cs.Close();
            return;
        }

        byte index = 0;
        while (room.Members.Any(m => m.Index == index))
            index++;
        (cs.Room, cs.Index, cs.Name) = (room, index, name);
        foreach (var other in room.Members)
            other.Send(Packets.ChatMemberChanged(left: false, index, name));
        room.Members.Add(cs);
        cs.Send(Packets.ChatMemberList(room.Members.OrderBy(m => m.Index).ToList()));
        _logger.LogInformation("{Name} joined chat room {Room} as member {Index}.", name, room.Id, index);
    }

    private void ChatMessage(ChatSession cs, byte[] p, int n)
    {
        if (cs.Room is not { } room)
        {
            IgnoreChat(cs, "message before authentication");
            return;
        }

        var packet = Packets.ChatMessage(cs.Index, p.AsSpan(5, n));
        foreach (var member in room.Members)
            member.Send(packet);
    }

    private void ChatLeave(ChatSession cs)
    {
        RemoveFromChatRoom(cs);
        cs.Close();
    }

    private void RemoveFromChatRoom(ChatSession cs)
    {
        if (cs.Room is not { } room)
            return;
        room.Members.Remove(cs);
        cs.Room = null;
        foreach (var other in room.Members)
            other.Send(Packets.ChatMemberChanged(left: true, cs.Index, cs.Name));
        _logger.LogInformation("{Name} left chat room {Room}.", cs.Name, room.Id);
        if (room.Members.Count == 0)
        {
            _chatRooms.Remove(room.Id);
            _logger.LogInformation("Chat room {Room} is empty and dropped.", room.Id);
        }
    }

    private void IgnoreChat(ChatSession cs, string what) => _logger.LogWarning("Ignored from {Client}: {What}.", cs, what);

    // ---- Guild ----

    /// <summary>A new character joins the guild; the first one (or the first after it emptied) becomes its master.</summary>
    private void JoinGuild(Character c)
    {
        c.GuildRole = _guild.Members.Count == 0 ? GuildMemberRole.GuildMaster : GuildMemberRole.Member;
        c.Guild = _guild;
        _guild.Members.Add(c);
    }

    private void GuildInfo(ClientSession s, byte[] p)
    {
        uint id = Packets.ReadUInt32(p, 3);
        if (s.Character is null || id != _guild.Id)
        {
            Ignore(s, $"guild info {id}: outside the game or no such guild");
            return;
        }

        s.Send(Packets.GuildInfo(_guild));
    }

    private void GuildMemberList(ClientSession s)
    {
        if (s.Character is not { } c)
        {
            Ignore(s, "guild member list outside the game");
            return;
        }

        var members = c.Guild?.Members.Select(m => (m.Name, IsInGame(m) ? Online : Offline, m.GuildRole)).ToList() ?? [];
        s.Send(Packets.GuildMemberList(c.Guild, members));
    }

    private void KickGuildMember(ClientSession s, byte[] p)
    {
        if (s.Character is not { } c)
        {
            Ignore(s, "guild kick outside the game");
            return;
        }

        string name = Packets.ReadName(p.AsSpan(3, 10));
        var removed = new List<Character>();
        byte result;
        if (c.Guild is not { } g)
            result = 0;
        else if (NameEquals(name, c.Name))
        {
            // Own name: a member leaves; the master disbands the guild.
            removed.AddRange(c.GuildRole == GuildMemberRole.GuildMaster ? g.Members : [c]);
            result = 2;
        }
        else if (c.GuildRole != GuildMemberRole.GuildMaster)
            result = 0;
        else if (g.Members.Find(m => NameEquals(m.Name, name)) is { } member)
        {
            removed.Add(member);
            result = 1;
        }
        else
            result = 3;

        _logger.LogInformation("{Name} kicks {Member} from the guild: result {Result}.", c.Name, name, result);
        s.Send(Packets.KickResult(result));
        foreach (var m in removed)
        {
            m.Guild!.Members.Remove(m);
            (m.Guild, m.GuildRole) = (null, GuildMemberRole.Undefined);
            if (_players.Find(o => o.Character == m) is { } session)
                SendToRange(m, Packets.PlayerGuild(session.Id, null, GuildMemberRole.Undefined));
        }
    }

    // ---- Mini-game ----

    /// <summary>The player finished a round: every player in the game gets a made-up score; he sees the top 10 and his rank.</summary>
    private void FinishMiniGame(ClientSession s)
    {
        var rows = _players
            .Select(o => (Session: o, Score: (uint)(100 * (1 + o.Character!.Level) + Random.Shared.Next(100))))
            .OrderByDescending(r => r.Score)
            .ToList();
        int rank = rows.FindIndex(r => r.Session == s) + 1;
        var top = rows.Take(10).Select(r => (r.Session.Character!.Name, r.Score, r.Score * 10, r.Score * 5)).ToList();
        _logger.LogInformation("{Name} finished the mini-game at rank {Rank}.", s.Character!.Name, rank);
        s.Send(Packets.EventScore((byte)Math.Min(rank, 255), top));
    }

    /// <summary>
    /// Buff and debuff skills and the effect number each puts on its holder: the soul barrier, greater damage and
    /// defense, invisibility, the Summoner's sleep, blind, weakness and enervation, the dots of her summons,
    /// berserker and the Rage Fighter's three buffs.
    /// </summary>
    private static readonly Dictionary<ushort, byte> BuffEffects = new()
    {
        [16] = 8, [27] = 2, [28] = 1, [70] = 18, [226] = 55, [220] = 56, [221] = 57, [227] = 58, [223] = 85, [224] = 86,
        [218] = 81, [266] = 82, [267] = 83, [268] = 84,
    };

    /// <summary>
    /// Every buff ends after the same 10 seconds. In the game, a buff's duration depends on the
    /// skill and on the caster's stats.
    /// </summary>
    private static readonly TimeSpan BuffDuration = TimeSpan.FromSeconds(10);

    private const ushort Nova = 40;
    private const byte NovaStages = 12;
    private static readonly TimeSpan NovaStageDelay = TimeSpan.FromMilliseconds(150);
    private static readonly TimeSpan MonsterRespawn = TimeSpan.FromSeconds(5);

    /// <summary>Sends a packet to every player who sees the character, itself included.</summary>
    private void SendToRange(Character c, byte[] packet) => SendToViewers(c.Map, c.X, c.Y, packet);

    /// <summary>Sends a packet to every player who sees the tile.</summary>
    private void SendToViewers(byte map, int x, int y, byte[] packet)
    {
        foreach (var player in _players.Where(o => Sees(o.Character!, map, x, y)))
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

