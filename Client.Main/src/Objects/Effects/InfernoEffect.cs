/*
 * Plays an area skill effect from pooled state that OnStart sets up at once. Eight spots on a
 * 220-unit circle around the caster each get 20 sparks, one explosion sprite and two stones, while
 * a ground model plays under the caster for 15 factor units. OnTick ages the model and moves
 * stones: one kind is thrown and bounces on terrain, leaving fire; the other rises straight up. It
 * then ages explosions and fires and moves the spark pool. OnDraw renders the ground model, the
 * stones per renderer, the explosion and fire sheets and the sparks; HasActiveContent stays true
 * until all of these have expired.
 */
using Client.Main.Controllers;
using Client.Main.Graphics;
using Client.Main.Objects.Effects.Joints;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Threading.Tasks;

namespace Client.Main.Objects.Effects;

/// <summary>
/// source-port ZzzEffectDeathSword::Inferno — a ring of eight ground impacts around
/// the caster, each spawning a spark burst, an explosion sprite sheet and two stone
/// models; the thrown stone leaves fire and smoke behind. A 15-tick stage draws
/// Inferno01.bmd under the caster.
/// </summary>
internal sealed class InfernoEffect : SourceSkillEffectBase
{
    private const string ModelPath = "Skill/Inferno01.bmd";
    private const string ExplosionTexturePath = "Effect/Explotion01.jpg";
    private const string FireTexturePath = "Effect/Fire01.jpg";
    private const string ExplosionSound = "Sound/eExplosion.wav";
    private const float ReleaseDelaySeconds = 0.56f;
    /// <summary>
    /// Frames added per factor unit to the stone animation frame shared by all stones.
    /// </summary>
    private const float StoneVelocity = 0.3f;
    /// <summary>
    /// A stone's Model field, 0 or 1, indexes both this list and _stoneRenderers.
    /// </summary>
    private static readonly string[] StonePaths = { "Skill/Stone01.bmd", "Skill/Stone02.bmd" };

    private SourceModelRenderer? _model;
    private Texture2D? _explosionTexture;
    private Texture2D? _fireTexture;
    private Texture2D? _sparkTexture;
    /// <summary>
    /// A slot left null by a failed load keeps stones of that model simulated but undrawn.
    /// </summary>
    private readonly SourceModelRenderer?[] _stoneRenderers = new SourceModelRenderer?[2];
    private readonly SourceSparkPool _sparkPool = new(1, 160);
    /// <summary>
    /// Cast origin captured once at start, so the ground model and the circle of spots do not
    /// follow the caster.
    /// </summary>
    private Vector3 _position;
    private float _modelAngle;
    /// <summary>
    /// Ground model countdown from 15; the model is animated and drawn only while it is above 0.
    /// </summary>
    private float _modelLifeTime;
    /// <summary>
    /// Advances 0.5 per factor, so the model reaches about frame 7.5 by the time it expires.
    /// </summary>
    private float _modelFrame;
    private float _stoneFrame;

    /// <summary>
    /// Sixteen stone slots hold exactly two stones for each of the eight spots, and the eight
    /// explosion slots hold one per spot.
    /// </summary>
    private readonly Stone[] _stones = new Stone[16];
    private readonly Particle[] _explosions = new Particle[8];
    private readonly Particle[] _fires = new Particle[64];

    public InfernoEffect(WalkerObject caster)
        : base(caster, 5f, ReleaseDelaySeconds, 512)
    {
    }

    protected override async Task LoadEffectContent()
    {
        _explosionTexture = await LoadTexture(ExplosionTexturePath);
        _fireTexture = await LoadTexture(FireTexturePath);
        _sparkTexture = await LoadTexture("Effect/Spark02.jpg");
        _model = await LoadModel(ModelPath, -2, -1);
        if (_model != null)
        {
            // Only the explicit SetAnimationTime moves it.
            _model.AnimationSpeed = 0f;
        }

        for (var i = 0; i < StonePaths.Length; i++)
        {
            var renderer = await LoadModel(StonePaths[i], -1, -1);
            if (renderer != null)
            {
                // Stones are frozen like the ground model and posed from _stoneFrame in OnDraw.
                renderer.AnimationSpeed = 0f;
                renderer.UseNormalBlend();
                _stoneRenderers[i] = renderer;
            }
        }
    }

