/*
 * Plays a ground-shaking skill effect while the caster, a player, runs the dark-horse skill
 * animation, on the vehicle or on the player itself. Each tick while active adds to a tick counter
 * and spawns a shock ring every 400 ms. During horse frames 8 to 9.5 it drops rings of six ground
 * stones and shakes the camera. Waves, ground stones and smoke live in fixed-size struct arrays
 * whose slots are reused, and a stone early in its life emits smoke and debris into a shared stone
 * pool. Once the counter reaches 19 outside that window, a FuryStrikeEffect is added to the world
 * a single time.
 */
namespace Client.Main.Objects.Effects;

using System;
using System.Threading.Tasks;
using Client.Main.Controllers;
using Client.Main.Graphics;
using Client.Main.Objects.Effects.Joints;
using Client.Main.Objects.Player;
using Client.Main.Objects.Vehicle;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

/// <summary>Dark Knight Earthquake (dark horse skill) effect: wave ring, falling ground stones,
/// dust clouds, camera shake and the second-part <see cref="FuryStrikeEffect" /> wave chain
/// spawned after the first impact.</summary>
internal sealed class DarkHorseEarthquakeEffect : SourceSkillEffectBase
{
    private const string ShockTexturePath = "Effect/ShockWave.jpg";
    private const string SmokeTexturePath = "Effect/smoke01.jpg";
    /// <summary>
    /// Minimum gap in world-time milliseconds between shock rings, checked in RenderDarkHorseSkill.
    /// </summary>
    private const double WaveIntervalMs = 400;
    /// <summary>
    /// Animation time added to each ground stone's frame per tick unit.
    /// </summary>
    private const float ModelVelocity = 0.3f;
    /// <summary>
    /// The index into this array is the GroundStone.Model value, and each model loads into the same
    /// slot of _groundRenderers.
    /// </summary>
    private static readonly string[] GroundStonePaths = new[]
    {
        "Skill/GroundStone.bmd",
        "Skill/GroundStone2.bmd",
    };
    /// <summary>
    /// Pool capacities: a spawn that finds every slot live is dropped.
    /// </summary>
    private readonly Wave[] _waves = new Wave[16];
    private readonly GroundStone[] _groundStones = new GroundStone[96];
    private readonly Smoke[] _smokes = new Smoke[192];
    private readonly SourceStonePool _stones = new(96, 1);
    /// <summary>
    /// A slot stays null when its model fails to load, and drawing skips it.
    /// </summary>
    private readonly SourceModelRenderer?[] _groundRenderers = new SourceModelRenderer?[2];
    private Texture2D? _shockTexture;
    private Texture2D? _smokeTexture;
    /// <summary>
    /// Sums tick factors while the skill animation plays. Its truncated value sets the stone ring
    /// radius, and reaching 19 starts the fury chain, after which it restarts from -3.
    /// </summary>
    private float _weaponLevelTicks;
    /// <summary>
    /// Makes the FuryStrikeEffect spawn happen once, and also counts as proof the skill began for
    /// the cancel check in OnTick.
    /// </summary>
    private bool _furyStarted;
    /// <summary>
    /// MinValue makes the first tick always pass the interval check and spawn a wave.
    /// </summary>
    private double _lastWaveMs = double.MinValue;
    /// <summary>
    /// Cleared when the horse action ends after the skill began; existing particles still run out
    /// their lifetimes.
    /// </summary>
    private bool _active = true;

    public DarkHorseEarthquakeEffect(WalkerObject caster)
        : base(caster, 0, 0, 512)
    {
    }

    /// <summary>
    /// Animation speed 0 with HoldLastFrame lets each stone drive its own frame through
    /// SetAnimationTime in OnDraw.
    /// </summary>
    protected override async Task LoadEffectContent()
    {
        this._shockTexture = await LoadTexture(ShockTexturePath);
        this._smokeTexture = await LoadTexture(SmokeTexturePath);
        for (var index = 0; index < GroundStonePaths.Length; index++)
        {
            var renderer = await this.LoadModel(GroundStonePaths[index], -1, -1);
            if (renderer != null)
            {
                renderer.AnimationSpeed = 0;
                renderer.HoldLastFrame = true;
                renderer.UseNormalBlend();
                this._groundRenderers[index] = renderer;
            }
        }

        await this._stones.LoadAsync(this.World);
    }

    protected override void OnStart()
    {
    }

