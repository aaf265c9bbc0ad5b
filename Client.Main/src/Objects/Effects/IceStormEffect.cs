/*
 * Runs a falling-ice skill effect at a target point. Ten flakes start high above the terrain under
 * the target and fall faster each tick, trailing pooled smoke, energy and fire particles. When a
 * flake drops below the terrain it dies and leaves a fading crystal in the same array slot, a
 * smoke burst, and sometimes a bouncing shard. Shards and particles live in fixed pools that Spawn
 * and SpawnShard scan for the first free slot; a spawn into a full pool is dropped. OnDraw renders
 * the models first and then the additive sprite batches.
 */
namespace Client.Main.Objects.Effects;

using Client.Main.Controllers;
using Client.Main.Controls;
using Client.Main.Graphics;
using Client.Main.Objects;
using Client.Main.Objects.Effects.Joints;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

/// <summary>
/// Ice storm skill effect: falling blizzard flakes that shatter into crystals, shards and particles on impact.
/// </summary>
internal sealed class IceStormEffect : SourceSkillEffectBase
{
    private const string BlizzardModelPath = "Skill/blizzard.bmd";
    private const string ShardModelPath = "Skill/Ice02.bmd";
    private const string SmokeTexturePath = "Effect/smoke01.jpg";
    private const string EnergyTexturePath = "Effect/Thunder01.jpg";
    private const string FireTexturePath = "Effect/Fire03.jpg";
    private const string ShinyTexturePath = "Effect/Shiny02.jpg";
    private const string LightTexturePath = "Effect/flare01.jpg";
    private const string Sound1 = "Sound/eSuddenIce_1.wav";
    private const string Sound2 = "Sound/eSuddenIce_2.wav";
    private const int SkillId = 39;
    private const float ReleaseDelaySeconds = 0.56f;

    private readonly Vector3 _target;
    private SourceModelRenderer? _blizzardModel;
    private SourceModelRenderer? _shardModel;
    private Texture2D? _smokeTexture;
    private Texture2D? _energyTexture;
    private Texture2D? _fireTexture;
    private Texture2D? _shinyTexture;
    private Texture2D? _lightTexture;
    private float _angleZ;
    /// <summary>
    /// HasActiveContent indexes _crystals and _shards with the flake loop index, and OnTick writes
    /// _crystals[i] for flake i, so these three arrays must keep the same length.
    /// </summary>
    private readonly Flake[] _flakes = new Flake[10];
    private readonly Crystal[] _crystals = new Crystal[10];
    private readonly Shard[] _shards = new Shard[10];
    /// <summary>
    /// Shared pool for every particle kind; Spawn does a linear scan, so once all 512 slots are
    /// live, new particles are silently skipped.
    /// </summary>
    private readonly Particle[] _particles = new Particle[512];

    public IceStormEffect(WalkerObject caster, Vector3 target)
        : base(caster, 5f, ReleaseDelaySeconds, 1024)
    {
        _target = target;
    }

    protected override async Task LoadEffectContent()
    {
        _smokeTexture = await LoadTexture(SmokeTexturePath);
        _energyTexture = await LoadTexture(EnergyTexturePath);
        _fireTexture = await LoadTexture(FireTexturePath);
        _shinyTexture = await LoadTexture(ShinyTexturePath);
        _lightTexture = await LoadTexture(LightTexturePath);
        // Both models are frozen at AnimationSpeed 0, so they display a static pose; a null result
        // just leaves that model undrawn.
        _blizzardModel = await LoadModel(BlizzardModelPath, -2, -1);
        if (_blizzardModel != null)
        {
            _blizzardModel.AnimationSpeed = 0f;
        }

        _shardModel = await LoadModel(ShardModelPath, -1, -1);
        if (_shardModel != null)
        {
            _shardModel.AnimationSpeed = 0f;
            _shardModel.UseNormalBlend();
        }
    }

