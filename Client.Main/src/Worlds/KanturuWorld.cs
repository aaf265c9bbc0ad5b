using Client.Main.Controls;
using Client.Main.Objects.Effects.Scene;
using Microsoft.Xna.Framework;

namespace Client.Main.Worlds
{
    /// <summary>Kanturu, where the beam runs out over the sea from the shore beside the gate and the water glitters along it.</summary>
    [WorldInfo(38, "Kanturu")]
    public class KanturuWorld : WalkableWorldControl
    {
        public KanturuWorld() : base(38)
        {
        }

        protected override Task CreateMapObjects()
        {
            float x = 90.5f * TerrainControl.TerrainScale, y = 136.5f * TerrainControl.TerrainScale;
            var near = new Vector3(x, y, Terrain.RequestTerrainHeight(x, y));
            Objects.Add(new SeaGlitter(near, near + new Vector3(0f, 4000f, 0f), 60f, 400f, 50f));
            return base.CreateMapObjects();
        }
    }
}
