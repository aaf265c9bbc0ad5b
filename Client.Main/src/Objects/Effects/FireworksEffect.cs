using Client.Main.Controllers;
using Client.Main.Controls;
using Client.Main.Graphics;
using Client.Main.Objects.Effects.Joints;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Threading.Tasks;

namespace Client.Main.Objects.Effects;

/// <summary>
/// Fireworks effect over a tile. At fixed moments of its 31-unit clock it launches rockets around
/// the origin. Each rocket bursts into sparks, colored glints, a flash and stars. In the Christmas
/// variant the burst also throws out models.
/// </summary>
internal sealed class FireworksEffect : SourceSkillEffectBase
{
    /// <summary>Pool sizes for rockets, bursts, stars, particles and model pieces.</summary>
    private const int MaxRockets = 16;

    private const int MaxBursts = 16;
    private const int MaxStars = 96;
    private const int MaxParticles = 2048;
    private const int MaxModels = 16;

    /// <summary>Seven frames of one sheet (<c>firecracker000[1-7].jpg</c>).</summary>
    private const int StarFrames = 7;

    /// <summary>
    /// Models loaded for the Christmas variant. The star model is loaded into the fifth slot.
    /// </summary>
    private static readonly string[] XmasModelPaths = ["Skill/xmasebox.bmd", "Skill/xmasecandy.bmd", "Skill/xmasetree.bmd", "Skill/xmaseyangbal.bmd"];

    /// <summary>Every rocket's fixed launch attitude (pitch −90°).</summary>
    private static readonly Vector3 RocketAngle = new(-90f, 0f, 0f);

    private readonly Vector3 _origin;
    private readonly int _subType;
    private Texture2D _shinyTexture;
    private Texture2D _lightTexture;
    private Texture2D _shockTexture;
    private Texture2D _sparkTexture;
    private Texture2D _explosionTexture;
    private readonly Texture2D[] _starTextures = new Texture2D[StarFrames];
    private readonly SourceModelRenderer[] _modelRenderers = new SourceModelRenderer[5];

    private readonly Rocket[] _rockets = new Rocket[MaxRockets];
    private readonly Burst[] _bursts = new Burst[MaxBursts];
    private readonly Star[] _stars = new Star[MaxStars];
    private readonly Particle[] _particles = new Particle[MaxParticles];
    private readonly ModelPiece[] _models = new ModelPiece[MaxModels];
    private readonly Flash[] _flashes = new Flash[16];

    /// <summary>Remaining time on the effect's launch clock.</summary>
    private float _lifeTime = 31f;

    private int _flashCount;

    private FireworksEffect(WalkerObject anchor, Vector3 origin, int subType)
        : base(anchor, 0f, 0f, 6144)
    {
        _origin = origin;
        _subType = subType;
        Position = origin;
    }

    /// <summary>
    /// Plays the fireworks over a tile. Without a walker or terrain nothing is spawned.
    /// </summary>
    public static void Spawn(WalkableWorldControl world, byte x, byte y, int subType)
    {
        if (world.Walker is null || world.Terrain is null)
        {
            return;
        }

        // Tiles are 100 units wide, so the effect sits at the tile center. For example, tile (10,
        // 4) gives (1050, 450).
        var center = new Vector3((x + 0.5f) * 100f, (y + 0.5f) * 100f, 0f);
        // The terrain height at that center becomes the origin's Z, so rockets start at ground
        // level.
        var groundZ = world.Terrain.RequestTerrainHeight(center.X, center.Y);
        var effect = new FireworksEffect(world.Walker, new Vector3(center.X, center.Y, groundZ), subType);
        world.Objects.Add(effect);
        effect.Load();
    }