    protected override void OnStart()
    {
        // Captured once, in degrees; every spawned particle's Angle.Z and the model draw angle
        // (converted to radians in OnDraw) use this value.
        _angleZ = CasterYawDegrees;
        // The target's own Z is discarded in favour of the terrain height under it, so flakes are
        // placed relative to the ground.
        var baseTarget = new Vector3(_target.X, _target.Y, TerrainHeight(_target));
        for (var i = 0; i < _flakes.Length; i++)
        {
            ref var flake = ref _flakes[i];
            flake.Live = true;
            // Only the flake with key 1 (index 0) makes its crystal play the second sound.
            flake.PKKey = i + 1;
            // Lifetime is 15..29 ticks, but it only counts down while the flake is airborne.
            flake.LifeTime = MuGame.Random.Next(15) + 15;
            // Next(30)+10 gives 10..39, so the starting vertical speed is -30..-59 per unit of
            // factor.
            flake.Gravity = -20f - ((MuGame.Random.Next(30) + 10) * 1f);
            flake.Light = 0f;
            // X gets -50..249 (Next(300)-150+100, skewed positive), Y gets -150..149. Z is 600
            // plus up to 49*i, so flake 0 starts exactly 600 up and flake 9 up to 1041 up, which
            // staggers the impacts.
            flake.Position = new Vector3(
                baseTarget.X + MuGame.Random.Next(300) - 150f + 100f,
                baseTarget.Y + MuGame.Random.Next(300) - 150f,
                baseTarget.Z + (MuGame.Random.Next(50) * i) + 600f);
            // Start is the horizontal anchor that OnTick jitters around and drifts; Start.Z is
            // never read.
            flake.Start = flake.Position;
        }

        PlayUnmappedSound(SkillId, Sound1);
    }

    protected override void OnTick(float factor)
    {
        for (var i = 0; i < _flakes.Length; i++)
        {
            ref var flake = ref _flakes[i];
            if (!flake.Live)
            {
                continue;
            }

            // X and Y are recomputed from Start each tick with a random ±10 sine jitter, so jitter
            // never accumulates; the only net horizontal movement is Start.X drifting by -10 per
            // unit of factor.
            flake.Position.X = flake.Start.X + (MathF.Sin(MuGame.Random.Next(1000) * 0.01f) * 10f);
            flake.Position.Y = flake.Start.Y + (MathF.Sin(MuGame.Random.Next(1000) * 0.01f) * 10f);
            flake.Position.Z += flake.Gravity * factor;
            // Gravity is already negative and loses another 0..4 per unit of factor each tick, so
            // the fall keeps accelerating.
            flake.Gravity -= MuGame.Random.Next(5) * factor;
            flake.Start.X -= 10f * factor;

            if (FpsCheck(1, factor))
            {
                Spawn(Kind.Smoke0, flake.Position, Vector3.One, 1.5f);
            }

            // Energy1 and Fire7 exclusive branches: a tick that passes FpsCheck(2) can only emit
            // energy, otherwise it may emit fire.
            if (FpsCheck(2, factor))
            {
                if (FpsCheck(1, factor))
                {
                    Spawn(Kind.Energy1, flake.Position, Vector3.One, 0.5f);
                }
            }
            else if (FpsCheck(1, factor))
            {
                Spawn(Kind.Fire7, flake.Position, Vector3.One, 0.5f);
            }

            // Brightness rises by 0.1 per unit of factor without a cap; the value at impact is
            // copied into the crystal.
            flake.Light += 0.1f * factor;

            var groundZ = TerrainHeight(flake.Position);
            if (flake.Position.Z < groundZ)
            {
                // The flake is already below ground here, so the impact point is lifted 50 units.
                var impact = flake.Position + new Vector3(0f, 0f, 50f);
                // Scale is (80..111)*0.025, giving 2.0..2.775; the light vector tints this burst
                // instead of using white.
                Spawn(Kind.Smoke11, impact, new Vector3(0.24f, 0.28f, 0.8f), ((MuGame.Random.Next(32) + 80) * 0.025f));

                // One-in-five chance; SpawnShard does nothing if all ten shard slots are live.
                if (MuGame.Random.Next(5) == 0)
                {
                    SpawnShard(impact);
                }

                // The crystal reuses slot i, so each flake owns at most one crystal.
                _crystals[i] = new Crystal
                {
                    Live = true,
                    Position = impact,
                    Light = flake.Light,
                    BlendMeshLight = 1f,
                    LifeTime = 20f,
                    PlaySound = flake.PKKey == 1,
                };

                flake.Live = false;
            }
            else
            {
                // A flake that runs out of lifetime before reaching the ground dies without
                // leaving a crystal.
                flake.LifeTime -= factor;
                if (flake.LifeTime <= 0f)
                {
                    flake.Live = false;
                }
            }
        }

        // (10/11)^factor makes the fade independent of step size: factor 1 multiplies by about
        // 0.909, and factor 2 by about 0.826, which equals two steps of 1.
        var fade = MathF.Pow(10f / 11f, factor);
        for (var i = 0; i < _crystals.Length; i++)
        {
            ref var crystal = ref _crystals[i];
            if (!crystal.Live)
            {
                continue;
            }

            crystal.BlendMeshLight *= fade;
            // The truncated lifetime equals 18 while LifeTime is in [18,19); a crystal starting at
            // 20 with factor 1 gets there on its third tick. PlaySound is then cleared so the
            // sound fires once.
            if ((int)crystal.LifeTime == 18 && crystal.PlaySound)
            {
                SoundController.Instance.PlayBuffer(Sound2);
                crystal.PlaySound = false;
            }

            crystal.LifeTime -= factor;
            if (crystal.LifeTime <= 0f)
            {
                crystal.Live = false;
            }
        }

        MoveShards(factor);
        MoveParticles(factor);
    }

