/*
 * Runs a fireball or, when built with meteor set, a falling meteor as a pooled particle effect on
 * top of SourceSkillEffectBase. OnStart places the ball and fixes its per-tick step. OnTick takes
 * a frame factor and moves the ball while trailing fire sprites behind it. A meteor hitting the
 * ground, or a fireball coming near its target, spawns bouncing stones that in turn shed smaller
 * fires. Stones and fires live in fixed struct arrays reused through a Live flag, so a spawn takes
 * the first free slot and is dropped when none is left. OnDraw renders the ball and stones as
 * models and the fires and explosion as additive sprite atlases.
 */
using Client.Main.Controllers;
using Client.Main.Content;
using Client.Main.Controls;
using Client.Main.Graphics;
using Client.Main.Objects.Effects.Joints;
using Client.Main.Objects.Player;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Threading.Tasks;

namespace Client.Main.Objects.Effects;

/// <summary>
/// 파이어볼/메테오 projectile, 파편과 불꽃.
/// </summary>
internal sealed class FireBallEffect : SourceSkillEffectBase
{
    /// <summary>
    /// Skill number passed to PlayUnmappedSound: 2 for the meteor and 4 for the fireball.
    /// </summary>
    private readonly int _skillId;
    private readonly bool _meteor;
    private readonly WalkerObject _target;
    private const string FireModelPath = "Skill/Fire01.bmd";
    private const string FireTexturePath = "Effect/Fire01.jpg";
    /// <summary>
    /// Stone model choices; a stone's Model field indexes both this array and _stoneRenderers,
    /// which has the same length.
    /// </summary>
    private static readonly string[] StonePaths = ["Skill/Stone01.bmd", "Skill/Stone02.bmd"];
    private const string SoundPath = "Sound/eMeteorite.wav";
    private const string ExplosionTexturePath = "Effect/Explotion01.jpg";
    private const string ExplosionSound = "Sound/eExplosion.wav";

    private SourceModelRenderer? _fireModel;
    private Texture2D? _fireTexture;
    /// <summary>
    /// Filled slot by slot in LoadEffectContent; an entry stays null when its model fails to load,
    /// and OnDraw then skips the stones that picked it.
    /// </summary>
    private SourceModelRenderer?[] _stoneRenderers = new SourceModelRenderer?[StonePaths.Length];
    private Texture2D? _explosionTexture;
    private bool _explosionLive;
    private Vector3 _explosionPosition;
    /// <summary>
    /// Counts down from 20 after a meteor impact and also selects the explosion atlas frame in
    /// OnDraw.
    /// </summary>
    private float _explosionLifeTime;
    /// <summary>
    /// Random per-tick value used only for the meteor when drawing the ball model, floored at 0.003
    /// in OnDraw.
    /// </summary>
    private float _ballBlendMeshLight;
    private const float ReleaseDelaySeconds = 0.56f;

    private bool _ballLive;
    private Vector3 _ballPosition;
    private Vector3 _ballAngle;
    /// <summary>
    /// Distance the ball moves per unit of tick factor, already rotated into world space in
    /// OnStart.
    /// </summary>
    private Vector3 _ballStep;
    private float _ballLifeTime;
    /// <summary>
    /// Animation time for the ball model, advanced by ModelVelocity per unit factor and pushed into
    /// the renderer in OnDraw, because the renderer's own AnimationSpeed is set to zero.
    /// </summary>
    private float _ballFrame;
    private float _ballScale;
    /// <summary>
    /// Shared animation time for all stone models; it advances only on ticks where at least one
    /// stone is live.
    /// </summary>
    private float _stoneFrame;
    private const float ModelVelocity = 0.3f;
    private readonly Stone[] _stones;
    private readonly Fire[] _fires;

    public FireBallEffect(WalkerObject caster, WalkerObject target, bool meteor = false)
        : base(caster, 5f, ReleaseDelaySeconds, 256)
    {
        _target = target;
        _meteor = meteor;
        _skillId = meteor ? 2 : 4;
        // The pool sizes cap how many stones (8) and fire sprites (96) can exist at once; any
        // spawn beyond that is dropped.
        _stones = new Stone[8];
        _fires = new Fire[96];
    }

