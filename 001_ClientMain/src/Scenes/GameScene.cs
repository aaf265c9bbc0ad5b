using Client.Main.Controls;
using Client.Main.Networking;
using Client.Main.Objects;
using Client.Main.Objects.Player;
using Client.Main.Worlds;
using Microsoft.Extensions.Logging;
using Microsoft.Xna.Framework;
using MUnique.OpenMU.Network.Packets;

namespace Client.Main.Scenes
{
    /// <summary>
    /// The game: the world of the character's map with the hero (a <see cref="PlayerObject"/>)
    /// on its tile. A click on the ground walks the hero and the server hears of it; the
    /// monsters, NPCs and players the server reports come, walk and go.
    /// </summary>
    public class GameScene : BaseScene
    {
        private static readonly Dictionary<byte, Type> WorldsByMap = new()
        {
            [0] = typeof(LorenciaWorld),
            [2] = typeof(DeviasWorld),
        };

        private readonly NetworkManager _network = MuGame.Network;
        private readonly ILogger _logger = MuGame.AppLoggerFactory.CreateLogger<GameScene>();

        public GameScene((string Name, CharacterClassNumber Class, ushort Level, byte[] Appearance) character)
        {
            var state = _network.GetCharacterState();
            Hero = new PlayerObject(character.Class, character.Appearance) { Name = character.Name, NetworkId = state.Id };
            Hero.Location = new Vector2(state.PositionX, state.PositionY);
            Hero.WalkRequested += (_, path) => _ = _network.GetCharacterService().SendWalkRequestAsync(path);

            _network.ObjectsAdded += OnObjectsAdded;
            _network.PlayerAdded += OnPlayerAdded;
            _network.ObjectsRemoved += OnObjectsRemoved;
            _network.ObjectWalked += OnObjectWalked;
        }

        public PlayerObject Hero { get; }

        public override async Task Load()
        {
            var state = _network.GetCharacterState();
            await ChangeWorld(WorldsByMap.GetValueOrDefault(state.MapId, typeof(LorenciaWorld)));
            await base.Load();

            // What the server reported before the scene listened.
            OnObjectsAdded(_network.ObjectsInView.Values.ToList());
            foreach (var player in _network.PlayersInView.Values)
                OnPlayerAdded(player);
        }

        /// <summary>Moves the hero into a new world of the given type, replacing the current one.</summary>
        public void ChangeMap(Type worldType) => _ = ChangeWorld(worldType);

        private async Task ChangeWorld(Type worldType)
        {
            var previous = World;
            if (previous != null)
            {
                previous.Objects.Remove(Hero);
                Controls.Remove(previous);
                previous.Dispose();
            }

            var world = (WalkableWorldControl)Activator.CreateInstance(worldType);
            world.Walker = Hero;
            World = world;
            Controls.Add(world);
            if (world.Status == GameControlStatus.NonInitialized)
                await world.Load();
            Hero.Location = Hero.Location;
            world.Objects.Add(Hero);
            if (Hero.Status == GameControlStatus.NonInitialized)
                await Hero.Load();
        }

        private void OnObjectsAdded(IReadOnlyList<ObjectSpawn> spawns) => MuGame.ScheduleOnMainThread(() =>
        {
            foreach (var spawn in spawns)
                Place(new MonsterObject(spawn.Type), spawn.Id, spawn.X, spawn.Y, spawn.TargetX, spawn.TargetY, spawn.Direction);
        });

        private void OnPlayerAdded(PlayerSpawn spawn) => MuGame.ScheduleOnMainThread(() =>
        {
            if (spawn.Id != Hero.NetworkId)
                Place(new PlayerObject(spawn.Class, spawn.Appearance) { Name = spawn.Name }, spawn.Id, spawn.X, spawn.Y, spawn.TargetX, spawn.TargetY, spawn.Direction);
        });

        /// <summary>Puts a walker the server reports into the world (replacing one with its id) and walks it to its target.</summary>
        private void Place(WalkerObject walker, ushort id, byte x, byte y, byte targetX, byte targetY, byte direction)
        {
            if (World == null)
                return;
            if (World.TryGetWalkerById(id, out var existing))
                Remove(existing);

            walker.NetworkId = id;
            walker.Direction = (Direction)(direction % 8);
            _logger.LogInformation("{Kind} {Id} ({Name}) appears at {X},{Y}.", walker.GetType().Name, id,
                walker is PlayerObject player ? player.Name : ((MonsterObject)walker).Type.ToString(), x, y);
            World.Objects.Add(walker);
            walker.Location = new Vector2(x, y);
            if (targetX != x || targetY != y)
                walker.MoveTo(new Vector2(targetX, targetY), sendToServer: false, usePathfinding: true);
        }

        private void OnObjectsRemoved(IReadOnlyList<ushort> ids) => MuGame.ScheduleOnMainThread(() =>
        {
            foreach (var id in ids)
            {
                if (World != null && World.TryGetWalkerById(id, out var walker) && walker != Hero)
                    Remove(walker);
            }
        });

        private void Remove(WalkerObject walker)
        {
            World.RemoveObject(walker);
            walker.Dispose();
        }

        private void OnObjectWalked(ushort id, byte x, byte y, byte direction) => MuGame.ScheduleOnMainThread(() =>
        {
            if (World != null && World.TryGetWalkerById(id, out var walker) && walker != Hero)
            {
                _logger.Log(walker is PlayerObject ? LogLevel.Information : LogLevel.Debug, "{Id} walks to {X},{Y}.", id, x, y);
                walker.MoveTo(new Vector2(x, y), sendToServer: false, usePathfinding: true);
            }
        });

        public override void Dispose()
        {
            _network.ObjectsAdded -= OnObjectsAdded;
            _network.PlayerAdded -= OnPlayerAdded;
            _network.ObjectsRemoved -= OnObjectsRemoved;
            _network.ObjectWalked -= OnObjectWalked;
            base.Dispose();
        }
    }
}
