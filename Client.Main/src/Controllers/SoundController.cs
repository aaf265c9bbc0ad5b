/*
 * Loads each sound once on a background task and caches that task per path, ignoring case, then
 * plays from the finished result. A play that arrives before its load has finished schedules
 * itself to run again when the load completes. Single-channel plays reuse one SoundEffectInstance
 * per path and stop it before playing again. A device-level failure sets a shared flag that makes
 * every later load and play return at once.
 */
using System.Collections.Concurrent;
using Client.Main.Content;
using Microsoft.Extensions.Logging;
using Microsoft.Xna.Framework.Audio;

namespace Client.Main.Controllers
{
    /// <summary>
    /// Plays the game's .wav sounds from the data folder. A missing file is silence, and when the
    /// audio device fails the controller turns itself off; no sound call ever stops the game.
    /// </summary>
    public class SoundController
    {
        /// <summary>
        /// Holding a Lazy means two threads asking for the same path at once start only one
        /// Task.Run: GetOrAdd may build two wrappers, but only the stored one has its Value read. A
        /// null result is cached like any other, so a missing file is never looked up again.
        /// </summary>
        private readonly ConcurrentDictionary<string, Lazy<Task<SoundEffect>>> _sounds = new(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, SoundEffectInstance> _channels = new(StringComparer.OrdinalIgnoreCase);
        private readonly ILogger _logger = MuGame.AppLoggerFactory?.CreateLogger<SoundController>();
        /// <summary>
        /// Written from background load threads as well as the game thread; once set it is never
        /// cleared by this class.
        /// </summary>
        private volatile bool _audioFailed;

        public static SoundController Instance { get; } = new();

        public Task PreloadSoundAsync(string path) => GetSound(path);

        /// <summary>Plays the sound; several plays of it may overlap.</summary>
        public void PlayBuffer(string path) => Play(path, singleChannel: false);

        /// <summary>Plays the sound on its own channel: a play still sounding is stopped first.</summary>
        public void PlayBufferSingleChannel(string path) => Play(path, singleChannel: true);

        private void Play(string path, bool singleChannel)
        {
            if (!Constants.SOUND_EFFECTS || _audioFailed || string.IsNullOrEmpty(path))
                return;

            var sound = GetSound(path);
            // OnlyOnRanToCompletion means a faulted load never replays. A load that returns null
            // still continues, and the second call then stops at the null check below.
            if (!sound.IsCompleted)
            {
                // First use: play once it has loaded.
                sound.ContinueWith(_ => Play(path, singleChannel), TaskContinuationOptions.OnlyOnRanToCompletion);
                return;
            }

            // A loaded task with a null result stands for a missing or unreadable file, or for
            // audio that was turned off during the load.
            if (!sound.IsCompletedSuccessfully || sound.Result == null)
                return;

            try
            {
                if (singleChannel)
                {
                    // There is one instance per path, with case ignored, so the stop-then-play
                    // cuts short only an earlier play of this same path.
                    var instance = _channels.GetOrAdd(path, _ => sound.Result.CreateInstance());
                    instance.Stop();
                    instance.Play();
                }
                else
                {
                    sound.Result.Play();
                }
            }
            catch (Exception ex)
            {
                Fail(ex);
            }
        }

        private Task<SoundEffect> GetSound(string path)
        {
            // After a failure this returns a finished null task without caching anything, so
            // nothing new is read or stored.
            if (string.IsNullOrEmpty(path) || _audioFailed)
                return Task.FromResult<SoundEffect>(null);
            return _sounds.GetOrAdd(path, p => new Lazy<Task<SoundEffect>>(() => Task.Run(() => Read(p)))).Value;
        }

        private SoundEffect Read(string path)
        {
            var file = DataFiles.Resolve(path);
            if (file == null)
                return null;

            try
            {
                using var stream = File.OpenRead(file);
                return SoundEffect.FromStream(stream);
            }
            catch (Exception ex) when (ex is NoAudioHardwareException or InstancePlayLimitException or TypeInitializationException or DllNotFoundException)
            {
                Fail(ex);
            }
            catch (Exception ex)
            {
                _logger?.LogWarning("Sound {Path} could not be read: {Message}", file, ex.Message);
            }

            return null;
        }

        private void Fail(Exception ex)
        {
            // Only the first failure is logged; later calls return here.
            if (_audioFailed)
                return;
            _audioFailed = true;
            _logger?.LogWarning("Audio is off: {Message}", ex.Message);
        }
    }
}