    /// <summary>
    /// Takes the first free slot and stops there.
    /// </summary>
    private void SpawnShard(Vector3 position)
    {
        for (var i = 0; i < _shards.Length; i++)
        {
            ref var shard = ref _shards[i];
            if (shard.Live)
            {
                continue;
            }

            shard.Live = true;
            shard.Position = position;
            // Only Z is randomised (0..359 degrees), which makes it the horizontal heading of the
            // launch.
            shard.Angle = new Vector3(0f, 0f, MuGame.Random.Next(360));
            shard.LifeTime = MuGame.Random.Next(16) + 32;
            // Scale is 0.8..1.1; it also sets the spin rate in MoveShards.
            shard.Scale = (MuGame.Random.Next(4) + 8) * 0.1f;
            // A forward speed of 6.4..31.9 along Y, rotated by the heading into a random
            // horizontal direction.
            shard.Direction = SourceJointMath.Rotate(new Vector3(0f, ((MuGame.Random.Next(256) + 64) * 0.1f), 0f), shard.Angle);
            // A positive 8..23, so the shard first rises before the -3 per tick pull brings it
            // down.
            shard.Gravity = MuGame.Random.Next(16) + 8;
            break;
        }
    }

    private void MoveShards(float factor)
    {
        for (var i = 0; i < _shards.Length; i++)
        {
            ref var shard = ref _shards[i];
            if (!shard.Live)
            {
                continue;
            }

            shard.Position += shard.Direction * factor;
            // Damping is per tick, not scaled by factor, so the horizontal slide dies out after a
            // few ticks.
            shard.Direction *= 0.9f;
            shard.Position.Z += shard.Gravity * factor;
            shard.Gravity -= 3f * factor;

            var terrainZ = TerrainHeight(shard.Position);
            // Bounce: the shard is clamped to the ground, its vertical speed is reversed and
            // halved (e.g. -10 becomes 5), it loses four extra lifetime units per unit of factor
            // and spins four times faster than in the air.
            if (shard.Position.Z < terrainZ)
            {
                shard.Position.Z = terrainZ;
                shard.Gravity = -shard.Gravity * 0.5f;
                shard.LifeTime -= 4f * factor;
                shard.Angle.X -= shard.Scale * 128f * factor;
            }
            else
            {
                shard.Angle.X -= shard.Scale * 32f * factor;
            }

            if (FpsCheck(10, factor) && FpsCheck(1, factor))
            {
                Spawn(Kind.Smoke0, shard.Position, Vector3.One, 1f);
            }

            shard.LifeTime -= factor;
            if (shard.LifeTime <= 0f)
            {
                shard.Live = false;
            }
        }
    }

