/*
 * Runs the in-game scene. It builds the hero and every game window, and hooks the shared network
 * manager's events. Those events arrive off the main thread, so each handler marshals its work
 * through MuGame.ScheduleOnMainThread before touching the world or the UI. ChangeWorld swaps the
 * current WalkableWorldControl and moves the same hero object into the new one. After each load,
 * the scene replays the network manager's cached objects, players and ground items, because Place
 * and OnItemsDropped ignore reports while no world exists or the loading screen is up. Update
 * handles window hotkeys, Esc, click-to-talk/shop/attack and the skill F-keys. Dispose unhooks
 * every handler the constructor added.
 */
using Client.Main.Controls;
using Client.Main.Controls.UI.Game;
using Client.Main.Controls.UI.Game.Character;
using Client.Main.Controls.UI.Game.Common;
using Client.Main.Controls.UI.Game.Friends;
using Client.Main.Controls.UI.Game.Guild;
using Client.Main.Controls.UI.Game.Hud;
using Client.Main.Controls.UI.Game.Inventory;
using Client.Main.Controls.UI.Game.PauseMenu;
using Client.Main.Controls.UI.Loading;
using Client.Main.Controls.UI.Ornate;
using Client.Main.Networking;
using Client.Main.Objects;
using Client.Main.Objects.Effects;
using Client.Main.Objects.Effects.Skills;
using Client.Main.Objects.Player;
using Client.Main.Worlds;
using Microsoft.Extensions.Logging;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Client.Main.Core.Client;
using Client.Main.Core.Utilities;
using MUnique.OpenMU.Network.Packets;

namespace Client.Main.Scenes
{
    /// <summary>
    /// The game: the world of the character's map with the hero (a <see cref="PlayerObject"/>)
    /// on its tile. A click on the ground walks the hero and the server hears of it; the
    /// monsters, NPCs, players and items on the ground the server reports come, walk and go.
    /// </summary>
    public class GameScene : BaseScene
    {
        /// <summary>
        /// Maps a server map number to the world type built for it. A number missing from this
        /// table falls back to Lorencia in both Load and OnMapChanged.
        /// </summary>
        private static readonly Dictionary<byte, Type> WorldsByMap = new()
        {
            [0] = typeof(LorenciaWorld),
            [2] = typeof(DeviasWorld),
            [3] = typeof(NoriaWorld),
            [38] = typeof(KanturuWorld),
            [51] = typeof(GateOfGraceWorld),
        };

        /// <summary>
        /// The process-wide network manager. Its events outlive the scene, which is why Dispose
        /// must unhook every handler.
        /// </summary>
        private readonly NetworkManager _network = MuGame.Network;
        private MoveTargetPostEffectObject _moveTarget;
        private readonly MiniGameScoreWindow _scores = new();
        /// <summary>
        /// Ground item models by the server's item id. This lets a repeated drop, a removal or a
        /// world change find and dispose the model.
        /// </summary>
        private readonly Dictionary<ushort, DroppedItemModel> _droppedItems = new();
        private readonly ILogger _logger = MuGame.AppLoggerFactory.CreateLogger<GameScene>();
        private readonly CharacterInfoWindowControl _characterInfoWindow;
        /// <summary>
        /// One table drives both the keyboard shortcuts checked in Update and the HUD's window
        /// buttons. Each entry holds the keys, the button label, the hover hint and the toggle
        /// action.
        /// </summary>
        private readonly (Keys[] Keys, string Label, string Hint, Action Toggle)[] _windowKeys;
        /// <summary>
        /// The shortest time the loading screen stays up. For example, if a change finishes in 0.2
        /// s, ChangeMapAsync waits another 0.3 s.
        /// </summary>
        private static readonly TimeSpan LoadingScreenMinimum = TimeSpan.FromSeconds(0.5);
        /// <summary>
        /// Starts hidden. Its Visible flag also acts as a gate: while it is true, Place and
        /// OnItemsDropped drop incoming reports.
        /// </summary>
        private readonly LoadingScreenView _loadingScreen = new() { Visible = false, ViewSize = Main.Controls.UI.UiScaler.VirtualSize };

