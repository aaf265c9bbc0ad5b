/*
 * Drives the Twisting Slash visual. After content loads, an emitter spawns up to 16 wheel slots
 * that orbit the caster, and each wheel trails smoke particles plus spark joints and sparks from a
 * shared pool. OnStart captures the caster position and yaw and sets a five-unit emitter life.
 * OnTick spends that life spawning wheels, moves live wheels around the caster's current position,
 * and advances the spark pool and smokes. OnDraw renders spark joints, then a copy of the caster's
 * weapon per wheel when one loaded, then additive flares, smoke and sparks. All state lives in
 * fixed arrays whose free slots are reused, and HasActiveContent stays true until every pool is
 * empty.
 */
using System.Numerics;
using Client.Data.ATT;
using Client.Main.Content;
using Client.Main.Controls;
using Client.Main.Graphics;
using Client.Main.Objects.Effects.Joints;
using Client.Main.Objects.Player;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Vector3 = Microsoft.Xna.Framework.Vector3;

namespace Client.Main.Objects.Effects;

/// <summary>
/// Twisting Slash skill effect (skill id 41).
/// </summary>
internal sealed class TwistingSlashEffect : SourceSkillEffectBase
{
    private const string SmokeTexturePath = "Effect/smoke01.jpg";
    private const string LightTexturePath = "Effect/flare01.jpg";
    private const string SoundPath = "Sound/sKnightSkill4.wav";
    private const int SkillId = 41;
    /// <summary>
    /// 560 ms expressed in seconds, passed to the base constructor as its second argument.
    /// </summary>
    private const float ReleaseDelaySeconds = 560f / 1000f;
    /// <summary>
    /// Capacities of the fixed slot arrays; once every slot is live, further spawns are dropped.
    /// </summary>
    private const int MaxWheels = 16;
    private const int MaxSparkJoints = 384;
    private const int MaxSparks = 256;
    private const int MaxSmokes = 128;
    private const int GroupSpear = 3;

    private static readonly Vector3 LightSpriteLight = new(1f, 0.8f, 0.6f);

    private Texture2D? _sparkJointTexture;
    private Texture2D? _sparkTexture;
    private Texture2D? _smokeTexture;
    private Texture2D? _lightTexture;
    private SourceModelRenderer? _weapon;
    private readonly Wheel[] _wheels = new Wheel[MaxWheels];
    private readonly SourceSparkPool _sparkPool = new(MaxSparkJoints, MaxSparks);
    private readonly Particle[] _smokes = new Particle[MaxSmokes];
    private Vector3 _emitterPosition;
    private Vector3 _emitterAngle;
    private float _emitterLifeTime;
    /// <summary>
    /// Orbit distance of each wheel from the caster; raised to 180 for spear weapons during
    /// loading.
    /// </summary>
    private float _wheelRadius = 150f;

    public TwistingSlashEffect(WalkerObject caster)
        : base(caster, 5f, ReleaseDelaySeconds, 2048)
    {
    }

    protected override async Task LoadEffectContent()
    {
        _sparkJointTexture = await LoadTexture("Effect/Spark01.jpg");
        _sparkTexture = await LoadTexture("Effect/Spark02.jpg");
        _smokeTexture = await LoadTexture(SmokeTexturePath);
        _lightTexture = await LoadTexture(LightTexturePath);

        // Only a player whose first weapon has a model gets a weapon copy and the spear radius;
        // other casters keep the 150 radius and draw no weapon meshes.
        if (Caster is PlayerObject { Weapon1: { Model: not null } weapon } player)
        {
            var renderer = new SourceModelRenderer(weapon.Model!)
            {
                ItemLevel = weapon.ItemLevel,
                MaterialItemGroup = weapon.MaterialItemGroup,
                MaterialItemIndex = weapon.MaterialItemIndex,
            };

            // The renderer is kept only if it loads into the world; on failure OnDraw skips the
            // weapon pass, but flares, smoke and sparks still draw.
            if (await renderer.LoadInto(World))
            {
                _weapon = renderer;
            }

            // Checked even when loading failed, so a spear still widens the orbit.
            if (weapon.MaterialItemGroup == GroupSpear)
            {
                _wheelRadius = 180f;
            }
        }
    }

    protected override void OnStart()
    {
        // Wheels copy this position and angle when spawned; only the yaw is set, so every wheel
        // starts with zero X and Y angles.
        _emitterPosition = CasterPosition;
        _emitterAngle = new Vector3(0f, 0f, CasterYawDegrees);
        _emitterLifeTime = 5f;
        PlayUnmappedSound(SkillId, SoundPath);
    }