    /// <summary>
    /// Light is stored in both Light and BaseLight; Smoke11 fades from BaseLight, and Energy1
    /// overwrites Light but keeps the argument in BaseLight.
    /// </summary>
    private void Spawn(Kind kind, Vector3 position, Vector3 light, float scale)
    {
        for (var i = 0; i < _particles.Length; i++)
        {
            ref var particle = ref _particles[i];
            if (particle.Live)
            {
                continue;
            }

            // Resetting to default clears Velocity and Gravity left by the slot's previous
            // occupant; Smoke0 and Energy1 rely on a zero Velocity and Fire7 on a zero starting
            // Gravity.
            particle = default;
            particle.Live = true;
            particle.Kind = kind;
            particle.Position = position;
            particle.Light = light;
            particle.BaseLight = light;
            particle.Angle = new Vector3(0f, 0f, _angleZ);

            switch (kind)
            {
                case Kind.Smoke0:
                    particle.LifeTime = 20f;
                    // Smoke0 scale is 0.64..1.27 and its upward speed is 6.0..9.1, growing in
                    // MoveParticles.
                    particle.Scale = (MuGame.Random.Next(64) + 64) * 0.01f;
                    particle.Rotation = MuGame.Random.Next(360);
                    particle.Gravity = (MuGame.Random.Next(32) + 60) * 0.1f;
                    break;

                case Kind.Smoke11:
                    particle.LifeTime = 50f;
                    particle.Scale = scale;
                    // Smoke11 is offset by -32..31 in X and Y and lifted 32..95, then tilted by
                    // -45..44 degrees on X; its velocity of -(40..47) along Y is rotated by that
                    // angle.
                    particle.Position += new Vector3((MuGame.Random.Next(64) - 32) * 1f, (MuGame.Random.Next(64) - 32) * 1f, (MuGame.Random.Next(64) + 32) * 1f);
                    particle.Angle = new Vector3(MuGame.Random.Next(90) - 45f, 0f, MuGame.Random.Next(360));
                    particle.Rotation = MuGame.Random.Next(360);
                    particle.Velocity = new Vector3(0f, -(MuGame.Random.Next(8) + 40), 0f);
                    break;

                case Kind.Energy1:
                    particle.LifeTime = 10f;
                    // With the 0.5 passed from OnTick this gives 0.3..0.65. Gravity is reused as a
                    // spin rate, not as a fall.
                    particle.Scale = scale * (MuGame.Random.Next(8) + 6) * 0.1f;
                    particle.Rotation = MuGame.Random.Next(360);
                    particle.Gravity = 20f;
                    particle.Light = new Vector3(0.5f);
                    break;

                case Kind.Fire7:
                    particle.LifeTime = 24f;
                    // Sideways drift between -1.5 and 1.6; the base scale of 1.024..1.528 is added
                    // to the argument, giving 1.524..2.028 for 0.5.
                    particle.Velocity = new Vector3(0f, -((MuGame.Random.Next(32) - 16) * 0.1f), 0f);
                    particle.Scale = ((MuGame.Random.Next(64) + 128) * 0.008f) + scale;
                    particle.Rotation = MuGame.Random.Next(360);
                    break;
            }

            break;
        }
    }