    protected override async Task LoadEffectContent()
    {
        _fireTexture = await LoadTexture(FireTexturePath);
        _explosionTexture = await LoadTexture(ExplosionTexturePath);
        _fireModel = await LoadModel(FireModelPath, blendMesh: 1);
        if (_fireModel != null)
        {
            // Animation is stepped by hand through SetAnimationTime in OnDraw, so the renderer's
            // own playback is stopped.
            _fireModel.AnimationSpeed = 0f;
            _fireModel.UseNormalBlend();
        }
        // Each stone renderer lands at the same index as its path so that Stone.Model can pick it;
        // a failed load leaves a null slot.
        for (int i = 0; i < StonePaths.Length; i++)
        {
            SourceModelRenderer? renderer = await LoadModel(StonePaths[i]);
            if (renderer != null)
            {
                renderer.AnimationSpeed = 0f;
                renderer.UseNormalBlend();
                _stoneRenderers[i] = renderer;
            }
        }
    }

    protected override void OnStart()
    {
        Vector3 start = CasterPosition;
        // Heading toward a live target in degrees, falling back to the caster's yaw when the
        // target is gone.
        float angle = IsAlive(_target)
            ? SourceJointMath.CreateAngle2D(start, _target!.WorldPosition.Translation)
            : CasterYawDegrees;

        _ballLive = true;
        if (_meteor)
        {
            // A meteor needs a live target to fall on; without one the ball never starts and no
            // sound plays.
            if (!IsAlive(_target))
            {
                _ballLive = false;
                return;
            }
            // A 20-degree tilt about Y turns the straight-down step of 50 into a slanted fall, and
            // the start point sits 400 above the target and 130 to 161 units off along X.
            _ballAngle = new Vector3(0f, 20f, 0f);
            _ballStep = SourceJointMath.Rotate(new Vector3(0f, 0f, -50f), _ballAngle);
            _ballPosition = _target!.WorldPosition.Translation
                + new Vector3(130f + MuGame.Random.Next(32),
                    0f,
                    400f);
            _ballLifeTime = 40f;
            // Meteor scale ranges from 1.0 to 1.7; for example, Next(8) returning 3 gives (3 + 10)
            // * 0.1 = 1.3.
            _ballScale = (MuGame.Random.Next(8) + 10) * 0.1f;
        }
        else
        {
            _ballAngle = new Vector3(0f, 0f, angle);
            // The fireball moves 50 units per unit factor along local -Y turned by the heading,
            // starts 120 above the caster and lives 60 units of factor, with a scale of 0.8 to
            // 1.1.
            _ballStep = SourceJointMath.Rotate(new Vector3(0f, -50f, 0f), _ballAngle);
            _ballPosition = start + new Vector3(0f, 0f, 120f);
            _ballLifeTime = 60f;
            _ballScale = (MuGame.Random.Next(4) + 8) * 0.1f;
        }

        PlayUnmappedSound(_skillId, SoundPath);
    }

