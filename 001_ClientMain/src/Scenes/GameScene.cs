using Client.Main.Controls;
using Client.Main.Objects.Player;
using Client.Main.Worlds;
using Microsoft.Extensions.Logging;
using Microsoft.Xna.Framework;
using MUnique.OpenMU.Network.Packets;

namespace Client.Main.Scenes
{
    /// <summary>
    /// The game: the world of the character's map with the hero (a <see cref="PlayerObject"/>)
    /// standing on its tile; a click on the ground walks the hero and the camera follows it.
    /// </summary>
    public class GameScene : BaseScene
    {
        private static readonly Dictionary<short, Type> WorldsByMap = new()
        {
            [0] = typeof(LorenciaWorld),
            [2] = typeof(DeviasWorld),
        };

        private readonly ILogger _logger = MuGame.AppLoggerFactory?.CreateLogger<GameScene>();
        private readonly short _mapId;

        public GameScene((string Name, CharacterClassNumber Class, ushort Level, byte[] Appearance) character, short mapId = 0, Vector2? location = null)
        {
            _mapId = mapId;
            Hero = new PlayerObject(character.Class, character.Appearance) { Name = character.Name };
            Hero.Location = location ?? new Vector2(135, 128);
            Hero.WalkRequested += (_, path) => _logger?.LogInformation("Hero walks to {Tile} ({Steps} tiles).", path[^1], path.Count);
        }

        public PlayerObject Hero { get; }

        public override async Task Load()
        {
            await ChangeWorld(WorldsByMap.GetValueOrDefault(_mapId, typeof(LorenciaWorld)));
            await base.Load();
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
    }
}
