using Microsoft.Xna.Framework;

namespace Client.Main.Controllers
{
    /// <summary>
    /// Frame timing: the average frame rate, the world clock in milliseconds, and the factor that
    /// scales per-frame animation steps to the 25 frames per second they were made for.
    /// </summary>
    public class FPSCounter
    {
        private const float ReferenceFps = 25f;

        private double _sampleTime;
        private int _sampleFrames;

        public static FPSCounter Instance { get; } = new();

        public float FPS_AVG { get; private set; }

        /// <summary>How many reference frames passed in the last frame (1 at 25 fps, 0.5 at 50).</summary>
        public float FPS_ANIMATION_FACTOR { get; private set; } = 1f;

        /// <summary>Milliseconds of game time since the start.</summary>
        public double WorldTime { get; private set; }

        public void CalcFPS(GameTime gameTime)
        {
            double elapsed = gameTime.ElapsedGameTime.TotalSeconds;
            WorldTime += elapsed * 1000.0;
            FPS_ANIMATION_FACTOR = (float)Math.Clamp(elapsed * ReferenceFps, 0.0, 4.0);

            _sampleTime += elapsed;
            _sampleFrames++;
            if (_sampleTime >= 0.5)
            {
                FPS_AVG = (float)(_sampleFrames / _sampleTime);
                _sampleTime = 0;
                _sampleFrames = 0;
            }
        }

        /// <summary>
        /// A chance that keeps an "every n-th reference frame" event at its rate whatever the
        /// frame rate: true with probability FPS_ANIMATION_FACTOR / reference.
        /// </summary>
        public bool RandFPSCheck(int reference = 1)
            => MuGame.Random.NextDouble() * Math.Max(reference, 1) < FPS_ANIMATION_FACTOR;
    }
}