    protected override void OnStart()
    {
        _position = CasterPosition;
        _modelAngle = CasterYawDegrees;
        _modelLifeTime = 15f;

        // Eight spots in a circle; AngleMatrix(0,0,angle.z) is a plain world Z-rotation,
        // so Rotate() matches the yaw.
        for (var i = 0; i < 8; i++)
        {
            var angle = new Vector3(0, 0, i * 45f);
            // Spot 220 units from the cast position; e.g. i = 2 rotates (0,-220,0) by 90 degrees
            // of yaw.
            var origin = _position + SourceJointMath.Rotate(new Vector3(0, -220f, 0), angle);
            // Sparks and the explosion appear 80 units above the spot, while stones start on it.
            var strike = origin + new Vector3(0, 0, 80f);
            for (var j = 0; j < 20; j++)
            {
                // Twenty sparks per spot, 160 in all, each with random angle components 150..209
                // and 0..29.
                _sparkPool.SpawnSpark(
                    strike,
                    new Vector3(MuGame.Random.Next(60) + 60 + 90, 0, MuGame.Random.Next(30)),
                    2, 0f);
            }

            this.SpawnExplosion(strike);
            // Subtype 1 rises straight up, subtype 0 is thrown outward.
            this.SpawnStone(origin, angle, 1);
            this.SpawnStone(origin, angle, 0);
        }
    }

    private void SpawnExplosion(Vector3 position)
    {
        for (var i = 0; i < _explosions.Length; i++)
        {
            ref var explosion = ref _explosions[i];
            if (!explosion.Live)
            {
                // Reset to default clears fields left from the slot's previous use, such as
                // SubType, Velocity and Gravity.
                explosion = default;
                explosion.Live = true;
                explosion.Position = position;
                explosion.LifeTime = 20f;
                explosion.Scale = 1f;

                // Only played when a slot was free, so bursts dropped by a full pool stay silent.
                SoundController.Instance.PlayBuffer(ExplosionSound);
                return;
            }
        }
    }

    private void SpawnStone(Vector3 position, Vector3 angle, int subType)
    {
        for (var i = 0; i < _stones.Length; i++)
        {
            ref var stone = ref _stones[i];
            if (!stone.Live)
            {
                stone.Live = true;
                // Picks renderer 0 or 1 at random.
                stone.Model = MuGame.Random.Next(2);
                stone.SubType = subType;
                stone.Position = position;
                stone.Angle = angle;
                // Life of 32..47 factor units and scale 0.8..1.1.
                stone.LifeTime = MuGame.Random.Next(16) + 32;
                stone.Scale = (MuGame.Random.Next(4) + 8) * 0.1f;
                // Overwrites the spot's yaw with a random one, so a thrown stone leaves in a
                // random horizontal direction rather than outward from the circle.
                stone.Angle.Z = MuGame.Random.Next(360);

                // Thrown stones get 6.4..31.9 units per factor of horizontal speed; rising stones
                // get none.
                var velocity = subType == 1 ? Vector3.Zero : new Vector3(0, (MuGame.Random.Next(256) + 64) * 0.1f, 0);
                stone.Direction = SourceJointMath.Rotate(velocity, stone.Angle);
                // Initial vertical speed of 8..23, used by both kinds.
                stone.Gravity = MuGame.Random.Next(16) + 8;
                return;
            }
        }
    }