    protected override async Task LoadEffectContent()
    {
        _shinyTexture = await LoadTexture("Effect/Shiny01.jpg");
        _lightTexture = await LoadTexture("Effect/flare01.jpg");
        _shockTexture = await LoadTexture("Effect/Shockwave.jpg");
        _sparkTexture = await LoadTexture("Effect/Spark03.jpg");
        _explosionTexture = await LoadTexture("Effect/explotion01mono.jpg");
        for (var frame = 0; frame < StarFrames; frame++)
        {
            _starTextures[frame] = await LoadTexture($"Effect/firecracker000{frame + 1}.jpg");
        }

        // Only the Christmas variant fills the model slots. In every other variant all five stay
        // null, so SpawnModel and DrawModels skip them.
        if (_subType == 1)
        {
            for (var model = 0; model < XmasModelPaths.Length; model++)
            {
                _modelRenderers[model] = await LoadModel(XmasModelPaths[model], -1, -1);
                // The null-conditional call leaves a slot null when its model did not load. Later
                // uses check for null.
                _modelRenderers[model]?.UseNormalBlend();
            }

            // Slot 4 holds the star, so Next(4) in SpawnBurst picks only among the four gift
            // models.
            _modelRenderers[4] = await LoadModel("Skill/hstar.bmd", -1, -1);
            _modelRenderers[4]?.UseNormalBlend();
        }
    }

    protected override void OnStart()
    {
    }

    protected override void OnTick(float factor)
    {
        // Order matters here. A rocket launched in TickRoot moves in the same tick, and a burst
        // spawned by TickRockets is ticked in TickBursts. Particles spawned this tick lose their
        // first unit of life before they are drawn.
        TickRoot(factor);
        TickRockets(factor);
        TickBursts(factor);
        TickStars(factor);
        TickParticles(factor);
        TickModels(factor);
    }

    /// <summary>
    /// The launch clock. When it passes 31, 24, 17, 9 and 1, it launches a rocket up to 100 units
    /// off the origin, at most once per frame check.
    /// </summary>
    private void TickRoot(float factor)
    {
        if (_lifeTime <= 0f)
        {
            return;
        }

        // The cast truncates, so a case matches while the clock is in [n, n+1). A rocket is only
        // launched on a tick whose clock truncates to one of these values. With factor 1 the clock
        // starts at 31 and hits each case once, giving five rockets.
        switch ((int)_lifeTime)
        {
            case 31:
            case 24:
            case 17:
            case 9:
            case 1:
                if (FpsCheck(1, factor))
                {
                    // Next(200) − 100 gives −100..99, so launch points lie in a 200-unit square
                    // around the origin.
                    var fireAt = new Vector3(
                        _origin.X + (MuGame.Random.Next(200) - 100),
                        _origin.Y + (MuGame.Random.Next(200) - 100),
                        _origin.Z);
                    SpawnRocket(fireAt);
                }

                break;
        }

        _lifeTime -= factor;
    }

    private void SpawnRocket(Vector3 position)
    {
        for (var index = 0; index < _rockets.Length; index++)
        {
            ref var rocket = ref _rockets[index];
            if (rocket.Live)
            {
                continue;
            }

            rocket.Live = true;
            rocket.Position = position;
            rocket.Light = new Vector3(0.9f, 0.8f, 1f);
            rocket.Scale = 1f;
            // With 26 frames of life, the rocket bursts after about 16 frames, when the integer
            // part of LifeTime reaches 10.
            rocket.LifeTime = 26f;

            // The rocket's own jointed tail, refreshed from its position and scale every frame.
            var maxTails = SourceJointMath.ScaledMaxTails(30);
            // The trail object is kept when the slot is reused, and Reset clears its joints for
            // the new rocket.
            rocket.Trail ??= new SourceTrail(200);
            rocket.Trail.Reset(maxTails);
            rocket.Trail.Push(position, RocketAngle, rocket.Scale);
            return;
        }
    }