    protected override void OnTick(float factor)
    {
        if (_ballLive)
        {
            // Trail sprite size is 0.7 to 1.0, shrunk by 0.2 per unit of life below 5 and clamped
            // at zero; 0.9 with 2 life left becomes 0.9 - 3 * 0.2 = 0.3.
            float scale = (MuGame.Random.Next(4) + 7) * 0.1f;
            if (_ballLifeTime < 5f)
                scale = MathF.Max(0f, scale - (5f - _ballLifeTime) * 0.2f);

            if (_meteor)
            {
                // On the first tick the meteor is below the terrain, it is snapped to the ground
                // and bursts into up to six stones (fewer if the 8-slot pool is busy). It also
                // starts a 20-unit explosion 80 above the impact and ends the ball.
                float floorZ = TerrainHeight(_ballPosition);
                if (_ballPosition.Z < floorZ)
                {
                    _ballPosition.Z = floorZ;
                    for (int i = 0; i < 6; i++)
                        SpawnStone(_ballPosition, _ballAngle);
                    _explosionLive = true;
                    _explosionLifeTime = 20f;
                    _explosionPosition = _ballPosition + new Vector3(0f, 0f, 80f);
                    SoundController.Instance.PlayBuffer(ExplosionSound);
                    _ballLive = false;
                }
                else
                {
                    // While falling, the meteor gets a fresh random value from 0.4 to 0.7 for its
                    // draw each tick.
                    _ballBlendMeshLight = (MuGame.Random.Next(4) + 4) * 0.1f;
                }
            }

            // Checked again because a meteor impact just above may have ended the ball.
            if (_ballLive)
            {
                if (FpsCheck(1, factor))
                    SpawnFire(subType: 5, _ballPosition, _ballAngle, new Vector3(scale, scale * 0.1f, 0f));
                // Only the fireball reacts to its target, and only while the target is visible;
                // distance is measured in the ground plane, ignoring height.
                if (!_meteor && IsAlive(_target) && _target!.Visible)
                {
                    Vector3 targetPosition = _target.WorldPosition.Translation;
                    float dx = _ballPosition.X - targetPosition.X;
                    float dy = _ballPosition.Y - targetPosition.Y;
                    if (MathF.Sqrt(dx * dx + dy * dy) <= 100f)
                    {
                        // Cutting life to 1 makes the ball end soon: with a factor of 1, the
                        // decrement below ends it on this same tick, after up to two stones spawn.
                        _ballLifeTime = 1f;
                        for (int i = 0; i < 2; i++)
                            if (FpsCheck(1, factor)) SpawnStone(_ballPosition, _ballAngle);
                    }
                }

                _ballFrame += ModelVelocity * factor;
                _ballPosition += _ballStep * factor;
                _ballLifeTime -= factor;
                if (_ballLifeTime <= 0f) _ballLive = false;
            }
        }

        if (_explosionLive)
        {
            _explosionLifeTime -= factor;
            if (_explosionLifeTime <= 0f) _explosionLive = false;
        }

        // Stones fly along Direction, which decays by 10% each tick regardless of factor, while
        // Gravity acts as a vertical speed that drops by 3 per unit factor.
        bool anyStone = false;
        for (int i = 0; i < _stones.Length; i++)
        {
            ref Stone stone = ref _stones[i];
            if (!stone.Live) continue;
            anyStone = true;
            stone.Position += stone.Direction * factor;
            stone.Direction *= 0.9f;
            stone.Position.Z += stone.Gravity * factor;
            stone.Gravity -= 3f * factor;
            float floor = TerrainHeight(stone.Position);
            // Hitting the ground snaps the stone to it and bounces it with half its vertical speed
            // reversed, so a Gravity of -12 becomes 6. A ground hit also costs 4 extra life per
            // unit factor and spins the stone four times faster than in the air.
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

            // Both FpsCheck calls must pass before a stone sheds a fire of subtype 1, 2 or 3.
            if (FpsCheck(10, factor) && FpsCheck(1, factor))
                SpawnFire(1 + MuGame.Random.Next(3), stone.Position, stone.Angle, Vector3.One);
            stone.LifeTime -= factor;
            if (stone.LifeTime <= 0f) stone.Live = false;
        }
        if (anyStone) _stoneFrame += ModelVelocity * factor;

        MoveFires(factor);
    }

    /// <summary>
    /// Claims the first free stone slot and returns; when all 8 are live, no stone is created.
    /// </summary>
    private void SpawnStone(Vector3 position, Vector3 angle)
    {
        for (int i = 0; i < _stones.Length; i++)
        {
            ref Stone stone = ref _stones[i];
            if (stone.Live) continue;
            stone.Live = true;
            stone.Model = MuGame.Random.Next(StonePaths.Length);
            stone.Position = position;
            stone.Angle = angle;
            // Life runs from 32 to 47 and scale from 0.8 to 1.1.
            stone.LifeTime = MuGame.Random.Next(16) + 32;
            stone.Scale = (MuGame.Random.Next(4) + 8) * 0.1f;
            // A random yaw replaces the caller's Z angle so each stone flies off its own way, with
            // a horizontal speed of 6.4 to 31.9 and an upward Gravity of 8 to 23.
            stone.Angle.Z = MuGame.Random.Next(360);
            stone.Direction = SourceJointMath.Rotate(
                new Vector3(0f, (MuGame.Random.Next(256) + 64) * 0.1f, 0f), stone.Angle);
            stone.Gravity = MuGame.Random.Next(16) + 8;
            return;
        }
    }