    protected override void OnTick(float factor)
    {
        if (_modelLifeTime > 0f)
        {
            _modelFrame += 0.5f * factor;
            _modelLifeTime -= factor;
        }

        var anyStonePlaying = false;
        for (var i = 0; i < _stones.Length; i++)
        {
            ref var stone = ref _stones[i];
            if (!stone.Live)
            {
                continue;
            }

            anyStonePlaying = true;
            if (stone.SubType == 0)
            {
                // Stones: fly, bounce on the ground, emit flames and smoke.
                stone.Position += stone.Direction * factor;
                // Horizontal speed decays 10% per tick, so a thrown stone's outward travel tapers
                // off.
                stone.Direction *= 0.9f;
                // Gravity acts as vertical speed: it is added to Z, then reduced by 3 per factor;
                // e.g. 20 gives rises of 20, 17, 14 ... and peaks after about 7 ticks.
                stone.Position.Z += stone.Gravity * factor;
                stone.Gravity -= 3f * factor;
                var floor = TerrainHeight(stone.Position);
                // On hitting terrain the stone is clamped to the floor, its vertical speed is
                // flipped and halved, its life is cut by an extra 4 per factor and its roll spins
                // four times faster.
                if (stone.Position.Z < floor)
                {
                    stone.Position.Z = floor;
                    stone.Gravity = -stone.Gravity * 0.5f;
                    stone.LifeTime -= 4f * factor;
                    stone.Angle.X -= stone.Scale * 128f * factor;
                }
                else
                {
                    stone.Angle.X -= stone.Scale * 32f * factor;
                }

                // Fire spawns only when both FpsCheck gates pass; subtype 1..3 picks a small fast
                // flame or a full-size drifting one.
                if (FpsCheck(10, factor) && FpsCheck(1, factor))
                {
                    this.SpawnFire(stone.Position, stone.Angle, 1 + MuGame.Random.Next(3));
                }
            }
            else
            {
                // Rising stones gain 0.5 per factor of upward speed each tick, so they accelerate
                // away.
                stone.Position.Z += stone.Gravity * factor;
                stone.Gravity += 0.5f * factor;
            }

            stone.LifeTime -= factor;
            if (stone.LifeTime <= 0f)
            {
                stone.Live = false;
            }
        }

        if (anyStonePlaying)
        {
            // The shared frame advances only while at least one stone is live.
            _stoneFrame += StoneVelocity * factor;
        }

        for (var i = 0; i < _explosions.Length; i++)
        {
            ref var explosion = ref _explosions[i];
            if (!explosion.Live)
            {
                continue;
            }

            explosion.LifeTime -= factor;
            if (explosion.LifeTime <= 0f)
            {
                explosion.Live = false;
            }
        }

        for (var i = 0; i < _fires.Length; i++)
        {
            ref var fire = ref _fires[i];
            if (!fire.Live)
            {
                continue;
            }

            fire.LifeTime -= factor;
            if (fire.LifeTime <= 0f)
            {
                fire.Live = false;
                continue;
            }

            // Velocity is in the fire's local frame, rotated by the angle inherited from the stone
            // at spawn.
            fire.Position += SourceJointMath.Rotate(fire.Velocity, fire.Angle) * factor;
            // Gravity grows by 0.004 per factor and drives both the growth of Scale and the rise
            // in Z (times 10).
            fire.Gravity += 0.004f * factor;
            fire.Scale += fire.Gravity * factor;
            fire.Velocity *= 0.98f;
            fire.Position.Z += fire.Gravity * 10f * factor;
        }

        // Sparks move against the current terrain, which is null when World is null.
        _sparkPool.Move(factor, World?.Terrain);
    }

    /// <summary>Source CreateFire(pos, angle, 1 + rand(3)).</summary>
    private void SpawnFire(Vector3 position, Vector3 angle, int subType)
    {
        for (var i = 0; i < _fires.Length; i++)
        {
            ref var fire = ref _fires[i];
            if (!fire.Live)
            {
                fire = default;
                fire.Live = true;
                fire.SubType = subType;
                fire.Position = position;
                fire.Angle = angle;
                // Every fire lives 24 units; subtype 1 is small (scale 0.10..0.13) with a speed of
                // 3.2..4.7, while the others are full size with a speed of -1.5..1.6 along the
                // same local axis.
                fire.LifeTime = 24f;
                if (subType == 1)
                {
                    fire.Velocity = new Vector3(0, -(MuGame.Random.Next(16) + 32) * 0.1f, 0);
                    fire.Scale = (MuGame.Random.Next(4) + 10) * 0.01f;
                }
                else
                {
                    fire.Velocity = new Vector3(0, -(MuGame.Random.Next(32) - 16) * 0.1f, 0);
                    fire.Scale = 1f;
                }

                return;
            }
        }
    }

    /// <summary>
    /// Reports true while the ground model runs or any spark, stone, explosion or fire is still
    /// live.
    /// </summary>
    protected override bool HasActiveContent()
    {
        if (_modelLifeTime > 0f)
        {
            return true;
        }

        if (_sparkPool.HasLive)
        {
            return true;
        }

        for (var i = 0; i < _stones.Length; i++)
        {
            if (_stones[i].Live)
            {
                return true;
            }
        }

        for (var i = 0; i < _explosions.Length; i++)
        {
            if (_explosions[i].Live)
            {
                return true;
            }
        }

        for (var i = 0; i < _fires.Length; i++)
        {
            if (_fires[i].Live)
            {
                return true;
            }
        }

        return false;
    }