    /// <summary>
    /// Each rocket climbs 9 units per frame along its fixed angle. Before its last 10 frames it
    /// also jitters within ±8 units, rises 9 more and grows by 3. During the last 10 frames its
    /// light fades by ×0.6896551 until it drops below 0.2. With 10 frames left it bursts.
    /// </summary>
    private void TickRockets(float factor)
    {
        for (var index = 0; index < _rockets.Length; index++)
        {
            ref var rocket = ref _rockets[index];
            if (!rocket.Live)
            {
                continue;
            }

            // This climb applies for the rocket's whole life. The extra rise below only happens
            // before the last 10 frames.
            rocket.Position += SourceJointMath.Rotate(new Vector3(0f, -9f, 0f), RocketAngle) * factor;
            if (rocket.LifeTime < 10f)
            {
                // Light starts at (0.9, 0.8, 1) and only X is checked. At factor 1, 0.9 ×
                // 0.6896551^n drops under 0.2 after 5 frames, so the rocket ends near LifeTime 5,
                // before it reaches 0.
                rocket.Light *= MathF.Pow(0.6896551f, factor);
                if (rocket.Light.X < 0.2f)
                {
                    rocket.Live = false;
                    continue;
                }
            }
            else
            {
                // Next(16) − 8 gives −8..7 per axis.
                rocket.Position.X += (MuGame.Random.Next(16) - 8f) * factor;
                rocket.Position.Y += (MuGame.Random.Next(16) - 8f) * factor;
                rocket.Position.Z += 9f * factor;
                rocket.Scale += 3f * factor;
            }

            // The truncation makes this true across [10, 11). The fade branch only starts below
            // 10, so the burst takes the rocket's full light.
            if ((int)rocket.LifeTime == 10 && FpsCheck(1, factor))
            {
                SpawnBurst(rocket.Position, rocket.Light);
            }

            rocket.Trail.Push(rocket.Position, RocketAngle, rocket.Scale);
            rocket.LifeTime -= factor;
            if (rocket.LifeTime <= 0f)
            {
                rocket.Live = false;
            }
        }
    }

    /// <summary>
    /// A burst spawns one explosion sprite, 60 plain sparks, 30 glow sparks, one flash and 60
    /// colored glints. In the Christmas variant it also adds the star and two random models.
    /// No burst is spawned when the burst pool is full.
    /// </summary>
    private void SpawnBurst(Vector3 position, Vector3 ignitionLight)
    {
        // A full pool drops the whole burst: no sparks, flash, glints, models or sounds.
        var index = Array.FindIndex(_bursts, burst => !burst.Live);
        if (index < 0)
        {
            return;
        }

        // The burst slot only paces TickBursts' star emission for 30 frames. Its particles live in
        // the shared pool independently.
        _bursts[index] = new Burst { Live = true, Position = position, LifeTime = 30f };

        // The explosion lasts 20 frames at 0.6 of the texture size and takes the rocket's light at
        // ignition.
        AddParticle(ParticleKind.Explosion, position, Vector3.Zero, RocketAngle,
            ignitionLight, 0.6f, 20f,
            gravity: 0f, rotation: 0f);
        SoundController.Instance.PlayBuffer("Sound/eExplosion.wav");

        // 60 plain sparks: one random heading, normalized and scaled by 12.
        for (var spark = 0; spark < 60; spark++)
        {
            var heading = new Vector3(
                MuGame.Random.Next(16) - 8f,
                MuGame.Random.Next(16) - 8f,
                MuGame.Random.Next(16) - 8f);
            // Three zero draws (1 in 4096) give a zero vector. Normalizing it would produce NaN
            // components, so it stays zero and that spark stays at the burst point.
            if (heading.LengthSquared() > 0f)
            {
                heading.Normalize();
            }

            heading *= 12f;
            // Scale is 1..1.95 and life is 10..19 frames.
            AddParticle(ParticleKind.Spark27, position, heading, RocketAngle, Vector3.One,
                MuGame.Random.Next(20) / 20f
                    + 1f,
                MuGame.Random.Next(10) + 10f,
                gravity: 0f, rotation: 0f);
        }

        // 30 glow sparks: random yaw, a ±2-unit flat spread at x2.5, thrown up with gravity.
        for (var glow = 0; glow < 30; glow++)
        {
            var angle = new Vector3(
                RocketAngle.X,
                RocketAngle.Y,
                MuGame.Random.Next(360));
            // Each planar component is −2..1.9, then ×2.5 gives −5..4.75.
            var velocity = new Vector3(
                (MuGame.Random.Next(40) - 20) * 0.1f,
                (MuGame.Random.Next(40) - 20) * 0.1f,
                0f) * 2.5f;
            // Scale is 1..1.95 and life is 20..29. Gravity 20 makes them rise before they fall.
            AddParticle(ParticleKind.Spark28, position, SourceJointMath.Rotate(velocity, angle),
                angle, Vector3.One,
                MuGame.Random.Next(20) / 20f
                    + 1f,
                MuGame.Random.Next(10) + 20f,
                gravity: 20f, rotation: 0f);
        }

        // One flash near the burst, then the colored glints.
        if (_flashCount < _flashes.Length)
        {
            // At most 16 flashes wait for the next draw. Extra flashes in the same frame are
            // dropped.
            _flashes[_flashCount++] = new Flash
            {
                Position = new Vector3(
                    position.X + (MuGame.Random.Next(100) - 50),
                    position.Y + (MuGame.Random.Next(100) - 50),
                    position.Z),
                Light = ignitionLight,
                Scale = MuGame.Random.Next(10) * 0.1f
                    + 1.5f,
            };
        }

        // This is declared outside the loop so the models below take the last glint's color. The
        // initial One is always overwritten, because the loop runs 60 times.
        var starLight = Vector3.One;
        for (var glinted = 0; glinted < 60; glinted++)
        {
            // Each channel is 0.3..0.999.
            starLight = new Vector3(
                0.3f + (MuGame.Random.Next(700) * 0.001f),
                0.3f + (MuGame.Random.Next(700) * 0.001f),
                0.3f + (MuGame.Random.Next(700) * 0.001f));
            var heading = new Vector3(
                MuGame.Random.Next(360),
                MuGame.Random.Next(360),
                MuGame.Random.Next(360));
            // Size is 0.5..0.9, life is 60..69 and spin is −10..9.
            var size = MuGame.Random.Next(5) / 10f
                + 0.5f;
            AddParticle(ParticleKind.Shiny6, position,
                SourceJointMath.Rotate(new Vector3(8f), heading), heading, starLight,
                size, MuGame.Random.Next(10) + 60f,
                gravity: 20f,
                rotation: MuGame.Random.Next(20) - 10f);
        }

        if (_subType == 1)
        {
            // Star first, then two random models.
            SpawnModel(4, position, starLight);
            // Next(4) picks slots 0..3, so the same gift model can come up twice.
            SpawnModel(MuGame.Random.Next(4), position, starLight);
            SpawnModel(MuGame.Random.Next(4), position, starLight);
        }

        SoundController.Instance.PlayBuffer("Sound/xmas/Christmas_Fireworks01.wav");
    }