    /// <summary>
    /// Takes the first free fire slot, or drops the spawn when all 96 are live.
    /// </summary>
    private void SpawnFire(int subType, Vector3 position, Vector3 angle, Vector3 light)
    {
        for (int i = 0; i < _fires.Length; i++)
        {
            ref Fire fire = ref _fires[i];
            if (fire.Live) continue;
            // Resetting to default clears Gravity and every other field left over from the slot's
            // previous use.
            fire = default;
            fire.Live = true;
            fire.SubType = subType;
            fire.Position = position;
            fire.Angle = angle;
            fire.Light = light;
            fire.LifeTime = 24f;
            fire.Rotation = MuGame.Random.Next(360);
            // Subtype 1 is a small ember of scale 0.10 to 0.13 and subtype 5 a large trail flame
            // of 1.28 to 1.91, both drifting 3.2 to 4.7 along local -Y. Other subtypes keep scale
            // 1 and drift from -1.5 to 1.6 in either direction.
            switch (subType)
            {
                case 1:
                    fire.Velocity = new Vector3(0f, -(MuGame.Random.Next(16) + 32) * 0.1f, 0f);
                    fire.Scale = (MuGame.Random.Next(4) + 10) * 0.01f;
                    break;
                case 5:
                    fire.Velocity = new Vector3(0f, -(MuGame.Random.Next(16) + 32) * 0.1f, 0f);
                    fire.Scale = (MuGame.Random.Next(64) + 128) * 0.01f;
                    break;
                default:
                    fire.Velocity = new Vector3(0f, -(MuGame.Random.Next(32) - 16) * 0.1f, 0f);
                    fire.Scale = 1f;
                    break;
            }
            return;
        }
    }

    /// <summary>
    /// Ages fires and moves each along its Velocity turned by its own Angle; Gravity grows by 0.004
    /// per unit factor and lifts the fire by ten times its value.
    /// </summary>
    private void MoveFires(float factor)
    {
        for (int i = 0; i < _fires.Length; i++)
        {
            ref Fire fire = ref _fires[i];
            if (!fire.Live) continue;
            fire.LifeTime -= factor;
            if (fire.LifeTime <= 0f)
            {
                fire.Live = false;
                continue;
            }
            fire.Position += SourceJointMath.Rotate(fire.Velocity, fire.Angle) * factor;
            fire.Gravity += 0.004f * factor;
            // Subtype 5 shrinks by 0.04 and turns 5 degrees per unit factor, so a flame born at
            // 1.28 is still 1.28 - 24 * 0.04 = 0.32 when its 24 life runs out. Other subtypes grow
            // by Gravity and slow by 2% per tick.
            if (fire.SubType == 5)
            {
                fire.Scale -= 0.04f * factor;
                fire.Rotation += 5f * factor;
            }
            else
            {
                fire.Scale += fire.Gravity * factor;
                fire.Velocity *= 0.98f;
            }
            fire.Position.Z += fire.Gravity * 10f * factor;
        }
    }

    /// <summary>
    /// A walker counts as alive while it is non-null, not disposed and still attached to a world.
    /// </summary>
    private static bool IsAlive(WalkerObject? walker) =>
        walker != null && walker.Status != Models.GameControlStatus.Disposed && walker.World != null;

    /// <summary>
    /// True while the ball, the explosion or any pooled stone or fire is still live.
    /// </summary>
    protected override bool HasActiveContent()
    {
        if (_ballLive || _explosionLive) return true;
        foreach (Stone stone in _stones) if (stone.Live) return true;
        foreach (Fire fire in _fires) if (fire.Live) return true;
        return false;
    }