        public GameScene((string Name, CharacterClassNumber Class, ushort Level, byte[] Appearance) character)
        {
            var state = _network.GetCharacterState();
            // The hero takes its network id from the character state, so later server events can
            // tell the hero apart from other walkers with the same lookup.
            Hero = new PlayerObject(character.Class, character.Appearance) { Name = character.Name, NetworkId = state.Id };
            Hero.Location = new Vector2(state.PositionX, state.PositionY);
            // Fires when the hero starts a walk of its own. path[^1] is the last tile of the path,
            // where the move marker goes. The send is not awaited.
            Hero.WalkRequested += (_, path) =>
            {
                _ = _network.GetCharacterService().SendWalkRequestAsync(path);
                ShowMoveTarget(path[^1]);
            };

            _network.ObjectsAdded += OnObjectsAdded;
            _network.PlayerAdded += OnPlayerAdded;
            _network.ObjectsRemoved += OnObjectsRemoved;
            _network.ItemsDropped += OnItemsDropped;
            _network.ObjectWalked += OnObjectWalked;
            _network.SkillAnimation += OnSkillAnimation;
            _network.AttackAnimation += OnAttackAnimation;
            _network.Fireworks += OnFireworks;
            _network.NovaStage += OnNovaStage;
            _network.ObjectHit += OnObjectHit;
            _network.AppearanceChanged += OnAppearanceChanged;
            // Logged before any world exists, since LogDressed reads only the hero's equipment.
            LogDressed(Hero);
            _network.GetBuffManager().BuffChanged += OnBuffChanged;
            // The manager gets a function rather than a world, so it always sees whichever world
            // is current after map changes.
            BuffEffects = new BuffEffectManager(() => World);

            var friends = _network.GetFriendManager();
            FriendList = new FriendListWindow(friends);
            GuildWindow = new GuildInfoWindow(_network.GetGuildManager(), state);
            LetterCompose = new LetterComposeWindow(friends);
            LetterRead = new LetterReadWindow(friends);
            OwnPlayerShop = new OwnPlayerShopControl(state);
            PlayerShop = new PlayerShopControl();
            InventoryControl = new InventoryControl(state);
            MoveCommandWindow = new MoveCommandWindowControl(state);
            _characterInfoWindow = new CharacterInfoWindowControl(state);

            // The windows a key opens and closes, which the HUD's buttons open and close too.
            _windowKeys = new (Keys[], string, string, Action)[]
            {
                (new[] { Keys.C }, "C", "Character (C)", () => { if (_characterInfoWindow.Visible) _characterInfoWindow.Visible = false; else _characterInfoWindow.ShowWindow(); }),
                (new[] { Keys.I, Keys.V }, "I", "Inventory (I)", InventoryControl.Toggle),
                (new[] { Keys.F }, "F", "Friends (F)", () => { if (FriendList.Visible) FriendList.Hide(); else FriendList.Show(); }),
                (new[] { Keys.G }, "G", "Guild (G)", GuildWindow.Toggle),
                (new[] { Keys.M }, "M", "Move (M)", MoveCommandWindow.ToggleVisibility),
            };
            // The HUD gets only label, hint and toggle from each entry. Key handling for the same
            // toggles stays in Update.
            ModernHud = new ModernBottomHud(_network, _windowKeys.Select(w => (w.Label, w.Hint, w.Toggle)).ToArray());
            Controls.Add(ModernHud);
            // These windows are added after the HUD, so they are drawn over it.
            foreach (var window in new UIControl[] { FriendList, GuildWindow, LetterCompose, LetterRead, _scores, MoveCommandWindow, _characterInfoWindow })
                Controls.Add(window);

            // The item windows share one parent, where they find each other; the own shop comes
            // before the inventory, which drops carried items into it, and the storages after it, so
            // they see the click a drop has consumed.
            var itemWindows = new UIControl { AutoViewSize = false, ViewSize = Main.Controls.UI.UiScaler.VirtualSize };
            foreach (var window in new UIControl[] { OwnPlayerShop, PlayerShop, InventoryControl, new NpcShopControl(state), new VaultControl(state) })
                itemWindows.Controls.Add(window);
            Controls.Add(itemWindows);
            // The owner's name from the event is not needed here. Only the owner id and slot are
            // sent.
            PlayerShop.BuyRequested += (owner, ownerName, slot) => _ = _network.GetCharacterService().SendPlayerShopBuyAsync(owner, slot);
            // A refresh is the same request as opening the shop: the window is re-armed for that
            // owner and the item list is asked for again.
            PlayerShop.RefreshRequested += (owner, _) => RequestPlayerShop(owner);
            _network.PlayerShopListReceived += OnPlayerShopList;
            _network.PlayerShopPurchaseResult += OnPlayerShopPurchase;
            _network.PlayerShopChanged += OnPlayerShopChanged;
            _network.NpcDialog += OnNpcDialog;

            friends.ChatRoomOpened += OnChatRoomOpened;
            _network.EventScore += OnEventScore;
            _network.Notice += OnNotice;
            _network.MapChanged += OnMapChanged;
            // The loading screen is added after all windows. ChangeMapAsync still calls
            // BringToFront, because controls may be added later, such as NPC menus and chat
            // windows.
            Controls.Add(_loadingScreen);

            // Added last, so the open menu is drawn over the windows and sees Esc first.
            PauseMenu = new PauseMenuControl();
            // The menu only raises requests. The scene decides what leaving means.
            PauseMenu.CharacterSelectRequested += (_, _) => LeaveToCharacterSelect();
            PauseMenu.ExitRequested += (_, _) => MuGame.Instance.Exit();
            Controls.Add(PauseMenu);
        }