    private void AddParticle(
        ParticleKind kind,
        Vector3 position,
        Vector3 velocity,
        Vector3 angle,
        Vector3 light,
        float scale,
        float lifeTime,
        float gravity,
        float rotation)
    {
        for (var index = 0; index < _particles.Length; index++)
        {
            ref var particle = ref _particles[index];
            if (particle.Live)
            {
                continue;
            }

            particle = new Particle
            {
                Live = true,
                Kind = kind,
                Position = position,
                Velocity = velocity,
                Angle = angle,
                Light = light,
                Scale = scale,
                StartScale = scale,
                Gravity = gravity,
                Rotation = rotation,
                LifeTime = lifeTime,
            };
            return;
        }
    }

    /// <summary>
    /// Spawns one model piece. It has a random angle and a ±3-unit drift with a −1 downward part,
    /// scaled by 1.5. The star (slot 4) has a scale of about 2, gravity 10..19 and a 40..49-frame
    /// life. The other models have a scale of about 0.7 (+0.3 for the first), gravity 15..19, a
    /// 50..59-frame life and rest 3 units above the ground.
    /// </summary>
    private void SpawnModel(int model, Vector3 position, Vector3 light)
    {
        // This slot is null in every variant but Christmas, or when its model did not load.
        if (_modelRenderers[model] is null)
        {
            return;
        }

        // A full pool drops the piece.
        var piece = Array.FindIndex(_models, candidate => !candidate.Live);
        if (piece < 0)
        {
            return;
        }

        var heading = new Vector3(
            MuGame.Random.Next(360),
            MuGame.Random.Next(360),
            MuGame.Random.Next(360));
        // The planar parts are −3..2.9 and Z is −1, all ×1.5. That gives −4.5..4.35 and −1.5.
        var headingXY = new Vector3(
            (MuGame.Random.Next(60) - 30) * 0.1f,
            (MuGame.Random.Next(60) - 30) * 0.1f,
            -1f) * 1.5f;
        var isStar = model == 4;
        // The star's scale is 1.9..2.08. Other models get 0.6..0.78, and model 0 gets 0.9..1.08.
        var scale = isStar
            ? 2f + ((MuGame.Random.Next(10) - 5) * 0.02f)
            : 0.7f
                + ((MuGame.Random.Next(10) - 5) * 0.02f)
                + (model == 0 ? 0.3f : 0f);
        _models[piece] = new ModelPiece
        {
            Live = true,
            Model = model,
            Position = position,
            Direction = SourceJointMath.Rotate(headingXY, heading),
            Angle = heading,
            Light = light,
            Scale = scale,
            Gravity = isStar
                ? MuGame.Random.Next(10) + 10f
                : MuGame.Random.Next(5) + 15f,
            LifeTime = isStar
                ? MuGame.Random.Next(10) + 40f
                : MuGame.Random.Next(10) + 50f,
            GroundOffset = isStar ? 0f : 3f,
            SpinAxis = MuGame.Random.Next(3),
        };
    }

