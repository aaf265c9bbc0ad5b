/*
 * Runs an automated diagnostics session that either measures frame cost under a spawned crowd or
 * captures a set of screenshots, depending on environment variables. Start copies the variables
 * into Constants and the graphics settings, loads game data on a worker task, and then switches
 * scenes on the main thread. The game calls OnFrame once per frame. OnFrame advances a phase
 * machine held in static fields, and PhaseClock times the current phase. On the default path the
 * harness waits for the world, injects spawn packets, warms up, sums profiler counters into one
 * CSV row, despawns, and repeats for each listed monster type. Finish appends the rows to the
 * output file and exits the game.
 */
using Client.Main.Controllers;
using Client.Main.Controls;
using Client.Main.Core.Client;
using Client.Main.Data;
using Client.Main.Elements;
using Client.Main.Graphics;
using Client.Main.Helpers;
using Client.Main.Objects;
using Client.Main.Objects.Effects;
using Client.Main.Scenes;
using Client.Main.Worlds;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Client.Main.Diagnostics;

/// <summary>
/// Spawns a configurable crowd of monsters around the hero and records frame profiler
/// and render pass counters. Pure diagnostics: only active when MU_STRESS=1.
/// </summary>
public static class StressHarness
{
    /// <summary>
    /// Read once when the type initializes. OnFrame returns at once when this is false, so none of
    /// the phase logic runs without MU_STRESS=1.
    /// </summary>
    public static bool Enabled { get; } = Environment.GetEnvironmentVariable("MU_STRESS") == "1";

    /// <summary>
    /// A missing or unparsable value gives map 0. Start copies the map into the character state
    /// before the scene is built.
    /// </summary>
    private static readonly byte StressMap = byte.TryParse(Environment.GetEnvironmentVariable("MU_STRESS_MAP"), out var map) ? map : (byte)0;

    /// <summary>
    /// Monster ids run upward from 512. Players start at 1024, so the two id ranges stay apart
    /// while the monster count is at most 512.
    /// </summary>
    private const ushort FirstMonsterId = 512;
    /// <summary>
    /// The hero's spawn tile. Light grids, monster grids, player grids and walk targets are all
    /// laid out around this tile and HeroY.
    /// </summary>
    private static readonly byte HeroX = ParsePos(0, 135);
    private static readonly byte HeroY = ParsePos(1, 128);
    /// <summary>
    /// Reads one coordinate of MU_STRESS_POS ("x,y"). Each half is parsed on its own, so "140,abc"
    /// gives X=140 while Y falls back to 128. A value without exactly one comma leaves both
    /// coordinates at their fallbacks.
    /// </summary>
    private static byte ParsePos(int index, byte fallback)
    {
        var parts = (Environment.GetEnvironmentVariable("MU_STRESS_POS") ?? string.Empty).Split(',');
        return parts.Length == 2 && byte.TryParse(parts[index], out var value) ? value : fallback;
    }

    /// <summary>
    /// Start fills this list. Each entry gets its own Spawn, Warmup, Measure and Despawn cycle, and
    /// each cycle writes one CSV row.
    /// </summary>
    private static readonly List<ushort> Types = new();
    /// <summary>
    /// These four defaults are overwritten in Start, which parses the same values again and falls
    /// back to the same numbers.
    /// </summary>
    private static int _count = 80;
    private static double _warmupSeconds = 6;
    private static double _measureSeconds = 8;
    private static string _outPath = "stress-results.csv";
    private static string _label = string.Empty;
    /// <summary>
    /// The current step of the phase machine. Only Next and Finish change it, and Done makes every
    /// later OnFrame call return early.
    /// </summary>
    private static Phase _phase = Phase.WaitingForScene;
    /// <summary>
    /// -1 marks the baseline pass. That pass spawns nothing and writes a row labelled "baseline"
    /// with count 0. Each Despawn step then moves the index forward by one.
    /// </summary>
    private static int _typeIndex = -1;
    /// <summary>
    /// Next restarts this clock, as do the scenario handlers that run several timed steps. The
    /// elapsed value they receive is the time since the last restart.
    /// </summary>
    private static readonly Stopwatch PhaseClock = new();
    /// <summary>
    /// Finished CSV rows are held in memory and only written to disk together in Finish.
    /// </summary>
    private static readonly List<string> Rows = new();
    /// <summary>
    /// Accumulate adds to these running sums during Measure, and Spawn resets them. Each row
    /// therefore covers only the frames of its own measurement window.
    /// </summary>
    private static Sample _sum;
    private static int _frames;
    /// <summary>
    /// The index of the 5-second bucket in which the last progress line was printed. Starting at -1
    /// makes the first waiting frame print at once.
    /// </summary>
    private static int _lastReport = -1;
    /// <summary>
    /// Ensures a world initialization error is printed only once, even though the error status
    /// stays visible on every later frame.
    /// </summary>
    private static bool _worldErrorReported;
    private static readonly bool InventoryScene = Environment.GetEnvironmentVariable("MU_STRESS_INVENTORY") == "1";
    /// <summary>
    /// Set by SwitchPresetOnce after its first successful switch. The preset therefore changes once
    /// per run, not once per monster type.
    /// </summary>
    private static bool _presetSwitched;

    // MU_STRESS_LIGHTS adds dynamic lights on a grid around the hero;
    // MU_STRESS_LIGHT_FLICKER animates their intensity.
    private static readonly int StressLightCount = int.TryParse(Environment.GetEnvironmentVariable("MU_STRESS_LIGHTS"), out var lightCount) ? lightCount : 0;
    /// <summary>
    /// When set, FlickerStressLights changes each light's intensity on every frame that reaches it.
    /// </summary>
    private static readonly bool StressLightFlicker = Environment.GetEnvironmentVariable("MU_STRESS_LIGHT_FLICKER") == "1";
    /// <summary>
    /// Keeps the lights added to the terrain so that FlickerStressLights can animate them. A
    /// non-empty list also stops AddStressLights from adding a second set.
    /// </summary>
    private static readonly List<DynamicLight> StressLights = new();

    static StressHarness()
    {
        // The static field initializers, including TypeTraceEnabled declared much further down,
        // run in textual order before this body. The profiler switch therefore sees the final
        // trace flags.
        ObjectTypeProfiler.Enabled = TypeTraceEnabled;
    }

    /// <summary>
    /// Places StressLightCount lights on the same square grid used for monsters: side =
    /// ceil(sqrt(count)), two tiles apart, half a tile off centre, scaled by 100 into world units.
    /// Example with 10 lights: side is 4, and light 5 lands in column 1, row 1, giving x =
    /// (135-4+2+0.5)*100 = 13350 and y = (128-4+2+0.5)*100 = 12650.
    /// </summary>
    private static void AddStressLights(MuGame game)
    {
        var terrain = game.ActiveScene?.World?.Terrain;
        // Nothing happens without a requested count or a loaded terrain, or when the lights were
        // already added.
        if (StressLightCount <= 0 || terrain is null || StressLights.Count > 0)
        {
            return;
        }

        // The fixed seed gives every run the same colours and radii, so light cost can be compared
        // between runs.
        var random = new Random(3);
        var side = (int)Math.Ceiling(Math.Sqrt(StressLightCount));
        for (var index = 0; index < StressLightCount; index++)
        {
            var x = (HeroX - side + (index % side) * 2 + 0.5f) * 100f;
            var y = (HeroY - side + (index / side) * 2 + 0.5f) * 100f;
            var light = new DynamicLight
            {
                Owner = (game.ActiveScene as GameScene)?.Hero,
                Position = new Vector3(x, y, terrain.RequestTerrainHeight(x, y) + 80f),
                Color = new Vector3(1f, 0.6f + (float)random.NextDouble() * 0.3f, 0.3f),
                Radius = 250f + (float)random.NextDouble() * 150f,
                Intensity = 1f,
            };
            // Registering the light with the terrain makes it take part in lighting. The list
            // keeps a reference so that FlickerStressLights can reach it.
            terrain.AddDynamicLight(light);
            StressLights.Add(light);
        }

        Console.WriteLine($"[stress] added {StressLights.Count} dynamic lights");
    }

    /// <summary>
    /// Sets each intensity to 0.8 + 0.2*sin(9t + 1.7*index), which stays between 0.6 and 1.0. At t
    /// = 0, light 0 is at 0.8 and light 1 is at 0.8 + 0.2*sin(1.7), about 1.0.
    /// </summary>
    private static void FlickerStressLights()
    {
        if (!StressLightFlicker)
        {
            return;
        }

        // This reads PhaseClock, so the waveform starts again each time a phase restarts the
        // clock.
        var t = PhaseClock.Elapsed.TotalSeconds;
        for (var index = 0; index < StressLights.Count; index++)
        {
            // Per-light phase offset.
            StressLights[index].Intensity = 0.8f + 0.2f * MathF.Sin((float)(t * 9.0 + index * 1.7));
        }
    }

