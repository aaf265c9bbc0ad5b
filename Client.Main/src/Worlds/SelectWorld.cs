using Client.Main.Controls;
using Client.Main.Objects;
using Client.Main.Objects.Worlds.SelectWorld;
using Microsoft.Xna.Framework;

namespace Client.Main.Worlds
{
    /// <summary>
    /// The character-select backdrop (data folder 94): sky models, a pool with a waterfall, fireflies
    /// and sparks, and a glowing pedestal under the selected character. The characters stand on
    /// <see cref="CharacterSlots"/>.
    /// </summary>
    [WorldInfo(93, "Character Select")]
    public class SelectWorld : WalkableWorldControl
    {
        /// <summary>Base texture index of a water tile (what <see cref="PoolSurface"/> looks for).</summary>
        private const byte WaterTexture = 5;

        private static readonly Rectangle PoolTiles = new(122, 132, 13, 5);

        /// <summary>The backdrop object types the world shows as <see cref="SkyObject"/>s.</summary>
        private static readonly int[] SkyObjectTypes = { 0, 1, 2 };

        public SelectWorld() : base(93)
        {
        }

        /// <summary>Where the characters stand, in order of their slots.</summary>
        public static IReadOnlyList<Vector3> CharacterSlots { get; } = new[]
        {
            new Vector3(12800, 12800, 0), new Vector3(12550, 12700, 0), new Vector3(13050, 12700, 0),
            new Vector3(12300, 12600, 0), new Vector3(13300, 12600, 0),
        };

        internal PedestalGlow Glow { get; private set; }

        protected override Vector3 CameraTarget => new(12800, 12900, 100);

        protected override Task CreateMapObjects()
        {
            foreach (var type in SkyObjectTypes)
                Objects.Add(new SkyObject { Type = type, Position = new Vector3(12800, 14500, 0) });

            for (int x = PoolTiles.Left; x < PoolTiles.Right; x++)
            {
                for (int y = PoolTiles.Top; y < PoolTiles.Bottom; y++)
                    Terrain.SetBaseTextureIndex(x, y, WaterTexture);
            }

            var pedestal = CharacterSlots[0];
            Objects.Add(new PoolSurface(PoolTiles));
            Objects.Add(new SceneAtmosphere(pedestal, new Vector3(12800, 13000, 220), new Vector3(900, 600, 200)));
            Objects.Add(new WaterfallMist(new Vector3(12300, 13800, 420), new Vector3(13300, 13800, 420),
                new Vector3(12300, 13750, 440), new Vector3(13300, 13750, 440), 420f));
            Glow = new PedestalGlow(pedestal);
            Objects.Add(Glow);
            return base.CreateMapObjects();
        }
    }
}