    /// <summary>
    /// The 30-frame burst. When both frame checks pass, it spawns a colored star up to ±150 units
    /// off the burst point.
    /// </summary>
    private void TickBursts(float factor)
    {
        for (var index = 0; index < _bursts.Length; index++)
        {
            ref var burst = ref _bursts[index];
            if (!burst.Live)
            {
                continue;
            }

            // Both checks must pass in the same tick for a star to appear.
            if (FpsCheck(5, factor) && FpsCheck(1, factor))
            {
                var starLight = new Vector3(
                    0.3f + (MuGame.Random.Next(700) * 0.001f),
                    0.3f + (MuGame.Random.Next(700) * 0.001f),
                    0.3f + (MuGame.Random.Next(700) * 0.001f));
                // Next(300) − 150 gives −150..149 around the burst point.
                var starPosition = new Vector3(
                    burst.Position.X
                    + (MuGame.Random.Next(300) - 150),
                    burst.Position.Y
                    + (MuGame.Random.Next(300) - 150),
                    burst.Position.Z);
                // Scale is 0.5..0.9.
                SpawnStar(starPosition, starLight,
                    0.5f
                    + (MuGame.Random.Next(5) * 0.1f));
            }

            burst.LifeTime -= factor;
            if (burst.LifeTime <= 0f)
            {
                burst.Live = false;
            }
        }
    }

    private void SpawnStar(Vector3 position, Vector3 light, float scale)
    {
        for (var index = 0; index < _stars.Length; index++)
        {
            if (_stars[index].Live)
            {
                continue;
            }

            // A full star pool drops the star.
            _stars[index] = new Star
            {
                Live = true,
                Position = position,
                Light = light,
                Scale = scale,
                Rotation = MuGame.Random.Next(360),
                LifeTime = 15f,
            };
            return;
        }
    }

    /// <summary>
    /// Steps a star through its seven-frame firecracker sheet. It then holds the last frame for
    /// its final 7 frames while it sinks, fades (×0.952381) and grows (×1.02).
    /// </summary>
    private void TickStars(float factor)
    {
        for (var index = 0; index < _stars.Length; index++)
        {
            ref var star = ref _stars[index];
            if (!star.Live)
            {
                continue;
            }

            if (star.LifeTime > 7f)
            {
                // While LifeTime runs from 15 down to 7 the frame steps through 0..6. For example,
                // LifeTime 11 gives (4 / 8) × 7 = 3.5, which truncates to frame 3.
                star.Frame = Math.Min(
                    (int)((15f - star.LifeTime)
                        / 8f * StarFrames),
                    StarFrames - 1);
            }
            else
            {
                star.Frame = StarFrames - 1;
                star.Position.Z -= factor;
                star.Light *= MathF.Pow(0.952381f, factor);
                star.Scale *= MathF.Pow(1.02f, factor);
            }

            star.LifeTime -= factor;
            if (star.LifeTime <= 0f)
            {
                star.Live = false;
            }
        }
    }