        /// <summary>The bar at the bottom of the screen: the skill hotbar, the orbs and gauges, the experience and the window buttons.</summary>
        public ModernBottomHud ModernHud { get; }

        public FriendListWindow FriendList { get; }
        public GuildInfoWindow GuildWindow { get; }
        public LetterComposeWindow LetterCompose { get; }
        public LetterReadWindow LetterRead { get; }

        public InventoryControl InventoryControl { get; }
        public OwnPlayerShopControl OwnPlayerShop { get; }
        public PlayerShopControl PlayerShop { get; }

        /// <summary>The warp list (M).</summary>
        public MoveCommandWindowControl MoveCommandWindow { get; }

        public PlayerObject Hero { get; }

        /// <summary>The Esc menu with the settings window.</summary>
        public PauseMenuControl PauseMenu { get; }

        /// <summary>The lasting buff and debuff visuals on the walkers.</summary>
        public BuffEffectManager BuffEffects { get; }

        public override async Task Load()
        {
            var state = _network.GetCharacterState();
            // The first world is picked from the map in the character state that the enter-game
            // answer filled in.
            await ChangeWorld(WorldsByMap.GetValueOrDefault(state.MapId, typeof(LorenciaWorld)));
            await base.Load();

            // What the server reported before the scene listened.
            OnObjectsAdded(_network.ObjectsInView.Values.ToList());
            // Players are replayed one by one because OnPlayerAdded takes a single spawn. Each
            // call schedules its own main-thread work.
            foreach (var player in _network.PlayersInView.Values)
                OnPlayerAdded(player);
            OnItemsDropped(_network.ItemsOnGround.Values.ToList());
            // Scheduled rather than called, so it runs on the main thread after the world is
            // Ready. Fireworks queued by the enter-game answer are played here.
            MuGame.ScheduleOnMainThread(ShowFireworks);
        }

        /// <summary>Moves the hero into a new world of the given type, replacing the current one.</summary>
        public void ChangeMap(Type worldType) => _ = ChangeMapAsync(worldType);

        /// <summary>
        /// The loading screen (the world's title, the load's progress, tips) covers the change until the
        /// new world and the hero in it are ready; then what the server reported there is put into it.
        /// </summary>
        private async Task ChangeMapAsync(Type worldType)
        {
            // Sets the title before the status text reads it, and shows the screen before loading
            // starts, so Place and OnItemsDropped ignore reports for the world being replaced.
            _loadingScreen.SetDestination(worldType);
            _loadingScreen.StatusText = $"Loading {_loadingScreen.Title}...";
            _loadingScreen.Visible = true;
            _loadingScreen.BringToFront();
            var shown = System.Diagnostics.Stopwatch.StartNew();
            // Progress goes 0.2 after the old world is gone, 0.8 after the new world has loaded,
            // and 1 once the hero is in it.
            await ChangeWorld(worldType, progress => _loadingScreen.Progress = progress);
            // The screen stays at least through its fade-in, so a quick change does not flash it.
            if (shown.Elapsed < LoadingScreenMinimum)
                await Task.Delay(LoadingScreenMinimum - shown.Elapsed);
            // After the awaits, this code may not be on the main thread. Hiding the screen and
            // replaying the cached objects are therefore scheduled there, in that order, so Place
            // no longer ignores them.
            MuGame.ScheduleOnMainThread(() =>
            {
                _loadingScreen.Visible = false;
                _logger.LogInformation("Hero stands at {X},{Y} in {World}.", Hero.Location.X, Hero.Location.Y, worldType.Name);
                OnObjectsAdded(_network.ObjectsInView.Values.ToList());
                foreach (var player in _network.PlayersInView.Values)
                    OnPlayerAdded(player);
                OnItemsDropped(_network.ItemsOnGround.Values.ToList());
            });
        }

        /// <summary>The server moved the hero to another map: the hero stands on its tile in that map's world.</summary>
        private void OnMapChanged(byte map, byte x, byte y) => MuGame.ScheduleOnMainThread(() =>
        {
            // The tile is set before the change, so ChangeWorld places the hero on the new map's
            // coordinates.
            Hero.Location = new Vector2(x, y);
            ChangeMap(WorldsByMap.GetValueOrDefault(map, typeof(LorenciaWorld)));
        });