    protected override void OnTick(float factor)
    {
        if (_emitterLifeTime > 0f)
        {
            if (FpsCheck(1, factor))
            {
                // Later wheels fade. The truncated value of 4 minus the remaining life is 0 while
                // life is in (3,4], giving alpha 1. It becomes 1, 2 and 3 as life falls through
                // (2,3], (1,2] and (0,1], giving alpha 0.6, 0.5 and 0.4. With life above 4 the
                // value is negative, so alpha is 1.
                SpawnWheel((int)(4f - _emitterLifeTime));
            }

            _emitterLifeTime -= factor;
        }

        // Read once per tick so every wheel orbits where the caster is now, not where the skill
        // began.
        var ownerPosition = CasterPosition;
        for (var index = 0; index < MaxWheels; index++)
        {
            ref var wheel = ref _wheels[index];
            if (!wheel.Live)
            {
                continue;
            }

            // Offsets the wheel by the orbit radius along minus Y, rotated by its angle; lowering
            // the Z angle by 18 per unit of factor then walks it around the caster.
            wheel.Position = ownerPosition + SourceJointMath.Rotate(new Vector3(0f, -_wheelRadius, 0f), wheel.Angle);
            wheel.Angle.Z -= 18f * factor;

            if (FpsCheck(1, factor) && FpsCheck(1, factor))
            {
                SpawnSmoke(wheel.Position, wheel.Angle);
            }

            for (var spark = 0; spark < 4; spark++)
            {
                if (!FpsCheck(1, factor))
                {
                    continue;
                }

                // X runs from -30 to 29 around the wheel's X angle, and Z from 90 to 119 past its
                // Z angle.
                var velocity = new Vector3(
                    MuGame.Random.Next(60) + 60 - 90 + wheel.Angle.X,
                    wheel.Angle.Y,
                    MuGame.Random.Next(30) + 90 + wheel.Angle.Z);
                // The spawn point is jittered by -10 to 9 on X and Y at the wheel's height.
                var spawnPosition = new Vector3(
                    wheel.Position.X + MuGame.Random.Next(20) - 10f,
                    wheel.Position.Y + MuGame.Random.Next(20) - 10f,
                    wheel.Position.Z);

                if (FpsCheck(1, factor))
                {
                    _sparkPool.SpawnJoint(spawnPosition, velocity, 0);
                }

                if (FpsCheck(4, factor) && FpsCheck(1, factor))
                {
                    _sparkPool.SpawnSpark(spawnPosition, velocity, 0, 0f);
                }
            }

            // Wheels last 25 units of factor from spawn; the slot is freed for reuse once that
            // reaches zero.
            wheel.LifeTime -= factor;
            if (wheel.LifeTime <= 0f)
            {
                wheel.Live = false;
            }
        }

        // Sparks get the terrain when a world exists, or null otherwise.
        _sparkPool.Move(factor, World?.Terrain);
        MoveSmokes(factor);
    }

    private void SpawnWheel(int subType)
    {
        // Takes the first free slot; when all 16 are live, no wheel is spawned.
        for (var index = 0; index < MaxWheels; index++)
        {
            ref var wheel = ref _wheels[index];
            if (wheel.Live)
            {
                continue;
            }

            wheel.Live = true;
            // Position is overwritten on the next tick with the orbit point around the caster.
            wheel.Position = _emitterPosition;
            wheel.Angle = _emitterAngle;
            wheel.Direction2 = 0f;
            wheel.LifeTime = 25f;
            wheel.Alpha = subType switch
            {
                1 => 0.6f,
                2 => 0.5f,
                3 => 0.4f,
                4 => 0.3f,
                _ => 1f,
            };
            return;
        }
    }

    private void SpawnSmoke(Vector3 position, Vector3 angle)
    {
        for (var index = 0; index < MaxSmokes; index++)
        {
            ref var particle = ref _smokes[index];
            if (particle.Live)
            {
                continue;
            }

            particle.Live = true;
            particle.Position = position;
            particle.LifeTime = 10f;
            // The starting scale runs from 0.80 to 1.11.
            particle.Scale = (MuGame.Random.Next(32) + 80) * 0.01f;
            // X tilt is random from -45 to 44 and Z from 0 to 359, while the wheel's Y angle is
            // kept.
            particle.Angle = new Vector3(MuGame.Random.Next(90) - 45f, angle.Y, MuGame.Random.Next(360));
            // Points along minus Y at 40 to 47 before rotation by the angle.
            particle.Velocity = new Vector3(0f, -(MuGame.Random.Next(8) + 40f), 0f);
            particle.Light = Vector3.One;
            return;
        }
    }