    /// <summary>
    /// Per-kind particle physics. Every kind drifts by its velocity along its own angle.
    /// Plain sparks fade ×0.98039216 and shrink ×0.97087383. Glow sparks fade ×0.98039216 and
    /// shrink ×0.990099. They are culled once their light drops to 0.03, fall with gravity and
    /// bounce off the terrain. Glints fade and shrink ×0.990099 and are culled below 0.2 light.
    /// In their final 60 frames they blink, slow down (×0.9615385) and sink.
    /// </summary>
    private void TickParticles(float factor)
    {
        var terrain = World?.Terrain;
        for (var index = 0; index < _particles.Length; index++)
        {
            ref var particle = ref _particles[index];
            if (!particle.Live)
            {
                continue;
            }

            // Life drops before the update. A particle spawned with life 20 has its first update
            // at 19 and is removed on the tick it would reach 0.
            particle.LifeTime -= factor;
            if (particle.LifeTime <= 0f)
            {
                particle.Live = false;
                continue;
            }

            if (particle.Velocity != Vector3.Zero)
            {
                particle.Position += SourceJointMath.Rotate(particle.Velocity, particle.Angle) * factor;
            }

            switch (particle.Kind)
            {
                case ParticleKind.Explosion:
                    // drifts and lives out its 20 frames; no fade, no culling
                    break;
                case ParticleKind.Spark27:
                    // Starting from 1, the light halves in about 35 frames, which is longer than
                    // these sparks' 10..19-frame life.
                    particle.Light *= MathF.Pow(0.98039216f, factor);
                    particle.Scale *= MathF.Pow(0.97087383f, factor);
                    break;
                case ParticleKind.Spark28:
                    particle.Light *= MathF.Pow(0.98039216f, factor);
                    particle.Scale *= MathF.Pow(0.990099f, factor);
                    // Starting from 1, the light takes about 177 frames to get this low. These
                    // 20..29-frame sparks therefore end by running out of life.
                    if (particle.Light.X <= 0.03f)
                    {
                        particle.Live = false;
                        break;
                    }

                    // falls with gravity and bounces 3 units above the terrain, losing two frames of life
                    particle.Position.Z += particle.Gravity * 0.5f * factor;
                    // With gravity starting at 20 and dropping 1.5 per frame, the rise stops after
                    // about 13 frames.
                    particle.Gravity -= 1.5f * factor;
                    var surface = terrain?.RequestTerrainHeight(particle.Position.X, particle.Position.Y)
                        ?? particle.Position.Z;
                    if (particle.Position.Z < surface + 3f)
                    {
                        particle.Position.Z = surface + 3f;
                        // Each bounce flips the vertical speed and keeps 30% of it.
                        particle.Gravity = -particle.Gravity * 0.3f;
                        // Together with the regular decrement, a grounded frame costs three units
                        // of life.
                        particle.LifeTime -= 2f * factor;
                    }

                    break;
                case ParticleKind.Shiny6:
                    particle.Light *= MathF.Pow(0.990099f, factor);
                    // Only X is checked. A glint whose X channel starts at 0.3 falls below 0.2
                    // after about 41 frames, before its 60..69-frame life ends.
                    if (particle.Light.X < 0.2f)
                    {
                        particle.Live = false;
                        break;
                    }

                    // StartScale keeps the shrinking size, so a blink that zeroes Scale does not
                    // lose it.
                    particle.StartScale *= MathF.Pow(0.990099f, factor);
                    // In the last 60 frames, a passing FpsCheck(2) hides the glint for that frame,
                    // which makes it blink.
                    particle.Scale = particle.LifeTime < 60f
                        && FpsCheck(2, factor)
                        ? 0f
                        : particle.StartScale;
                    if (particle.LifeTime < 60f)
                    {
                        particle.Velocity *= MathF.Pow(0.9615385f, factor);
                        // Gravity starts at 20 and grows by 0.5 per frame, so the sink starts at 2
                        // units per frame and speeds up.
                        particle.Position.Z -= particle.Gravity * 0.1f * factor;
                        particle.Gravity += 0.5f * factor;
                    }

                    break;
            }
        }
    }

