/*
 * Registers map 0 as Lorencia, a walkable world, and adds five birds circling a fixed town point,
 * kept in a property for diagnostics.
 */
using Client.Main.Controls;
using Microsoft.Xna.Framework;

namespace Client.Main.Worlds
{
    [WorldInfo(0, "Lorencia")]
    public class LorenciaWorld : WalkableWorldControl
    {
        public LorenciaWorld() : base(0)
        {
        }

        /// <summary>The birds over the town.</summary>
        public BirdFlock BirdsForDiagnostics { get; private set; }

        protected override Task CreateMapObjects()
        {
            // The center has z 0, so the flock's height is absolute, not measured above the town's
            // ground.
            BirdsForDiagnostics = new BirdFlock(new Vector3(13500, 12800, 0), 5);
            Objects.Add(BirdsForDiagnostics);
            return base.CreateMapObjects();
        }
    }
}