        /// <summary>
        /// Used both by the first Load and by every map change. The previous world is torn down
        /// before the new one is built.
        /// </summary>
        private async Task ChangeWorld(Type worldType, Action<float> progress = null)
        {
            var previous = World;
            if (previous != null)
            {
                // The hero is taken out of the old world before that world is disposed, because
                // the same hero object moves on into the next world.
                previous.Objects.Remove(Hero);
                // The ground item models belong to the world being disposed. The cached drops are
                // laid again in the new world later.
                _droppedItems.Clear();
                Controls.Remove(previous);
                previous.Dispose();
            }

            progress?.Invoke(0.2f);

            // The type must be a WalkableWorldControl with a public parameterless constructor, or
            // the creation or the cast throws.
            var world = (WalkableWorldControl)Activator.CreateInstance(worldType);
            // The world gets its walker and becomes World before loading, so anything running
            // during the load already sees the new world.
            world.Walker = Hero;
            World = world;
            Controls.Add(world);
            if (world.Status == GameControlStatus.NonInitialized)
                await world.Load();
            progress?.Invoke(0.8f);
            // Assigning the location to itself runs the Location setter again, now that the new
            // world is loaded, before the hero joins its objects.
            Hero.Location = Hero.Location;
            world.Objects.Add(Hero);
            // The hero is loaded only once, on the first world. Later changes reuse its loaded
            // state.
            if (Hero.Status == GameControlStatus.NonInitialized)
                await Hero.Load();
            progress?.Invoke(1f);
        }

        /// <summary>
        /// Every object spawn becomes a MonsterObject, NPCs included. Update tells NPCs apart
        /// through the spawn type kept in ObjectsInView.
        /// </summary>
        private void OnObjectsAdded(IReadOnlyList<ObjectSpawn> spawns) => MuGame.ScheduleOnMainThread(() =>
        {
            foreach (var spawn in spawns)
                Place(new MonsterObject(spawn.Type), spawn.Id, spawn.X, spawn.Y, spawn.TargetX, spawn.TargetY, spawn.Direction);
        });

        private void OnPlayerAdded(PlayerSpawn spawn) => MuGame.ScheduleOnMainThread(() =>
        {
            // The server also reports the hero among the players in view. It already exists, so
            // this spawn is skipped.
            if (spawn.Id == Hero.NetworkId)
                return;
            var player = new PlayerObject(spawn.Class, spawn.Appearance) { Name = spawn.Name };
            Place(player, spawn.Id, spawn.X, spawn.Y, spawn.TargetX, spawn.TargetY, spawn.Direction);
            LogDressed(player);
        });

        /// <summary>A player put an item on or took one off: the hero or the player in view wears the new look.</summary>
        private void OnAppearanceChanged(ushort id, byte[] appearance) => MuGame.ScheduleOnMainThread(() =>
        {
            // The hero is matched by id first. Any other id must belong to a PlayerObject in the
            // current world; a monster id or an unknown one gives null and is ignored.
            var player = id == Hero.NetworkId ? Hero : World != null && World.TryGetWalkerById(id, out var walker) ? walker as PlayerObject : null;
            if (player == null)
                return;
            player.SetAppearance(appearance);
            LogDressed(player);
        });

        private void LogDressed(PlayerObject player)
        {
            // A part counts as worn when its MaterialItemGroup is zero or more. It is written as
            // the item definition's name, or the model path when no definition exists, followed by
            // "+level".
            static string Worn(ModelObject part) => part is { MaterialItemGroup: >= 0 }
                ? $"{ItemDatabase.GetItemDefinition(part.MaterialItemGroup, part.MaterialItemIndex)?.Name ?? part.ItemModelPath} +{part.ItemLevel}"
                : "nothing";
            _logger.LogInformation("{Name} is dressed: right hand {Right}, left hand {Left}, wings {Wings}.", player.Name, Worn(player.Weapon1), Worn(player.Weapon2), Worn(player.Wings));
        }

        /// <summary>Puts a walker the server reports into the world (replacing one with its id) and walks it to its target.</summary>
        private void Place(WalkerObject walker, ushort id, byte x, byte y, byte targetX, byte targetY, byte direction)
        {
            // Reports that arrive with no world or during a loading screen are dropped here. They
            // are replayed from the network caches once the world is ready.
            if (World == null || _loadingScreen.Visible)
                return;
            // A walker the server reports again replaces the old object, so one id never has two
            // walkers.
            if (World.TryGetWalkerById(id, out var existing))
                Remove(existing);

            walker.NetworkId = id;
            // Keeps the direction within the eight Direction values. For example, 9 becomes 1.
            walker.Direction = (Direction)(direction % 8);
            _logger.LogInformation("{Kind} {Id} ({Name}) appears at {X},{Y}.", walker.GetType().Name, id,
                walker is PlayerObject player ? player.Name : ((MonsterObject)walker).Type.ToString(), x, y);
            World.Objects.Add(walker);
            walker.Location = new Vector2(x, y);
            // A walker already standing on its target is only placed. Otherwise it walks there
            // without telling the server, which sent the move.
            if (targetX != x || targetY != y)
                walker.MoveTo(new Vector2(targetX, targetY), sendToServer: false, usePathfinding: true);
        }

