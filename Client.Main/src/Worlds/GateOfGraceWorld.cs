/*
 * Registers map 51 as a walkable world. When its map objects are created, one spark emitter is set
 * on the ground, before the base map objects are added.
 */
using Client.Main.Controls;
using Client.Main.Objects.Effects.Scene;
using Microsoft.Xna.Framework;

namespace Client.Main.Worlds
{
    /// <summary>The Gate of Grace, whose spring sends twinkling motes up beside the gate.</summary>
    [WorldInfo(51, "Gate of Grace")]
    public class GateOfGraceWorld : WalkableWorldControl
    {
        public GateOfGraceWorld() : base(51)
        {
        }

        protected override Task CreateMapObjects()
        {
            // The .5 puts the emitter at the centre of tile (122, 144). Its height is read from
            // Terrain, which must already exist when this runs.
            float x = 122.5f * TerrainControl.TerrainScale, y = 144.5f * TerrainControl.TerrainScale;
            Objects.Add(new RisingSparks(new Vector3(x, y, Terrain.RequestTerrainHeight(x, y)), 220f, 30f, new Vector2(40f, 90f), 0.15f,
                new Vector3(1f, 0.9f, 0.6f), new Vector3(0.6f, 0.85f, 1f)));
            return base.CreateMapObjects();
        }
    }
}
