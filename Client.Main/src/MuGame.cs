using System.Text.Json;
using System.Text.Json.Nodes;
using Client.Main.Controllers;
using Client.Main.Diagnostics;
using Client.Main.Scenes;
using Microsoft.Extensions.Logging;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Client.Main
{
    /// <summary>
    /// The client: opens the 1280×720 window, owns the shared services and the active scene, and
    /// runs each frame's main-thread work, input, update and draw.
    /// </summary>
    public class MuGame : Game
    {
        private static readonly object SettingsLock = new();
        private static int _mainThreadId;

        private readonly GraphicsDeviceManager _graphics;
        private readonly ILogger _logger;

        public MuGame()
        {
            Instance = this;
            _mainThreadId = Environment.CurrentManagedThreadId;
            AppLoggerFactory ??= LoggerFactory.Create(builder => builder
                .AddSimpleConsole(o => o.SingleLine = true)
                .SetMinimumLevel(LogLevel.Information));
            _logger = AppLoggerFactory.CreateLogger<MuGame>();
            Network = new Networking.NetworkManager(AppLoggerFactory);

            _graphics = new GraphicsDeviceManager(this)
            {
                PreferredBackBufferWidth = 1280,
                PreferredBackBufferHeight = 720,
                GraphicsProfile = GraphicsProfile.HiDef,
            };
            Content.RootDirectory = "Content";
            IsMouseVisible = true;
            Window.Title = "Client";
        }

        public static MuGame Instance { get; private set; }
        public static Random Random { get; } = new();
        public static int FrameIndex { get; private set; }
        public static ILoggerFactory AppLoggerFactory { get; private set; }
        public static Controllers.TaskScheduler TaskScheduler { get; } = new();
        public static Networking.NetworkManager Network { get; private set; }

        /// <summary>The settings file beside the program; a default copy ships with it.</summary>
        public static string SettingsPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "settings.json");

        public BaseScene ActiveScene { get; private set; }
        public GameTime GameTime { get; private set; } = new();
        public KeyboardState Keyboard { get; private set; }
        public KeyboardState PrevKeyboard { get; private set; }
        public MouseState UiMouseState { get; private set; }
        public MouseState PrevUiMouseState { get; private set; }

        /// <summary>Runs the action on the main thread at the start of the next update.</summary>
        public static void ScheduleOnMainThread(Action action)
            => MainThreadDispatcher.Enqueue(action);

        public static void ScheduleOnMainThread(Action action, MainThreadDispatcher.WorkPriority priority, string name)
            => MainThreadDispatcher.Enqueue(action, priority, name);

        /// <summary>Runs the function on the main thread (at once when called there) and hands back its result.</summary>
        public static Task<T> RunOnMainThread<T>(Func<T> function)
        {
            if (Environment.CurrentManagedThreadId == _mainThreadId)
                return Task.FromResult(function());

            var result = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            ScheduleOnMainThread(() =>
            {
                try
                {
                    result.SetResult(function());
                }
                catch (Exception ex)
                {
                    result.SetException(ex);
                }
            });
            return result.Task;
        }

        /// <summary>Replaces the active scene; the old one is disposed and the new one starts loading.</summary>
        public void ChangeScene(BaseScene scene)
        {
            var previous = ActiveScene;
            ActiveScene = scene;
            previous?.Dispose();
            _ = LoadScene(scene);
        }

        private async Task LoadScene(BaseScene scene)
        {
            try
            {
                await scene.Load();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Loading {Scene} failed.", scene.GetType().Name);
            }
        }

        protected override void Initialize()
        {
            base.Initialize();
            _graphics.ApplyChanges();
            // The options saved by the settings window; they apply as they are restored.
            Controls.UI.Game.PauseMenu.Settings.SettingsPersistence.Restore();
            // With MU_STRESS=1 the stress mode takes over once the device, the network and the
            // settings are ready: it loads the data and builds its own first scene.
            if (StressHarness.Enabled)
                StressHarness.Start(this);
        }

        /// <summary>Applies the frame-rate and synchronisation options (<see cref="Constants"/>) to the window.</summary>
        public void ApplyGraphicsOptions()
        {
            IsFixedTimeStep = !Constants.UNLIMITED_FPS;
            _graphics.SynchronizeWithVerticalRetrace = !Constants.DISABLE_VSYNC;
            _graphics.PreferMultiSampling = Constants.MSAA_ENABLED;
            _graphics.ApplyChanges();
        }

        protected override void LoadContent()
        {
            GraphicsManager.Instance.Init(GraphicsDevice, Content);
            _logger.LogInformation("Data path: {Path}", Constants.DataPath);
            if (!StressHarness.Enabled)
                ChangeScene(new LoginScene());
        }

        protected override void Update(GameTime gameTime)
        {
            FrameProfiler.BeginUpdate();
            UpdatePassProfiler.BeginFrame();
            GameTime = gameTime;
            FrameIndex++;
            MainThreadDispatcher.RunPending(_logger);

            PrevKeyboard = Keyboard;
            PrevUiMouseState = UiMouseState;
            if (IsActive)
            {
                Keyboard = Microsoft.Xna.Framework.Input.Keyboard.GetState();
                UiMouseState = Controls.UI.UiScaler.ToVirtual(Mouse.GetState());
            }

            ActiveScene?.Update(gameTime);
            base.Update(gameTime);
            UpdatePassProfiler.EndFrame();
            FrameProfiler.EndUpdate();
        }

        protected override void Draw(GameTime gameTime)
        {
            FrameProfiler.BeginDraw();
            RenderPassProfiler.BeginFrame();
            Objects.ModelObject.ResetFrameCounters();
            FPSCounter.Instance.CalcFPS(gameTime);
            long sceneStart = System.Diagnostics.Stopwatch.GetTimestamp();
            if (ActiveScene != null)
                ActiveScene.Draw(gameTime);
            else
                GraphicsDevice.Clear(Color.Black);
            RenderPassProfiler.Frame.SceneDrawMs = FrameProfiler.MsSince(sceneStart);
            base.Draw(gameTime);
            var frame = FrameProfiler.EndDraw();
            RenderPassProfiler.Frame.FrameworkDrawMs = frame.DrawMs;
            RenderPassProfiler.EndFrame();

            // The back buffer holds the finished frame here (before Present), so the stress
            // mode's screenshots take what the window shows.
            if (StressHarness.Enabled)
                StressHarness.OnFrame(this, frame);
        }

        /// <summary>One top-level object of the settings file; null when the file or the section is missing or unreadable.</summary>
        public static JsonObject ReadSettingsSection(string section)
        {
            lock (SettingsLock)
                return ReadSettings()[section]?.DeepClone() as JsonObject;
        }

        /// <summary>Writes one top-level object of the settings file, keeping the others.</summary>
        public static void PersistSettingsSection(string section, JsonObject value)
        {
            lock (SettingsLock)
            {
                var root = ReadSettings();
                root[section] = value?.DeepClone();
                File.WriteAllText(SettingsPath, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            }
        }

        private static JsonObject ReadSettings()
        {
            try
            {
                if (File.Exists(SettingsPath))
                    return JsonNode.Parse(File.ReadAllText(SettingsPath)) as JsonObject ?? new JsonObject();
            }
            catch (JsonException ex)
            {
                AppLoggerFactory?.CreateLogger<MuGame>().LogWarning(ex, "The settings file {Path} is not valid JSON.", SettingsPath);
            }

            return new JsonObject();
        }
    }
}