        /// <summary>
        /// A removed id may name a walker, a ground item, or neither, so both removals are tried.
        /// The hero is never removed by this event.
        /// </summary>
        private void OnObjectsRemoved(IReadOnlyList<ushort> ids) => MuGame.ScheduleOnMainThread(() =>
        {
            foreach (var id in ids)
            {
                if (World != null && World.TryGetWalkerById(id, out var walker) && walker != Hero)
                    Remove(walker);
                RemoveItem(id);
            }
        });

        /// <summary>Lays each reported item on its tile, with its model and glow (replacing one with its id).</summary>
        private void OnItemsDropped(IReadOnlyList<ItemDrop> drops) => MuGame.ScheduleOnMainThread(() =>
        {
            foreach (var drop in drops)
            {
                // This return leaves the whole scheduled batch, so no later drop in the list is
                // laid either.
                if (World == null || _loadingScreen.Visible)
                    return;
                RemoveItem(drop.Id);
                var details = new ItemDetails(drop.Item);
                var item = new DroppedItemModel();
                // The first two item bytes split into a group and an index. The group is the high
                // four bits of byte 0. The index is byte 0's low four bits shifted above byte 1.
                // For example, 0x41 0x02 gives group 4 and index 0x102 = 258.
                item.SetItem(drop.Item[0] >> 4, (drop.Item[0] & 0x0F) << 8 | drop.Item[1], details.Level, details.IsExcellent, details.IsAncient);
                // Tile coordinates become world units at the tile's centre. For example, tile 10
                // gives 10.5 × TerrainScale.
                float x = (drop.X + 0.5f) * TerrainControl.TerrainScale, y = (drop.Y + 0.5f) * TerrainControl.TerrainScale;
                item.Position = new Vector3(x, y, World.Terrain.RequestTerrainHeight(x, y));
                // The item id picks one of eight yaw angles 45° apart. For example, id 10 gives 10
                // % 8 = 2, which is π/2.
                item.Angle = new Vector3(0f, 0f, drop.Id % 8 * MathHelper.PiOver4);
                _logger.LogInformation("Item {Id} ({Model} +{Level}) lies at {X},{Y}.", drop.Id, item.ItemModelPath, details.Level, drop.X, drop.Y);
                _droppedItems[drop.Id] = item;
                World.Objects.Add(item);
            }
        });

        private void RemoveItem(ushort id)
        {
            // An id with no dropped item is a no-op. This is the common case when OnObjectsRemoved
            // passes a walker's id.
            if (!_droppedItems.Remove(id, out var item))
                return;
            World?.RemoveObject(item);
            item.Dispose();
        }

        /// <summary>
        /// Callers check that World is set before calling this.
        /// </summary>
        private void Remove(WalkerObject walker)
        {
            World.RemoveObject(walker);
            walker.Dispose();
        }

        /// <summary>
        /// The hero's own moves are driven locally, so server walk reports for the hero are
        /// skipped. Player walks log at Information and monster walks at Debug.
        /// </summary>
        private void OnObjectWalked(ushort id, byte x, byte y, byte direction) => MuGame.ScheduleOnMainThread(() =>
        {
            if (World != null && World.TryGetWalkerById(id, out var walker) && walker != Hero)
            {
                _logger.Log(walker is PlayerObject ? LogLevel.Information : LogLevel.Debug, "{Id} walks to {X},{Y}.", id, x, y);
                walker.MoveTo(new Vector2(x, y), sendToServer: false, usePathfinding: true);
            }
        });

        private void OnSkillAnimation(ushort skillId, ushort casterId, ushort targetId) => MuGame.ScheduleOnMainThread(() =>
        {
            if (World == null || !World.TryGetWalkerById(casterId, out var caster))
                return;
            // The lookup uses the target id with its top bit cleared. The context still gets the
            // full id, and a target not in view leaves TargetPosition null.
            World.TryGetWalkerById((ushort)(targetId & 0x7FFF), out var target);
            SkillVisualEffectRegistry.Play(new SkillEffectContext
            {
                Caster = caster,
                World = World,
                SkillId = skillId,
                TargetId = targetId,
                TargetPosition = target?.Position,
            });
        });

        private void OnAttackAnimation(ushort attackerId, byte action, ushort targetId) => MuGame.ScheduleOnMainThread(() =>
        {
            // Only player attackers take the reported action. For monster attackers the event
            // changes nothing here.
            if (World != null && World.TryGetWalkerById(attackerId, out var attacker) && attacker is PlayerObject player)
            {
                player.CurrentAction = (PlayerAction)action;
                // The spawner returns true only when it spawned an arrow for this attack, so only
                // those attacks are logged.
                if (Objects.Effects.ArrowProjectileSpawner.SpawnNormal(player, targetId))
                    _logger.LogInformation("Attack {Action} of {Attacker} plays ArrowProjectileEffect on {Target}.", player.CurrentAction, attackerId, targetId);
            }
        });