    /// <summary>The model pieces spin about one axis and fall with gravity. They bounce at
    /// their ground offset above the terrain, losing two frames of life on each bounce, and
    /// drift along their direction.</summary>
    private void TickModels(float factor)
    {
        var terrain = World?.Terrain;
        for (var index = 0; index < _models.Length; index++)
        {
            ref var model = ref _models[index];
            if (!model.Live)
            {
                continue;
            }

            // SpinAxis is 0..2. The spin is 20 degrees per frame, kept in degrees until DrawModels
            // converts it.
            if (model.SpinAxis == 0)
            {
                model.Angle.X += 20f * factor;
            }
            else if (model.SpinAxis == 1)
            {
                model.Angle.Y += 20f * factor;
            }
            else
            {
                model.Angle.Z += 20f * factor;
            }

            model.Position.Z += model.Gravity * 0.5f * factor;
            model.Gravity -= 1.5f * factor;
            // Stars have offset 0, so they rest on the terrain. Gifts rest 3 units above it.
            var surface = (terrain?.RequestTerrainHeight(model.Position.X, model.Position.Y) ?? model.Position.Z)
                + model.GroundOffset;
            if (model.Position.Z < surface)
            {
                model.Position.Z = surface;
                model.Gravity = -model.Gravity * 0.3f;
                model.LifeTime -= 2f * factor;
            }

            // Drift also applies while resting, so pieces keep sliding along their direction until
            // their life ends.
            model.Position += model.Direction * factor;
            model.LifeTime -= factor;
            if (model.LifeTime <= 0f)
            {
                model.Live = false;
            }
        }
    }

    protected override bool HasActiveContent()
    {
        // ends once the launch clock has run out, no flash is pending and every part has expired
        if (_lifeTime > 0f || _flashCount > 0)
        {
            return true;
        }

        foreach (var rocket in _rockets)
        {
            if (rocket.Live)
            {
                return true;
            }
        }

        foreach (var burst in _bursts)
        {
            if (burst.Live)
            {
                return true;
            }
        }

        foreach (var star in _stars)
        {
            if (star.Live)
            {
                return true;
            }
        }

        foreach (var model in _models)
        {
            if (model.Live)
            {
                return true;
            }
        }

        // Particles are checked last because their pool is the largest (2048).
        for (var index = 0; index < _particles.Length; index++)
        {
            if (_particles[index].Live)
            {
                return true;
            }
        }

        return false;
    }