    /// <summary>
    /// Prefers a visible vehicle playing its dark-horse skill action, else the player's own
    /// PlayerAttackDarkhorse action. It returns false with frame 0 for non-players or any other
    /// action.
    /// </summary>
    private bool TryGetHorseFrame(out float frame)
    {
        frame = 0;
        if (this.Caster is not PlayerObject player)
        {
            return false;
        }

        var vehicle = player.Vehicle;
        if (vehicle != null && !vehicle.Hidden && vehicle.CurrentAction == vehicle.DarkHorseSkillAction)
        {
            frame = (float)vehicle.AnimationFramePosition;
            return true;
        }

        if (player.CurrentAction == Models.PlayerAction.PlayerAttackDarkhorse)
        {
            frame = (float)player.AnimationFramePosition;
            return true;
        }

        return false;
    }

    protected override void OnTick(float factor)
    {
        if (this._active)
        {
            // Until the skill has begun (counter zero and no fury yet), a missing horse action
            // leaves the effect active and waiting.
            if (this.TryGetHorseFrame(out var frame))
            {
                this.RenderDarkHorseSkill(frame, factor);
            }
            else if (this._weaponLevelTicks > 0 || this._furyStarted)
            {
                // Horse went away without the skill landing (attacked/cancelled).
                this._active = false;
            }
        }

        // Particles keep moving after deactivation so live ones finish normally.
        this.MoveWaves(factor);
        this.MoveGroundStones(factor);
        this.MoveSmokes(factor);
        this._stones.Move(factor, this.World?.Terrain);
    }

    private void RenderDarkHorseSkill(float frame, float factor)
    {
        this._weaponLevelTicks += factor;
        var position = this.CasterPosition;
        var now = FPSCounter.Instance.WorldTime;
        // Example: last wave at 1000 ms and now 1450 gives 1000 < 1050, so a wave spawns; at now
        // 1300 the check 1000 < 900 fails.
        if (this._lastWaveMs < now - WaveIntervalMs)
        {
            this.SpawnWave(position);
            this._lastWaveMs = now;
        }

        if (frame >= 8 && frame <= 9.5f)
        {
            if (FpsCheck(2, factor))
            {
                // A negative truncated count gets 256 added, so -2 becomes 254.
                var weaponLevelTime = (int)this._weaponLevelTicks;
                if (weaponLevelTime < 0)
                {
                    weaponLevelTime += 256;
                }

                // Integer division steps the radius 150 units every two whole ticks: a count of 5
                // gives 5 / 2 = 2, so a radius of 300 along Y before rotation.
                var ringOffset = new Vector3(0, 150 * (weaponLevelTime / 2), 0);
                // A random start yaw plus six 60-degree steps places the six stones evenly around
                // the full circle.
                var yawDegrees = MuGame.Random.Next(360);
                for (var index = 0; index < 6; index++)
                {
                    yawDegrees += 60;
                    this.SpawnGroundStone(position + SourceJointMath.Rotate(ringOffset, new Vector3(0, 0, yawDegrees)));
                }
            }

            // Random.Next(3) yields 0 to 2, so the shake amount is -2.1, -1.4 or -0.7.
            Camera.Instance.SetEarthQuake((MuGame.Random.Next(3) - 3) * 0.7f);
        }
        else if (!this._furyStarted && this._weaponLevelTicks >= 19)
        {
            var fury = new FuryStrikeEffect(this.Caster, 2);
            this.World?.Objects.Add(fury);
            fury.Load();
            this._furyStarted = true;
            this._weaponLevelTicks = -3;
        }
    }

    /// <summary>
    /// Takes the first free slot; with all 16 live the wave is dropped.
    /// </summary>
    private void SpawnWave(Vector3 position)
    {
        for (var index = 0; index < this._waves.Length; index++)
        {
            ref var wave = ref this._waves[index];
            if (!wave.Live)
            {
                // Scale 20 shrinks by factor each tick while life counts down from 30, so the ring
                // reaches size 0 after 20 tick units and stays invisible for the last 10.
                wave = new Wave
                {
                    Live = true,
                    Position = position,
                    Angle = this.CasterYawDegrees,
                    Scale = 20f,
                    LifeTime = 30f,
                };

                return;
            }
        }
    }

    private void MoveWaves(float factor)
    {
        for (var index = 0; index < this._waves.Length; index++)
        {
            ref var wave = ref this._waves[index];
            if (wave.Live)
            {
                wave.Scale = Math.Max(0, wave.Scale - factor);
                wave.LifeTime -= factor;
                if (wave.LifeTime <= 0)
                {
                    wave.Live = false;
                }
            }
        }
    }