        /// <summary>A walker was hit: a monster's health bar shows what it has left.</summary>
        private void OnObjectHit(ushort id, float healthLeft) => MuGame.ScheduleOnMainThread(() =>
        {
            if (World != null && World.TryGetWalkerById(id, out var walker) && walker is MonsterObject monster)
            {
                monster.UpdateHealthFraction(healthLeft);
                _logger.LogInformation("Monster {Id} is hit: {Health:P0} health left.", id, monster.HealthFraction);
            }
        });

        private void OnFireworks() => MuGame.ScheduleOnMainThread(ShowFireworks);

        /// <summary>Sets off the fireworks the server sent once the world is ready (those of the enter-game answer wait for it).</summary>
        private void ShowFireworks()
        {
            // Without a Ready world, the queue is left untouched for a later call. Otherwise the
            // loop drains every pending entry.
            if (World is not { Status: GameControlStatus.Ready } world)
                return;
            while (_network.PendingFireworks.TryDequeue(out var fireworks))
            {
                FireworksEffect.Spawn(world, fireworks.X, fireworks.Y, fireworks.Kind);
                _logger.LogInformation("Fireworks {Kind} play FireworksEffect over {X},{Y}.", fireworks.Kind, fireworks.X, fireworks.Y);
            }
        }

        private void OnNovaStage(ushort casterId, byte stage) => MuGame.ScheduleOnMainThread(() =>
        {
            if (World == null)
                return;
            NovaChargeEffect.UpdateStage(World, casterId, stage);
            _logger.LogInformation("Nova stage {Stage} of {Caster} plays NovaChargeEffect.", stage, casterId);
        });

        /// <summary>The marker on the tile the hero was sent to; it goes when the hero arrives.</summary>
        private void ShowMoveTarget(Point tile)
        {
            // The previous marker is taken out and disposed first, so only one marker ever stands
            // in the world.
            if (_moveTarget != null)
                World?.RemoveObject(_moveTarget);
            _moveTarget?.Dispose();
            var position = new Vector3((tile.X + 0.5f) * TerrainControl.TerrainScale, (tile.Y + 0.5f) * TerrainControl.TerrainScale, 0);
            // The marker sits on the terrain height at the tile's centre, or at 0 when there is no
            // world.
            position.Z = World?.Terrain.RequestTerrainHeight(position.X, position.Y) ?? 0;
            Hero.MoveTargetPosition = position;
            _moveTarget = new MoveTargetPostEffectObject { Position = position };
            World?.Objects.Add(_moveTarget);
        }

        public override void Update(GameTime gameTime)
        {
            base.Update(gameTime);
            if (Status != GameControlStatus.Ready || World == null)
                return;

            // The marker goes as soon as the hero is not moving. This covers both arrival and a
            // walk cut short.
            if (_moveTarget != null && !Hero.IsMoving)
            {
                World.RemoveObject(_moveTarget);
                _moveTarget.Dispose();
                _moveTarget = null;
            }

            var game = MuGame.Instance;
            // Hotkeys and Esc are read only while no control holds the keyboard focus.
            if (FocusControl == null)
            {
                foreach (var window in _windowKeys)
                {
                    // A key counts only on the frame it goes down, not while it is held. Otherwise
                    // a held key would flip the window every frame.
                    if (window.Keys.Any(key => game.Keyboard.IsKeyDown(key) && game.PrevKeyboard.IsKeyUp(key)))
                        window.Toggle();
                }

                // Esc no window has used (an open menu uses its own) opens the pause menu.
                if (game.Keyboard.IsKeyDown(Keys.Escape) && game.PrevKeyboard.IsKeyUp(Keys.Escape) && !IsKeyboardEscapeConsumed)
                {
                    ConsumeKeyboardEscape();
                    PauseMenu.Show();
                }
            }

            // A click on an NPC talks to it; on a player with an open shop, asks for the shop; on a monster, hits it.
            if (game.UiMouseState.LeftButton == ButtonState.Pressed && game.PrevUiMouseState.LeftButton == ButtonState.Released && !IsMouseInputConsumed && !IsPointerOverUi
                && World.PickWalker((game.UiMouseState.Position.ToVector2() * Main.Controls.UI.UiScaler.Scale).ToPoint()) is { } clicked)
            {
                // The NPC test comes first because merchants and vault keepers are MonsterObjects
                // too. A plain monster falls through to the attack branch.
                if (clicked is MonsterObject && _network.ObjectsInView.TryGetValue(clicked.NetworkId, out var npc) && npc.Type is NpcMerchant or NpcVaultKeeper)
                    _ = _network.GetCharacterService().SendTalkToNpcAsync(clicked.NetworkId);
                else if (clicked is PlayerObject && _network.PlayerShopsInView.ContainsKey(clicked.NetworkId))
                    RequestPlayerShop(clicked.NetworkId);
                else if (clicked is MonsterObject)
                    Attack(clicked.NetworkId);
            }

            // F1–F10 use the skill on that hotbar slot on the walker under the mouse.
            for (int i = 0; i < KeyConfiguration.SkillHotkeyCount; i++)
            {
                // Keys.F1 + i relies on the XNA Keys enum numbering F1, F2 and so on
                // consecutively.
                var key = Keys.F1 + i;
                if (game.Keyboard.IsKeyDown(key) && game.PrevKeyboard.IsKeyUp(key))
                    ModernHud.UseSlot(i);
            }
        }