    protected override void OnDraw()
    {
        var terrain = World?.Terrain;

        if (_modelLifeTime > 0f && _model != null)
        {
            _model.SetAnimationTime(_modelFrame);
            _model.Update(LastGameTime);
            // Ground model lit by 80% of the terrain light at the cast point, or by 0.8 grey
            // without terrain.
            var terrainLight = (terrain?.EvaluateTerrainLight(_position.X, _position.Y) ?? Vector3.One) * 0.8f;
            _model.DrawInstance(_position, new Vector3(0, 0, MathHelper.ToRadians(_modelAngle)), 0.9f, terrainLight, 1f, 1f);
        }

        for (var modelIndex = 0; modelIndex < _stoneRenderers.Length; modelIndex++)
        {
            var renderer = _stoneRenderers[modelIndex];
            if (renderer == null)
            {
                continue;
            }

            // Each renderer is posed once per draw with the shared stone frame, and only when one
            // of its stones is live.
            var animated = false;
            for (var i = 0; i < _stones.Length; i++)
            {
                ref var stone = ref _stones[i];
                if (!stone.Live || stone.Model != modelIndex)
                {
                    continue;
                }

                if (!animated)
                {
                    renderer.SetAnimationTime(_stoneFrame);
                    renderer.Update(LastGameTime);
                    animated = true;
                }

                // Both stone kinds are lit by the terrain light.
                var terrainLight = terrain?.EvaluateTerrainLight(stone.Position.X, stone.Position.Y) ?? Vector3.One;
                // Stone angles are kept in degrees and converted per draw.
                renderer.DrawInstance(stone.Position, new Vector3(MathHelper.ToRadians(stone.Angle.X), MathHelper.ToRadians(stone.Angle.Y), MathHelper.ToRadians(stone.Angle.Z)), stone.Scale, terrainLight, 1f, 1f);
            }
        }

        // Explosion: 4x4 sheet (16 cells) drawn additive, tinted (0.7,0.7,0.7).
        if (_explosionTexture != null && Batch.Begin(_explosionTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            var tint = new Vector3(0.7f, 0.7f, 0.7f);
            for (var i = 0; i < _explosions.Length; i++)
            {
                ref var explosion = ref _explosions[i];
                if (!explosion.Live)
                {
                    continue;
                }

                // The frame advances every 2 life units: LifeTime 20 gives cell 0, and LifeTime 7
                // gives cell 6, column 2 row 1 (u 0.505, v 0.255). A 20-unit life reaches cell 9
                // at most, and the 0.005 inset keeps each 0.24 sample inside its 0.25 cell.
                var frame = (int)((20f - explosion.LifeTime) / 2f);
                Batch.AddSpriteRegion(explosion.Position, _explosionTexture.Width * explosion.Scale, _explosionTexture.Height * explosion.Scale, tint, 0f, frame % 4 * 0.25f + 0.005f, frame / 4 * 0.25f + 0.005f, 0.24f, 0.24f);
            }

            Batch.End();
        }

        if (_fireTexture != null && Batch.Begin(_fireTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            for (var i = 0; i < _fires.Length; i++)
            {
                ref var fire = ref _fires[i];
                if (!fire.Live)
                {
                    continue;
                }

                // Four frames in one horizontal strip: LifeTime 24 down to 17 gives frame 0 ((23 -
                // 24) / 6 truncates to 0), and frame 3 is reached at LifeTime 5 and below.
                var frame = (int)((23f - fire.LifeTime) / 6f);
                // Width is a quarter of the texture to match one strip cell; rotation is the
                // inherited Angle.X.
                Batch.AddSpriteRegion(fire.Position, _fireTexture.Width * fire.Scale * 0.25f, _fireTexture.Height * fire.Scale, Vector3.One, fire.Angle.X, frame % 4 * 0.25f, 0f, 0.25f, 1f);
            }

            Batch.End();
        }

        _sparkPool.DrawSparks(Batch, _sparkTexture);
    }

    protected override void DisposeEffect()
    {
        _model?.Dispose();
        _stoneRenderers[0]?.Dispose();
        _stoneRenderers[1]?.Dispose();
    }

    /// <summary>
    /// SubType 0 is thrown and 1 rises; Angle is in degrees, with X the roll spun while moving, and
    /// Gravity is the vertical speed.
    /// </summary>
    private struct Stone
    {
        public bool Live;
        public int Model;
        public int SubType;
        public Vector3 Position;
        public Vector3 Angle;
        public Vector3 Direction;
        public float Scale;
        public float Gravity;
        public float LifeTime;
    }

    /// <summary>
    /// Shared by explosions and fires; explosions use only Live, Position, LifeTime and Scale.
    /// </summary>
    private struct Particle
    {
        public bool Live;
        public int SubType;
        public Vector3 Position;
        public Vector3 Angle;
        public Vector3 Velocity;
        public float Scale;
        public float Gravity;
        public float LifeTime;
    }
}