    private void SpawnGroundStone(Vector3 position)
    {
        var terrain = this.World?.Terrain;
        if (terrain != null)
        {
            // Terrain cells are 100 units wide: position (1250, 730) reads cell (12, 7). With no
            // terrain, the flag check is skipped.
            var tw = terrain.RequestTerrainFlag((int)(position.X / 100), (int)(position.Y / 100));
            if (tw.HasFlag(Client.Data.ATT.TWFlags.NoWalk)
                || tw.HasFlag(Client.Data.ATT.TWFlags.Water)
                || tw.HasFlag(Client.Data.ATT.TWFlags.Unknown3))
            {
                return;
            }
        }

        for (var index = 0; index < this._groundStones.Length; index++)
        {
            ref var stone = ref this._groundStones[index];
            if (!stone.Live)
            {
                // Model 0 gets scale 1.2 to 1.49 and model 1 gets 1.0 to 1.29, since Next(30) /
                // 100 ranges from 0 to 0.29.
                var model = MuGame.Random.Next(2);
                stone = new GroundStone
                {
                    Live = true,
                    Model = model,
                    Position = position,
                    Angle = MuGame.Random.Next(360),
                    Scale = (model == 0 ? 1.2f : 1f) + (MuGame.Random.Next(30) / 100f),
                    Alpha = 1f,
                    BlendMeshLight = 1f,
                    LifeTime = 40f,
                };

                return;
            }
        }
    }

    private void MoveGroundStones(float factor)
    {
        // Raising the per-tick rate to factor keeps fading independent of frame rate: factor 1
        // multiplies alpha by about 0.77, and factor 2 by about 0.59, the same as two single
        // ticks.
        var alphaFactor = MathF.Pow(10f / 13f, factor);
        var lightFactor = MathF.Pow(0.5f, factor);
        for (var index = 0; index < this._groundStones.Length; index++)
        {
            ref var stone = ref this._groundStones[index];
            if (stone.Live)
            {
                // Lifetime runs down from 40, so stones emit smoke and debris between 3 and 8 tick
                // units after spawning, at a fixed offset from their position.
                if (stone.LifeTime > 32 && stone.LifeTime < 37)
                {
                    var impact = stone.Position + new Vector3(60, -60, 50);
                    if (FpsCheck(1, factor))
                    {
                        this.SpawnSmoke(impact, new Vector3(1f, 0.8f, 0.6f), 2f);
                    }

                    if (FpsCheck(1, factor))
                    {
                        this._stones.Spawn(impact, new Vector3(0, 0, stone.Angle), Vector3.One, 10);
                    }
                }

                // The last 8 tick units fade both alpha and mesh light toward zero.
                if (stone.LifeTime < 8)
                {
                    stone.Alpha *= alphaFactor;
                    stone.BlendMeshLight *= lightFactor;
                }

                stone.Frame += ModelVelocity * factor;
                stone.LifeTime -= factor;
                if (stone.LifeTime <= 0)
                {
                    stone.Live = false;
                }
            }
        }
    }

    private void SpawnSmoke(Vector3 position, Vector3 light, float scale)
    {
        for (var index = 0; index < this._smokes.Length; index++)
        {
            ref var smoke = ref this._smokes[index];
            if (!smoke.Live)
            {
                // Smoke is offset -32 to 31 on X and Y and 32 to 95 upward. Its 40 to 47 unit push
                // along -Y is later rotated by Angle, a tilt of -45 to 44 on X and a random yaw on
                // Z.
                smoke = new Smoke
                {
                    Live = true,
                    Position = position + new Vector3(
                        (MuGame.Random.Next(64) - 32) * 1f,
                        (MuGame.Random.Next(64) - 32) * 1f,
                        (MuGame.Random.Next(64) + 32) * 1f),
                    Angle = new Vector3(MuGame.Random.Next(90) - 45, 0, MuGame.Random.Next(360)),
                    Velocity = new Vector3(0, -(MuGame.Random.Next(8) + 40), 0),
                    Light = light,
                    Scale = scale,
                    Rotation = MuGame.Random.Next(360),
                    LifeTime = 50f,
                };

                return;
            }
        }
    }

    private void MoveSmokes(float factor)
    {
        for (var index = 0; index < this._smokes.Length; index++)
        {
            ref var smoke = ref this._smokes[index];
            if (smoke.Live)
            {
                // Life is checked before moving, so an expired puff is not moved on its last call.
                smoke.LifeTime -= factor;
                if (smoke.LifeTime <= 0)
                {
                    smoke.Live = false;
                    continue;
                }

                smoke.Position += SourceJointMath.Rotate(smoke.Velocity, smoke.Angle) * factor;
                // Velocity is multiplied by 0.4 once per call, so after three calls a 40-unit push
                // is down to 2.56.
                smoke.Velocity *= 0.4f;
                smoke.Scale += factor * 0.05f;
            }
        }
    }