    protected override void OnDraw()
    {
        TerrainControl? terrain = World?.Terrain;
        // Only the Y and Z angles are turned into radians for the ball model; its X angle is
        // passed as zero.
        if (_ballLive && _fireModel != null)
        {
            _fireModel.SetAnimationTime(_ballFrame);
            _fireModel.Update(LastGameTime);
            Vector3 light = terrain?.EvaluateTerrainLight(_ballPosition.X, _ballPosition.Y) ?? Vector3.One;
            Vector3 rotation = new(0f, MathHelper.ToRadians(_ballAngle.Y), MathHelper.ToRadians(_ballAngle.Z));
            // The final argument is the meteor's random value floored at 0.003, or a fixed 0.003
            // for the fireball.
            _fireModel.DrawInstance(_ballPosition, rotation, _ballScale, light,
                _meteor ? MathF.Max(_ballBlendMeshLight, 0.003f) : 0.003f);
        }

        // Stones are drawn per renderer so each model's animation time is set and updated once,
        // and only when at least one live stone uses that model.
        for (int model = 0; model < _stoneRenderers.Length; model++)
        {
            SourceModelRenderer? renderer = _stoneRenderers[model];
            if (renderer == null) continue;
            bool animated = false;
            for (int i = 0; i < _stones.Length; i++)
            {
                ref Stone stone = ref _stones[i];
                if (!stone.Live || stone.Model != model) continue;
                if (!animated)
                {
                    renderer.SetAnimationTime(_stoneFrame);
                    renderer.Update(LastGameTime);
                    animated = true;
                }
                Vector3 light = terrain?.EvaluateTerrainLight(stone.Position.X, stone.Position.Y) ?? Vector3.One;
                renderer.DrawInstance(stone.Position,
                    new Vector3(MathHelper.ToRadians(stone.Angle.X), MathHelper.ToRadians(stone.Angle.Y), MathHelper.ToRadians(stone.Angle.Z)),
                    stone.Scale, light);
            }
        }

        if (_explosionLive && _explosionTexture != null &&
            Batch.Begin(_explosionTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            // The explosion texture is a 4 by 4 atlas stepped every 2 life units. With 13 life
            // left, frame 3 samples u 0.755, v 0.005; with 11 left, frame 4 moves to the next row
            // at u 0.005, v 0.255. The 0.005 inset and 0.24 size keep sampling inside each 0.25
            // cell.
            int frame = (int)((20f - _explosionLifeTime) / 2f);
            Batch.AddSpriteRegion(_explosionPosition, _explosionTexture.Width, _explosionTexture.Height, Vector3.One, 0f,
                (frame % 4) * 0.25f + 0.005f, (frame / 4) * 0.25f + 0.005f, 0.24f, 0.24f);
            Batch.End();
        }

        if (_fireTexture != null &&
            Batch.Begin(_fireTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            foreach (Fire fire in _fires)
            {
                if (!fire.Live) continue;
                // The fire texture is a strip of four frames across, so the sprite width is a
                // quarter of the texture and the frame runs 0 to 3 over the 24 life. At life 23.5
                // the negative quotient truncates to 0, and with 5 left (23 - 5) / 6 = 3.
                int frame = (int)((23f - fire.LifeTime) / 6f);
                // Trail flames use their spinning Rotation; the other fires use their Angle.X.
                float rotation = fire.SubType == 5 ? fire.Rotation : fire.Angle.X;
                Batch.AddSpriteRegion(fire.Position, _fireTexture.Width * fire.Scale * 0.25f,
                    _fireTexture.Height * fire.Scale, fire.Light, rotation, (frame % 4) * 0.25f, 0f, 0.25f, 1f);
            }
            Batch.End();
        }
    }

    /// <summary>
    /// Releases the fire model and both stone renderers.
    /// </summary>
    protected override void DisposeEffect()
    {
        _fireModel?.Dispose();
        _stoneRenderers[0]?.Dispose();
        _stoneRenderers[1]?.Dispose();
    }

    /// <summary>
    /// One pooled fire sprite; Gravity is an upward speed that grows over its life.
    /// </summary>
    private struct Fire
    {
        public bool Live;
        public int SubType;
        public Vector3 Position;
        public Vector3 Angle;
        public Vector3 Velocity;
        public Vector3 Light;
        public float Scale;
        public float Gravity;
        public float Rotation;
        public float LifeTime;
    }

    /// <summary>
    /// One pooled stone; Model indexes StonePaths and _stoneRenderers, Gravity is its vertical
    /// speed, and Angle is in degrees.
    /// </summary>
    private struct Stone
    {
        public bool Live;
        public int Model;
        public Vector3 Position;
        public Vector3 Angle;
        public Vector3 Direction;
        public float Scale;
        public float Gravity;
        public float LifeTime;
    }
}