    /// <summary>
    /// Must run before the first OnFrame that expects a scene. The order inside matters. Feature
    /// toggles are set first, then ApplyGraphicsOptions applies them together with the forced
    /// unlimited frame rate. Only after that is the scene change queued.
    /// </summary>
    public static void Start(MuGame game)
    {
        // Comma-separated monster type numbers. Entries that do not parse as ushort are skipped
        // without a message. An unset variable uses the built-in list of seven types.
        foreach (var part in (Environment.GetEnvironmentVariable("MU_STRESS_TYPES") ?? "3,24,2,0,7,16,40").Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            if (ushort.TryParse(part.Trim(), out var value))
            {
                Types.Add(value);
            }
        }

        // ParseInt returns whole numbers, so warmup and measurement lengths can only be whole
        // seconds even though the fields are doubles.
        _count = ParseInt("MU_STRESS_COUNT", 80);
        _warmupSeconds = ParseInt("MU_STRESS_WARMUP", 6);
        _measureSeconds = ParseInt("MU_STRESS_SECONDS", 8);
        // Without MU_STRESS_OUT the CSV is written next to the executable, not into the working
        // directory.
        _outPath = Environment.GetEnvironmentVariable("MU_STRESS_OUT") ?? Path.Combine(AppContext.BaseDirectory, "stress-results.csv");
        _label = Environment.GetEnvironmentVariable("MU_STRESS_LABEL") ?? string.Empty;

        // Children participate in the crowd batch via body-local instance pose rows.
        var children = Environment.GetEnvironmentVariable("MU_STRESS_CHILDREN");
        // This and the toggles below only assign when the variable is present. An unset variable
        // keeps the value already in Constants, and any value other than "1" turns the feature
        // off.
        if (children != null)
        {
            Constants.ENABLE_WALKER_CROWD_INSTANCING_WITH_CHILDREN = children == "1";
        }

        // Worst-case settings scenarios: MU_STRESS_GPU_SKIN toggles the vertex-texture
        // skinning path, MU_STRESS_VERTEX_LIT the per-vertex dynamic lighting path, so
        // every quality preset's cost can be measured.
        var gpuSkin = Environment.GetEnvironmentVariable("MU_STRESS_GPU_SKIN");
        if (gpuSkin != null)
        {
            Constants.ENABLE_GPU_SKINNING = gpuSkin == "1";
        }

        var vertexLit = Environment.GetEnvironmentVariable("MU_STRESS_VERTEX_LIT");
        if (vertexLit != null)
        {
            Constants.ENABLE_DISTANCE_VERTEX_LIGHTING = vertexLit == "1";
        }

        // Generic toggle: MU_STRESS_SET=FIELD=0/1,FIELD=0/1 flips boolean Constants
        // fields by name, so one-off ablations (for example MU_STRESS_SET=RENDER_TERRAIN=0)
        // need no code change.
        foreach (var pair in (Environment.GetEnvironmentVariable("MU_STRESS_SET") ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            // A pair without "=" splits into one part. The length check below then skips it, so
            // malformed pairs are ignored.
            var keyValue = pair.Split('=');
            // The lookup is an exact, case-sensitive match on public static fields of Constants. A
            // misspelled name, or a field that is not a bool, is skipped without a message.
            var field = typeof(Constants).GetField(keyValue[0].Trim(), System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
            if (field?.FieldType == typeof(bool) && keyValue.Length == 2)
            {
                // Only the text "1" sets true. "true", "yes" or "2" all set the field to false.
                field.SetValue(null, keyValue[1].Trim() == "1");
                Console.WriteLine($"[stress] {field.Name} = {field.GetValue(null)}");
            }
        }

        // This only switches the mask off. A value of "1" leaves the mask at its current setting.
        if (Environment.GetEnvironmentVariable("MU_STRESS_GRASS_SHADOW") == "0")
        {
            GroundShadowMask.Enabled = false;
        }

        // MU_STRESS_PRESET applies a graphics quality preset by name.
        var preset = Environment.GetEnvironmentVariable("MU_STRESS_PRESET");
        // The name match is case-insensitive. The preset is applied after MU_STRESS_GPU_SKIN,
        // MU_STRESS_VERTEX_LIT and MU_STRESS_SET, so any of those fields the preset also sets are
        // overwritten. The individual toggles below are applied after the preset and override it.
        if (preset is not null && Enum.TryParse<GraphicsQualityPreset>(preset, true, out var presetValue))
        {
            GraphicsQualityManager.ApplyPreset(presetValue);
        }

        // Toggles for individual graphics features.
        var iGpu = Environment.GetEnvironmentVariable("MU_STRESS_IGPU");
        if (iGpu != null)
        {
            Constants.OPTIMIZE_FOR_INTEGRATED_GPU = iGpu == "1";
        }

        var dlShader = Environment.GetEnvironmentVariable("MU_STRESS_DL_SHADER");
        if (dlShader != null)
        {
            Constants.ENABLE_DYNAMIC_LIGHTING_SHADER = dlShader == "1";
        }

        var dynLights = Environment.GetEnvironmentVariable("MU_STRESS_DYN_LIGHTS");
        if (dynLights != null)
        {
            Constants.ENABLE_DYNAMIC_LIGHTS = dynLights == "1";
        }

        var monsterMaterialFlag = Environment.GetEnvironmentVariable("MU_STRESS_MONSTER_MATERIAL");
        if (monsterMaterialFlag != null)
        {
            Constants.ENABLE_MONSTER_MATERIAL_SHADER = monsterMaterialFlag == "1";
        }

        var grassFlag = Environment.GetEnvironmentVariable("MU_STRESS_GRASS");
        if (grassFlag != null)
        {
            Constants.DRAW_GRASS = grassFlag == "1";
        }

        var terrainGpuFlag = Environment.GetEnvironmentVariable("MU_STRESS_TERRAIN_GPU");
        if (terrainGpuFlag != null)
        {
            Constants.ENABLE_TERRAIN_GPU_LIGHTING = terrainGpuFlag == "1";
        }

        var deferMeshesFlag = Environment.GetEnvironmentVariable("MU_STRESS_DEFER_MESHES");
        if (deferMeshesFlag != null)
        {
            Constants.ENABLE_DEFERRED_ACTOR_MESH_DRAWS = deferMeshesFlag == "1";
        }

        var compositeFlag = Environment.GetEnvironmentVariable("MU_STRESS_COMPOSITE");
        if (compositeFlag != null)
        {
            Constants.ENABLE_PLAYER_COMPOSITE = compositeFlag == "1";
        }

        var itemMaterialFlag = Environment.GetEnvironmentVariable("MU_STRESS_ITEM_MATERIAL");
        if (itemMaterialFlag != null)
        {
            Constants.ENABLE_ITEM_MATERIAL_SHADER = itemMaterialFlag == "1";
        }

        var mapCrowdFlag = Environment.GetEnvironmentVariable("MU_STRESS_MAP_CROWD");
        if (mapCrowdFlag != null)
        {
            Constants.ENABLE_ANIMATED_MAP_CROWD_INSTANCING = mapCrowdFlag == "1";
        }

        var mapTransparentFlag = Environment.GetEnvironmentVariable("MU_STRESS_MAP_TRANSPARENT");
        if (mapTransparentFlag != null)
        {
            Constants.ENABLE_STATIC_MAP_TRANSPARENT_INSTANCING = mapTransparentFlag == "1";
        }

        var soundFlag = Environment.GetEnvironmentVariable("MU_STRESS_SOUND");
        if (soundFlag != null)
        {
            Constants.SOUND_EFFECTS = soundFlag == "1";
        }

        var transparentCrowdFlag = Environment.GetEnvironmentVariable("MU_STRESS_CROWD_TRANSPARENT");
        if (transparentCrowdFlag != null)
        {
            Constants.ENABLE_WALKER_CROWD_TRANSPARENT_INSTANCING = transparentCrowdFlag == "1";
        }

        var weaponCrowdFlag = Environment.GetEnvironmentVariable("MU_STRESS_WEAPONS");
        if (weaponCrowdFlag != null)
        {
            Constants.ENABLE_WALKER_CROWD_CHILD_INSTANCING = weaponCrowdFlag == "1";
        }

        var crowdFlag = Environment.GetEnvironmentVariable("MU_STRESS_CROWD");
        if (crowdFlag != null)
        {
            Constants.ENABLE_WALKER_CROWD_INSTANCING = crowdFlag == "1";
        }

        // Parsed with the invariant culture, so "0.75" reads the same whatever the machine's
        // locale.
        if (float.TryParse(Environment.GetEnvironmentVariable("MU_STRESS_RENDER_SCALE"), NumberStyles.Float, CultureInfo.InvariantCulture, out var renderScale))
        {
            Constants.RENDER_SCALE = renderScale;
        }

        // The frame rate is uncapped and vsync is off, so the measured frame rate is not held at
        // the display refresh rate. ApplyGraphicsOptions and UpdateRenderScale then push these and
        // the earlier toggles into the running device.
        Constants.UNLIMITED_FPS = true;
        Constants.DISABLE_VSYNC = true;
        game.ApplyGraphicsOptions();
        Client.Main.Controllers.GraphicsManager.Instance?.UpdateRenderScale();
        // These two rates are assigned after ApplyGraphicsOptions, so they take effect without
        // going through that call.
        if (int.TryParse(Environment.GetEnvironmentVariable("MU_STRESS_ANIMFPS"), out var animFps))
        {
            Constants.ANIMATION_UPDATE_FPS = animFps;
        }

        if (int.TryParse(Environment.GetEnvironmentVariable("MU_STRESS_LIGHTFPS"), out var lightFps))
        {
            Constants.DYNAMIC_LIGHT_UPDATE_FPS = lightFps;
        }

        // The local character state is filled in directly: id, name, class, level, map and the
        // spawn tile. The GameScene built below starts from these values.
        var state = MuGame.Network.GetCharacterState();
        state.Id = 1;
        state.Name = "Stress";
        state.Class = MUnique.OpenMU.Network.Packets.CharacterClassNumber.DarkKnight;
        state.Level = 400;
        state.MapId = StressMap;
        state.PositionX = HeroX;
        state.PositionY = HeroY;

        // A 25-byte appearance block. The class value is shifted left by 3 into the first byte and
        // every other byte stays zero.
        var appearance = new byte[25];
        appearance[0] = (byte)((int)MUnique.OpenMU.Network.Packets.CharacterClassNumber.DarkKnight << 3);

        // Game data must load before the scene is built.
        _ = Task.Run(async () =>
        {
            // Game data loads on the worker task. A load failure is only logged, and the scene
            // switch below is still queued.
            try
            {
                await GateDataManager.Instance.LoadData();
                await Core.Utilities.SkillDatabase.Initialize();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[stress] scene data load failed: {ex}");
            }

            // The scene change is posted to the main thread instead of running on the worker task.
            MuGame.ScheduleOnMainThread(() =>
            {
                try
                {
                    // Scene choice follows a fixed priority: MU_STRESS_LOGIN first, then
                    // MU_STRESS_SELECT, and otherwise the game scene with a level 400 hero.
                    if (LoginSceneShots)
                    {
                        game.ChangeScene(new LoginScene());
                    }
                    else if (SelectScene)
                    {
                        game.ChangeScene(new SelectCharacterScene(SelectSceneCharacters(), MuGame.Network));
                    }
                    else
                    {
                        game.ChangeScene(new GameScene(("Stress", MUnique.OpenMU.Network.Packets.CharacterClassNumber.DarkKnight, (ushort)400, appearance)));
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[stress] scene change failed: {ex}");
                }

                // Restarting here makes the 90-second load timeouts and the first screenshot
                // delays count from the scene switch. Time spent loading data is not included.
                PhaseClock.Restart();
            });
        });

        // Also restarted here, so frames that run while data is still loading are timed from
        // Start.
        PhaseClock.Restart();
        // The adapter, profile and back-buffer size are logged so that results from different
        // machines or windows can be told apart.
        Console.WriteLine($"[stress] adapter: {game.GraphicsDevice?.Adapter?.Description} profile={game.GraphicsDevice?.GraphicsProfile} backbuffer={game.GraphicsDevice?.PresentationParameters.BackBufferWidth}x{game.GraphicsDevice?.PresentationParameters.BackBufferHeight}");
        foreach (var adapter in GraphicsAdapter.Adapters)
        {
            Console.WriteLine($"[stress] available adapter: {adapter.Description} default={adapter == GraphicsAdapter.DefaultAdapter}");
        }

        // Every effect that failed to load is printed, since a missing shader changes which draw
        // paths are measured.
        foreach (var (effect, error) in Client.Main.Controllers.GraphicsManager.Instance.EffectLoadErrors)
        {
            Console.WriteLine("[stress] effect " + effect + " failed to load: " + error);
        }

        // Logs the final values of the rendering toggles after the environment, the preset and
        // ApplyGraphicsOptions have all been applied.
        Console.WriteLine(
            $"[stress] graphics: dlShader={Constants.ENABLE_DYNAMIC_LIGHTING_SHADER} terrainGpu={Constants.ENABLE_TERRAIN_GPU_LIGHTING} dynLights={Constants.ENABLE_DYNAMIC_LIGHTS} " +
            $"itemMat={Constants.ENABLE_ITEM_MATERIAL_SHADER} monsterMat={Constants.ENABLE_MONSTER_MATERIAL_SHADER} " +
            $"grass={Constants.DRAW_GRASS} hqTex={Constants.HIGH_QUALITY_TEXTURES} scale={Constants.RENDER_SCALE} msaa={Constants.MSAA_ENABLED} igpu={Constants.OPTIMIZE_FOR_INTEGRATED_GPU} shadowMap={Constants.ENABLE_SHADOW_MAPPING} gpuSkin={Constants.ENABLE_GPU_SKINNING}");
        Console.WriteLine($"[stress] start: types {string.Join(",", Types)}, count {_count}, children {Constants.ENABLE_WALKER_CROWD_INSTANCING_WITH_CHILDREN}, crowd {Constants.ENABLE_WALKER_CROWD_INSTANCING}");
    }

    /// <summary>
    /// A missing or unparsable variable yields the fallback.
    /// </summary>
    private static int ParseInt(string name, int fallback) =>
        int.TryParse(Environment.GetEnvironmentVariable(name), out var value) ? value : fallback;

    /// <summary>
    /// Called once per frame with the frame profiler's snapshot. The login and select scenarios
    /// bypass the phase machine entirely. All other scenarios go through the switch below, where
    /// each case decides on the current elapsed time.
    /// </summary>
    public static void OnFrame(MuGame game, FrameProfiler.Snapshot frame)
    {
        if (!Enabled || _phase == Phase.Done)
        {
            return;
        }

        if (LoginSceneShots)
        {
            UpdateLoginSceneShots(game);
            return;
        }

        if (SelectScene)
        {
            UpdateSelectSceneShots(game);
            return;
        }

        // Runs on every frame of the phase machine, including the waiting and screenshot phases,
        // whenever flicker is enabled.
        FlickerStressLights();

        // MU_STRESS_SPIN_US burns a fixed amount of main-thread time every frame.
        if (SpinMicroseconds > 0)
        {
            // Converts microseconds into Stopwatch ticks: ticks = us * Frequency / 1,000,000. With
            // a 10 MHz Stopwatch, MU_STRESS_SPIN_US=2000 spins for 20,000 ticks, that is 2 ms per
            // frame.
            var spinUntil = Stopwatch.GetTimestamp() + SpinMicroseconds * Stopwatch.Frequency / 1_000_000;
            while (Stopwatch.GetTimestamp() < spinUntil)
            {
            }
        }

        // Read after the spin, so the spin time counts toward this frame's phase timing.
        var elapsed = PhaseClock.Elapsed.TotalSeconds;

        switch (_phase)
        {
            // Leaves this phase only when the active scene is a GameScene with a hero and its
            // world is a walkable world that is Ready and Visible.
            case Phase.WaitingForScene:
                CaptureLoadingShot(game, "loading_initial", elapsed);
                if (game.ActiveScene is GameScene gameScene && gameScene.Hero is not null)
                {
                    var world = gameScene.World;
                    if (world is WalkableWorldControl && world.Status == Models.GameControlStatus.Ready && world.Visible)
                    {
                        Next(Phase.Settle);
                        break;
                    }
                }

                // A world stuck in Error is reported once. The break skips the timeout and
                // progress checks for that single frame only.
                if (game.ActiveScene?.World is WorldControl erroredWorld && erroredWorld.Status == Models.GameControlStatus.Error)
                {
                    if (erroredWorld.InitializationError is { } erroredWorldError && _worldErrorReported is false)
                    {
                        _worldErrorReported = true;
                        Console.WriteLine($"[stress] world initialization failed: {erroredWorldError}");
                        break;
                    }
                }

                // The wait is abandoned after 90 seconds and an error row is written. Otherwise a
                // progress line is printed each time the 5-second bucket changes, at 0, 5, 10
                // seconds and so on.
                if (elapsed > 90)
                {
                    Finish(game, "scene did not load");
                }
                else if ((int)elapsed / 5 != _lastReport)
                {
                    // The progress line shows which part of world initialization
                    // is stuck while waiting.
                    _lastReport = (int)elapsed / 5;
                    var sceneNow = game.ActiveScene;
                    var worldNow = sceneNow?.World;
                    var heroNow = (sceneNow as GameScene)?.Hero;
                    Console.WriteLine($"[stress] t={elapsed:F0}s scene={sceneNow?.GetType().Name} sceneStatus={sceneNow?.Status} world={worldNow?.GetType().Name} worldStatus={worldNow?.Status} worldVisible={worldNow?.Visible} hero={heroNow?.Status} heroPos={heroNow?.Position} cam={Graphics.Camera.Instance?.Position}");
                }

                break;

            // Waits 3 seconds after the world is ready and then picks one scenario. LoadingShots
            // is checked first. After that the first set flag in the chain wins, so setting both
            // MU_STRESS_HOVER and MU_STRESS_GRASS_TOGGLE runs only the hover shots.
            case Phase.Settle:
                if (elapsed >= 3)
                {
                    // The lights are added once, for whichever scenario follows.
                    AddStressLights(game);
                    // The world loaded asynchronously; give it a moment to finish draw setup.
                    if (LoadingShots)
                    {
                        // Clearing the recorded times lets the same loading-shot times fire again,
                        // this time under the map-change name.
                        _loadingShotTimes.Clear();
                        (game.ActiveScene as GameScene)?.ChangeMap(typeof(DeviasWorld));
                        Next(Phase.MapChange);
                        break;
                    }

                    // Each branch resets the counter its handler uses before entering the phase.
                    if (HoverScene)
                    {
                        _hoverStep = -1;
                        Next(Phase.Hover);
                    }
                    else if (GrassToggleScene)
                    {
                        _grassStep = 0;
                        Next(Phase.GrassToggle);
                    }
                    else if (BirdsScene)
                    {
                        Next(Phase.Birds);
                    }
                    else if (BackItemsScene)
                    {
                        _backItemsSpawned = false;
                        Next(Phase.BackItems);
                    }
                    else if (PauseMenuScene)
                    {
                        _pauseShot = -1;
                        Next(Phase.PauseMenu);
                    }
                    else if (InventoryScene)
                    {
                        FillInventory(game);
                        Next(Phase.Inventory);
                    }
                    else if (WindowsScene)
                    {
                        _windowsShot = 0;
                        Next(Phase.Windows);
                    }
                    else if (HeroWalkScene)
                    {
                        _walkStats = default;
                        Next(Phase.HeroWalk);
                    }
                    else if (ShotScene)
                    {
                        // Park the hero on the spawn tile so the shot is reproducible.
                        if (game.ActiveScene is GameScene shotScene && shotScene.Hero is { } shotHero)
                        {
                            // The hero's tile is set, and then the move target and current
                            // position are copied from TargetPosition. The hero stands on the
                            // spawn tile instead of walking toward it.
                            shotHero.Location = new Vector2(HeroX, HeroY);
                            shotHero.MoveTargetPosition = shotHero.TargetPosition;
                            shotHero.Position = shotHero.TargetPosition;
                        }

                        Next(Phase.Shot);
                    }
                    else if (HudScene)
                    {
                        _hudShot = 0;
                        Next(Phase.Hud);
                    }
                    else
                    {
                        // No scenario flag is set, so the measurement loop starts. The first Spawn
                        // runs with _typeIndex at -1, which is the baseline pass.
                        Next(Phase.Spawn);
                    }
                }

                break;

            case Phase.Hover:
                UpdateHoverShots(game, elapsed);
                break;

            case Phase.GrassToggle:
                UpdateGrassToggleShots(game, elapsed);
                break;

            case Phase.Birds:
                UpdateBirdShots(game, elapsed);
                break;

            case Phase.BackItems:
                UpdateBackItemShots(game, elapsed);
                break;

            // Keeps capturing loading shots against the same phase clock that ChangeMap started.
            case Phase.MapChange:
                CaptureLoadingShot(game, "loading_mapchange", elapsed);

                // Once the new map is ready and visible, wait a moment, take the
                // arrival screenshot and finish.
                if (elapsed > 3 && game.ActiveScene?.World is WorldControl arrivedWorld && arrivedWorld is DeviasWorld && arrivedWorld.Status == Models.GameControlStatus.Ready && arrivedWorld.Visible)
                {
                    // Records the first frame on which the new map is Ready and Visible. The
                    // arrival screenshot is taken 2.5 seconds after that frame.
                    _arrivedAt ??= elapsed;
                    if (elapsed - _arrivedAt >= 2.5)
                    {
                        SaveScreenshot(game, _label + "_loading_arrived");
                        Finish(game, null);
                        return;
                    }

                    break;
                }

                // Gives up after 90 seconds if the new world never becomes ready.
                if (elapsed > 90)
                {
                    Finish(game, "map change did not finish");
                    return;
                }

                break;

            case Phase.PauseMenu:
                UpdatePauseMenuShots(game, elapsed);
                break;

            case Phase.Windows:
                UpdateWindowsShots(game, elapsed);
                break;

            case Phase.Inventory:
                UpdateInventoryShots(game, elapsed);
                break;

            case Phase.HeroWalk:
                UpdateHeroWalk(game, elapsed);
                break;

            // Default timing is a single capture 4 seconds into the phase. With
            // MU_STRESS_SHOT_TOGGLE_REMASTER=1 the sequence changes. At 4 s the harness saves
            // "_before", toggles remastered textures and restarts the clock. The final "_shot" is
            // then taken 2 s later.
            case Phase.Shot:
                var toggleRemaster = Environment.GetEnvironmentVariable("MU_STRESS_SHOT_TOGGLE_REMASTER");
                if (toggleRemaster == "1" && !_remasterToggled && elapsed >= 4)
                {
                    SaveScreenshot(game, _label + "_before");
                    Client.Main.Controls.UI.Game.PauseMenu.Settings.SettingsActions.SetRemasteredTextures(!Constants.REMASTERED_TEXTURES);
                    _remasterToggled = true;
                    PhaseClock.Restart();
                    break;
                }

                // MU_STRESS_SHOT_MONSTERS spawns monsters of the first listed type a second
                // into the shot so the screenshot shows monsters around the character too.
                var shotMonsters = ParseInt("MU_STRESS_SHOT_MONSTERS", 0);
                // Spawns monsters of the first listed type once, one second into the shot. This
                // relies on Types holding at least one entry.
                if (shotMonsters > 0 && !_shotMonstersSpawned && elapsed >= 1)
                {
                    _shotMonstersSpawned = true;
                    Inject(BuildSpawnPacket(Types[0], shotMonsters));
                }

                // Put every spawned monster at 65% health so the capture shows their health bars.
                if (shotMonsters > 0 && elapsed >= 3.5 && game.ActiveScene is GameScene shotMatchScene && shotMatchScene.World is { } shotMatchWorld)
                {
                    // From 3.5 s on, every monster's health fraction is set to 0.65 on each frame.
                    // Monsters that appear late are therefore included too.
                    foreach (var monster in shotMatchWorld.Objects.GetSnapshotArray().OfType<Client.Main.Objects.MonsterObject>())
                    {
                        monster.UpdateHealthFraction(0.65f);
                    }
                }

                // Waits 2 s after a texture toggle, otherwise 4 s.
                if (_remasterToggled ? elapsed >= 2 : elapsed >= 4)
                {
                    SaveScreenshot(game, _label + "_shot");
                    Console.WriteLine($"[stress] shot fps={FPSCounter.Instance.FPS_AVG:F1}");
                    if (Environment.GetEnvironmentVariable("MU_STRESS_SETTINGS_DUMP") == "1")
                    {
                        Client.Main.Controls.UI.Game.PauseMenu.Settings.SettingsPersistence.Save();
                        Console.WriteLine("[stress] options " + Client.Main.MuGame.ReadSettingsSection("Options")?.ToJsonString());
                        Console.WriteLine($"[stress] state music={Constants.BACKGROUND_MUSIC} vol={Constants.BACKGROUND_MUSIC_VOLUME} grass={Constants.DRAW_GRASS} trail={Constants.ENABLE_WEAPON_TRAIL} smooth={Constants.SMOOTH_PATH_CORNERS} scale={Constants.RENDER_SCALE}");
                    }

                    // Expects "low-high" and matches inclusively, so "100-120" prints every model
                    // object with type 100 through 120. Positions are divided by 100 to give tile
                    // coordinates.
                    var dumpTypes = (Environment.GetEnvironmentVariable("MU_STRESS_DUMP_TYPES") ?? "").Split('-');
                    if (dumpTypes.Length == 2 && int.TryParse(dumpTypes[0], out var tLow) && int.TryParse(dumpTypes[1], out var tHigh))
                    {
                        if (game.ActiveScene is GameScene dumpScene && dumpScene.World is { } dumpWorld)
                        {
                            foreach (var dumped in dumpWorld.Objects.GetSnapshotArray().OfType<ModelObject>())
                            {
                                if (dumped.Type >= tLow && dumped.Type <= tHigh)
                                {
                                    Console.WriteLine($"[stress] obj type={dumped.Type} tile=({dumped.Position.X / 100f:F0},{dumped.Position.Y / 100f:F0}) model={Path.GetFileName(dumped.Model?.Name ?? "")} :: {dumped.DescribeMeshesForDiagnostics()}");
                                }
                            }
                        }
                    }

                    if (Environment.GetEnvironmentVariable("MU_STRESS_SHOT_DUMP") == "1")
                    {
                        if (game.ActiveScene is GameScene sceneForDump && sceneForDump.Hero is { } heroForDump && sceneForDump.World is { } worldForDump)
                        {
                            foreach (var obj in worldForDump.Objects.GetSnapshotArray().OfType<ModelObject>())
                            {
                                // Only objects within 900 world units (about nine tiles) of the
                                // hero in the ground plane are printed.
                                if (Vector2.Distance(new Vector2(obj.Position.X, obj.Position.Y), new Vector2(heroForDump.Position.X, heroForDump.Position.Y)) > 900)
                                {
                                    continue;
                                }

                                Console.WriteLine($"[stress] near {obj.GetType().Name} type={obj.Type} model={Path.GetFileName(obj.Model?.Name ?? "")} " +
                                                  $"pos=({obj.Position.X / 100f:F1},{obj.Position.Y / 100f:F1}) transparent={obj.IsTransparent} blend={obj.BlendState?.Name} " +
                                                  $"blendMesh={obj.BlendMesh} meshes={obj.Model?.Meshes?.Length} alpha={obj.Alpha:F2} :: {obj.DescribeMeshesForDiagnostics()}");
                            }
                        }
                    }

                    Finish(game, null);
                }

                break;

            case Phase.Hud:
                UpdateHudShots(game, elapsed);
                break;

            // Injection is fire-and-forget, so the spawned objects arrive over the following
            // frames. Warmup gives them time to appear before anything is measured.
            case Phase.Spawn:
                if (_typeIndex >= 0 && _count > 0)
                {
                    Inject(BuildSpawnPacket(Types[_typeIndex], _count));
                }

                if (_typeIndex >= 0)
                {
                    SpawnPlayers();
                }

                // Clears the sums at every spawn. Each row then averages only its own Measure
                // frames.
                _sum = default;
                _frames = 0;
                Next(Phase.Warmup);

                break;

            // Warmup frames are not accumulated. Wander keeps the crowd moving during warmup just
            // as during Measure.
            case Phase.Warmup:
                Wander(game);
                SwitchPresetOnce(elapsed);
                if (elapsed >= _warmupSeconds)
                {
                    Next(Phase.Measure);
                }

                break;

            // Accumulate and Trace run only in this phase. The row is written once the phase clock
            // reaches MU_STRESS_SECONDS.
            case Phase.Measure:
                Accumulate(game, frame);
                Trace(elapsed, frame);
                Wander(game);
                if (elapsed >= _measureSeconds)
                {
                    // The real elapsed time is passed in, not the configured length. The fps
                    // column is therefore frames divided by the seconds that actually passed.
                    WriteRow(game, elapsed);
                    Next(Phase.Despawn);
                }

                break;

            // Monsters and players are removed before the index moves on, so the next type is
            // measured without the previous crowd.
            case Phase.Despawn:
                if (_typeIndex >= 0 && _count > 0)
                {
                    InjectDespawn(_count, FirstMonsterId);
                }

                if (_typeIndex >= 0 && PlayerCount > 0)
                {
                    InjectDespawn(PlayerCount, FirstPlayerId);
                }

                _typeIndex++;
                // With the default seven types the run writes eight rows, a baseline and one per
                // type, and then finishes.
                if (_typeIndex >= Types.Count)
                {
                    Finish(game, null);
                }
                else
                {
                    Next(Phase.Spawn);
                }

                break;
        }
    }

    // MU_STRESS_SWITCH_PRESET switches the quality preset once during warmup.
    private static void SwitchPresetOnce(double elapsed)
    {
        // Enum.TryParse returns false for a missing variable, so nothing switches unless
        // MU_STRESS_SWITCH_PRESET names a preset. The switch happens at the first warmup frame
        // past 1 second.
        if (_presetSwitched || elapsed < 1 || !Enum.TryParse<GraphicsQualityPreset>(Environment.GetEnvironmentVariable("MU_STRESS_SWITCH_PRESET"), true, out var preset))
        {
            return;
        }

        _presetSwitched = true;
        Console.WriteLine($"[stress] switching quality preset to {preset}");
        Client.Main.Controls.UI.Game.PauseMenu.Settings.SettingsActions.ApplyQualityPreset(preset);
    }

    /// <summary>
    /// Enables the three-step grass scenario.
    /// </summary>
    private static readonly bool GrassToggleScene = Environment.GetEnvironmentVariable("MU_STRESS_GRASS_TOGGLE") == "1";
    /// <summary>
    /// The step index into the capture names "start", "off" and "on_again".
    /// </summary>
    private static int _grassStep;
    /// <summary>
    /// Ensures the hero is moved to a grass tile only once.
    /// </summary>
    private static bool _grassMoved;

    /// <summary>
    /// Takes three captures 4 seconds apart. The first has grass as configured. SetGrass(false) is
    /// then called before the second, and SetGrass(true) before the third. After the third capture
    /// the step reaches 3 and the run finishes.
    /// </summary>
    private static void UpdateGrassToggleShots(MuGame game, double elapsed)
    {
        // If no terrain exists the handler keeps waiting, up to 90 seconds.
        var terrain = game.ActiveScene?.World?.Terrain;
        if (terrain is null)
        {
            if (elapsed > 90)
            {
                Finish(game, "no terrain for grass toggle");
            }

            return;
        }

        // Looks for a grass tile within 1500 units of the hero. The hero is moved only if one is
        // found, and this is tried each frame until it succeeds.
        if (!_grassMoved && game.ActiveScene is GameScene toggleScene && toggleScene.Hero is { } hero &&
            terrain.TryFindGrassTile(hero.Position, 1500, out var grassTile))
        {
            _grassMoved = true;
            hero.Location = grassTile;
            hero.Position = hero.TargetPosition;
            Console.WriteLine($"[stress] hero moved to grass tile {grassTile}");
            // Stands the six back-item sets on the grass in a 3-by-2 block. Columns are offset -1,
            // 0 and +1, and rows sit 1 and 2 tiles ahead. Set 4, for example, lands at column
            // offset 0, row offset 2.
            if (Environment.GetEnvironmentVariable("MU_STRESS_GRASS_PLAYERS") == "1")
            {
                for (var i = 0; i < BackItemSets.Length; i++)
                {
                    var set = BackItemSets[i];
                    var x = (byte)(grassTile.X + (i % 3) - 1);
                    var y = (byte)(grassTile.Y + (i / 3) + 1);
                    Inject(BuildPlayerPacket((ushort)(FirstPlayerId + i), x, y, $"Grass{i}", set.Class, i, set.Slot0, set.Slot1, BackDirection));
                }
            }
        }

        // The 4-second delay counts from the last PhaseClock restart, so each step waits 4 seconds
        // after the previous toggle.
        if (elapsed < 4)
        {
            return;
        }

        var steps = new[] { "start", "off", "on_again" };
        Console.WriteLine($"[stress] grass {steps[_grassStep]}: {terrain.DescribeGrassForDiagnostics()}");
        SaveScreenshot(game, _label + "_grass_" + steps[_grassStep]);
        // The ground shadow mask is also saved as its own PNG, when it is a render target and a
        // shots directory is set.
        if (GroundShadowMask.Texture is RenderTarget2D maskTexture)
        {
            var shotsDirectory = Environment.GetEnvironmentVariable("MU_STRESS_SHOTS");
            if (shotsDirectory is not null)
            {
                using var stream = File.Create(Path.Combine(shotsDirectory, _label + "_shadowmask_" + steps[_grassStep] + ".png"));
                maskTexture.SaveAsPng(stream, maskTexture.Width, maskTexture.Height);
            }
        }

        if (++_grassStep >= steps.Length)
        {
            Finish(game, null);
            return;
        }

        // Step 1 turns grass off and step 2 turns it back on, which gives the "off" and "on_again"
        // captures.
        Client.Main.Controls.UI.Game.PauseMenu.Settings.SettingsActions.SetGrass(_grassStep != 1);
        PhaseClock.Restart();
    }

    /// <summary>
    /// Works like ParsePos for any variable holding a two-part "a,b" value. Each part falls back on
    /// its own when it does not parse.
    /// </summary>
    private static byte ParsePair(string name, int index, byte fallback)
    {
        var parts = (Environment.GetEnvironmentVariable(name) ?? string.Empty).Split(',');
        return parts.Length == 2 && byte.TryParse(parts[index], out var value) ? value : fallback;
    }

    private static readonly bool BirdsScene = Environment.GetEnvironmentVariable("MU_STRESS_BIRDS") == "1";
    private static readonly bool BackItemsScene = Environment.GetEnvironmentVariable("MU_STRESS_BACKITEMS") == "1";
    /// <summary>
    /// The first time the new map was seen ready during MapChange. It is never cleared, because the
    /// run finishes after the arrival shot.
    /// </summary>
    private static double? _arrivedAt;
    private static bool _backItemsSpawned;
    /// <summary>
    /// Used as the facing for every lineup player. The packet builder keeps only value % 8.
    /// </summary>
    private static readonly int BackDirection = int.TryParse(Environment.GetEnvironmentVariable("MU_STRESS_BACK_DIR"), out var backDirection) ? backDirection : 0;
    /// <summary>
    /// The fallbacks read HeroX and HeroY. Those fields are declared earlier and are therefore
    /// initialized first. Moving them below this line would make the fallback 0.
    /// </summary>
    private static readonly byte BackAtX = ParsePair("MU_STRESS_BACK_AT", 0, HeroX);
    private static readonly byte BackAtY = ParsePair("MU_STRESS_BACK_AT", 1, HeroY);
    /// <summary>
    /// Six lineup entries, each a class value and two hand slots given as (group, number) pairs.
    /// </summary>
    private static readonly (byte Class, (byte group, short number) Slot0, (byte group, short number) Slot1)[] BackItemSets =
    {
        ((byte)MUnique.OpenMU.Network.Packets.CharacterClassNumber.DarkKnight, ((byte)0, (short)0), ((byte)6, (short)0)),
        ((byte)MUnique.OpenMU.Network.Packets.CharacterClassNumber.DarkKnight, ((byte)0, (short)5), ((byte)6, (short)6)),
        ((byte)MUnique.OpenMU.Network.Packets.CharacterClassNumber.DarkKnight, ((byte)0, (short)1), ((byte)0, (short)2)),
        ((byte)MUnique.OpenMU.Network.Packets.CharacterClassNumber.FairyElf, ((byte)4, (short)15), ((byte)4, (short)2)),
        ((byte)MUnique.OpenMU.Network.Packets.CharacterClassNumber.FairyElf, ((byte)4, (short)8), ((byte)4, (short)7)),
        ((byte)MUnique.OpenMU.Network.Packets.CharacterClassNumber.DarkWizard, ((byte)5, (short)0), ((byte)6, (short)3)),
    };

    /// <summary>
    /// On the first call, injects the six sets as bare-bodied players along one row. They span
    /// BackAtX-3 to BackAtX+2 at BackAtY. The call then narrows FOV_SCALE to 0.4 and restarts the
    /// clock. The screenshot follows 9 seconds later.
    /// </summary>
    private static void UpdateBackItemShots(MuGame game, double elapsed)
    {
        if (!_backItemsSpawned)
        {
            _backItemsSpawned = true;
            for (var i = 0; i < BackItemSets.Length; i++)
            {
                var set = BackItemSets[i];
                var x = (byte)(BackAtX - 3 + i);
                var y = BackAtY;
                Inject(BuildPlayerPacket((ushort)(FirstPlayerId + i), x, y, $"Back{i}", set.Class, i, set.Slot0, set.Slot1, BackDirection, bare: true));
            }

            // Prints the result of the back-item placement self check before the capture, in
            // scientific notation.
            Console.WriteLine($"[stress] back item placement self check (max matrix error): {Client.Main.Objects.Player.BackItemPlacement.SelfCheck():E2}");
            Constants.FOV_SCALE = 0.4f;
            PhaseClock.Restart();
            return;
        }

        if (elapsed < 9)
        {
            return;
        }

        if (game.ActiveScene is GameScene backScene && backScene.Hero is { } hero)
        {
            Console.WriteLine($"[stress] back items: hero tile {hero.Location}, lineup at {BackAtX},{BackAtY}");
        }

        SaveScreenshot(game, _label + "_backitems");
        Finish(game, null);
    }

    /// <summary>
    /// Ensures the birds are told to land only once.
    /// </summary>
    private static bool _birdsLanded;
    /// <summary>
    /// Ensures the grounded capture is taken only once.
    /// </summary>
    private static bool _birdsGroundShot;

    /// <summary>
    /// Requires Lorencia and its bird flock. Nothing happens for the first 8 seconds. After that
    /// the birds land near the hero once and are sampled every frame. A grounded capture is taken
    /// at 14 s. The report and final capture come at 38 s.
    /// </summary>
    private static void UpdateBirdShots(MuGame game, double elapsed)
    {
        if (elapsed < 8)
        {
            return;
        }

        // Any other world, a missing flock or a missing hero ends the run with an error row.
        if (game.ActiveScene?.World is not LorenciaWorld world || world.BirdsForDiagnostics is not { } birds ||
            game.ActiveScene is not GameScene lorenciaScene || lorenciaScene.Hero is not { } lorenciaHero)
        {
            Finish(game, "birds check needs Lorencia (MU_STRESS_MAP=0)");
            return;
        }

        // Land the birds near the hero once.
        if (!_birdsLanded)
        {
            _birdsLanded = true;
            birds.LandNear(lorenciaHero.Position, 3);
        }

        // A grounded shot first, then keep sampling until the final capture.
        birds.SampleForDiagnostics();
        if (!_birdsGroundShot && elapsed >= 14)
        {
            _birdsGroundShot = true;
            SaveScreenshot(game, _label + "_birds_ground");
        }

        if (elapsed < 38)
        {
            return;
        }

        Console.WriteLine("[stress] birds: " + birds.DescribeForDiagnostics());
        Console.WriteLine("[stress] birds samples: " + birds.DescribeSamplesForDiagnostics());
        Console.WriteLine("[stress] birds inside: " + birds.DescribeInsideForDiagnostics());
        Console.WriteLine("[stress] birds obstacle types: " + birds.DescribeObstacleTypesForDiagnostics());
        SaveScreenshot(game, _label + "_birds");
        Finish(game, null);
    }

    /// <summary>
    /// Enables the three-step hover scenario.
    /// </summary>
    private static readonly bool HoverScene = Environment.GetEnvironmentVariable("MU_STRESS_HOVER") == "1";
    private static int _hoverStep;
    /// <summary>
    /// The object chosen for the hover captures.
    /// </summary>
    private static ModelObject? _hoverTarget;

    /// <summary>
    /// Step -1 picks the target. Steps 0, 1 and 2 each wait 1.5 s and capture "before", "hovered"
    /// and "after". The hover flag is only set during step 1, so the captures before and after show
    /// the same object without hover.
    /// </summary>
    private static void UpdateHoverShots(MuGame game, double elapsed)
    {
        if (_hoverStep == -1)
        {
            // Pick the interactive scenery object closest to the hero.
            var hero = (game.ActiveScene as GameScene)?.Hero;
            // Compares squared distances and keeps the smallest. The square root is taken only for
            // the log line.
            var best = float.MaxValue;
            foreach (var obj in game.ActiveScene.World.Objects.GetSnapshotArray())
            {
                // Walkers and objects that are not interactive or not visible are skipped. Without
                // a hero nothing qualifies, and the run ends with "no interactive object".
                if (obj is ModelObject m && obj is not WalkerObject && obj.Interactive && obj.Visible && hero is not null)
                {
                    var d = Vector3.DistanceSquared(obj.WorldPosition.Translation, hero.WorldPosition.Translation);
                    if (d < best)
                    {
                        best = d;
                        _hoverTarget = m;
                    }
                }
            }

            Console.WriteLine($"[stress] hover target: {_hoverTarget?.GetType().Name} at {_hoverTarget?.WorldPosition.Translation} dist={MathF.Sqrt(best):F0}");
            if (_hoverTarget is null)
            {
                Finish(game, "no interactive object");
                return;
            }

            _hoverStep = 0;
            PhaseClock.Restart();
            return;
        }

        if (_hoverStep == 1)
        {
            // Reapplied on every frame of step 1, not just once.
            _hoverTarget!.IsMouseHover = true;
        }

        if (elapsed < 1.5)
        {
            return;
        }

        var labels = new[] { "before", "hovered", "after" };
        Console.WriteLine("[stress] hover " + labels[_hoverStep] + ": " + _hoverTarget!.DescribeDrawStateForDiagnostics());
        SaveScreenshot(game, _label + "_hover_" + labels[_hoverStep]);
        if (_hoverStep == 1)
        {
            // Cleared right after the hovered capture, so the "after" capture shows the object
            // without hover again.
            _hoverTarget.IsMouseHover = false;
        }

        if (++_hoverStep >= labels.Length)
        {
            Finish(game, null);
        }
        else
        {
            PhaseClock.Restart();
        }
    }

    /// <summary>
    /// Enables the loading screenshots taken at fixed times during the initial load and during a
    /// map change.
    /// </summary>
    private static readonly bool LoadingShots = Environment.GetEnvironmentVariable("MU_STRESS_LOADING") == "1";
    /// <summary>
    /// Times in seconds on the phase clock. The "0.0#" format names them "0.25s", "1.2s" and
    /// "3.0s".
    /// </summary>
    private static readonly double[] LoadingShotSeconds = { 0.25, 1.2, 3.0 };
    /// <summary>
    /// Records which times have been captured. HashSet.Add returns false for a repeat, so each time
    /// is captured only once until the Settle phase clears the set.
    /// </summary>
    private static readonly HashSet<double> _loadingShotTimes = new();

    private static void CaptureLoadingShot(MuGame game, string name, double elapsed)
    {
        if (!LoadingShots)
        {
            return;
        }

        foreach (var time in LoadingShotSeconds)
        {
            // When several times have passed since the last frame, all of them are captured on
            // this frame.
            if (elapsed >= time && _loadingShotTimes.Add(time))
            {
                SaveScreenshot(game, $"{_label}_{name}_{time:0.0#}s");
            }
        }
    }

    /// <summary>
    /// Enables the login-scene scenario, which runs outside the phase machine.
    /// </summary>
    private static readonly bool LoginSceneShots = Environment.GetEnvironmentVariable("MU_STRESS_LOGIN") == "1";
    private static int _loginShot;

    /// <summary>
    /// Waits until the login scene and its world are both Ready and the world is visible, up to 90
    /// seconds after the scene switch. All controls except the world are hidden on every frame. The
    /// first capture is taken once the clock passes MU_STRESS_WAIT plus 1 second. With the default
    /// 6 that is 7 seconds after the switch.
    /// </summary>
    private static void UpdateLoginSceneShots(MuGame game)
    {
        if (game.ActiveScene is not LoginScene loginScene || game.ActiveScene.Status != Client.Main.Models.GameControlStatus.Ready ||
            loginScene.World?.Visible != true || loginScene.World.Status != Client.Main.Models.GameControlStatus.Ready)
        {
            if (PhaseClock.Elapsed.TotalSeconds > 90)
            {
                Finish(game, "login scene did not load");
            }

            return;
        }

        foreach (var control in loginScene.Controls.GetSnapshotArray())
        {
            if (control != loginScene.World)
            {
                control.Visible = false;
            }
        }

        // Later captures only wait 0.5 seconds after the restart that follows the previous
        // capture.
        var target = _loginShot == 0 ? ParseInt("MU_STRESS_WAIT", 6) : 0.5;
        if (_loginShot == 0 && PhaseClock.Elapsed.TotalSeconds < 1)
        {
            return;
        }

        if (PhaseClock.Elapsed.TotalSeconds < target + (_loginShot == 0 ? 1 : 0))
        {
            return;
        }

        SaveScreenshot(game, $"{_label}_login_{_loginShot}");
        PhaseClock.Restart();
        // MU_STRESS_SELECT_SCENE_TWICE=1 adds a second capture, login_1. Without it the dump below
        // runs straight after login_0.
        if (++_loginShot < 2 && Environment.GetEnvironmentVariable("MU_STRESS_SELECT_SCENE_TWICE") == "1")
        {
            return;
        }

        Console.WriteLine($"[stress] login fps={FPSCounter.Instance.FPS_AVG:F1}");
        // Takes "x0,y0,x1,y1". float.Parse uses the current culture and throws on an entry that is
        // not a number.
        var probe = (Environment.GetEnvironmentVariable("MU_STRESS_PROBE") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).Select(float.Parse).ToArray();
        if (probe.Length == 4)
        {
            for (var i = 0; i <= 10; i++)
            {
                // Prints eleven evenly spaced samples with both ends included. For "0,0,1000,500",
                // sample 3 is at (300,150).
                var px = probe[0] + (probe[2] - probe[0]) * i / 10;
                var py = probe[1] + (probe[3] - probe[1]) * i / 10;
                Console.WriteLine($"[stress] probe ({px:F0},{py:F0}) h={loginScene.World.Terrain.RequestTerrainHeight(px, py):F1}");
            }
        }

        Console.WriteLine($"[stress] camera pos={Graphics.Camera.Instance.Position} target={Graphics.Camera.Instance.Target} far={Graphics.Camera.Instance.ViewFar}");
        var frustum = Graphics.Camera.Instance.Frustum;
        foreach (var obj in loginScene.World.Objects.GetSnapshotArray())
        {
            if (obj is ModelObject model)
            {
                // Objects whose world box lies fully outside the camera frustum are left out.
                // Objects that are not model objects are listed as effects with only their
                // position.
                if (frustum.Contains(model.BoundingBoxWorld) == ContainmentType.Disjoint)
                {
                    continue;
                }

                Console.WriteLine($"[stress] view {model.GetType().Name} type={model.Type} model={Path.GetFileName(model.Model?.Name ?? "")} " +
                                  $"pos=({model.Position.X:F0},{model.Position.Y:F0},{model.Position.Z:F0}) box={model.BoundingBoxWorld.Min}-{model.BoundingBoxWorld.Max} transparent={model.IsTransparent} blendMesh={model.BlendMesh} :: {model.DescribeMeshesForDiagnostics()}");
            }
            else
            {
                Console.WriteLine($"[stress] fx {obj.GetType().Name} pos=({obj.Position.X:F0},{obj.Position.Y:F0},{obj.Position.Z:F0})");
            }
        }

        Finish(game, null);
    }

    /// <summary>
    /// Builds three sample characters for the selection screen. Each gets a 25-byte appearance with
    /// its class value shifted left by 3 into the first byte.
    /// </summary>
    private static List<(string name, MUnique.OpenMU.Network.Packets.CharacterClassNumber classValue, ushort level, byte[] appearance)> SelectSceneCharacters()
    {
        var characters = new List<(string name, MUnique.OpenMU.Network.Packets.CharacterClassNumber classValue, ushort level, byte[] appearance)>();
        foreach (var (name, classValue, level) in new[]
        {
            ("Arthas", MUnique.OpenMU.Network.Packets.CharacterClassNumber.DarkKnight, (ushort)400),
            ("Merlin", MUnique.OpenMU.Network.Packets.CharacterClassNumber.BladeKnight, (ushort)356),
            ("Sylvana", MUnique.OpenMU.Network.Packets.CharacterClassNumber.DarkWizard, (ushort)220),
        })
        {
            var appearance = new byte[25];
            appearance[0] = (byte)((int)classValue << 3);
            characters.Add((name, classValue, level, appearance));
        }

        return characters;
    }

    // MU_STRESS_SELECT takes a sequence of screenshots of the character selection
    // screen: idle, hover states, the creation panel, the deletion panel and a
    // message banner. The actions call the screen's own methods.
    // MU_STRESS_SELECT_SCENE hides the UI and dumps the 3D scene instead.
    private static readonly bool SelectScene = Environment.GetEnvironmentVariable("MU_STRESS_SELECT") == "1";
    /// <summary>
    /// -1 means the first shot's action has not run yet.
    /// </summary>
    private static int _selectShot = -1;
    /// <summary>
    /// Set after the first of the two captures requested by MU_STRESS_SELECT_SCENE_TWICE.
    /// </summary>
    private static bool _selectSecondShot;
    /// <summary>
    /// Each entry holds an action run when the shot starts, a pointer position held while it waits,
    /// and the seconds to wait before capturing. The actions open and close the creation and
    /// deletion panels in order, so the entries must stay in sequence.
    /// </summary>
    private static readonly (Action<Client.Main.Scenes.SelectCharacterScene>? action, Point? hover, double waitSeconds)[] SelectShots =
    {
        (null, null, 5.0),
        (null, new Point(1100, 248), 1.5),
        (null, new Point(1100, 432), 1.5),
        (null, new Point(640, 660), 1.5),
        (s => s.DiagnosticsOpenCreation(), new Point(1097, 210), 3.0),
        (null, new Point(1127, 583), 1.5),
        (s => { s.DiagnosticsCloseCreation(); s.DiagnosticsOpenDeletion(); }, new Point(739, 475), 1.5),
        (s => { s.DiagnosticsCloseDeletion(); s.DiagnosticsShowMessage(); }, null, 1.5),
    };

    /// <summary>
    /// Waits up to 90 seconds for a Ready select scene with a visible world. After that, the
    /// current entry's pointer position is applied on every frame, and a capture is taken once its
    /// wait has passed. The run then moves to the next entry, running that entry's action and
    /// restarting the clock.
    /// </summary>
    private static void UpdateSelectSceneShots(MuGame game)
    {
        if (game.ActiveScene is not SelectCharacterScene selectScene || game.ActiveScene.Status != Client.Main.Models.GameControlStatus.Ready || selectScene.World?.Visible != true)
        {
            if (PhaseClock.Elapsed.TotalSeconds > 90)
            {
                Finish(game, "select scene did not load");
            }

            return;
        }

        if (_selectShot < 0)
        {
            _selectShot = 0;
            PhaseClock.Restart();
            SelectShots[0].action?.Invoke(selectScene);
        }

        var shot = SelectShots[_selectShot];
        var sceneVisible = Environment.GetEnvironmentVariable("MU_STRESS_SELECT_SCENE") == "1";
        // Applied on every frame, so the pointer stays at the shot's position during the whole
        // wait.
        Client.Main.Controls.UI.Ornate.OrnatePointer.DiagnosticPosition = shot.hover;
        if (sceneVisible)
        {
            // Isolate the animated scene from the UI chrome for a clean render check.
            foreach (var control in selectScene.Controls.GetSnapshotArray())
            {
                if (control != selectScene.World)
                {
                    control.Visible = false;
                }
            }

            // Comma-separated model type numbers to hide, for example "12,40". int.Parse throws on
            // a non-numeric entry. Player objects are never hidden.
            var hideTypes = new HashSet<int>((Environment.GetEnvironmentVariable("MU_STRESS_HIDE_TYPES") ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse));
            if (hideTypes.Count > 0)
            {
                foreach (var obj in selectScene.World.Objects.GetSnapshotArray().OfType<ModelObject>())
                {
                    if (obj is not Client.Main.Objects.Player.PlayerObject && hideTypes.Contains(obj.Type))
                    {
                        obj.Hidden = true;
                    }
                }
            }
        }

        if (PhaseClock.Elapsed.TotalSeconds < shot.waitSeconds)
        {
            return;
        }

        // The second capture of the same entry gets a "b" suffix.
        SaveScreenshot(game, $"{_label}_select_{_selectShot}{(_selectSecondShot ? "b" : "")}");
        if (sceneVisible && Environment.GetEnvironmentVariable("MU_STRESS_SELECT_SCENE_TWICE") == "1" && !_selectSecondShot)
        {
            _selectSecondShot = true;
            PhaseClock.Restart();
            // Replaces the current entry so that the repeat capture waits only 0.5 s, keeping the
            // same pointer position.
            SelectShots[_selectShot] = (null, shot.hover, 0.5);
        }
        else if (sceneVisible)
        {
            // Dump the camera, every effect object and each mesh object inside
            // the view frustum.
            var frustum = Graphics.Camera.Instance.Frustum;
            Console.WriteLine($"[stress] select fps={FPSCounter.Instance.FPS_AVG:F1}");
            Console.WriteLine($"[stress] camera pos={Graphics.Camera.Instance.Position} target={Graphics.Camera.Instance.Target} far={Graphics.Camera.Instance.ViewFar}");
            // In scene-only mode only entry 0 is captured. The run then prints the camera, all
            // effect objects and the model objects in the frustum, and finishes.
            foreach (var obj in selectScene.World.Objects.GetSnapshotArray())
            {
                if (obj is not ModelObject)
                {
                    Console.WriteLine($"[stress] fx {obj.GetType().Name} pos=({obj.Position.X:F0},{obj.Position.Y:F0},{obj.Position.Z:F0}) status={obj.Status} visible={selectScene.World.IsObjectVisibleInSnapshot(obj)}" + (obj is Client.Main.Objects.Effects.Particles.SourceParticleSystem ps ? $" particles={ps.HasActiveParticles}" : ""));
                }
            }

            foreach (var obj in selectScene.World.Objects.GetSnapshotArray().OfType<ModelObject>())
            {
                if (frustum.Contains(obj.BoundingBoxWorld) == ContainmentType.Disjoint)
                {
                    continue;
                }

                Console.WriteLine($"[stress] view {obj.GetType().Name} type={obj.Type} model={Path.GetFileName(obj.Model?.Name ?? "")} " +
                                  $"pos=({obj.Position.X:F0},{obj.Position.Y:F0},{obj.Position.Z:F0}) hidden={obj.Hidden} visible={selectScene.World.IsObjectVisibleInSnapshot(obj)} box={obj.BoundingBoxWorld.Min}-{obj.BoundingBoxWorld.Max} scale={obj.Scale:F2} transparent={obj.IsTransparent} blend={obj.BlendState?.Name} " +
                                  $"blendMesh={obj.BlendMesh} alpha={obj.Alpha:F2} :: {obj.DescribeMeshesForDiagnostics()}");
            }
            Finish(game, null);
        }
        else if (++_selectShot >= SelectShots.Length)
        {
            // In normal mode, the capture of the last entry ends the run, after eight captures.
            Finish(game, null);
        }
        else
        {
            // Runs the next entry's action before its wait starts, so the panel it opens has the
            // whole wait to settle.
            SelectShots[_selectShot].action?.Invoke(selectScene);
            PhaseClock.Restart();
        }
    }

    /// <summary>
    /// Enables the warp-window and vault scenario.
    /// </summary>
    private static readonly bool WindowsScene = Environment.GetEnvironmentVariable("MU_STRESS_WINDOWS") == "1";
    private static int _windowsShot;

    /// <summary>
    /// Step k runs when elapsed passes 4 + 1.5k seconds. The clock is never restarted here. Each
    /// step first saves the capture set up by the previous step and then sets up the next one. At 4
    /// s the warp window opens. At 5.5 s "warp" is saved and the pointer moves over the list. At 7
    /// s "warp_hover" is saved and the vault is stocked. At 8.5 s "vault" is saved and the run
    /// finishes.
    /// </summary>
    private static void UpdateWindowsShots(MuGame game, double elapsed)
    {
        // MU_STRESS_WINDOWS captures the warp window, a hover over its list, then a
        // stocked vault.
        if (elapsed < 4 + _windowsShot * 1.5)
        {
            return;
        }

        // Without a move-command window on a game scene, the run ends with an error row.
        if (game.ActiveScene is not GameScene { MoveCommandWindow: { } warpWindow })
        {
            Finish(game, "no warp window");
            return;
        }

        var shots = new[] { "warp", "warp_hover", "vault" };
        if (_windowsShot > 0)
        {
            SaveScreenshot(game, _label + "_" + shots[_windowsShot - 1]);
        }

        if (_windowsShot == shots.Length)
        {
            Client.Main.Controls.UI.Ornate.OrnatePointer.DiagnosticPosition = null;
            Finish(game, null);
            return;
        }

        switch (_windowsShot)
        {
            case 0:
                // Zen is set to 4000 before the window opens, so the window is drawn with that
                // amount.
                Client.Main.Controls.UI.Ornate.OrnatePointer.DiagnosticPosition = new Point(1200, 700);
                MuGame.Network.GetCharacterState().InventoryZen = 4000;
                if (!warpWindow.Visible)
                {
                    warpWindow.ToggleVisibility();
                }

                break;
            case 1:
                var warpRectangle = warpWindow.DisplayRectangle;
                // Placed relative to the window's current rectangle, 80 pixels in and 142 down (82
                // + 48 + 12). It follows the window wherever it is laid out.
                Client.Main.Controls.UI.Ornate.OrnatePointer.DiagnosticPosition = new Point(warpRectangle.X + 80, warpRectangle.Y + 82 + 48 + 12);
                break;
            case 2:
                if (warpWindow.Visible)
                {
                    warpWindow.ToggleVisibility();
                }

                Client.Main.Controls.UI.Ornate.OrnatePointer.DiagnosticPosition = null;
                // Stocked vault: items across rows, a mix of normal and excellent,
                // and a zen amount.
                var vault = MuGame.Network.GetCharacterState();
                // The vault is cleared first so that only the six listed slots are filled. The
                // change event is raised once, after all updates.
                vault.ClearVaultItems();
                vault.AddOrUpdateVaultItem(0, SampleItem(0, 13, 9));
                vault.AddOrUpdateVaultItem(2, ExcellentItem(7, 1, 11));
                vault.AddOrUpdateVaultItem(4, SampleItem(14, 13));
                vault.AddOrUpdateVaultItem(5, SampleItem(14, 14));
                vault.AddOrUpdateVaultItem(17, SampleItem(12, 5));
                vault.AddOrUpdateVaultItem(40, SampleItem(6, 6, 7));
                Client.Main.Controls.UI.Game.VaultControl.Instance.SetVaultZen(123456789);
                vault.RaiseVaultItemsChanged();
                break;
        }

        _windowsShot++;
    }

    /// <summary>
    /// Enables the pause-menu scenario.
    /// </summary>
    private static readonly bool PauseMenuScene = Environment.GetEnvironmentVariable("MU_STRESS_PAUSE") == "1";
    /// <summary>
    /// Index of the pause menu capture; -1 until the menu has been opened.
    /// </summary>
    private static int _pauseShot;

    /// <summary>
    /// Step -1 opens the menu. Step 0 then captures the main page. Each step k after that shows
    /// settings category k-1 and captures it. Every step waits 1.5 s. With N categories the run
    /// takes N+1 captures and ends after category N-1.
    /// </summary>
    private static void UpdatePauseMenuShots(MuGame game, double elapsed)
    {
        if (game.ActiveScene is not GameScene { PauseMenu: { } pauseMenu })
        {
            Finish(game, "pause menu missing");
            return;
        }

        if (_pauseShot == -1)
        {
            pauseMenu.Visible = true;
            pauseMenu.BringToFront();
            _pauseShot = 0;
            PhaseClock.Restart();
            return;
        }

        // Only steps 0, 1, 3 and 6 hover a fixed point. Every other step clears the pointer.
        Client.Main.Controls.UI.Ornate.OrnatePointer.DiagnosticPosition =
            _pauseShot switch { 0 => new Point(640, 294), 1 => new Point(1027, 256), 3 => new Point(560, 358), 6 => new Point(330, 314), _ => null };
        if (elapsed < 1.5)
        {
            return;
        }

        SaveScreenshot(game, _pauseShot == 0 ? _label + "_pause_menu" : $"{_label}_pause_settings_{_pauseShot - 1}");
        // The check comes after the capture, so the last category is captured before the run
        // finishes.
        if (_pauseShot >= pauseMenu.SettingsCategoryCount)
        {
            Finish(game, null);
            return;
        }

        // Opens the category for the next capture. The step number runs one ahead of the category
        // index.
        pauseMenu.ShowSettingsCategory(_pauseShot);
        _pauseShot++;
        PhaseClock.Restart();
    }

    /// <summary>
    /// Enables the single-screenshot scenario.
    /// </summary>
    private static readonly bool ShotScene = Environment.GetEnvironmentVariable("MU_STRESS_SHOT") == "1";
    /// <summary>
    /// Set once the remastered-texture toggle has run.
    /// </summary>
    private static bool _remasterToggled;
    /// <summary>
    /// Set once the shot monsters have been injected.
    /// </summary>
    private static bool _shotMonstersSpawned;

    // Raw item data: the group in the high nibble with the number's upper bits, the
    // number's low byte, the level, 0xFF and a flags byte.
    private static byte[] SampleItem(byte group, short number, byte level = 0, byte flags = 0)
    {
        // For example, SampleItem(0, 13, 9) gives {0x00, 0x0D, 9, 0xFF, 0}. A number of 0x105 in
        // group 2 gives a first byte of 0x21 and a second byte of 0x05. Only 4 bits of the group
        // and 12 bits of the number fit.
        return new byte[] { (byte)((group << 4) | (number >> 8 & 0x0F)), (byte)number, level, 0xFF, flags };
    }

    /// <summary>
    /// Same first four bytes as SampleItem, followed by two fixed bytes, 10 and 63, which make a
    /// six-byte item.
    /// </summary>
    private static byte[] ExcellentItem(byte group, short number, byte level = 0)
    {
        return new byte[] { (byte)((group << 4) | (number >> 8 & 0x0F)), (byte)number, level, 0xFF, 10, 63 };
    }

    /// <summary>
    /// Rebuilds the inventory from scratch. AddOrUpdateInventoryItem overwrites a slot, so the
    /// excellent pass below replaces the equipped items in place. InventoryChanged is raised once
    /// at the end, and the inventory window opens on the game scene.
    /// </summary>
    private static void FillInventory(MuGame game)
    {
        var state = MuGame.Network.GetCharacterState();
        state.ClearInventory();
        // Equipped slots.
        state.AddOrUpdateInventoryItem(0, SampleItem(0x00, 13, 9));
        state.AddOrUpdateInventoryItem(1, SampleItem(0x06, 6, 7));
        state.AddOrUpdateInventoryItem(2, SampleItem(0x07, 1, 11));
        state.AddOrUpdateInventoryItem(3, SampleItem(0x08, 1, 11));
        state.AddOrUpdateInventoryItem(4, SampleItem(0x09, 1, 11));
        state.AddOrUpdateInventoryItem(5, SampleItem(0x0A, 1, 11));
        state.AddOrUpdateInventoryItem(6, SampleItem(0x0B, 1, 11));
        state.AddOrUpdateInventoryItem(7, SampleItem(0x0C, 5));
        // Bag items.
        state.AddOrUpdateInventoryItem(9, SampleItem(0x0D, 12));
        state.AddOrUpdateInventoryItem(10, SampleItem(0x0D, 8));
        state.AddOrUpdateInventoryItem(12, SampleItem(0x0E, 13));
        state.AddOrUpdateInventoryItem(13, SampleItem(0x0E, 14));
        state.AddOrUpdateInventoryItem(14, SampleItem(0x0E, 16));
        state.AddOrUpdateInventoryItem(15, SampleItem(0x0C, 15));
        state.AddOrUpdateInventoryItem(16, SampleItem(0x0E, 3));
        state.AddOrUpdateInventoryItem(17, SampleItem(0x0E, 6));
        state.AddOrUpdateInventoryItem(28, SampleItem(0x01, 2, 4));
        state.AddOrUpdateInventoryItem(30, SampleItem(0x05, 0, 3));
        state.AddOrUpdateInventoryItem(32, SampleItem(0x04, 3));
        state.AddOrUpdateInventoryItem(34, SampleItem(0x02, 3, 13));
        state.AddOrUpdateInventoryItem(52, SampleItem(0x08, 5));
        state.AddOrUpdateInventoryItem(54, SampleItem(0x0C, 2));
        state.AddOrUpdateInventoryItem(57, SampleItem(0x0E, 19, 1));
        // MU_STRESS_INV_EXC replaces the equipment with excellent items and adds a
        // row of excellent items to the bag.
        if (Environment.GetEnvironmentVariable("MU_STRESS_INV_EXC") == "1")
        {
            // Slot 8 is skipped and slot 7 stays a normal item. Every other slot from 0 to 11
            // receives an excellent item.
            for (byte slot = 0; slot <= 11; slot++)
            {
                byte[]? item = slot switch
                {
                    0 => ExcellentItem(0x00, 13, 15),
                    1 => ExcellentItem(0x06, 6, 15),
                    2 => ExcellentItem(0x07, 1, 15),
                    3 => ExcellentItem(0x08, 1, 15),
                    4 => ExcellentItem(0x09, 1, 15),
                    5 => ExcellentItem(0x0A, 1, 15),
                    6 => ExcellentItem(0x0B, 1, 15),
                    7 => SampleItem(0x0C, 5),
                    9 => ExcellentItem(0x0D, 12, 0),
                    10 => ExcellentItem(0x0D, 8, 0),
                    11 => ExcellentItem(0x0D, 9, 0),
                    _ => null,
                };
                if (item != null)
                {
                    state.AddOrUpdateInventoryItem(slot, item);
                }
            }

            var excellentWings = new short[] { 7, 9, 10, 11 };
            for (var i = 0; i < 8; i++)
            {
                // Fills bag slots 60 to 67. Groups cycle through 7, 9, 10 and 11, the number is 1
                // for the first four and 2 for the rest, and levels run from 7 to 14. Item 5, for
                // example, is group 9, number 2, level 12.
                state.AddOrUpdateInventoryItem((byte)(60 + i), ExcellentItem((byte)excellentWings[i % excellentWings.Length], (short)(1 + i / 4), (byte)(7 + i)));
            }
        }

        state.RaiseInventoryChanged();
        if (game.ActiveScene is GameScene gameScene)
        {
            gameScene.InventoryControl?.Show();
        }

        Console.WriteLine("[stress] inventory filled and opened");

        // MU_STRESS_NPCSHOP=1: open a repair-enabled shop next to the inventory.
        if (Environment.GetEnvironmentVariable("MU_STRESS_NPCSHOP") == "1")
        {
            // Shop contents are rebuilt, and zen is raised, before the repair shop window is shown
            // and brought in front of the inventory.
            state.ClearShopItems();
            state.InventoryZen = 12_500_000;
            state.AddOrUpdateShopItem(0, SampleItem(0x00, 13, 9));
            state.AddOrUpdateShopItem(2, SampleItem(0x07, 1, 7));
            state.AddOrUpdateShopItem(4, SampleItem(0x08, 1));
            state.AddOrUpdateShopItem(6, SampleItem(0x0E, 13));
            state.AddOrUpdateShopItem(7, SampleItem(0x0E, 14));
            state.AddOrUpdateShopItem(24, SampleItem(0x09, 1, 3));
            state.AddOrUpdateShopItem(26, SampleItem(0x05, 0, 2));
            state.AddOrUpdateShopItem(30, SampleItem(0x0E, 3));
            state.AddOrUpdateShopItem(31, SampleItem(0x0E, 6));
            state.AddOrUpdateShopItem(48, SampleItem(0x04, 3));
            state.AddOrUpdateShopItem(50, SampleItem(0x0B, 1, 11));
            state.AddOrUpdateShopItem(52, SampleItem(0x0A, 1));
            state.RaiseShopItemsChanged();
            var npcShop = Client.Main.Controls.UI.Game.NpcShopControl.Instance;
            npcShop.SetRepairShop(true);
            npcShop.Visible = true;
            npcShop.BringToFront();
        }
    }

    /// <summary>
    /// Enables the hero-walk scenario.
    /// </summary>
    private static readonly bool HeroWalkScene = Environment.GetEnvironmentVariable("MU_STRESS_HEROWALK") == "1";
    /// <summary>
    /// Walk measurements, reset when the scenario starts.
    /// </summary>
    private static WalkStats _walkStats;

    /// <summary>
    /// Walks the hero back and forth for 12 seconds. Each frame of movement is sampled for speed
    /// and camera height, and at 12 s one summary line is printed before the run finishes.
    /// </summary>
    private static void UpdateHeroWalk(MuGame game, double elapsed)
    {
        if (game.ActiveScene is not GameScene { Hero: { } hero })
        {
            Finish(game, "no hero");
            return;
        }

        // Start a new walk leg whenever the hero has been idle for ten frames.
        _walkStats.Idle = hero.IsMoving ? 0 : _walkStats.Idle + 1;
        // New legs start only before 12 s. A hero that is still moving then carries on while
        // sampling continues.
        if (_walkStats.Idle >= 10 && elapsed < 12)
        {
            _walkStats.Idle = 0;
            _walkStats.Legs++;
            // Odd legs walk out and even legs return to the spawn tile. Leg 1 goes to (HeroX+12,
            // HeroY+12), leg 2 returns, and leg 3 goes to (HeroX+12, HeroY+5).
            var offsetX = (_walkStats.Legs % 2 == 0) ? 0 : 12;
            var offsetY = (_walkStats.Legs % 4) < 2 ? 12 : 5;
            var target = _walkStats.Legs % 2 == 0 ? new Vector2(HeroX, HeroY) : new Vector2(HeroX + offsetX, HeroY + offsetY);
            hero.MoveTo(target, false, true);
            // The frame that issues a move is not sampled. Clearing HasLast makes the next frame
            // only record a starting point.
            _walkStats.HasLast = false;
            return;
        }

        // Sample hero progress and camera height over the measurement window.
        var dt = (float)game.GameTime.ElapsedGameTime.TotalSeconds;
        var heroPos = hero.Position;
        var camTarget = Graphics.Camera.Instance.Target;
        // A frame is sampled only while the hero is moving and a previous position exists. A frame
        // in which a moving hero covers less than 0.01 units counts as a hitch.
        if (_walkStats.HasLast && dt > 0 && hero.IsMoving)
        {
            var dxy = Vector2.Distance(new Vector2(heroPos.X, heroPos.Y), new Vector2(_walkStats.LastHero.X, _walkStats.LastHero.Y));
            if (dxy < 0.01f)
            {
                _walkStats.Hitches++;
            }

            var speed = dxy / dt;
            _walkStats.SpeedSum += speed;
            _walkStats.SpeedSqSum += speed * speed;
            // Camera Z velocity is the change in target height per second. The next line divides
            // the change of that velocity by dt and sums its square into JerkSqSum.
            var camVel = (camTarget.Z - _walkStats.LastCamera.Z) / dt;
            var jerk = (camVel - _walkStats.LastCameraVelocityZ) / dt;
            _walkStats.JerkSqSum += (double)jerk * jerk;
            _walkStats.LastCameraVelocityZ = camVel;
            _walkStats.Frames++;
        }

        _walkStats.LastHero = heroPos;
        _walkStats.LastCamera = camTarget;
        _walkStats.HasLast = true;
        if (elapsed >= 12)
        {
            // Frames is floored at 1 so an empty walk does not divide by zero. The standard
            // deviation comes from E[v²] - E[v]², clamped at 0 so rounding cannot give a negative
            // root. With mean 400 and deviation 20, the printed cv is 5.0%.
            var frames = Math.Max(1, _walkStats.Frames);
            var mean = _walkStats.SpeedSum / frames;
            var stddev = Math.Sqrt(Math.Max(0, _walkStats.SpeedSqSum / frames - mean * mean));
            Console.WriteLine($"[stress] herowalk frames={_walkStats.Frames} legs={_walkStats.Legs} hitches={_walkStats.Hitches} " +
                              $"speed={mean:F0}±{stddev:F0} (cv {stddev / Math.Max(1, mean):P1}) " +
                              $"cameraZJerkRms={Math.Sqrt(_walkStats.JerkSqSum / frames):F0} fps={FPSCounter.Instance.FPS_AVG:F0}");
            Finish(game, null);
        }
    }

    // MU_STRESS_HUD steps through HUD states (health changes, hover hints, skill
    // assignment, the character window) and captures each of them.
    private static readonly bool HudScene = Environment.GetEnvironmentVariable("MU_STRESS_HUD") == "1";
    /// <summary>
    /// Index into the HUD step table.
    /// </summary>
    private static int _hudShot;
    /// <summary>
    /// Step counter for the inventory scenario, which works like the windows scenario.
    /// </summary>
    private static int _inventoryShot;
    /// <summary>
    /// How many object types the per-second type profile prints. The default is 8.
    /// </summary>
    private static readonly int MU_TYPES_TOP = int.TryParse(Environment.GetEnvironmentVariable("MU_STRESS_TYPES_TOP"), out var typesTop) ? typesTop : 8;
    /// <summary>
    /// Microseconds of busy-wait added to each frame. Zero disables it.
    /// </summary>
    private static readonly long SpinMicroseconds = long.TryParse(Environment.GetEnvironmentVariable("MU_STRESS_SPIN_US"), out var spinMicroseconds) ? spinMicroseconds : 0;

    /// <summary>
    /// Each step fires once elapsed passes its entry in shotTimes, counted from the start of the
    /// phase. Most steps save the capture of the previous setup and then change the HUD state. The
    /// pointer position chosen by a step stays in place until the next step, and the default is
    /// (640,300).
    /// </summary>
    private static void UpdateHudShots(MuGame game, double elapsed)
    {
        var shotTimes = new[] { 3.0, 4.5, 4.75, 5.5, 5.8, 7.5, 9.0, 10.0, 11.0, 12.0, 13.0, 14.0, 15.0 };
        if (_hudShot >= shotTimes.Length || elapsed < shotTimes[_hudShot])
        {
            return;
        }

        var state = MuGame.Network.GetCharacterState();
        Point? hover = new Point(640, 300);
        switch (_hudShot)
        {
            case 0:
                // MU_STRESS_NEAR moves the hero next to an object of that type;
                // MU_STRESS_NEAR_SKIP picks the Nth closest instance.
                var nearType = Environment.GetEnvironmentVariable("MU_STRESS_NEAR");
                // MU_STRESS_NEAR must equal the object's runtime type name exactly.
                if (!string.IsNullOrEmpty(nearType) && game.ActiveScene is GameScene nearScene && nearScene.Hero is { } nearHero && nearScene.World is { } nearWorld)
                {
                    var skip = int.TryParse(Environment.GetEnvironmentVariable("MU_STRESS_NEAR_SKIP"), out var value) ? value : 0;
                    var heroXY = new Vector2(nearHero.Position.X, nearHero.Position.Y);
                    // Objects of that type are sorted by ground distance to the hero.
                    // MU_STRESS_NEAR_SKIP skips that many of the nearest, so 2 picks the third
                    // closest.
                    var nearby = nearWorld.Objects.GetSnapshotArray().Where(o => o.GetType().Name == nearType).OrderBy(o => Vector2.Distance(new Vector2(o.Position.X, o.Position.Y), heroXY)).Skip(skip).FirstOrDefault();
                    // Logs up to 60 object type groups, most numerous first. Model objects are
                    // grouped by type name plus model file name.
                    Console.WriteLine("[stress] object types: " + string.Join(", ", nearWorld.Objects.GetSnapshotArray().GroupBy(o => o.GetType().Name + (o is ModelObject mod && mod.Model is { } model ? ":" + Path.GetFileName(model.Name ?? "") : "")).OrderByDescending(g => g.Count()).Take(60).Select(g => $"{g.Key}x{g.Count()}")));
                    if (nearby is not null)
                    {
                        // Puts the hero one tile past the object on both axes. An object at
                        // (12345, 6789) sends the hero to tile (124, 68).
                        nearHero.Location = new Vector2((int)(nearby.Position.X / 100f) + 1, (int)(nearby.Position.Y / 100f) + 1);
                        nearHero.Position = nearHero.TargetPosition;
                        Console.WriteLine($"[stress] hero moved next to {nearType} at {nearby.Position}");
                    }
                }

                // Experience is set just below the next level and every resource bar to a partial
                // value, so each bar shows a visible fill in the captures.
                state.Level = 150;
                state.Experience = 35_377_580;
                state.ExperienceForNextLevel = 35_775_000;
                state.MaximumHealth = 2400;
                state.CurrentHealth = 1850;
                state.MaximumMana = 1600;
                state.CurrentMana = 1020;
                state.MaximumShield = 900;
                state.CurrentShield = 640;
                state.MaximumAbility = 300;
                state.CurrentAbility = 170;
                break;
            case 1: SaveScreenshot(game, _label + "_hud_rest_a"); break;
            case 2: SaveScreenshot(game, _label + "_hud_rest_b"); break;
            // Health drops from 1850 to 1050 at 5.5 s, and the "hit" capture follows at 5.8 s.
            case 3: state.CurrentHealth = 1050; break;
            case 4: SaveScreenshot(game, _label + "_hud_hit"); break;
            // Health drops to 380 at 7.5 s for the "low" capture at 9.0 s.
            case 5: state.CurrentHealth = 380; break;
            case 6: SaveScreenshot(game, _label + "_hud_low"); hover = new Point(299, 634); break;
            case 7: SaveScreenshot(game, _label + "_hud_orb_hint"); hover = new Point(1181, 675); break;
            case 8:
            {
                SaveScreenshot(game, _label + "_hud_button_hint");
                // A full skill list with two hotbar slots assigned, then the
                // assignment picker open for slot 2.
                ushort[] extraSkills = { 19, 20, 21, 22, 23, 41, 42, 43, 47, 48, 1, 2, 3, 4, 5, 7, 9, 12 };
                state.Strength = 900;
                state.Agility = 300;
                state.Energy = 120;
                foreach (var skillId in extraSkills)
                {
                    state.AddOrUpdateSkill(new SkillEntryState { SkillId = skillId, SkillLevel = 0 });
                }

                // The skill panel field is read by reflection. If the field is renamed, GetField
                // returns null and these steps do nothing, because every access is
                // null-conditional.
                if (game.ActiveScene is GameScene hudScene && hudScene.ModernHud is { } hud)
                {
                    hud.SetHotbarSkillAt(0, new SkillEntryState { SkillId = 41 });
                    hud.SetHotbarSkillAt(1, new SkillEntryState { SkillId = 43 });
                    hud.BeginSkillAssignment(2);
                }

                break;
            }

            case 9:
            {
                SaveScreenshot(game, _label + "_hud_skills");

                // Hover a point inside the open skill panel.
                if (game.ActiveScene is GameScene scaleScene && scaleScene.ModernHud is { } scaleHud &&
                    typeof(Client.Main.Controls.UI.Game.Hud.ModernBottomHud).GetField("_skillPanel", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?.GetValue(scaleHud) is Client.Main.Controls.UI.Game.Skills.SkillSelectionPanel scaleSkillPanel)
                {
                    var rectangle = scaleSkillPanel.DisplayRectangle;
                    // A point inside the open skill panel, 360 pixels right and 96 down from its
                    // corner (34 + 300 + 26, 70 + 26).
                    hover = new Point(rectangle.X + 34 + 300 + 26, rectangle.Y + 70 + 26);
                }

                break;
            }
            case 10:
            {
                SaveScreenshot(game, _label + "_hud_skills_hover");

                // Close the assignment picker, then open the character window with
                // added points and free level-up points.
                if (game.ActiveScene is GameScene skillsScene)
                {
                    (typeof(Client.Main.Controls.UI.Game.Hud.ModernBottomHud).GetField("_skillPanel", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?.GetValue(skillsScene.ModernHud) as Client.Main.Controls.UI.Game.Skills.SkillSelectionPanel)?.Close();
                    // The character is renamed and reclassed and given added points before the
                    // character window opens, so the window shows these values.
                    state.Name = "Aragorn";
                    state.Class = MUnique.OpenMU.Network.Packets.CharacterClassNumber.BladeKnight;
                    state.Vitality = 400;
                    state.AddedStrength = 35;
                    state.AddedAgility = 12;
                    state.LevelUpPoints = 25;
                    (typeof(GameScene).GetField("_characterInfoWindow", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?.GetValue(skillsScene) as Client.Main.Controls.UI.Game.Character.CharacterInfoWindowControl)?.ShowWindow();
                }

                break;
            }

            case 11:
                SaveScreenshot(game, _label + "_hud_character");
                hover = new Point(235, 230);
                break;
            case 12:
                SaveScreenshot(game, _label + "_hud_character_plus");
                Client.Main.Controls.UI.Ornate.OrnatePointer.DiagnosticPosition = null;
                Finish(game, null);
                // Advancing past the last step makes any later call return at the length check.
                _hudShot++;
                return;
        }

        // Applies the pointer position chosen by this step for the next capture.
        Client.Main.Controls.UI.Ornate.OrnatePointer.DiagnosticPosition = hover;
        _hudShot++;
    }

    /// <summary>
    /// Step k runs when elapsed passes 4 + 1.2k seconds. Each step saves the capture of the
    /// previous setup and then prepares the next one. There are eight named captures. The ninth
    /// step saves "player_shop", clears the pointer and finishes the run.
    /// </summary>
    private static void UpdateInventoryShots(MuGame game, double elapsed)
    {
        if (elapsed < 4 + _inventoryShot * 1.2)
        {
            return;
        }

        if (game.ActiveScene is not GameScene { InventoryControl: { } window } scene)
        {
            Finish(game, "no inventory");
            return;
        }

        var window_rectangle = window.DisplayRectangle;
        // Converts offsets inside the inventory window into screen points, using the window's
        // rectangle as read at the start of this call.
        Point At(int x, int y) => new(window_rectangle.X + x, window_rectangle.Y + y);
        var state = MuGame.Network.GetCharacterState();

        var shots = new[] { "plain", "tooltip", "empty_slot", "shop_hint", "repair", "repair_tooltip", "own_shop", "player_shop" };
        if (_inventoryShot > 0)
        {
            SaveScreenshot(game, _label + "_inventory_" + shots[_inventoryShot - 1]);
        }

        if (_inventoryShot == shots.Length)
        {
            Client.Main.Controls.UI.Ornate.OrnatePointer.DiagnosticPosition = null;
            Finish(game, null);
            return;
        }

        switch (_inventoryShot)
        {
            case 0:
                // A large zen amount.
                window.ZenAmount = 1_234_567_890;
                Client.Main.Controls.UI.Ornate.OrnatePointer.DiagnosticPosition = new Point(20, 700);
                // MU_STRESS_PICK_ITEM picks up the first inventory item.
                if (Environment.GetEnvironmentVariable("MU_STRESS_PICK_ITEM") == "1")
                {
                    // Reads the window's item list through reflection. The first item is removed
                    // from the list and handed to the picked-item renderer, so it shows as held
                    // under the pointer.
                    var items = typeof(Client.Main.Controls.UI.Game.Inventory.InventoryControl).GetField("_items", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?.GetValue(window) as List<InventoryItem>;
                    if (items is { Count: > 0 })
                    {
                        var picked = items[0];
                        items.RemoveAt(0);
                        window._pickedItemRenderer.PickUpItem(picked);
                        Console.WriteLine("[stress] picked inventory item");
                    }
                }

                break;
            case 1:
                Client.Main.Controls.UI.Ornate.OrnatePointer.DiagnosticPosition = At(198, 106);
                break;
            case 2:
                Client.Main.Controls.UI.Ornate.OrnatePointer.DiagnosticPosition = At(72, 106);
                break;
            case 3:
                Client.Main.Controls.UI.Ornate.OrnatePointer.DiagnosticPosition = At(186, 665);
                break;
            case 4:
                state.Level = 120;
                // Repair mode is set through a private field, and the level is set to 120 before
                // this capture.
                typeof(Client.Main.Controls.UI.Game.Inventory.InventoryControl).GetField("_isRepairMode", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?.SetValue(window, true);
                Client.Main.Controls.UI.Ornate.OrnatePointer.DiagnosticPosition = At(322, 665);
                break;
            case 5:
                Client.Main.Controls.UI.Ornate.OrnatePointer.DiagnosticPosition = At(80, 358);
                break;
            case 6:
            {
                // Repair mode is switched off before the shop captures.
                typeof(Client.Main.Controls.UI.Game.Inventory.InventoryControl).GetField("_isRepairMode", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?.SetValue(window, false);

                // Own player shop with a few items on offer.
                state.AddOrUpdateInventoryItem(204, SampleItem(0x00, 13, 9));
                state.AddOrUpdateInventoryItem(206, SampleItem(0x0E, 13));
                state.AddOrUpdateInventoryItem(207, SampleItem(0x0E, 14));
                state.AddOrUpdateInventoryItem(209, SampleItem(0x07, 1, 11));
                // The event is raised after all four items are added, and the player shop opens
                // after that, so it lists all of them.
                state.RaiseInventoryChanged();
                scene.OwnPlayerShop?.Show();

                // Set asking prices after the shop is shown.
                if (scene.OwnPlayerShop is { } ownShop &&
                    typeof(Client.Main.Controls.UI.Game.Inventory.OwnPlayerShopControl).GetField("_prices", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?.GetValue(ownShop) is Dictionary<byte, uint> ownPrices)
                {
                    // The prices dictionary is keyed by inventory slot.
                    ownPrices[204] = 25_000_000;
                    ownPrices[206] = 1_500_000;
                }

                Client.Main.Controls.UI.Ornate.OrnatePointer.DiagnosticPosition = new Point(640, 700);
                break;
            }

            case 7:
                scene.OwnPlayerShop?.Hide();
                // The own shop is hidden before another player's shop opens with five priced
                // items.
                scene.PlayerShop?.OpenShop(4242, "Merchant", "Best jewels in Lorencia", new (byte, byte[], uint)[]
                {
                    (204, SampleItem(0x0E, 13), 9_000_000),
                    (205, SampleItem(0x0E, 14), 6_500_000),
                    (206, SampleItem(0x0E, 16), 45_000_000),
                    (212, SampleItem(0x00, 13, 9), 2_000_000_000),
                    (214, SampleItem(0x07, 1, 11), 750_000),
                });
                Client.Main.Controls.UI.Ornate.OrnatePointer.DiagnosticPosition = new Point(640, 700);
                break;
        }

        _inventoryShot++;
    }

    /// <summary>
    /// Switches phase and restarts PhaseClock, so every phase's timing starts at zero.
    /// </summary>
    private static void Next(Phase phase)
    {
        _phase = phase;
        PhaseClock.Restart();
    }

    // Scalar CPU throughput: if this moves between two runs, the machine state
    // changed and the FPS numbers of those runs are not comparable.
    private static double CpuBenchmarkMicroseconds()
    {
        // Runs a fixed multiply-add chain three times and keeps the fastest time in microseconds,
        // which reduces the effect of scheduling noise.
        var best = double.MaxValue;
        for (var attempt = 0; attempt < 3; attempt++)
        {
            var start = Stopwatch.GetTimestamp();
            var acc = 1.0001;
            for (var i = 0; i < 200000; i++)
            {
                acc = acc * 1.0000001 + 1e-7;
            }

            // Adding the result to a static field keeps the loop's result in use.
            _benchSink += acc;
            best = Math.Min(best, (Stopwatch.GetTimestamp() - start) * 1_000_000.0 / Stopwatch.Frequency);
        }

        return best;
    }

    // Pointer chasing along a random single-cycle permutation: every load's address
    // is the previous load's value, so cache latency cannot be hidden.
    private static int[]? _cacheBench;

    private static double CacheBenchmarkMicroseconds()
    {
        // Built once, on the first call: 1<<19 ints, which is 2 MB.
        if (_cacheBench == null)
        {
            const int size = 1 << 19;
            _cacheBench = new int[size];
            var order = new int[size];
            for (var i = 0; i < size; i++)
            {
                order[i] = i;
            }

            var rng = new Random(11);
            // A Fisher-Yates shuffle with a fixed seed, so every run gets the same order.
            for (var i = size - 1; i > 0; i--)
            {
                var j = rng.Next(i + 1);
                (order[i], order[j]) = (order[j], order[i]);
            }

            // Each entry points to the next entry in the shuffled order, and the last wraps to the
            // first, so the walk visits every entry. For order [2,0,3,1] this gives the cycle
            // 0→3→1→2→0.
            for (var i = 0; i < size; i++)
            {
                _cacheBench[order[i]] = order[(i + 1) % size];
            }
        }

        // Best of three walks of 100,000 dependent loads, starting at index 0.
        var best = double.MaxValue;
        for (var attempt = 0; attempt < 3; attempt++)
        {
            var start = Stopwatch.GetTimestamp();
            var index = 0;
            for (var i = 0; i < 100000; i++)
            {
                index = _cacheBench[index];
            }

            _benchSink += index;
            best = Math.Min(best, (Stopwatch.GetTimestamp() - start) * 1_000_000.0 / Stopwatch.Frequency);
        }

        return best;
    }

    // Dependent random loads over a 64 MB array, measuring memory latency.
    private static int[]? _memBench;

    private static double MemoryBenchmarkMicroseconds()
    {
        // 1<<24 ints, which is 64 MB, filled once on the first call. That first call falls inside
        // a traced frame. The fill is not inside the timed region.
        if (_memBench == null)
        {
            const int size = 1 << 24;
            _memBench = new int[size];
            var rng = new Random(7);
            for (var i = 0; i < size; i++)
            {
                // Each entry is an independent random index rather than a permutation, so the walk
                // can revisit entries.
                _memBench[i] = rng.Next(size);
            }
        }

        // A single timed walk of 20,000 loads, without best-of-three.
        var start = Stopwatch.GetTimestamp();
        var index = 0;
        for (var i = 0; i < 20000; i++)
        {
            index = _memBench[index];
        }

        _benchSink += index;
        return (Stopwatch.GetTimestamp() - start) * 1_000_000.0 / Stopwatch.Frequency;
    }

    /// <summary>
    /// The sink that takes benchmark results.
    /// </summary>
    private static double _benchSink;

    // Main thread CPU time, compared with the whole-process CPU time in the trace.
    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    private static extern IntPtr GetCurrentThread();

    /// <summary>
    /// These bind to the Windows kernel32 library. GetThreadTimes reports kernel and user time in
    /// 100-nanosecond units.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    private static extern bool GetThreadTimes(IntPtr thread, out long creation, out long exit, out long kernel, out long user);

    /// <summary>
    /// Returns the CPU time of the calling thread, the one that runs Trace. The 100-ns units equal
    /// TimeSpan ticks, so they convert directly. A failed call returns zero.
    /// </summary>
    private static TimeSpan MainThreadCpu()
    {
        return GetThreadTimes(GetCurrentThread(), out _, out _, out var kernel, out var user)
            ? TimeSpan.FromTicks(kernel + user)
            : TimeSpan.Zero;
    }

    /// <summary>
    /// The integer second being summed. -1 means no second has started yet.
    /// </summary>
    private static int _traceSecond = -1;
    private static int _traceFrames;
    /// <summary>
    /// Summed per-frame counters. The summary line divides them by the frame count to give
    /// averages.
    /// </summary>
    private static int _traceDirty;
    private static int _tracePoses;
    /// <summary>
    /// Collection counts at the start of the second. The summary prints the difference.
    /// </summary>
    private static int _traceGc0, _traceGc1, _traceGc2;
    /// <summary>
    /// The longest frame of the current second, in milliseconds.
    /// </summary>
    private static double _traceWorstMs;
    /// <summary>
    /// Frames over 15 ms in the current second.
    /// </summary>
    private static int _traceSlow;
    /// <summary>
    /// Process CPU time, main-thread CPU time and total GC pause at the start of the second. The
    /// summary prints the differences.
    /// </summary>
    private static TimeSpan _traceProcCpu, _traceMainCpu, _traceGcPause;
    /// <summary>
    /// Completed thread-pool work items at the start of the second.
    /// </summary>
    private static long _traceTpItems;
    /// <summary>
    /// Enables the per-second trace lines printed during Measure.
    /// </summary>
    private static readonly bool TraceEnabled = Environment.GetEnvironmentVariable("MU_STRESS_TRACE") == "1";
    /// <summary>
    /// The per-type profile follows the trace flag unless MU_STRESS_TYPES_PROFILE is "0".
    /// </summary>
    private static readonly bool TypeTraceEnabled = TraceEnabled && Environment.GetEnvironmentVariable("MU_STRESS_TYPES_PROFILE") != "0";
    private static double _traceUpd, _traceDraw, _traceWobj, _traceTerr, _traceAfter, _tracePost, _traceFw, _traceScene, _traceWbase, _traceShadow;
    /// <summary>
    /// Measures wall time between consecutive Trace calls, that is one measured frame.
    /// </summary>
    private static readonly Stopwatch TraceClock = Stopwatch.StartNew();
    /// <summary>
    /// Summed crowd pose palette bytes; the summary prints the average in kilobytes.
    /// </summary>
    private static long _traceBytes;
    /// <summary>
    /// Total allocated bytes at the start of the second.
    /// </summary>
    private static long _traceAlloc;
    /// <summary>
    /// Summed graphics-device metrics for the current second.
    /// </summary>
    private static long _traceGpuDraws, _traceGpuPrims, _traceGpuTex, _traceGpuVs, _traceGpuPs, _traceGpuTargets, _traceSprites;
    private static long _traceCrowdFlushes;
    /// <summary>
    /// One slot per render step, sized by the step enum's Count member.
    /// </summary>
    private static readonly long[] _traceStepDraws = new long[(int)RenderDrawCounter.Step.Count];
    private static readonly long[] _traceStepTextures = new long[(int)RenderDrawCounter.Step.Count];

    /// <summary>
    /// Sums per-frame counters for the current integer second. When the second changes, it prints
    /// the averages of the finished second and then captures new baselines. A second still open
    /// when Measure ends is printed on the first traced frame of the next Measure phase, under its
    /// old time.
    /// </summary>
    private static void Trace(double elapsed, FrameProfiler.Snapshot frame)
    {
        if (!TraceEnabled)
        {
            return;
        }

        // Per-second summary: the worst frame and the frames over 15 ms show the
        // frame pacing, not just the average.
        var second = (int)elapsed;
        if (second != _traceSecond)
        {
            // The guard skips the print on the very first call and for a second with no frames,
            // which would divide by zero.
            if (_traceSecond >= 0 && _traceFrames > 0)
            {
                // Formatted with the invariant culture so decimals use a point. Cumulative
                // counters (allocations, GC counts, CPU times, thread-pool items, pause time) are
                // printed as differences from the baselines. The three benchmarks run inside this
                // call, so their time shows up in the next frame's measured length.
                Console.WriteLine(string.Create(System.Globalization.CultureInfo.InvariantCulture, $"[stress-trace] t={_traceSecond} fps={_traceFrames} worstMs={_traceWorstMs:F1} slow15={_traceSlow} poses={_tracePoses / _traceFrames} dirty={_traceDirty / _traceFrames} paletteKB={_traceBytes / 1024 / _traceFrames} allocKB={(GC.GetTotalAllocatedBytes(false) - _traceAlloc) / 1024} gc={GC.CollectionCount(0) - _traceGc0}/{GC.CollectionCount(1) - _traceGc1}/{GC.CollectionCount(2) - _traceGc2} upd={_traceUpd / _traceFrames:F2} draw={_traceDraw / _traceFrames:F2} wobj={_traceWobj / _traceFrames:F2} terr={_traceTerr / _traceFrames:F2} after={_traceAfter / _traceFrames:F2} post={_tracePost / _traceFrames:F2} fw={_traceFw / _traceFrames:F2} scene={_traceScene / _traceFrames:F2} wbase={_traceWbase / _traceFrames:F2} shadow={_traceShadow / _traceFrames:F2} procCpu={(Process.GetCurrentProcess().TotalProcessorTime - _traceProcCpu).TotalMilliseconds:F0} mainCpu={(MainThreadCpu() - _traceMainCpu).TotalMilliseconds:F0} tpItems={ThreadPool.CompletedWorkItemCount - _traceTpItems} tpThreads={ThreadPool.ThreadCount} gcPauseMs={(GC.GetTotalPauseDuration() - _traceGcPause).TotalMilliseconds:F1} benchUs={CpuBenchmarkMicroseconds():F0} memBenchUs={MemoryBenchmarkMicroseconds():F0} l3BenchUs={CacheBenchmarkMicroseconds():F0} composite={ModelObject.LastFramePlayerComposites}/{ModelObject.LastFramePlayerCompositeMeshes} gpuDraws={_traceGpuDraws / _traceFrames} gpuPrims={_traceGpuPrims / _traceFrames} gpuTex={_traceGpuTex / _traceFrames} gpuVs={_traceGpuVs / _traceFrames} gpuPs={_traceGpuPs / _traceFrames} gpuTargets={_traceGpuTargets / _traceFrames} sprites={_traceSprites / _traceFrames} shProj={ModelObject.DiagProjectedShadowDraws / _traceFrames} dlPrep={ModelObject.DiagDynamicLightingPrepares / _traceFrames}/{ModelObject.DiagDynamicLightingPrepareTicks * 1000.0 / System.Diagnostics.Stopwatch.Frequency / _traceFrames:F2}ms blob={ModelObject.DiagBlobShadowDraws / _traceFrames} crowdFlush={(double)_traceCrowdFlushes / _traceFrames:F2} dc={FormatSteps(_traceStepDraws, _traceFrames)} tc={FormatSteps(_traceStepTextures, _traceFrames)}"));
                // These ModelObject counters are divided by the frame count for the print and then
                // zeroed here, so each line covers one second.
                ModelObject.DiagBlobShadowDraws = ModelObject.DiagProjectedShadowDraws = ModelObject.DiagDynamicLightingPrepares = ModelObject.DiagDynamicLightingPrepareTicks = 0;
                Console.WriteLine($"[stress-types] t={_traceSecond} {ObjectTypeProfiler.TakeTop(MU_TYPES_TOP, _traceFrames)}");
                Console.WriteLine($"[stress-paths] t={_traceSecond} {DrawPathCounter.Take(_traceFrames)}");
            }

            // Resets every per-second sum and captures new baselines before this frame is counted.
            // The frame whose call printed the summary therefore belongs to the new second.
            _traceSecond = second;
            _traceFrames = _traceDirty = _tracePoses = 0;
            _traceBytes = 0;
            _traceWorstMs = 0;
            _traceSlow = 0;
            _traceUpd = _traceDraw = _traceWobj = _traceTerr = _traceAfter = _tracePost = _traceFw = _traceScene = _traceWbase = _traceShadow = 0;
            _traceGc0 = GC.CollectionCount(0);
            _traceGc1 = GC.CollectionCount(1);
            _traceGc2 = GC.CollectionCount(2);
            _traceAlloc = GC.GetTotalAllocatedBytes(false);
            _traceGpuDraws = _traceGpuPrims = _traceGpuTex = _traceGpuVs = _traceGpuPs = _traceGpuTargets = _traceSprites = 0;
            _traceCrowdFlushes = 0;
            Array.Clear(_traceStepDraws);
            Array.Clear(_traceStepTextures);

            _traceProcCpu = Process.GetCurrentProcess().TotalProcessorTime;
            _traceMainCpu = MainThreadCpu();
            _traceTpItems = ThreadPool.CompletedWorkItemCount;
            _traceGcPause = GC.GetTotalPauseDuration();
        }

        _traceFrames++;
        // The time since the previous Trace call. It includes any benchmark run made during that
        // call.
        var ms = TraceClock.Elapsed.TotalMilliseconds;
        TraceClock.Restart();
        _traceWorstMs = Math.Max(_traceWorstMs, ms);
        if (ms > 15)
        {
            _traceSlow++;
        }

        _traceDirty += ModelObject.LastFrameWalkerCrowdMultiPoseDirtyRows;
        var rp = RenderPassProfiler.Current;
        _traceUpd += frame.UpdateMs;
        _traceDraw += frame.DrawMs;
        _traceWobj += rp.WorldObjectsMs;
        _traceTerr += rp.TerrainOpaqueMs;
        _traceAfter += rp.SceneAfterMs;
        _tracePost += rp.PostProcessMs;
        _traceFw += rp.FrameworkDrawMs;
        _traceScene += rp.SceneDrawMs;
        _traceWbase += rp.WorldBaseMs;
        _traceShadow += rp.ShadowMs;
        _tracePoses += ModelObject.LastFrameWalkerCrowdMultiPoseUniquePoses;
        _traceBytes += ModelObject.LastFrameWalkerCrowdMultiPosePaletteBytes;
        _traceCrowdFlushes += ModelObject.LastFrameWalkerCrowdMultiPosePaletteUploads;
        // Attribute any draws since the last mark to "other" (UI etc).
        RenderDrawCounter.Mark(RenderDrawCounter.Step.Other);
        // Adds each step's draw and texture counts to that step's running total.
        for (var step = 0; step < (int)RenderDrawCounter.Step.Count; step++)
        {
            _traceStepDraws[step] += RenderDrawCounter.GetDraws((RenderDrawCounter.Step)step);
            _traceStepTextures[step] += RenderDrawCounter.GetTextures((RenderDrawCounter.Step)step);
        }

        // Adds this frame's graphics-device metrics when a device exists.
        var gd = MuGame.Instance?.GraphicsDevice;
        if (gd is not null)
        {
            var m = gd.Metrics;
            _traceGpuDraws += m.DrawCount;
            _traceGpuPrims += m.PrimitiveCount;
            _traceGpuTex += m.TextureCount;
            _traceGpuVs += m.VertexShaderCount;
            _traceGpuPs += m.PixelShaderCount;
            _traceGpuTargets += m.TargetCount;
            _traceSprites += m.SpriteCount;
        }
    }

    /// <summary>
    /// Formats each step as "Name:average" and joins them with commas. Integer division rounds
    /// down, so 1200 draws over 60 frames prints 20.
    /// </summary>
    private static string FormatSteps(long[] totals, int frames)
    {
        var parts = new string[totals.Length];
        for (var i = 0; i < totals.Length; i++)
        {
            parts[i] = $"{(RenderDrawCounter.Step)i}:{totals[i] / frames}";
        }

        return string.Join(",", parts);
    }

    /// <summary>
    /// Adds one measured frame to the running sums. Missing scene, world or terrain metrics count
    /// as zero.
    /// </summary>
    private static void Accumulate(MuGame game, FrameProfiler.Snapshot frame)
    {
        var pass = RenderPassProfiler.Current;
        var upd = UpdatePassProfiler.Current;
        var metrics = game.ActiveScene?.World?.FrameMetrics;
        _frames++;
        _sum.UpdateMs += frame.UpdateMs;
        _sum.DrawMs += frame.DrawMs;
        _sum.CpuMs += frame.CpuFrameMs;
        _sum.WorldObjectsMs += pass.WorldObjectsMs;
        _sum.ShadowMs += pass.ShadowMs;
        _sum.TerrainMs += pass.TerrainOpaqueMs;
        _sum.SceneAfterMs += pass.SceneAfterMs;
        _sum.WorldCullMs += upd.WorldCullMs;
        _sum.WorldHoverMs += upd.WorldHoverMs;
        _sum.ScopePumpMs += upd.GameScopePumpMs;
        _sum.Visible += metrics?.VisibleObjects ?? 0;
        _sum.ModelObjects += metrics?.ModelObjects ?? 0;
        _sum.AnimationUpdates += metrics?.AnimationUpdates ?? 0;
        _sum.CrowdObjects += ModelObject.LastFrameWalkerCrowdMultiPoseObjects;
        _sum.CrowdDraws += ModelObject.LastFrameWalkerCrowdMultiPoseDrawCalls;
        _sum.CrowdPoses += ModelObject.LastFrameWalkerCrowdMultiPoseUniquePoses;
        _sum.RejectedObjects += ModelObject.LastFrameWalkerCrowdMultiPoseRejectedObject;
        _sum.RejectedMesh += ModelObject.LastFrameWalkerCrowdMultiPoseRejectedMesh;
        var terrainMetrics = game.ActiveScene?.World?.Terrain?.FrameMetrics;
        // Skinned meshes drawn outside the batched, static-instanced and crowd paths. For 500
        // drawn, 300 batched, 50 static and 100 crowd, the result is 50. The clamp keeps it at
        // zero when the subtracted paths exceed the total.
        var extraMeshInstances = Math.Max(0, ModelObject.LastFrameGpuSkinnedMeshesDrawn
                                             - ModelObject.LastFrameGpuSkinnedBatchedMeshes
                                             - ModelObject.LastFrameStaticMapInstancedMeshInstances
                                             - ModelObject.LastFrameWalkerCrowdMultiPoseMeshInstances);
        // Counts terrain draws, the leftover single meshes and each batch path's draw calls. The
        // sum is an estimate built from these counters, not a device count.
        _sum.DrawCallsEstimate += (terrainMetrics?.DrawCalls ?? 0) + extraMeshInstances + ModelObject.LastFrameGpuSkinnedBatchDrawCalls + ModelObject.LastFrameStaticMapInstancedDrawCalls + ModelObject.LastFrameWalkerCrowdMultiPoseDrawCalls + ModelObject.LastFrameModelFallbackDrawCalls;
    }

    /// <summary>
    /// Builds one ';'-separated row whose columns must stay in the order of the header written in
    /// Finish. It stores the row, logs it, saves a screenshot named after the label and type, and
    /// can run the draw benchmark.
    /// </summary>
    private static void WriteRow(MuGame game, double seconds)
    {
        // Two decimals with the invariant culture, so a comma never appears inside a value.
        string F(double value) => value.ToString("F2", CultureInfo.InvariantCulture);
        var type = _typeIndex < 0 ? "baseline" : Types[_typeIndex].ToString(CultureInfo.InvariantCulture);
        var typeName = _typeIndex < 0 ? "-" : Client.Main.Core.Utilities.NpcDatabase.GetNpcName(Types[_typeIndex]);
        // Floored at 1 and held as a double, so every average below is a floating division and a
        // phase with no frames prints zeros.
        double frames = Math.Max(1, _frames);
        var columns = new object[]
        {
            _label, type, typeName, _typeIndex < 0 ? 0 : _count,
            F(_frames / seconds), F(_sum.CpuMs / frames), F(_sum.UpdateMs / frames), F(_sum.DrawMs / frames),
            F(_sum.WorldObjectsMs / frames), F(_sum.ShadowMs / frames), F(_sum.TerrainMs / frames), F(_sum.SceneAfterMs / frames),
            F(_sum.WorldCullMs / frames), F(_sum.WorldHoverMs / frames), F(_sum.ScopePumpMs / frames),
            F(_sum.Visible / frames), F(_sum.ModelObjects / frames), F(_sum.AnimationUpdates / frames),
            F(_sum.CrowdObjects / frames), F(_sum.CrowdDraws / frames), F(_sum.CrowdPoses / frames),
            F(_sum.RejectedObjects / frames), F(_sum.RejectedMesh / frames), F(_sum.DrawCallsEstimate / frames),
            (ModelObject.LastFrameWalkerCrowdTopRejections ?? string.Empty).Replace(';', ','),
        };
        // The rejection text had its ';' replaced with ',' above, so it stays in one column.
        var row = string.Join(";", columns);
        Rows.Add(row);
        Console.WriteLine("[stress] " + row);
        SaveScreenshot(game, _label + "_" + type);

        if (Environment.GetEnvironmentVariable("MU_STRESS_DRAWBENCH") == "1")
        {
            DrawBench(game);
        }
    }

    /// <summary>
    /// Times single mesh draws from real player parts in the scene. It then times raw device draws
    /// and effect pass applies on their own.
    /// </summary>
    private static void DrawBench(MuGame game)
    {
        // Per-draw cost of single character part draws, so renderer overheads
        // (state changes, shader parameter writes) can be told apart from vertex work.
        void Bench(string name, Action<int> draw)
        {
            // Two rounds of 400 calls. Both are printed, so the second shows the cost once the
            // first round has warmed caches.
            for (var round = 0; round < 2; round++)
            {
                var start = Stopwatch.GetTimestamp();
                const int iterations = 400;
                for (var i = 0; i < iterations; i++)
                {
                    draw(i);
                }

                var microsecondsPerTick = 1_000_000.0 / Stopwatch.Frequency;
                var us = (Stopwatch.GetTimestamp() - start) * microsecondsPerTick;
                Console.WriteLine($"[bench] {name} {us / iterations:F1} us/draw");
            }
        }

        var worldObjects = game.ActiveScene?.World?.Objects;
        if (worldObjects is null)
        {
            return;
        }

        var players = new List<Client.Main.Objects.Player.PlayerObject>();
        foreach (var o in worldObjects)
        {
            // Only players with armor, helm and pants models count.
            if (o is Client.Main.Objects.Player.PlayerObject p && p.Armor?.Model is not null && p.Helm?.Model is not null && p.Pants?.Model is not null)
            {
                players.Add(p);
            }
        }

        // At least two qualifying players are needed, because several benches alternate between
        // two of them.
        if (players.Count < 2)
        {
            return;
        }

        ModelObject? itemPart = null, plainPart = null;
        foreach (var p in players)
        {
            // Picks the first armor at level 7 or higher and the first below 3. The
            // alternate-shader bench needs one of each.
            if (itemPart is null && p.Armor.ItemLevel >= 7)
            {
                itemPart = p.Armor;
            }

            if (plainPart is null && p.Armor.ItemLevel < 3)
            {
                plainPart = p.Armor;
            }
        }

        Bench("same mesh", _ => players[0].Armor.DrawMesh(0));
        if (itemPart is not null)
        {
            Bench("same itemMaterial mesh", _ => itemPart.DrawMesh(0));
        }

        if (itemPart is not null && plainPart is not null)
        {
            Bench("alternate shaders", i => (i % 2 == 0 ? itemPart : plainPart).DrawMesh(0));
        }

        Bench("alternate players same part", i => players[i % 2].Pants.DrawMesh(0));
        Bench("alternate textures one player", i => (i % 2 == 0 ? players[0].Pants : players[0].Armor).DrawMesh(0));

        // Raw draw, parameter write and pass apply costs for comparison.
        var device = game.GraphicsDevice;
        var dynamicLighting = Client.Main.Controllers.GraphicsManager.Instance.DynamicLightingEffect;
        // Raw draws reuse the index buffer currently bound on the device, one triangle per three
        // indices.
        var primitives = device.Indices is not null ? device.Indices.IndexCount / 3 : 0;
        if (dynamicLighting is not null && primitives > 0)
        {
            var world = dynamicLighting.Parameters["World"];
            var pass = dynamicLighting.CurrentTechnique.Passes[0];
            // The pass is applied once before the raw-draw bench, so that bench times the draw
            // call alone.
            pass.Apply();
            Bench("raw draw", _ => device.DrawIndexedPrimitives(Microsoft.Xna.Framework.Graphics.PrimitiveType.TriangleList, 0, 0, primitives));
            Bench("raw world+apply+draw", i =>
            {
                // i & 7 cycles the translation through 0 to 7, so each write changes the
                // parameter's value.
                world?.SetValue(Microsoft.Xna.Framework.Matrix.CreateTranslation(i & 7, 0, 0));
                pass.Apply();
                device.DrawIndexedPrimitives(Microsoft.Xna.Framework.Graphics.PrimitiveType.TriangleList, 0, 0, primitives);
            });
            Bench("raw apply only", i =>
            {
                world?.SetValue(Microsoft.Xna.Framework.Matrix.CreateTranslation(i & 7, 0, 0));
                pass.Apply();
            });
        }
    }

    internal static void SaveScreenshot(MuGame game, string name)
    {
        // Screenshots are only saved when MU_STRESS_SHOTS names a directory.
        var dir = Environment.GetEnvironmentVariable("MU_STRESS_SHOTS");
        if (string.IsNullOrEmpty(dir))
        {
            return;
        }

        try
        {
            var device = game.GraphicsDevice;
            var width = device.PresentationParameters.BackBufferWidth;
            var height = device.PresentationParameters.BackBufferHeight;
            // The back buffer is copied into a Color array, uploaded to a temporary texture and
            // written as PNG. The directory is created if it is missing.
            var data = new Color[width * height];
            device.GetBackBufferData(data);
            using var texture = new Texture2D(device, width, height);
            texture.SetData(data);
            Directory.CreateDirectory(dir);
            using var stream = File.Create(Path.Combine(dir, name + ".png"));
            texture.SaveAsPng(stream, width, height);
        }
        catch (Exception ex)
        {
            // A failed capture is only logged, so the scenario keeps running.
            Console.WriteLine("[stress] screenshot failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Sets Done first so OnFrame stops. It then appends all rows, plus an error row if one was
    /// given, to the output file, and exits the game.
    /// </summary>
    private static void Finish(MuGame game, string? error)
    {
        _phase = Phase.Done;
        // The header is written only when the file does not exist yet, so repeated runs with
        // different labels add rows under one header.
        var exists = File.Exists(_outPath);
        var text = new StringBuilder();
        if (!exists)
        {
            text.AppendLine("label;type;name;count;fps;cpuMs;updateMs;drawMs;worldObjectsMs;shadowMs;terrainMs;sceneAfterMs;cullMs;hoverMs;scopePumpMs;visible;modelObjects;animUpdates;crowdObjects;crowdDraws;crowdPoses;rejectedObj;rejectedMesh;drawCalls;topRejected");
        }

        foreach (var row in Rows)
        {
            text.AppendLine(row);
        }

        // For example, a load timeout adds "<label>;error;scene did not load".
        if (error is not null)
        {
            text.AppendLine($"{_label};error;{error}");
        }

        File.AppendAllText(_outPath, text.ToString());
        Console.WriteLine("[stress] done -> " + _outPath);
        game.Exit();
    }

    /// <summary>
    /// The injection task is discarded, so its completion and any exception are not awaited here.
    /// </summary>
    private static void Inject(byte[] packet) => _ = MuGame.Network.InjectPacketForDiagnosticsAsync(packet);

    // Monster viewport add packet: ids from 512 on, placed on a grid around the
    // hero so the crowd is dense enough to be on screen.
    private static byte[] BuildSpawnPacket(ushort type, int count)
    {
        // Five header bytes plus ten per monster. Bytes 1 and 2 hold the total length, high byte
        // first. Byte 4 holds the count in one byte.
        var packet = new byte[5 + count * 10];
        packet[0] = 0xC2;
        packet[1] = (byte)(packet.Length >> 8);
        packet[2] = (byte)packet.Length;
        packet[3] = 0x13;
        packet[4] = (byte)count;
        // Same grid as the lights, without the half-tile offset. With 80 monsters the side is 9,
        // and monster 10 stands at (135-9+2, 128-9+2) = (128, 121).
        var side = (int)Math.Ceiling(Math.Sqrt(count));
        for (var i = 0; i < count; i++)
        {
            var id = (ushort)(FirstMonsterId + i);
            // Coordinates are cast to byte, so a grid reaching past tile 0 or 255 wraps around.
            var x = (byte)(HeroX - side + (i % side) * 2);
            var y = (byte)(HeroY - side + (i / side) * 2);
            var offset = 5 + i * 10;
            // The id and the type are written high byte first. The tile is written twice, at
            // offsets 4 to 7.
            packet[offset] = (byte)(id >> 8);
            packet[offset + 1] = (byte)id;
            packet[offset + 2] = (byte)(type >> 8);
            packet[offset + 3] = (byte)type;
            packet[offset + 4] = x;
            packet[offset + 5] = y;
            packet[offset + 6] = x;
            packet[offset + 7] = y;
            // The upper nibble cycles through 0 to 7 with the monster's index.
            packet[offset + 8] = (byte)((i % 8) << 4);
            packet[offset + 9] = 0;
        }

        return packet;
    }

    /// <summary>
    /// Enables the crowd movement done in Wander.
    /// </summary>
    private static readonly bool WalkEnabled = Environment.GetEnvironmentVariable("MU_STRESS_WALK") == "1";
    /// <summary>
    /// Started when the type initializes, not at Measure, so the first Wander can move the crowd
    /// right away.
    /// </summary>
    private static readonly Stopwatch WalkClock = Stopwatch.StartNew();
    /// <summary>
    /// A fixed seed, so runs get the same target offsets.
    /// </summary>
    private static readonly Random WalkRandom = new(1234);
    /// <summary>
    /// Counts Wander rounds, and its parity picks which half of the crowd moves.
    /// </summary>
    private static int _walkCycle;

    /// <summary>
    /// Every 3 seconds, half of the monsters walk to a random tile within two tiles of their spawn
    /// cell. Round 1 moves odd indices and round 2 moves even ones. Monsters missing from the world
    /// are skipped. Players are never moved, and the baseline pass is skipped.
    /// </summary>
    private static void Wander(MuGame game)
    {
        // MU_STRESS_WALK: every three seconds, alternating halves of the crowd walk
        // to a tile near their spawn position.
        if (!WalkEnabled || _typeIndex < 0 || WalkClock.Elapsed.TotalSeconds < 3)
        {
            return;
        }

        WalkClock.Restart();
        var world = game.ActiveScene?.World;
        if (world is null)
        {
            return;
        }

        _walkCycle++;
        var side = (int)Math.Ceiling(Math.Sqrt(_count));
        for (var i = 0; i < _count; i++)
        {
            if ((i + _walkCycle) % 2 != 0 || !world.TryGetWalkerById((ushort)(FirstMonsterId + i), out var walker) || walker is null)
            {
                continue;
            }

            // Next(-2, 3) returns -2 to 2, so each target stays within a 5-by-5 block around the
            // spawn cell.
            var x = HeroX - side + (i % side) * 2 + WalkRandom.Next(-2, 3);
            var y = HeroY - side + (i / side) * 2 + WalkRandom.Next(-2, 3);
            walker.MoveTo(new Vector2(x, y), false, false);
        }
    }

    // Player add packets with full appearance data: players stand on a grid around
    // the hero and rotate through classes, item glow and wings.
    private const ushort FirstPlayerId = 1024;
    /// <summary>
    /// The number of players to spawn. 0 or an unparsable value spawns none.
    /// </summary>
    private static readonly int PlayerCount = int.TryParse(Environment.GetEnvironmentVariable("MU_STRESS_PLAYERS"), out var players) ? players : 0;
    /// <summary>
    /// Wings are on unless the variable is "0".
    /// </summary>
    private static readonly bool PlayerWings = Environment.GetEnvironmentVariable("MU_STRESS_PLAYER_WINGS") != "0";
    /// <summary>
    /// Gives every player variant 1, so all players share one class and one look.
    /// </summary>
    private static readonly bool PlayerSame = Environment.GetEnvironmentVariable("MU_STRESS_PLAYER_SAME") == "1";
    /// <summary>
    /// Class values that player variants cycle through.
    /// </summary>
    private static readonly byte[] PlayerClasses = { 0x04, 0x07, 0x00, 0x03, 0x08, 0x0B, 0x0C, 0x0D, 0x10, 0x11, 0x14, 0x17, 0x18, 0x19 };
    /// <summary>
    /// Wing numbers that player variants cycle through.
    /// </summary>
    private static readonly short[] PlayerWingNumbers = { 0, 1, 2, 3, 4, 5, 6, 36, 37, 38, 39, 40, 41, 42, 43 };

    /// <summary>
    /// Places players on their own grid, shifted one tile past the monster grid. With 20 players
    /// the side is 5, and player 7 stands at (135-5+4+1, 128-5+2+1) = (135, 126).
    /// </summary>
    private static void SpawnPlayers()
    {
        if (PlayerCount <= 0)
        {
            return;
        }

        var side = (int)Math.Ceiling(Math.Sqrt(PlayerCount));
        for (var i = 0; i < PlayerCount; i++)
        {
            var variant = PlayerSame ? 1 : i;
            var classValue = PlayerClasses[variant % PlayerClasses.Length];
            var x = (byte)(HeroX - side + (i % side) * 2 + 1);
            var y = (byte)(HeroY - side + (i / side) * 2 + 1);
            Inject(BuildPlayerPacket((ushort)(FirstPlayerId + i), x, y, $"Stress{i}", classValue, variant));
        }
    }

    // Variants rotate the item glow level, the excellent/ancient flags and the wing
    // number, so the player material's variations all show up in the measurement.
    private static byte[] BuildPlayerPacket(ushort id, byte x, byte y, string name, byte classValue, int variant, (byte group, short number)? slot0 = null, (byte group, short number)? slot1 = null, int? direction = null, bool bare = false)
    {
        // A fixed 54-byte packet with the length in bytes 1 and 2.
        var packet = new byte[54];
        packet[0] = 0xC2;
        packet[1] = (byte)(packet.Length >> 8);
        packet[2] = (byte)packet.Length;
        packet[3] = 0x12;
        // The id is written low byte first here, unlike the monster packet.
        packet[4] = (byte)id;
        packet[5] = (byte)(id >> 8);
        packet[6] = x;
        packet[7] = y;
        packet[8] = x;
        packet[9] = y;
        // A given direction overrides the variant. Only value % 8 is used, in the upper nibble.
        packet[10] = (byte)(((direction ?? variant) % 8) << 4);
        // At most the first 10 characters of the name are encoded at offset 16.
        Encoding.UTF8.GetBytes(name, 0, Math.Min(name.Length, 10), packet, 16);
        // The appearance block starts at byte 26 and runs to the end of the packet, 28 bytes.
        var appearance = packet.AsSpan(26);
        appearance[0] = classValue;
        appearance[1] = 0;
        // 25 bytes in this order: two hand slots of 3 bytes each, five armor parts of 3 bytes
        // each, two wing bytes and two 0xFF bytes.
        var app = appearance.Slice(2, 25);
        var glow = (byte)(variant % 8);
        var excellent = variant % 3 == 1;
        var ancient = variant % 5 == 2;
        // Variant 7 gives glow 7, excellent (7 % 3 == 1), ancient (7 % 5 == 2) and armor number 1
        // + 49 % 30 = 20.
        var armorNumber = 1 + variant * 7 % 30;
        // First hand: a weapon chosen by character class; second hand: a shield.
        var (g0, n0) = slot0 ?? (classValue switch
        {
            (byte)MUnique.OpenMU.Network.Packets.CharacterClassNumber.DarkWizard
                or (byte)MUnique.OpenMU.Network.Packets.CharacterClassNumber.SoulMaster
                or (byte)MUnique.OpenMU.Network.Packets.CharacterClassNumber.GrandMaster => ((byte)5, (short)(variant % 10)),
            (byte)MUnique.OpenMU.Network.Packets.CharacterClassNumber.FairyElf
                or (byte)MUnique.OpenMU.Network.Packets.CharacterClassNumber.MuseElf
                or (byte)MUnique.OpenMU.Network.Packets.CharacterClassNumber.HighElf => ((byte)4, (short)(variant % 18)),
            (byte)MUnique.OpenMU.Network.Packets.CharacterClassNumber.DarkLord
                or (byte)MUnique.OpenMU.Network.Packets.CharacterClassNumber.LordEmperor => ((byte)2, (short)(8 + variant % 6)),
            (byte)MUnique.OpenMU.Network.Packets.CharacterClassNumber.Summoner
                or (byte)MUnique.OpenMU.Network.Packets.CharacterClassNumber.BloodySummoner
                or (byte)MUnique.OpenMU.Network.Packets.CharacterClassNumber.DimensionMaster => ((byte)5, (short)(21 + variant % 6)),
            (byte)MUnique.OpenMU.Network.Packets.CharacterClassNumber.RageFighter
                or (byte)MUnique.OpenMU.Network.Packets.CharacterClassNumber.FistMaster => ((byte)0, (short)(32 + variant % 4)),
            _ => ((byte)0, (short)(variant % 21)),
        });
        // The shield slot defaults to group 6, number variant % 15, unless a slot is given.
        var (g1, n1) = slot1 ?? ((byte)6, (short)(variant % 15));
        WriteShiny(app.Slice(0, 3), g0, n0, glow, excellent, ancient);
        WriteShiny(app.Slice(3, 3), g1, n1, glow, excellent, ancient);
        // The five armor parts use groups 7 to 11 with one shared number and shared flags.
        for (var part = 0; part < 5; part++)
        {
            if (bare)
            {
                // Nothing equipped in the five armor slots, so only the body itself
                // is rendered.
                app[6 + part * 3] = 0xFF;
                app[7 + part * 3] = 0xFF;
                app[8 + part * 3] = 0;
                continue;
            }

            WriteShiny(app.Slice(6 + part * 3, 3), (byte)(7 + part), (short)armorNumber, glow, excellent, ancient);
        }

        // The wing byte carries 0xC0 with the upper bits of the wing number, followed by its low
        // byte. 0xFF in both bytes means no wings.
        if (PlayerWings)
        {
            var wing = PlayerWingNumbers[variant % PlayerWingNumbers.Length];
            app[21] = (byte)(0xC0 | (wing >> 8 & 0x0F));
            app[22] = (byte)wing;
        }
        else
        {
            app[21] = 0xFF;
            app[22] = 0xFF;
        }

        app[23] = 0xFF;
        app[24] = 0xFF;
        // The last byte of the packet, just past the 25-byte slice.
        appearance[27] = 0;
        return packet;
    }

    /// <summary>
    /// Packs one slot into three bytes. Group 8, number 20, glow 7, excellent and ancient gives
    /// {0x80, 0x14, 0x7C}.
    /// </summary>
    private static void WriteShiny(Span<byte> target, byte group, short number, byte glow, bool excellent, bool ancient)
    {
        target[0] = (byte)((group << 4) | (number >> 8 & 0x0F));
        target[1] = (byte)number;
        target[2] = (byte)((glow << 4) | (excellent ? 0x08 : 0) | (ancient ? 0x04 : 0));
    }

    // Removes a run of consecutive ids in packets of at most 125 ids each.
    private static void InjectDespawn(int count, ushort firstId)
    {
        // A count of 300 becomes packets of 125, 125 and 50 ids, starting at the first id plus 0,
        // 125 and 250.
        for (var start = 0; start < count; start += 125)
        {
            Inject(BuildDespawnPacket(Math.Min(125, count - start), (ushort)(firstId + start)));
        }
    }

    // Object removal packet for a run of consecutive ids.
    private static byte[] BuildDespawnPacket(int count, ushort firstId = FirstMonsterId)
    {
        // Four header bytes and two per id, with the length in a single byte. 125 ids make 254
        // bytes, which still fits.
        var packet = new byte[4 + count * 2];
        packet[0] = 0xC1;
        packet[1] = (byte)packet.Length;
        packet[2] = 0x14;
        packet[3] = (byte)count;
        for (var i = 0; i < count; i++)
        {
            var id = (ushort)(firstId + i);
            packet[4 + i * 2] = (byte)(id >> 8);
            packet[5 + i * 2] = (byte)id;
        }

        return packet;
    }

    /// <summary>
    /// Done is the final state. The other states are either steps of the measurement loop or one of
    /// the screenshot scenarios.
    /// </summary>
    private enum Phase
    {
        WaitingForScene,
        Settle,
        Spawn,
        Warmup,
        Measure,
        Despawn,
        Inventory,
        PauseMenu,
        Windows,
        MapChange,
        Hover,
        GrassToggle,
        Birds,
        BackItems,
        Hud,
        Shot,
        HeroWalk,
        Done,
    }

    /// <summary>
    /// Sums over one Measure phase. Times are doubles and counts are longs, and WriteRow divides
    /// them by the frame count.
    /// </summary>
    private struct Sample
    {
        public double UpdateMs;
        public double DrawMs;
        public double CpuMs;
        public double WorldObjectsMs;
        public double ShadowMs;
        public double TerrainMs;
        public double SceneAfterMs;
        public double WorldCullMs;
        public double WorldHoverMs;
        public double ScopePumpMs;
        public long Visible;
        public long ModelObjects;
        public long AnimationUpdates;
        public long CrowdObjects;
        public long CrowdDraws;
        public long CrowdPoses;
        public long RejectedObjects;
        public long RejectedMesh;
        public long DrawCallsEstimate;
    }

    /// <summary>
    /// Progress and smoothness sums for the hero-walk scenario.
    /// </summary>
    private struct WalkStats
    {
        public int Frames;
        public int Hitches;
        public int Legs;
        /// <summary>
        /// Consecutive frames in which the hero stood still. Ten starts the next leg.
        /// </summary>
        public int Idle;
        public double SpeedSum;
        public double SpeedSqSum;
        /// <summary>
        /// The sum of squared per-frame changes in camera Z velocity. The summary prints its root
        /// mean square.
        /// </summary>
        public double JerkSqSum;
        public Vector3 LastHero;
        public Vector3 LastCamera;
        public float LastCameraVelocityZ;
        /// <summary>
        /// False right after a new leg, so the first frame of a leg only records a starting point.
        /// </summary>
        public bool HasLast;
    }
}