    private void MoveSmokes(float factor)
    {
        for (var index = 0; index < MaxSmokes; index++)
        {
            ref var particle = ref _smokes[index];
            if (!particle.Live)
            {
                continue;
            }

            // The life is decremented before moving, so a smoke whose life runs out is freed
            // without a last move.
            particle.LifeTime -= factor;
            if (particle.LifeTime <= 0f)
            {
                particle.Live = false;
                continue;
            }

            particle.Position += SourceJointMath.Rotate(particle.Velocity, particle.Angle) * factor;
            // Fade exceeds 1 early in the 10-unit life. At life 4 the light is (0.4, 0.4, 0.5), so
            // it is tinted toward blue and dims to zero.
            var fade = particle.LifeTime / 8f;
            particle.Light = new Vector3(fade * 0.8f, fade * 0.8f, fade);
            // Velocity shrinks to 40 percent each tick regardless of factor, so after three ticks
            // it is 6.4 percent of the start and drift nearly stops while the scale keeps growing.
            particle.Velocity *= 0.4f;
            particle.Scale += factor * 0.1f;
        }
    }

    protected override bool HasActiveContent()
    {
        // A still-spawning emitter counts as active even if every pool is momentarily empty.
        if (_emitterLifeTime > 0f)
        {
            return true;
        }

        for (var index = 0; index < MaxWheels; index++)
        {
            if (_wheels[index].Live)
            {
                return true;
            }
        }

        if (_sparkPool.HasLive)
        {
            return true;
        }

        for (var index = 0; index < MaxSmokes; index++)
        {
            if (_smokes[index].Live)
            {
                return true;
            }
        }

        return false;
    }

    protected override void OnDraw()
    {
        var frameFactor = SourceJointMath.FrameFactor;
        // Draw order is spark joints, weapon copies, flares, smoke, then sparks, each in its own
        // batch.
        _sparkPool.DrawJoints(Batch, _sparkJointTexture);

        if (_weapon is not null)
        {
            for (var index = 0; index < MaxWheels; index++)
            {
                ref var wheel = ref _wheels[index];
                if (!wheel.Live)
                {
                    continue;
                }

                // Spin advances here in the draw pass by 30 per frame factor, so it tracks draw
                // calls rather than ticks and adds on top of the orbit angle.
                wheel.Direction2 -= 30f * frameFactor;
                // Angles are stored in degrees and converted to radians; the Y rotation is fixed
                // at 90.
                var rotation = new Vector3(
                    MathHelper.ToRadians(wheel.Angle.X),
                    MathHelper.ToRadians(90f),
                    MathHelper.ToRadians(wheel.Angle.Z + wheel.Direction2));
                // Drawn 100 above the orbit point.
                var drawPosition = wheel.Position + new Vector3(0, 0, 100f);
                // Terrain light is added to one, so the weapon is never below full light; without
                // a world or terrain the light is exactly one.
                var light = (World?.Terrain?.EvaluateTerrainLight(drawPosition.X, drawPosition.Y) ?? Vector3.Zero) + Vector3.One;
                _weapon.DrawInstance(drawPosition, rotation, 1f, light, 1f, wheel.Alpha);
            }
        }

        // If Begin fails, the flares are skipped for this frame.
        if (Batch.Begin(_lightTexture!, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            for (var index = 0; index < MaxWheels; index++)
            {
                ref var wheel = ref _wheels[index];
                if (wheel.Live)
                {
                    Batch.AddSprite(wheel.Position + new Vector3(0f, 0f, 20f), 2f, LightSpriteLight, 0f);
                }
            }

            Batch.End();
        }

        DrawParticles(_smokeTexture!, _smokes);
        _sparkPool.DrawSparks(Batch, _sparkTexture);
    }

    /// <summary>
    /// Shared additive sprite pass for a particle array; draws nothing when Begin returns false.
    /// </summary>
    private void DrawParticles(Texture2D texture, Particle[] particles)
    {
        if (!Batch.Begin(texture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            return;
        }

        for (var index = 0; index < particles.Length; index++)
        {
            ref var particle = ref particles[index];
            if (!particle.Live)
            {
                continue;
            }

            Batch.AddSprite(particle.Position, particle.Scale, particle.Light, 0f);
        }

        Batch.End();
    }

    protected override void DisposeEffect()
    {
        // Only the weapon renderer is owned here; it is null when loading failed or the caster had
        // no weapon model.
        _weapon?.Dispose();
    }

    /// <summary>
    /// Smoke slot; Angle rotates Velocity in MoveSmokes, and LifeTime counts down in factor units.
    /// </summary>
    private struct Particle
    {
        public bool Live;
        public Vector3 Position;
        public Vector3 Angle;
        public Vector3 Velocity;
        public Vector3 Light;
        public float Scale;
        public float Gravity;
        public float LifeTime;
    }

    /// <summary>
    /// Orbiting weapon slot; Angle is in degrees, Direction2 is the draw-pass spin offset and Alpha
    /// is fixed at spawn.
    /// </summary>
    private struct Wheel
    {
        public bool Live;
        public Vector3 Position;
        public Vector3 Angle;
        public float Alpha;
        public float Direction2;
        public float LifeTime;
    }
}