    private void MoveParticles(float factor)
    {
        for (var i = 0; i < _particles.Length; i++)
        {
            ref var particle = ref _particles[i];
            if (!particle.Live)
            {
                continue;
            }

            // Lifetime is decremented before moving, so an expiring particle is freed without a
            // final update.
            particle.LifeTime -= factor;
            if (particle.LifeTime <= 0f)
            {
                particle.Live = false;
                continue;
            }

            // Velocity is rotated by the particle's own Angle; it stays zero for Smoke0 and
            // Energy1, so only Smoke11 and Fire7 travel here.
            particle.Position += SourceJointMath.Rotate(particle.Velocity, particle.Angle) * factor;
            switch (particle.Kind)
            {
                case Kind.Smoke0:
                    // Smoke0 brightness is LifeTime/8, so it stays above 1 until LifeTime drops
                    // below 8.
                    particle.Light = new Vector3(particle.LifeTime / 8f);
                    particle.Gravity += 0.2f * factor;
                    particle.Position.Z += particle.Gravity * factor;
                    particle.Scale += factor * 0.05f;
                    break;

                case Kind.Smoke11:
                    particle.Light = particle.BaseLight * (particle.LifeTime / 50f);
                    // Velocity shrinks by 0.4 per tick regardless of factor, so the Smoke11 push
                    // is mostly spent within two ticks.
                    particle.Velocity *= 0.4f;
                    particle.Scale += factor * 0.05f;
                    break;

                case Kind.Energy1:
                    particle.Rotation += particle.Gravity * factor;
                    // Energy1 brightness is at most 10/15, about 0.67, at spawn and fades
                    // linearly.
                    particle.Light = new Vector3(particle.LifeTime / 15f);
                    particle.Scale += factor * 0.1f;
                    break;

                case Kind.Fire7:
                    particle.Gravity += 0.004f * factor;
                    particle.Scale -= 0.04f * factor;
                    // Fire7 rises with ten times its slowly growing Gravity and shrinks by 0.04
                    // per unit of factor, roughly 0.96 over its 24-tick life.
                    particle.Position.Z += particle.Gravity * 10f * factor;
                    break;
            }
        }
    }

    /// <summary>
    /// Shares the flake loop index across the three small arrays, which is only valid while they
    /// have equal lengths. It returns false only when every flake, crystal, shard and particle is
    /// dead.
    /// </summary>
    protected override bool HasActiveContent()
    {
        for (var i = 0; i < _flakes.Length; i++)
        {
            if (_flakes[i].Live || _crystals[i].Live || _shards[i].Live)
            {
                return true;
            }
        }

        for (var i = 0; i < _particles.Length; i++)
        {
            if (_particles[i].Live)
            {
                return true;
            }
        }

        return false;
    }