        /// <summary>The hero hits a monster: with a bow in the right hand it shoots, else it swings its weapon.</summary>
        private void Attack(ushort targetId)
        {
            var weapon = _network.GetCharacterState().GetInventoryItems().GetValueOrDefault((byte)0);
            // Slot 0 is the right hand. A bow is recognised by the high four bits of the item's
            // first byte, the same split used for drops. An empty slot compares as false and gives
            // the sword swing.
            var action = weapon?[0] >> 4 == BowGroup ? PlayerAction.PlayerAttackBow : PlayerAction.PlayerAttackSwordRight1;
            _ = _network.GetCharacterService().SendHitRequestAsync(targetId, (byte)action);
        }

        /// <summary>
        /// Leaves the world for the character select: the server takes the hero out of the game, and
        /// the account's character list it sends then opens the select scene.
        /// </summary>
        private void LeaveToCharacterSelect()
        {
            PauseMenu.Hide();
            // Removing before adding keeps the handler hooked only once, even if the menu asks to
            // leave twice.
            _network.CharacterListReceived -= OnCharacterList;
            _network.CharacterListReceived += OnCharacterList;
            _ = LeaveGameAsync();
        }

        private async Task LeaveGameAsync()
        {
            var service = _network.GetCharacterService();
            // The logout is awaited before the character list is requested, so the two are sent in
            // that order.
            await service.SendLogoutAsync(1);
            await service.RequestCharacterListAsync();
        }

        private void OnCharacterList()
        {
            // Unhooked first, so one received list opens the select scene only once.
            _network.CharacterListReceived -= OnCharacterList;
            List<(string, CharacterClassNumber, ushort, byte[])> characters;
            // The list is copied under a lock on itself, so the new scene gets a snapshot rather
            // than the collection the network side writes to.
            lock (_network.Characters)
                characters = _network.Characters.ToList();
            MuGame.ScheduleOnMainThread(() => MuGame.Instance.ChangeScene(new SelectCharacterScene(characters, _network)));
        }

        /// <summary>
        /// The two NPC spawn types that Update treats as NPCs to talk to rather than monsters to
        /// attack.
        /// </summary>
        private const ushort NpcMerchant = 253;
        /// <summary>
        /// Compared with the item group taken from the weapon's first byte in Attack.
        /// </summary>
        private const int BowGroup = 4;
        private const ushort NpcVaultKeeper = 250;

        private void RequestPlayerShop(ushort ownerId)
        {
            // The window is told which owner to expect before the request goes out, ahead of any
            // answer.
            PlayerShop.ExpectShop(ownerId);
            _ = _network.GetCharacterService().SendPlayerShopItemListRequestAsync(ownerId);
        }

        private void OnPlayerShopList(ushort ownerId, string ownerName, string title, IReadOnlyList<(byte Slot, byte[] Content, uint Price)> items)
            => MuGame.ScheduleOnMainThread(() => PlayerShop.AcceptList(ownerId, ownerName, title, items, isUpdate: false));

        private void OnPlayerShopPurchase(ushort ownerId, bool success) => MuGame.ScheduleOnMainThread(() => PlayerShop.PurchaseFinished(ownerId, success));

        private void OnPlayerShopChanged(ushort ownerId, string title)
        {
            // Only a null title, a closed shop, has an effect. It closes the window if that
            // owner's shop is the one shown; other changes are ignored here.
            if (title == null)
                MuGame.ScheduleOnMainThread(() => PlayerShop.CloseIfOwner(ownerId));
        }