    /// <summary>
    /// Reports false only when the effect is inactive, the debris pool has nothing live, and every
    /// wave, ground stone and smoke slot is free.
    /// </summary>
    protected override bool HasActiveContent()
    {
        if (this._active || this._stones.HasLive)
        {
            return true;
        }

        for (var index = 0; index < this._waves.Length; index++)
        {
            if (this._waves[index].Live)
            {
                return true;
            }
        }

        for (var index = 0; index < this._groundStones.Length; index++)
        {
            if (this._groundStones[index].Live)
            {
                return true;
            }
        }

        for (var index = 0; index < this._smokes.Length; index++)
        {
            if (this._smokes[index].Live)
            {
                return true;
            }
        }

        return false;
    }

    protected override void OnDraw()
    {
        var terrain = this.World?.Terrain;

        // Expanding shock ring (rectangle aligned to the caster's yaw).
        if (this.Batch.Begin(this._shockTexture!, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            for (var index = 0; index < this._waves.Length; index++)
            {
                ref var wave = ref this._waves[index];
                if (wave.Live)
                {
                    // Each wave is a square terrain decal whose side follows the shrinking Scale,
                    // turned by the negated yaw captured at spawn.
                    this.Batch.AddTerrainDecal(terrain, wave.Position.X, wave.Position.Y, wave.Scale, wave.Scale, Vector3.One, -wave.Angle, 1f, 5f);
                }
            }

            this.Batch.End();
        }

        // GroundStone meshes: normal alpha blending with the per-stone alpha and
        // the mesh-light multiplier as the shared BlendMeshLight parameter.
        for (var modelIndex = 0; modelIndex < this._groundRenderers.Length; modelIndex++)
        {
            var renderer = this._groundRenderers[modelIndex];
            if (renderer is null)
            {
                continue;
            }

            // All stones of one model share a renderer, so each stone sets the animation time and
            // updates before its own draw.
            for (var index = 0; index < this._groundStones.Length; index++)
            {
                ref var stone = ref this._groundStones[index];
                if (!stone.Live || stone.Model != modelIndex)
                {
                    continue;
                }

                renderer.SetAnimationTime(stone.Frame);
                renderer.Update(this.LastGameTime);
                var terrainLight = terrain?.EvaluateTerrainLight(stone.Position.X, stone.Position.Y) ?? Vector3.One;
                // Mesh light is quantized to steps of 1/50: 0.123 becomes 6.15, rounds to 6, and
                // gives 0.12.
                var meshLight = MathF.Round(stone.BlendMeshLight * 50f) / 50f;
                renderer.DrawInstance(
                    stone.Position,
                    new Vector3(0, 0, MathHelper.ToRadians(stone.Angle)),
                    stone.Scale,
                    terrainLight,
                    meshLight,
                    MathF.Max(stone.Alpha, 0.003f));
            }
        }

        this._stones.DrawModels(this.LastGameTime, terrain);

        // Ground dust clouds (additive smoke01 sprites fading out).
        if (this.Batch.Begin(this._smokeTexture!, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            for (var index = 0; index < this._smokes.Length; index++)
            {
                ref var smoke = ref this._smokes[index];
                if (smoke.Live)
                {
                    // Brightness falls linearly with remaining life: life 25 of 50 gives half the
                    // spawn light.
                    this.Batch.AddSprite(smoke.Position, smoke.Scale, smoke.Light * (smoke.LifeTime / 50f), smoke.Rotation);
                }
            }

            this.Batch.End();
        }
    }

    /// <summary>
    /// Releases both stone renderers, either of which may be null, and the debris pool.
    /// </summary>
    protected override void DisposeEffect()
    {
        this._groundRenderers[0]?.Dispose();
        this._groundRenderers[1]?.Dispose();
        this._stones.Dispose();
    }

    /// <summary>
    /// Live marks a slot in use. Default structs have Live false, so the arrays start empty.
    /// </summary>
    private struct Wave
    {
        public bool Live;
        public Vector3 Position;
        public float Angle;
        public float Scale;
        public float LifeTime;
    }

    /// <summary>
    /// Model indexes _groundRenderers, and Frame is the animation time advanced by ModelVelocity.
    /// </summary>
    private struct GroundStone
    {
        public bool Live;
        public int Model;
        public Vector3 Position;
        public float Angle;
        public float Scale;
        public float Alpha;
        public float BlendMeshLight;
        public float Frame;
        public float LifeTime;
    }

    /// <summary>
    /// Angle rotates Velocity into a world direction, while Rotation is the sprite's roll when
    /// drawn.
    /// </summary>
    private struct Smoke
    {
        public bool Live;
        public Vector3 Position;
        public Vector3 Angle;
        public Vector3 Velocity;
        public Vector3 Light;
        public float Scale;
        public float Rotation;
        public float LifeTime;
    }
}