    protected override void OnDraw()
    {
        var terrain = World?.Terrain;
        var angle = new Vector3(0f, 0f, MathHelper.ToRadians(_angleZ));
        if (_blizzardModel != null)
        {
            for (var i = 0; i < _flakes.Length; i++)
            {
                ref var flake = ref _flakes[i];
                if (flake.Live)
                {
                    _blizzardModel.DrawInstance(flake.Position, angle, 0.5f, new Vector3(flake.Light), 1f, 1f);
                }
            }

            for (var i = 0; i < _crystals.Length; i++)
            {
                ref var crystal = ref _crystals[i];
                if (crystal.Live)
                {
                    // BlendMeshLight is quantised to steps of 1/50 and floored at 0.003. For
                    // example, 0.5 stays 0.5, while 0.005 rounds to 0 and is raised to 0.003.
                    _blizzardModel.DrawInstance(crystal.Position, angle, 0.9f, new Vector3(crystal.Light), MathF.Max(MathF.Round(crystal.BlendMeshLight * 50f) / 50f, 0.003f), 1f);
                }
            }
        }

        if (_shardModel != null)
        {
            for (var i = 0; i < _shards.Length; i++)
            {
                ref var shard = ref _shards[i];
                if (!shard.Live)
                {
                    continue;
                }

                // Shards take the terrain light at their XY position, or plain white when there is
                // no world or terrain.
                var light = terrain?.EvaluateTerrainLight(shard.Position.X, shard.Position.Y) ?? Vector3.One;
                _shardModel.DrawInstance(
                    shard.Position,
                    new Vector3(MathHelper.ToRadians(shard.Angle.X), 0f, MathHelper.ToRadians(shard.Angle.Z)),
                    shard.Scale,
                    light,
                    1f,
                    1f);
            }
        }

        if (Batch.Begin(_shinyTexture!, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            for (var i = 0; i < _flakes.Length; i++)
            {
                if (_flakes[i].Live)
                {
                    // Size (4..7)*0.2 = 0.8..1.4 and rotation are re-rolled every frame, so the
                    // glow flickers.
                    Batch.AddSprite(_flakes[i].Position, (MuGame.Random.Next(4) + 4) * 0.2f, new Vector3(_flakes[i].Light), MuGame.Random.Next(360));
                }
            }

            Batch.End();
        }

        if (Batch.Begin(_lightTexture!, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            for (var i = 0; i < _flakes.Length; i++)
            {
                if (_flakes[i].Live)
                {
                    Batch.AddSprite(_flakes[i].Position, 1f, new Vector3(_flakes[i].Light), MuGame.Random.Next(360));
                }
            }

            Batch.End();
        }

        DrawParticles(_smokeTexture!, Kind.Smoke0, Kind.Smoke11);
        DrawParticles(_energyTexture!, Kind.Energy1, Kind.Energy1);
        if (_fireTexture != null && Batch.Begin(_fireTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            for (var i = 0; i < _particles.Length; i++)
            {
                ref var particle = ref _particles[i];
                if (particle.Live && particle.Kind == Kind.Fire7)
                {
                    // LifeTime counts down from 24, so (23-LifeTime)/6 truncates to frames 0..3.
                    // For example, LifeTime 5 gives 3, which selects the U offset 0.75 in a
                    // four-frame horizontal strip.
                    var frame = (int)((23f - particle.LifeTime) / 6f);
                    Batch.AddSpriteRegion(
                        particle.Position,
                        _fireTexture.Width * particle.Scale * 0.25f,
                        _fireTexture.Height * particle.Scale,
                        particle.Light,
                        particle.Rotation,
                        (frame % 4) * 0.25f,
                        0f,
                        0.25f,
                        1f);
                }
            }

            Batch.End();
        }
    }

    /// <summary>
    /// Draws the live particles matching either kind in one batch; passing the same kind twice
    /// draws just that kind. If Begin fails, nothing is drawn and End is not called.
    /// </summary>
    private void DrawParticles(Texture2D texture, Kind a, Kind b)
    {
        if (!Batch.Begin(texture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            return;
        }

        for (var i = 0; i < _particles.Length; i++)
        {
            ref var particle = ref _particles[i];
            if (!particle.Live || (particle.Kind != a && particle.Kind != b))
            {
                continue;
            }

            Batch.AddSprite(particle.Position, particle.Scale, particle.Light, particle.Rotation);
        }

        Batch.End();
    }

    protected override void DisposeEffect()
    {
        // Only the two models are disposed here.
        _blizzardModel?.Dispose();
        _shardModel?.Dispose();
    }

    private struct Flake
    {
        public bool Live;
        public int PKKey;
        public Vector3 Position;
        public Vector3 Start;
        /// <summary>
        /// Used as a signed vertical speed added to Z each tick, not as a constant acceleration.
        /// </summary>
        public float Gravity;
        public float Light;
        public float LifeTime;
    }

    private struct Crystal
    {
        public bool Live;
        public bool PlaySound;
        public Vector3 Position;
        public float Light;
        /// <summary>
        /// Multiplied by the frame-independent fade each tick and passed, quantised, as the fifth
        /// DrawInstance argument.
        /// </summary>
        public float BlendMeshLight;
        public float LifeTime;
    }

    private struct Shard
    {
        public bool Live;
        public Vector3 Position;
        /// <summary>
        /// Degrees: X is the spin that grows while the shard moves, and Z is the launch heading.
        /// </summary>
        public Vector3 Angle;
        public Vector3 Direction;
        public float Scale;
        public float Gravity;
        public float LifeTime;
    }

    private enum Kind
    {
        Smoke0,
        Smoke11,
        Energy1,
        Fire7,
    }

    private struct Particle
    {
        public bool Live;
        public Kind Kind;
        public Vector3 Position;
        public Vector3 Angle;
        public Vector3 Velocity;
        public Vector3 Light;
        public Vector3 BaseLight;
        public float Scale;
        /// <summary>
        /// Means vertical speed for Smoke0 and Fire7, but spin rate for Energy1; Smoke11 does not
        /// use it.
        /// </summary>
        public float Gravity;
        public float Rotation;
        public float LifeTime;
    }
}
