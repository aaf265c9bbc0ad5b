/*
 * Renders wings as a model without a shadow, plus the special item overlay passes. It keeps
 * short-lived lightning flashes as children. SpawnLightning adds each flash with a 0.2-second
 * lifetime. Update counts the lifetime down by frame time, fades the flash as it goes, and removes
 * and disposes it at zero.
 */
using Client.Main.Objects.Effects;
using Microsoft.Xna.Framework;

namespace Client.Main.Objects.Wings
{
    /// <summary>Wings worn on a player's back; some spark with short lightning flashes.</summary>
    public class WingObject : ModelObject
    {
        private const float FlashSeconds = 0.2f;

        /// <summary>
        /// Each flash is paired with its remaining seconds. The tuple is written back each frame
        /// because value tuples are copies.
        /// </summary>
        private readonly List<(JointThunderEffect Flash, float Left)> _flashes = new();

        public WingObject()
        {
            RenderShadow = false;
        }

        /// <summary>A brief lightning flash at a point in the wing's own space.</summary>
        public void SpawnLightning(Vector3 position, float scale)
        {
            var flash = new JointThunderEffect { Position = position, Scale = scale };
            _flashes.Add((flash, FlashSeconds));
            // As a child, the flash is drawn relative to the wing.
            Children.Add(flash);
        }

        protected override bool IsOverlayOnlyMesh(int mesh) => IsSpecialItemOverlayOnlyMesh(mesh);

        public override void Draw(GameTime gameTime)
        {
            base.Draw(gameTime);
            DrawSpecialItemPasses(gameTime);
        }

        public override void Update(GameTime gameTime)
        {
            base.Update(gameTime);
            float seconds = (float)gameTime.ElapsedGameTime.TotalSeconds;
            // The loop walks backwards, so RemoveAt does not shift entries that have not been
            // visited yet.
            for (int i = _flashes.Count - 1; i >= 0; i--)
            {
                var (flash, left) = _flashes[i];
                left -= seconds;
                if (left > 0)
                {
                    _flashes[i] = (flash, left);
                    // Fades linearly. With 0.1 s left, alpha is 0.1 / 0.2 = 0.5.
                    flash.Alpha = left / FlashSeconds;
                    continue;
                }

                // Removes the flash from the list and from Children before disposing it, so
                // neither still holds a disposed effect.
                _flashes.RemoveAt(i);
                Children.Remove(flash);
                flash.Dispose();
            }
        }
    }
}
