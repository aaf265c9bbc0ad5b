using Microsoft.Xna.Framework.Graphics;

namespace Client.Main.Graphics
{
    /// <summary>
    /// The switch and target of the ground's shadow mask. The renderer has no shadow-mask pass
    /// yet: <see cref="Texture"/> stays null and <see cref="Enabled"/> is only kept.
    /// </summary>
    public static class GroundShadowMask
    {
        public static bool Enabled { get; set; } = true;

        /// <summary>The mask drawn this frame; null while no pass draws one.</summary>
        public static Texture Texture { get; private set; }
    }
}
