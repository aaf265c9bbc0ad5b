/*
 * Registers map 2 as Devias, a walkable world with no extra objects.
 */
using Client.Main.Controls;

namespace Client.Main.Worlds
{
    [WorldInfo(2, "Devias")]
    public class DeviasWorld : WalkableWorldControl
    {
        public DeviasWorld() : base(2)
        {
        }
    }
}