    protected override void OnDraw()
    {
        // rocket trails and colored glints share the shiny texture
        if (Batch.Begin(_shinyTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            foreach (ref readonly var rocket in _rockets.AsSpan())
            {
                if (rocket.Live)
                {
                    Batch.AddTrail(rocket.Trail, SourceQuadBatch.TrailFaces.Both, rocket.Light,
                        SourceQuadBatch.TrailShade.Flat, rocket.Trail.MaxTails - 1, 0f, false, 0f, 0);
                }
            }

            foreach (var particle in _particles.AsSpan())
            {
                if (particle.Live && particle.Kind == ParticleKind.Shiny6)
                {
                    Batch.AddSprite(particle.Position, particle.Scale, particle.Light, particle.Rotation);
                }
            }

            Batch.End();
        }

        DrawModels();

        if (Batch.Begin(_lightTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            for (var index = 0; index < _rockets.Length; index++)
            {
                if (_rockets[index].Live)
                {
                    // The rocket head is drawn twice: as a flare at 0.5 and as a shock sprite at
                    // 0.15.
                    Batch.AddSprite(_rockets[index].Position, 0.5f, _rockets[index].Light, 0f);
                }
            }

            Batch.End();
        }

        if (Batch.Begin(_shockTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            for (var index = 0; index < _rockets.Length; index++)
            {
                if (_rockets[index].Live)
                {
                    Batch.AddSprite(_rockets[index].Position, 0.15f, _rockets[index].Light, 0f);
                }
            }

            for (var index = 0; index < _flashCount; index++)
            {
                Batch.AddSprite(_flashes[index].Position, _flashes[index].Scale, _flashes[index].Light, 0f);
            }

            Batch.End();
        }

        // Flashes live for exactly one draw. Clearing the count here frees the list for the next
        // bursts.
        _flashCount = 0;

        for (var frame = 0; frame < StarFrames; frame++)
        {
            // There is one batch per sheet frame. Each star is drawn only in the batch for its
            // current frame.
            if (!Batch.Begin(_starTextures[frame], Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.PointClamp))
            {
                continue;
            }

            foreach (ref readonly var star in _stars.AsSpan())
            {
                if (star.Live && star.Frame == frame)
                {
                    Batch.AddSprite(star.Position, star.Scale, star.Light, star.Rotation);
                }
            }

            Batch.End();
        }

        if (Batch.Begin(_sparkTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            foreach (ref readonly var particle in _particles.AsSpan())
            {
                if (particle.Live && particle.Kind is ParticleKind.Spark27 or ParticleKind.Spark28)
                {
                    Batch.AddSprite(particle.Position, particle.Scale, particle.Light, 0f);
                }
            }

            Batch.End();
        }

        // explosion sprites step through a 4x4 region grid of the mono sheet
        if (_explosionTexture is not null && Batch.Begin(_explosionTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            foreach (ref readonly var particle in _particles.AsSpan())
            {
                if (particle.Live && particle.Kind == ParticleKind.Explosion)
                {
                    // Particle life runs from 19 down to just above 0, so the frame goes 0..9 of
                    // the 16-cell grid. LifeTime 13 gives 3.5, which truncates to frame 3.
                    var frame = (int)((20f - particle.LifeTime) / 2f);
                    Batch.AddSpriteRegion(particle.Position,
                        _explosionTexture.Width * particle.Scale,
                        _explosionTexture.Height * particle.Scale,
                        particle.Light, 0f,
                        frame % 4 * 0.25f + 0.005f,
                        frame / 4 * 0.25f + 0.005f,
                        0.24f,
                        0.24f);
                }
            }

            Batch.End();
        }
    }

    /// <summary>Draws the model pieces at animation time zero, at their current position,
    /// angle (in degrees), scale and light.</summary>
    private void DrawModels()
    {
        for (var index = 0; index < _models.Length; index++)
        {
            ref var model = ref _models[index];
            if (!model.Live)
            {
                continue;
            }

            var renderer = _modelRenderers[model.Model];
            if (renderer is null)
            {
                continue;
            }

            // The model is posed at time zero on every draw, so pieces show no animation. Only
            // position, angle, scale and light change.
            renderer.SetAnimationTime(0d);
            renderer.Update(LastGameTime);
            renderer.DrawInstance(
                model.Position,
                new Vector3(
                    MathHelper.ToRadians(model.Angle.X),
                    MathHelper.ToRadians(model.Angle.Y),
                    MathHelper.ToRadians(model.Angle.Z)),
                model.Scale, model.Light, 1f, 1f);
        }
    }

    private struct Rocket
    {
        public bool Live;
        public Vector3 Position;
        public Vector3 Light;
        public float Scale;
        public float LifeTime;
        public SourceTrail Trail;
    }

    private struct Burst
    {
        public bool Live;
        public Vector3 Position;
        public float LifeTime;
    }

    private enum ParticleKind : byte
    {
        /// <summary>The central explosion sprite: 20 frames, no fade.</summary>
        Explosion,

        /// <summary>Plain burst sparks: ×0.98039216 light, ×0.97087383 scale decays.</summary>
        Spark27,

        /// <summary>Glow sparks: ×0.98039216 light, ×0.990099 scale decays, culled at 0.03
        /// light, falling and bouncing off the terrain.</summary>
        Spark28,

        /// <summary>Colored glints: ×0.990099 light and scale decays, culled below 0.2 light,
        /// blinking, slowing and sinking in their final 60 frames.</summary>
        Shiny6,
    }

    private struct Particle
    {
        public bool Live;
        public ParticleKind Kind;
        public Vector3 Position;
        public Vector3 Velocity;
        public Vector3 Angle;
        public Vector3 Light;
        public float Scale;
        public float StartScale;
        public float Gravity;
        public float Rotation;
        public float LifeTime;
    }

    private struct Star
    {
        public bool Live;
        public Vector3 Position;
        public Vector3 Light;
        public float Scale;
        public float Rotation;
        public float LifeTime;
        public int Frame;
    }

    private struct ModelPiece
    {
        public bool Live;
        public int Model;
        public Vector3 Position;
        public Vector3 Direction;
        public Vector3 Angle;
        public Vector3 Light;
        public float Scale;
        public float Gravity;
        public float LifeTime;
        public float GroundOffset;
        public int SpinAxis;
    }

    private struct Flash
    {
        public Vector3 Position;
        public Vector3 Light;
        public float Scale;
    }
}