        /// <summary>
        /// An NPC answered (its goods or the vault follow into the character state): its action
        /// menu, the greeting on the info line, opens the window beside the inventory.
        /// </summary>
        private void OnNpcDialog(ushort npcId, byte kind) => MuGame.ScheduleOnMainThread(() =>
        {
            // The menu is declared before the local Close function so Close can capture it. Both
            // the entry's action and the close button then remove and dispose the same instance.
            OrnateMenuWindow menu = null;
            void Close()
            {
                Controls.Remove(menu);
                menu.Dispose();
            }

            // kind 1 gives the vault keeper menu. Any other value gives the merchant menu.
            menu = new OrnateMenuWindow(kind == 1 ? "VAULT KEEPER" : "MERCHANT", new[]
            {
                new OrnateMenuEntry(kind == 1 ? "Open vault" : "Trade and repair", kind == 1 ? "vault" : "shop", () =>
                {
                    // The menu is closed before the inventory and the chosen window open beside
                    // it.
                    Close();
                    InventoryControl.Show();
                    if (kind == 1)
                        VaultControl.Instance.Show();
                    else
                    {
                        // Switched to repair mode before being shown.
                        NpcShopControl.Instance.SetRepairShop(true);
                        NpcShopControl.Instance.Show();
                    }
                }),
            })
            {
                InfoLine = () => kind == 1 ? "Your belongings are safe with me." : "Take a look at my wares.",
                ShowCloseButton = true,
            };
            menu.CloseRequested += (_, _) => Close();
            Controls.Add(menu);
        });

        /// <summary>A chat room with a friend was opened: join it on the chat server and show its window.</summary>
        private void OnChatRoomOpened(ChatRoomInvite invite) => MuGame.ScheduleOnMainThread(async () =>
        {
            // The window is added and shown before connecting, so it is visible while the
            // connection is made.
            var session = new Networking.ChatRoomSession(MuGame.AppLoggerFactory, invite.RoomId, invite.Token, invite.FriendName);
            var window = new ChatRoomWindow(session, Hero.Name);
            Controls.Add(window);
            window.Show();
            var settings = MuGame.ReadSettingsSection("Connection");
            // The port comes from the Connection settings' ChatPort, or the session's default when
            // the setting or the section is absent.
            await session.ConnectAsync(invite.Host, (int?)settings?["ChatPort"] ?? Networking.ChatRoomSession.DefaultPort);
        });

        /// <summary>
        /// Event types 1 to 3 have their own title. Any other type is shown under a generic one.
        /// </summary>
        private void OnEventScore(byte type, int ownRank, IReadOnlyList<(string Name, uint Score, uint Experience, uint Money)> rows)
            => MuGame.ScheduleOnMainThread(() => _scores.ShowResults(type switch
            {
                1 => "BLOOD CASTLE",
                2 => "DEVIL SQUARE",
                3 => "CHAOS CASTLE",
                _ => "EVENT RESULT",
            }, ownRank, rows.Select(r => new MiniGameScoreWindow.Entry(r.Name, r.Score, r.Experience, r.Money))));

        private void OnNotice(string message) => MuGame.ScheduleOnMainThread(() => RequestDialog.ShowInfo(message));

        /// <summary>
        /// Buff visuals are applied on the main thread because they change objects in the current
        /// world.
        /// </summary>
        private void OnBuffChanged(ushort playerId, byte effectId, bool active)
            => MuGame.ScheduleOnMainThread(() => BuffEffects.Apply(playerId, effectId, active));

        /// <summary>
        /// Every handler the constructor and LeaveToCharacterSelect hooked is removed, so the
        /// shared network manager stops calling into a disposed scene.
        /// </summary>
        public override void Dispose()
        {
            _network.GetFriendManager().ChatRoomOpened -= OnChatRoomOpened;
            _network.CharacterListReceived -= OnCharacterList;
            _network.PlayerShopListReceived -= OnPlayerShopList;
            _network.PlayerShopPurchaseResult -= OnPlayerShopPurchase;
            _network.PlayerShopChanged -= OnPlayerShopChanged;
            _network.NpcDialog -= OnNpcDialog;

            _network.EventScore -= OnEventScore;
            _network.Notice -= OnNotice;
            _network.MapChanged -= OnMapChanged;
            _network.SkillAnimation -= OnSkillAnimation;
            _network.AttackAnimation -= OnAttackAnimation;
            _network.Fireworks -= OnFireworks;
            _network.NovaStage -= OnNovaStage;
            _network.ObjectHit -= OnObjectHit;
            _network.AppearanceChanged -= OnAppearanceChanged;
            _network.GetBuffManager().BuffChanged -= OnBuffChanged;
            _network.ObjectsAdded -= OnObjectsAdded;
            _network.PlayerAdded -= OnPlayerAdded;
            _network.ObjectsRemoved -= OnObjectsRemoved;
            _network.ItemsDropped -= OnItemsDropped;
            _network.ObjectWalked -= OnObjectWalked;
            base.Dispose();
        }
    }
}
