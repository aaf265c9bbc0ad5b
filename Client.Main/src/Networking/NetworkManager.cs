/*
 * Owns the game server connection and decodes each incoming packet by its code and sub-code. The
 * decoded data goes into the hero's CharacterState, the friend, guild and buff managers, the
 * concurrent dictionaries of what is in view, and events. ConnectAsync builds the pipeline:
 * outgoing bytes are encrypted on their way out, and each received packet reaches HandlePacket as
 * a new byte array, just as injected diagnostic packets do. Entering the game or warping clears
 * the in-view dictionaries; spawn, walk and remove packets then keep them current, each updating
 * the dictionary before raising its event. Multi-byte numbers are read high byte first unless
 * noted.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using Client.Main.Core.Client;
using Client.Main.Networking.Services;
using Microsoft.Extensions.Logging;
using MUnique.OpenMU.Network;
using MUnique.OpenMU.Network.Packets;
using MUnique.OpenMU.Network.SimpleModulus;
using MUnique.OpenMU.Network.Xor;
using Pipelines.Sockets.Unofficial;

namespace Client.Main.Networking
{
    /// <summary>A monster or NPC the server puts into view.</summary>
    public readonly record struct ObjectSpawn(ushort Id, ushort Type, byte X, byte Y, byte TargetX, byte TargetY, byte Direction);

    /// <summary>Another player the server puts into view.</summary>
    public readonly record struct PlayerSpawn(ushort Id, byte X, byte Y, byte TargetX, byte TargetY, byte Direction,
        string Name, CharacterClassNumber Class, byte[] Appearance);

    /// <summary>An item lying on a tile: its ground id and its 12 item bytes.</summary>
    public readonly record struct ItemDrop(ushort Id, byte X, byte Y, byte[] Item);

    /// <summary>
    /// The game connection: connects to the server named in the settings, keeps the hero's state,
    /// sends through <see cref="CharacterService"/>, and reads every packet the server sends (or a
    /// diagnostics run injects) into the state and the events the scenes listen to. Events are
    /// raised on the network thread.
    /// </summary>
    public sealed class NetworkManager : IAsyncDisposable
    {
        private readonly ILoggerFactory _loggerFactory;
        private readonly ILogger _logger;
        /// <summary>
        /// The single hero state that the handlers fill; GetCharacterState hands out this same
        /// instance.
        /// </summary>
        private readonly CharacterState _state = new();
        private readonly CharacterService _service;
        private readonly FriendManager _friends;
        private readonly BuffManager _buffs = new();
        private readonly GuildManager _guilds;
        private SocketConnection _socket;
        private IConnection _connection;

        public NetworkManager(ILoggerFactory loggerFactory)
        {
            _loggerFactory = loggerFactory;
            _logger = loggerFactory.CreateLogger<NetworkManager>();
            // The service gets a delegate rather than the connection, so it always sends on the
            // current one: null before ConnectAsync succeeds, then whatever connection was made
            // after construction.
            _service = new CharacterService(() => _connection, loggerFactory);
            _friends = new FriendManager(loggerFactory);
            _guilds = new GuildManager(loggerFactory);
        }

        /// <summary>
        /// False before any connect, after a failed one, and once the connection reports itself
        /// closed.
        /// </summary>
        public bool IsConnected => _connection?.Connected == true;

        /// <summary>The monsters and NPCs in view, by id, as last reported (so a scene that starts late sees them too).</summary>
        public ConcurrentDictionary<ushort, ObjectSpawn> ObjectsInView { get; } = new();

        /// <summary>The other players in view, by id.</summary>
        public ConcurrentDictionary<ushort, PlayerSpawn> PlayersInView { get; } = new();

        /// <summary>The items on the ground in view, by id.</summary>
        public ConcurrentDictionary<ushort, ItemDrop> ItemsOnGround { get; } = new();

        /// <summary>The account's characters from the last character list.</summary>
        public List<(string Name, CharacterClassNumber Class, ushort Level, byte[] Appearance)> Characters { get; } = new();

        public event Action<byte> LoginResult;
        public event Action CharacterListReceived;
        public event Action<byte, string> CharacterCreated;
        public event Action<byte> CharacterDeleted;
        public event Action EnteredGame;

        /// <summary>A warp put the hero on another map (map, x, y); what was in view there is gone.</summary>
        public event Action<byte, byte, byte> MapChanged;
        public event Action Disconnected;
        public event Action<IReadOnlyList<ObjectSpawn>> ObjectsAdded;
        public event Action<PlayerSpawn> PlayerAdded;
        public event Action<IReadOnlyList<ushort>> ObjectsRemoved;
        public event Action<IReadOnlyList<ItemDrop>> ItemsDropped;
        public event Action<ushort, byte, byte, byte> ObjectWalked;
        public event Action<ushort, ushort, ushort> SkillAnimation;
        public event Action<ushort, byte, ushort> AttackAnimation;
        /// <summary>New fireworks wait in <see cref="PendingFireworks"/>.</summary>
        public event Action Fireworks;

        /// <summary>
        /// Fireworks the server set off (tile and kind) that no world has shown yet: those of the
        /// enter-game answer come before the game scene's world is ready, which shows them then.
        /// </summary>
        public ConcurrentQueue<(byte X, byte Y, byte Kind)> PendingFireworks { get; } = new();

        /// <summary>A player's worn items changed: its id and its new appearance (the class, a zero, the item bytes).</summary>
        public event Action<ushort, byte[]> AppearanceChanged;

        /// <summary>A walker was hit: its id and the share of its health left (0 to 1).</summary>
        public event Action<ushort, float> ObjectHit;
        public event Action<ushort, byte> NovaStage;

        /// <summary>An NPC answered a talk: its id and kind (0 merchant, 1 vault keeper).</summary>
        public event Action<ushort, byte> NpcDialog;

        /// <summary>The items of another player's shop: owner id, owner name, title, items.</summary>
        public event Action<ushort, string, string, IReadOnlyList<(byte Slot, byte[] Content, uint Price)>> PlayerShopListReceived;

        /// <summary>The answer to a purchase from a player's shop: owner id, success.</summary>
        public event Action<ushort, bool> PlayerShopPurchaseResult;

        /// <summary>A player near the hero opened (title) or closed (null) a shop.</summary>
        public event Action<ushort, string> PlayerShopChanged;

        /// <summary>The open shops of players in view: owner id → title.</summary>
        public ConcurrentDictionary<ushort, string> PlayerShopsInView { get; } = new();

        /// <summary>The hero's hotkeys as the server keeps them.</summary>
        public KeyConfiguration KeyConfiguration { get; private set; } = new();

        public CharacterState GetCharacterState() => _state;
        public CharacterService GetCharacterService() => _service;
        public FriendManager GetFriendManager() => _friends;
        public BuffManager GetBuffManager() => _buffs;
        public GuildManager GetGuildManager() => _guilds;

        /// <summary>A line the server's answer wants shown to the player (a refused friend, a failed kick…).</summary>
        public event Action<string> Notice;

        /// <summary>The end of a mini-game: its type, the player's rank and the top rows.</summary>
        public event Action<byte, int, IReadOnlyList<(string Name, uint Score, uint Experience, uint Money)>> EventScore;

        /// <summary>Hands changed hotkeys to the server, which keeps them for the next enter game.</summary>
        public Task SaveKeyConfigurationAsync(KeyConfiguration configuration)
        {
            // Stored before sending, so KeyConfiguration already shows the change while the send
            // is pending or if it fails.
            KeyConfiguration = configuration;
            return _service.SendKeyConfigurationAsync(configuration);
        }

        /// <summary>Connects to the server of the settings file's "Connection" section (127.0.0.1 by default).</summary>
        public async Task<bool> ConnectAsync()
        {
            var settings = MuGame.ReadSettingsSection("Connection");
            string host = (string)settings?["Host"] ?? "127.0.0.1";
            int port = (int?)settings?["Port"] ?? 44405;
            return await ConnectAsync(host, port);
        }

        public async Task<bool> ConnectAsync(string host, int port)
        {
            // An existing live connection is kept and reported as success.
            if (IsConnected)
                return true;

            try
            {
                // An IP literal is used as it is; otherwise the first address DNS returns is used.
                // An empty DNS answer throws and ends in the catch below as a failed connect.
                var address = IPAddress.TryParse(host, out var parsed) ? parsed : (await Dns.GetHostAddressesAsync(host))[0];
                _socket = await SocketConnection.ConnectAsync(new IPEndPoint(address, port));
                // Outgoing data goes through the Xor32 encryptor first, then SimpleModulus with
                // the default client key, and then to the socket's output.
                var encryptor = new PipelinedXor32Encryptor(new PipelinedSimpleModulusEncryptor(_socket.Output, PipelinedSimpleModulusEncryptor.DefaultClientKey).Writer);
                var connection = new Connection(_socket, null, encryptor, _loggerFactory.CreateLogger<Connection>());
                connection.PacketReceived += packet =>
                {
                    // Each packet is copied into a new array, which the handlers index directly
                    // and may keep.
                    HandlePacket(packet.ToArray());
                    return ValueTask.CompletedTask;
                };
                connection.Disconnected += () =>
                {
                    _logger.LogInformation("Disconnected from the game server.");
                    Disconnected?.Invoke();
                    return ValueTask.CompletedTask;
                };
                _connection = connection;
                // The receive loop is started without being awaited; packet handlers and the
                // events they raise therefore run on that loop, not on the caller.
                _ = connection.BeginReceiveAsync();
                _logger.LogInformation("Connected to the game server {Host}:{Port}.", host, port);
                return true;
            }
            catch (Exception ex)
            {
                // Any failure is logged and returned as false; the partly made socket is disposed
                // so a later call starts fresh.
                _logger.LogWarning("Could not connect to the game server {Host}:{Port}: {Message}", host, port, ex.Message);
                _socket?.Dispose();
                _socket = null;
                return false;
            }
        }

        /// <summary>Hands a packet to the same handlers as the socket (the stress mode's crowds).</summary>
        public Task InjectPacketForDiagnosticsAsync(byte[] packet)
        {
            // Runs synchronously: by the time the task is returned, every handler and event for
            // the packet has run.
            HandlePacket(packet);
            return Task.CompletedTask;
        }

        private void HandlePacket(byte[] data)
        {
            try
            {
                // Fewer than 3 bytes cannot reach even the shortest code position.
                if (data.Length < 3)
                    return;
                // Packets whose first byte is 0xC2 or 0xC4 carry their code at index 3, others at
                // index 2. The sub-code is the next byte, or -1 when the packet ends first. A
                // packet starting 0xC1 0x05 0xF3 0x03 gives (0xF3, 0x03) and goes to
                // ReadEnterGame.
                bool c2 = data[0] is 0xC2 or 0xC4;
                int code = c2 ? data[3] : data[2];
                int sub = data.Length > (c2 ? 4 : 3) ? data[c2 ? 4 : 3] : -1;
                // The offsets used in the cases are absolute positions in the packet, so each case
                // is tied to its packet's header size. The fixed-sub-code and any-sub-code cases
                // never share a code, so their order does not matter.
                switch (code, sub)
                {
                    case (0xF1, 0x01): LoginResult?.Invoke(data[4]); break;
                    case (0xF3, 0x00): ReadCharacterList(data); break;
                    case (0xF3, 0x01): ReadCharacterCreated(data); break;
                    case (0xF3, 0x02): CharacterDeleted?.Invoke(data[4]); break;
                    case (0xF3, 0x03): ReadEnterGame(data); break;
                    case (0xF3, 0x10): ReadInventory(data); break;
                    case (0xF3, 0x11): ReadSkills(data); break;
                    case (0xF3, 0x53): ReadMasterSkills(data); break;
                    // A configuration that fails to parse (null) keeps the previous one.
                    case (0xF3, 0x30): KeyConfiguration = KeyConfiguration.Parse(data.AsSpan(4)) ?? KeyConfiguration; break;
                    case (0xF3, 0x40):
                        // Queued before the event fires, so a listener can drain it now, or a
                        // world that becomes ready later can drain it then.
                        PendingFireworks.Enqueue((data[4], data[5], data[6]));
                        Fireworks?.Invoke();
                        break;
                    case (0x18, _): AttackAnimation?.Invoke(ReadUInt16(data, 3), data[5], ReadUInt16(data, 6)); break;
                    case (0x1A, _): NovaStage?.Invoke(ReadUInt16(data, 3), data[5]); break;
                    // The byte is a percentage of health left: 50 becomes 0.5.
                    case (0x11, _): ObjectHit?.Invoke(ReadUInt16(data, 3), data[5] / 100f); break;
                    case (0x25, _): ReadAppearanceChanged(data); break;
                    case (0x13, _): ReadObjectsAdded(data); break;
                    case (0x12, _): ReadPlayerAdded(data); break;
                    case (0x14, _): ReadObjectsRemoved(data); break;
                    case (0x20, _): ReadItemsDropped(data); break;
                    case (0xD4, _): ReadObjectWalked(data); break;
                    case (0x19, _): SkillAnimation?.Invoke(ReadUInt16(data, 3), ReadUInt16(data, 5), ReadUInt16(data, 7)); break;
                    case (0x07, _): ReadBuffStatus(data); break;
                    case (0xC0, _): ReadFriendList(data); break;
                    case (0xC1, _): ReadFriendAdded(data); break;
                    // The friend is removed only when the result byte is 1; other results are
                    // ignored.
                    case (0xC3, _): if (data[3] == 1) _friends.RemoveFriend(ReadName(data, 4)); break;
                    case (0xC4, _): _friends.UpdateFriendServer(ReadName(data, 3), data[13]); break;
                    case (0xC5, _): _friends.RaiseLetterSendResult(data[3]); break;
                    case (0xC6, _): ReadLetterHeader(data); break;
                    // The letter text's stated length is clamped to the bytes present: a stated
                    // 500 in a 300-byte packet reads 292 bytes from offset 8.
                    case (0xC7, _): _friends.SetLetterText(ReadUInt16(data, 4), Encoding.UTF8.GetString(data, 8, Math.Min(ReadUInt16(data, 6), data.Length - 8))); break;
                    case (0xC8, _): if (data[3] == 1) _friends.RemoveLetter(ReadUInt16(data, 4)); break;
                    case (0xCA, _): ReadChatRoomOpened(data); break;
                    // Two 16-bit halves are joined high first into one 32-bit value.
                    case (0xCB, _): _friends.RaiseChatInvitationResult(data[3] == 1, (uint)(ReadUInt16(data, 4) << 16 | ReadUInt16(data, 6))); break;
                    case (0x65, _): ReadPlayerGuild(data); break;
                    case (0x52, _): ReadGuildInfo(data); break;
                    case (0x51, _): ReadGuildMembers(data); break;
                    case (0x53, _): ReadGuildKickResult(data); break;
                    case (0x93, _): ReadEventScore(data); break;
                    // Each inventory change updates the state first and then raises
                    // InventoryChanged once.
                    case (0xF3, 0x20): _state.InventoryZen = ReadUInt32(data, 4); _state.RaiseInventoryChanged(); break;
                    case (0xF3, 0x13): _state.AddOrUpdateInventoryItem(data[4], data.AsSpan(5, 12).ToArray()); _state.RaiseInventoryChanged(); break;
                    case (0xF3, 0x14): _state.RemoveInventoryItem(data[4]); _state.RaiseInventoryChanged(); break;
                    case (0x24, _): ReadItemMoved(data); break;
                    case (0x8E, 0x03): ReadWarpResult(data); break;
                    case (0x30, _): NpcDialog?.Invoke(ReadUInt16(data, 3), data[5]); break;
                    case (0x31, _): ReadStorage(data); break;
                    // Result 1 is success and shows nothing; 2 means too little zen, and any other
                    // value is reported as a full inventory.
                    case (0x32, _): if (data[3] != 1) Notice?.Invoke(data[3] == 2 ? "You do not have enough zen." : "There is no room in your inventory."); break;
                    case (0x33, _): if (data[3] != 1) Notice?.Invoke("The merchant does not take this item."); break;
                    case (0x34, _): if (data[3] != 1) Notice?.Invoke(data[3] == 2 ? "You do not have enough zen for the repair." : "This item needs no repair."); break;
                    case (0x3F, 0x01): _state.CompletePlayerShopPrice(data[5], data[4] == 1); break;
                    case (0x3F, 0x02):
                        _state.IsPlayerShopOpen = data[4] == 1;
                        if (data[4] != 1) Notice?.Invoke("Your shop could not be opened: it needs a title and priced items.");
                        break;
                    case (0x3F, 0x03): _state.IsPlayerShopOpen = false; break;
                    case (0x3F, 0x05): ReadPlayerShopList(data); break;
                    case (0x3F, 0x06): ReadPlayerShopPurchase(data); break;
                    case (0x3F, 0x07): Notice?.Invoke("An item of your shop was sold."); break;
                    case (0x3F, 0x10):
                        // The title is a 36-byte NUL-terminated field at 6; the dictionary is
                        // updated before listeners hear of it.
                        PlayerShopsInView[ReadUInt16(data, 4)] = ReadText(data, 6, 36);
                        PlayerShopChanged?.Invoke(ReadUInt16(data, 4), ReadText(data, 6, 36));
                        break;
                    case (0x3F, 0x11):
                        PlayerShopsInView.TryRemove(ReadUInt16(data, 4), out _);
                        // A null title tells listeners the shop closed.
                        PlayerShopChanged?.Invoke(ReadUInt16(data, 4), null);
                        break;
                    // Unknown codes are only logged at debug level and otherwise dropped.
                    default: _logger.LogDebug("Unhandled packet {Header:X2} {Code:X2}.", data[0], code); break;
                }
            }
            catch (Exception ex) when (ex is IndexOutOfRangeException or ArgumentException)
            {
                // A packet shorter than its case's fixed offsets throws IndexOutOfRangeException,
                // or an ArgumentException from slicing, and ends up here. It is logged as hex and
                // dropped. Any other exception, including one thrown by an event handler, is not
                // caught here.
                _logger.LogWarning("Malformed packet {Packet}.", Convert.ToHexString(data));
            }
        }

        private void ReadCharacterList(byte[] data)
        {
            // The list is rebuilt under its own lock; readers on other threads need the same lock
            // to see a complete list.
            lock (Characters)
            {
                // Entries start at 6 and are 40 bytes apart. Within an entry the name is at +1,
                // the level at +11, and 27 appearance bytes from +13. The loop stops at the count
                // in [5] or at the first entry that no longer fits: the second character's name
                // starts at 6 + 40 + 1 = 47.
                Characters.Clear();
                // 40 bytes a character: slot, name, level and its appearance, whose first byte is the class.
                for (int i = 0, at = 6; i < data[5] && at + 40 <= data.Length; i++, at += 40)
                    Characters.Add((ReadName(data, at + 1), (CharacterClassNumber)data[at + 13], ReadUInt16(data, at + 11), data.AsSpan(at + 13, 27).ToArray()));
            }

            // Raised outside the lock, so handlers may lock Characters themselves.
            CharacterListReceived?.Invoke();
        }

        private void ReadCharacterCreated(byte[] data)
        {
            string name = ReadName(data, 5);
            // Only result 1 adds the character to the list; the event reports the result and name
            // in every case.
            if (data[4] == 1)
            {
                lock (Characters)
                    Characters.Add((name, (CharacterClassNumber)data[18], ReadUInt16(data, 16), data.AsSpan(18, 27).ToArray()));
            }

            CharacterCreated?.Invoke(data[4], name);
        }

        private void ReadEnterGame(byte[] data)
        {
            // All fields come from fixed offsets. Zen is built from two 16-bit halves, high first,
            // and experience is read as 64 bits.
            var s = _state;
            s.PositionX = data[4];
            s.PositionY = data[5];
            s.MapId = data[6];
            s.Id = ReadUInt16(data, 8);
            s.Level = ReadUInt16(data, 10);
            s.Strength = ReadUInt16(data, 12);
            s.Agility = ReadUInt16(data, 14);
            s.Vitality = ReadUInt16(data, 16);
            s.Energy = ReadUInt16(data, 18);
            s.Leadership = ReadUInt16(data, 20);
            s.InventoryZen = (uint)(ReadUInt16(data, 22) << 16 | ReadUInt16(data, 24));
            s.CurrentHealth = ReadUInt16(data, 26);
            s.MaximumHealth = ReadUInt16(data, 28);
            s.CurrentMana = ReadUInt16(data, 30);
            s.MaximumMana = ReadUInt16(data, 32);
            s.LevelUpPoints = ReadUInt16(data, 34);
            s.Experience = ReadUInt64(data, 36);
            s.ExperienceForNextLevel = ReadUInt64(data, 44);
            s.CurrentAbility = ReadUInt16(data, 52);
            s.MaximumAbility = ReadUInt16(data, 54);
            // Everything in view from before entry is dropped, so only the new map's spawn packets
            // refill the dictionaries.
            ObjectsInView.Clear();
            PlayersInView.Clear();
            ItemsOnGround.Clear();
            EnteredGame?.Invoke();
        }

        /// <summary>The answer to a warp (C1 8E 03: [4] result, [5] map, [6] x, [7] y; 1 done, 2 level too low, 3 not enough zen, else no such gate).</summary>
        private void ReadWarpResult(byte[] data)
        {
            if (data[4] != 1)
            {
                Notice?.Invoke(data[4] switch
                {
                    2 => "Your level is too low for this gate.",
                    3 => "You do not have enough zen.",
                    _ => "There is no such gate.",
                });
                return;
            }

            // Only a successful warp changes map and position and clears all four in-view
            // dictionaries, including the shops.
            _state.MapId = data[5];
            _state.PositionX = data[6];
            _state.PositionY = data[7];
            ObjectsInView.Clear();
            PlayersInView.Clear();
            ItemsOnGround.Clear();
            PlayerShopsInView.Clear();
            // Raised after the clearing, so listeners rebuild from empty dictionaries.
            MapChanged?.Invoke(data[5], data[6], data[7]);
        }

        private void ReadInventory(byte[] data)
        {
            // Replaces the whole inventory: it is cleared, then filled from the [5] entries of 13
            // bytes at offset 6 (slot, then 12 item bytes), stopping early if the packet runs out.
            _state.ClearInventory();
            for (int i = 0, at = 6; i < data[5] && at + 13 <= data.Length; i++, at += 13)
                _state.AddOrUpdateInventoryItem(data[at], data.AsSpan(at + 1, 12).ToArray());
            _state.RaiseInventoryChanged();
        }

        /// <summary>An answered item move: the dictionaries follow it, and a pending shop move hears of it.</summary>
        private void ReadItemMoved(byte[] data)
        {
            bool ok = data[3] == 1;
            byte fromStorage = data[4], fromSlot = data[5], toStorage = data[6], toSlot = data[7];
            if (ok)
            {
                // Storage 1 is the vault and any other value the inventory. The item is fetched
                // before its slot is removed; if the source slot was empty, the slot is still
                // cleared and nothing is placed.
                var item = (fromStorage == 1 ? _state.GetVaultItems() : _state.GetInventoryItems()).GetValueOrDefault(fromSlot);
                if (fromStorage == 1) _state.RemoveVaultItem(fromSlot); else _state.RemoveInventoryItem(fromSlot);
                if (item != null && toStorage == 1) _state.AddOrUpdateVaultItem(toSlot, item);
                else if (item != null) _state.AddOrUpdateInventoryItem(toSlot, item);
            }

            // Only inventory-to-inventory moves settle a pending shop move, with success or
            // failure passed on.
            if (fromStorage == 0 && toStorage == 0)
                _state.CompletePlayerShopMove(toSlot, ok);
            _state.RaiseInventoryChanged();
            // Vault listeners hear only of moves that touch the vault; inventory listeners hear of
            // every move.
            if (fromStorage == 1 || toStorage == 1)
                _state.RaiseVaultItemsChanged();
            if (!ok)
                Notice?.Invoke("The item cannot be moved there.");
        }

        private void ReadStorage(byte[] data)
        {
            // [4] chooses vault (1) or merchant stock. Items are 13-byte entries from offset 10,
            // with the count at [9]; the zen at 5 is taken only for the vault.
            bool vault = data[4] == 1;
            if (vault) _state.ClearVaultItems(); else _state.ClearShopItems();
            for (int i = 0, at = 10; i < data[9] && at + 13 <= data.Length; i++, at += 13)
            {
                var item = data.AsSpan(at + 1, 12).ToArray();
                if (vault) _state.AddOrUpdateVaultItem(data[at], item); else _state.AddOrUpdateShopItem(data[at], item);
            }

            if (vault)
            {
                _state.VaultZen = ReadUInt32(data, 5);
                _state.RaiseVaultItemsChanged();
            }
            else
            {
                _state.RaiseShopItemsChanged();
            }
        }

        private void ReadPlayerShopList(byte[] data)
        {
            var items = new List<(byte Slot, byte[] Content, uint Price)>();
            // Entries of 17 bytes from offset 54: slot, 12 item bytes, then a 32-bit price, with
            // the count at [53]. The owner's id is at 5, the name at 7 and the 36-byte title at
            // 17.
            for (int i = 0, at = 54; i < data[53] && at + 17 <= data.Length; i++, at += 17)
                items.Add((data[at], data.AsSpan(at + 1, 12).ToArray(), ReadUInt32(data, at + 13)));
            PlayerShopListReceived?.Invoke(ReadUInt16(data, 5), ReadName(data, 7), ReadText(data, 17, 36), items);
        }

        private void ReadPlayerShopPurchase(byte[] data)
        {
            if (data[4] != 1)
                Notice?.Invoke(data[4] switch
                {
                    2 => "You do not have enough zen.",
                    3 => "There is no room in your inventory.",
                    _ => "The item is no longer for sale.",
                });
            // The result event is always raised, after any failure notice.
            PlayerShopPurchaseResult?.Invoke(ReadUInt16(data, 5), data[4] == 1);
        }

        /// <summary>The master skills (C2 F3 53: [5] count, then index and level): each index is the skill of the hero's master class.</summary>
        private void ReadMasterSkills(byte[] data)
        {
            for (int i = 0, at = 6; i < data[5] && at + 2 <= data.Length; i++, at += 2)
            {
                // Indexes with no skill for the hero's class are skipped. The skill list is not
                // cleared first, so master skills merge into what ReadSkills stored.
                if (Core.Utilities.MasterSkillIndexMap.TryGetSkillNumber((byte)_state.Class, data[at], out ushort skill))
                    _state.AddOrUpdateSkill(new SkillEntryState { SkillId = skill, SkillLevel = data[at + 1] });
            }
        }

        private void ReadSkills(byte[] data)
        {
            _state.ClearSkills();
            // Three-byte entries from offset 5: a 16-bit skill id, then its level, with the count
            // at [4]; the list is cleared first.
            for (int i = 0, at = 5; i < data[4] && at + 3 <= data.Length; i++, at += 3)
                _state.AddOrUpdateSkill(new SkillEntryState { SkillId = ReadUInt16(data, at), SkillLevel = data[at + 2] });
        }

        private void ReadObjectsAdded(byte[] data)
        {
            var spawns = new List<ObjectSpawn>();
            // Ten-byte entries from offset 5. The direction is the high nibble of byte +8, so 0x53
            // gives 5.
            for (int i = 0, at = 5; i < data[4] && at + 10 <= data.Length; i++, at += 10)
                spawns.Add(new ObjectSpawn(ReadUInt16(data, at), ReadUInt16(data, at + 2), data[at + 4], data[at + 5], data[at + 6], data[at + 7], (byte)(data[at + 8] >> 4)));
            // The dictionary takes every spawn before the event; a repeated id overwrites the
            // earlier entry.
            foreach (var spawn in spawns)
                ObjectsInView[spawn.Id] = spawn;
            ObjectsAdded?.Invoke(spawns);
        }

        private void ReadPlayerAdded(byte[] data)
        {
            // The id comes low byte first in this packet; the appearance is the class byte, a zero and the item bytes.
            var id = (ushort)(data[4] | data[5] << 8);
            // The appearance is everything from offset 26 to the end, so its length follows the
            // packet. A packet shorter than 27 bytes throws and is dropped as malformed by
            // HandlePacket.
            var spawn = new PlayerSpawn(id, data[6], data[7], data[8], data[9], (byte)(data[10] >> 4),
                ReadName(data, 16), (CharacterClassNumber)data[26], data.AsSpan(26, data.Length - 26).ToArray());
            PlayersInView[id] = spawn;
            PlayerAdded?.Invoke(spawn);
        }

        private void ReadAppearanceChanged(byte[] data)
        {
            ushort id = ReadUInt16(data, 3);
            var appearance = data.AsSpan(5, 27).ToArray();
            // Only a player already in view gets the new appearance stored, but the event goes out
            // in every case.
            if (PlayersInView.TryGetValue(id, out var player))
                PlayersInView[id] = player with { Appearance = appearance };
            AppearanceChanged?.Invoke(id, appearance);
        }

        private void ReadObjectsRemoved(byte[] data)
        {
            var ids = new List<ushort>();
            for (int i = 0, at = 4; i < data[3] && at + 2 <= data.Length; i++, at += 2)
                ids.Add(ReadUInt16(data, at));
            // Each id is removed from all three dictionaries, since the packet does not say which
            // kind of object it was.
            foreach (var id in ids)
            {
                ObjectsInView.TryRemove(id, out _);
                PlayersInView.TryRemove(id, out _);
                ItemsOnGround.TryRemove(id, out _);
            }

            ObjectsRemoved?.Invoke(ids);
        }

        private void ReadItemsDropped(byte[] data)
        {
            // C2 20: count, then 16 bytes an item: id (high byte first), x, y and the 12 item bytes.
            var drops = new List<ItemDrop>();
            for (int i = 0, at = 5; i < data[4] && at + 16 <= data.Length; i++, at += 16)
                drops.Add(new ItemDrop(ReadUInt16(data, at), data[at + 2], data[at + 3], data.AsSpan(at + 4, 12).ToArray()));
            // Drops are stored before the event; an id that is already on the ground is
            // overwritten.
            foreach (var drop in drops)
                ItemsOnGround[drop.Id] = drop;
            ItemsDropped?.Invoke(drops);
        }

        private void ReadObjectWalked(byte[] data)
        {
            ushort id = ReadUInt16(data, 3);
            byte x = data[5], y = data[6], direction = (byte)(data[7] >> 4);
            if (ObjectsInView.TryGetValue(id, out var obj))
                ObjectsInView[id] = obj with { X = x, Y = y, TargetX = x, TargetY = y, Direction = direction };
            if (PlayersInView.TryGetValue(id, out var player))
                PlayersInView[id] = player with { X = x, Y = y, TargetX = x, TargetY = y, Direction = direction };
            ObjectWalked?.Invoke(id, x, y, direction);
        }

        private void ReadBuffStatus(byte[] data)
        {
            // Any nonzero [3] means active; both the hero state and the buff manager are told.
            bool active = data[3] != 0;
            ushort playerId = ReadUInt16(data, 4);
            byte effectId = data[6];
            if (active)
                _state.ActivateBuff(effectId, playerId);
            else
                _state.DeactivateBuff(effectId, playerId);
            _buffs.ProcessMagicEffectStatus(playerId, effectId, active);
        }

        private void ReadFriendList(byte[] data)
        {
            var friends = new List<FriendEntry>();
            // Eleven-byte entries from offset 6: a 10-byte name, then a server id; [4] is passed
            // to Initialize along with the list.
            for (int i = 0, at = 6; i < data[5] && at + 11 <= data.Length; i++, at += 11)
                friends.Add(new FriendEntry { Name = ReadName(data, at), ServerId = data[at + 10] });
            _friends.Initialize(friends, data[4]);
        }

        private void ReadFriendAdded(byte[] data)
        {
            string name = ReadName(data, 4);
            switch (data[3])
            {
                case 1: _friends.AddOrUpdateFriend(name, data[14]); break;
                case 2: Notice?.Invoke($"{name} is already on your friend list."); break;
                case 3: Notice?.Invoke("You cannot add yourself."); break;
                default: Notice?.Invoke($"There is no character named {name}."); break;
            }
        }

        private void ReadLetterHeader(byte[] data)
        {
            // The subject is 32 bytes at 35, cut at its first NUL. The timestamp is 20 ASCII bytes
            // at 15 with trailing NULs trimmed.
            var subject = data.AsSpan(35, 32);
            int end = subject.IndexOf((byte)0);
            var letter = new LetterEntry
            {
                Index = ReadUInt16(data, 3),
                Sender = ReadName(data, 5),
                Timestamp = Encoding.ASCII.GetString(data, 15, 20).TrimEnd('\0'),
                Subject = Encoding.UTF8.GetString(end < 0 ? subject : subject[..end]),
                IsRead = data[67] == 1,
            };
            _friends.AddLetter(letter, data[68] == 1);
        }

        private void ReadChatRoomOpened(byte[] data)
        {
            if (data[3] != 1)
            {
                Notice?.Invoke("Your friend is not online.");
                return;
            }

            // The host is 15 ASCII bytes at 4 and the port is at 19. The 32-bit token is built
            // from the halves at 21 and 23, and the friend's name is at 25.
            string host = Encoding.ASCII.GetString(data, 4, 15).TrimEnd('\0');
            uint token = (uint)(ReadUInt16(data, 21) << 16 | ReadUInt16(data, 23));
            _friends.RaiseChatRoomOpened(new ChatRoomInvite(host, ReadUInt16(data, 19), token, ReadName(data, 25)));
        }

        private void ReadPlayerGuild(byte[] data)
        {
            ushort player = ReadUInt16(data, 3);
            uint guild = (uint)(ReadUInt16(data, 5) << 16 | ReadUInt16(data, 7));
            // The player counts as the hero when the id matches the one stored at enter game; a
            // guild of 0 means leaving a guild.
            bool self = player == _state.Id;
            if (guild == 0)
                _guilds.RemovePlayer(player, self);
            else
                _guilds.AssignPlayer(player, guild, (MUnique.OpenMU.Network.Packets.ServerToClient.GuildMemberRole)data[9], self);
        }

        private void ReadGuildInfo(byte[] data)
        {
            _guilds.StoreGuild(new GuildInfo
            {
                Id = (uint)(ReadUInt16(data, 3) << 16 | ReadUInt16(data, 5)),
                Type = data[7],
                Name = ReadText(data, 8, 8),
                AllianceName = ReadText(data, 16, 8),
                Mark = GuildInfo.UnpackMark(data.AsSpan(24, 32)),
            });
        }

        private void ReadGuildMembers(byte[] data)
        {
            var members = new List<GuildMemberInfo>();
            // Twelve-byte entries from offset 19: a 10-byte name, a server id and a role, with the
            // count at [18].
            for (int i = 0, at = 19; i < data[18] && at + 12 <= data.Length; i++, at += 12)
                members.Add(new GuildMemberInfo { Name = ReadName(data, at), ServerId = data[at + 10], Role = (MUnique.OpenMU.Network.Packets.ServerToClient.GuildMemberRole)data[at + 11] });
            _guilds.UpdateMemberList(data[4] == 1, (uint)(ReadUInt16(data, 5) << 16 | ReadUInt16(data, 7)), data[9], ReadText(data, 10, 8), members);
        }

        private void ReadGuildKickResult(byte[] data)
        {
            // The manager hears of every result; only 0 and 3 also produce a notice.
            _guilds.RaiseGuildKickResult(data[3]);
            if (data[3] == 0)
                Notice?.Invoke("Only the guild master may remove members.");
            else if (data[3] == 3)
                Notice?.Invoke("There is no such guild member.");
        }

        private void ReadEventScore(byte[] data)
        {
            var rows = new List<(string, uint, uint, uint)>();
            // Rows of 22 bytes from offset 7: a 10-byte name, then score, experience and money as
            // 32-bit values. The rank at [5] is widened to int.
            for (int i = 0, at = 7; i < data[6] && at + 22 <= data.Length; i++, at += 22)
                rows.Add((ReadName(data, at), ReadUInt32(data, at + 10), ReadUInt32(data, at + 14), ReadUInt32(data, at + 18)));
            EventScore?.Invoke(data[4], data[5], rows);
        }

        /// <summary>
        /// High half first: bytes 00 01 86 A0 give 0x000186A0, which is 100000.
        /// </summary>
        private static uint ReadUInt32(byte[] data, int at) => (uint)(ReadUInt16(data, at) << 16 | ReadUInt16(data, at + 2));

        private static string ReadText(byte[] data, int at, int length)
        {
            var field = data.AsSpan(at, length);
            int end = field.IndexOf((byte)0);
            // The text ends at the first NUL inside the fixed field; with no NUL, the whole field
            // is decoded.
            return Encoding.UTF8.GetString(end < 0 ? field : field[..end]);
        }

        /// <summary>
        /// High byte first: 0x01 0x2C gives 300.
        /// </summary>
        private static ushort ReadUInt16(byte[] data, int at) => (ushort)(data[at] << 8 | data[at + 1]);

        /// <summary>
        /// Four 16-bit words, high first, shifted by 48, 32, 16 and 0 bits.
        /// </summary>
        private static ulong ReadUInt64(byte[] data, int at) => (ulong)ReadUInt16(data, at) << 48 | (ulong)ReadUInt16(data, at + 2) << 32 | (ulong)ReadUInt16(data, at + 4) << 16 | ReadUInt16(data, at + 6);

        /// <summary>
        /// Names are fixed 10-byte, NUL-terminated fields.
        /// </summary>
        private static string ReadName(byte[] data, int at) => ReadText(data, at, 10);

        public async ValueTask DisposeAsync()
        {
            // The connection is closed before the socket is disposed; when no connection was ever
            // made, only the socket check runs.
            if (_connection != null)
                await _connection.DisconnectAsync();
            _socket?.Dispose();
        }
    }
}
