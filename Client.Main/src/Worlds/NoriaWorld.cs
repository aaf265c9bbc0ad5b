/*
 * Registers map 3 as a walkable world and adds one mist emitter, set on the terrain at the centre
 * of tile (176, 120), before the base map objects.
 */
using Client.Main.Controls;
using Client.Main.Objects.Effects.Scene;
using Microsoft.Xna.Framework;

namespace Client.Main.Worlds
{
    /// <summary>Noria, with mist rising at the foot of its waterfall beside the gate.</summary>
    [WorldInfo(3, "Noria")]
    public class NoriaWorld : WalkableWorldControl
    {
        public NoriaWorld() : base(3)
        {
        }

        protected override Task CreateMapObjects()
        {
            float x = 176.5f * TerrainControl.TerrainScale, y = 120.5f * TerrainControl.TerrainScale;
            Objects.Add(new SplashMist(new Vector3(x, y, Terrain.RequestTerrainHeight(x, y)), rate: 12f, radius: 150f, alpha: 0.35f, size: 1.2f, rise: 40f));
            return base.CreateMapObjects();
        }
    }
}
