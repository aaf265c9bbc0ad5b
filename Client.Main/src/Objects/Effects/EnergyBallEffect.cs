/*
 * Launches a glowing ball from above the caster, heading toward a live target or along the
 * caster's facing, with a trail of energy sprites and sparks behind it. When the ball comes close
 * to a visible target it bursts into sparks that scatter in random directions. OnStart fixes the
 * ball's heading and per-tick step. Each OnTick moves the ball, spawns particles at its current
 * position into fixed-size pools, and ages the live ones. OnDraw renders whatever is still live in
 * those pools.
 */
using System;
using Client.Main.Graphics;
using Client.Main.Models;
using Client.Main.Objects.Effects.Joints;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Client.Main.Objects.Effects;

internal sealed class EnergyBallEffect : SourceSkillEffectBase
{
    private const string EnergyTexturePath = "Effect/Thunder01.jpg";
    private const string SparkTexturePath = "Effect/Spark03.jpg";
    private const string SoundPath = "Sound/sMagic.wav";
    private const int SkillId = 17;
    private const float ReleaseDelaySeconds = 0.56f;

    private readonly WalkerObject _target;
    private Texture2D _energyTexture;
    private Texture2D _sparkTexture;
    private bool _ballLive;
    private Vector3 _ballPosition;
    private Vector3 _ballAngle;
    private Vector3 _ballStep;
    private float _ballLifeTime;
    /// <summary>
    /// Both pools have a fixed size; when every slot is live, a spawn request is silently dropped.
    /// </summary>
    private readonly Particle[] _energies = new Particle[16];
    private readonly Particle[] _sparks = new Particle[32];

    public EnergyBallEffect(WalkerObject caster, WalkerObject target)
        : base(caster, 5f, ReleaseDelaySeconds, 128)
    {
        _target = target;
    }

    protected override async System.Threading.Tasks.Task LoadEffectContent()
    {
        _energyTexture = await LoadTexture(EnergyTexturePath);
        _sparkTexture = await LoadTexture(SparkTexturePath);
    }

    protected override void OnStart()
    {
        Vector3 casterPosition = CasterPosition;
        // If the target is gone, the ball flies along the caster's current yaw instead.
        float angle = IsAlive(_target)
            ? SourceJointMath.CreateAngle2D(casterPosition, _target.WorldPosition.Translation)
            : CasterYawDegrees;

        _ballLive = true;
        _ballAngle = new Vector3(0f, 0f, angle);
        // The step is 60 units along negative Y, rotated by the heading about Z. Over its 20-unit
        // lifetime the ball travels about 1200 units unless a hit cuts that short.
        _ballStep = SourceJointMath.Rotate(new Vector3(0f, -60f, 0f), _ballAngle);
        // The ball starts 100 units above the caster along Z.
        _ballPosition = casterPosition + new Vector3(0f, 0f, 100f);
        _ballLifeTime = 20f;

        PlayUnmappedSound(SkillId, SoundPath);
    }

    protected override void OnTick(float factor)
    {
        if (_ballLive)
        {
            // Brightness follows the remaining lifetime, so it fades from 4 at launch (20 × 0.2)
            // to 1 when 5 units remain.
            float scale = _ballLifeTime * 0.2f;
            var light = new Vector3(scale);

            if (FpsCheck(1, factor))
            {
                SpawnEnergy(light);
            }

            if (FpsCheck(1, factor))
            {
                SpawnSpark(subType: 0, light, scale: 4f);
            }

            if (IsAlive(_target) && _target.Visible)
            {
                Vector3 targetPosition = _target.WorldPosition.Translation;
                float dx = _ballPosition.X - targetPosition.X;
                float dy = _ballPosition.Y - targetPosition.Y;
                // Only horizontal distance counts; height is ignored. While the ball is within 100
                // units, its lifetime is reset to 1 on every tick. With a factor of 1 it dies on
                // the next decrement.
                if (MathF.Sqrt((dx * dx) + (dy * dy)) <= 100f)
                {
                    _ballLifeTime = 1f;
                    if (FpsCheck(1, factor))
                    {
                        SpawnSpark(subType: 1, Vector3.One, scale: 6f);
                    }
                }
            }

            // Movement comes after spawning, so new particles appear at the ball's position before
            // this tick's move.
            _ballPosition += _ballStep * factor;
            _ballLifeTime -= factor;
            if (_ballLifeTime <= 0f)
            {
                _ballLive = false;
            }
        }

        for (int i = 0; i < _energies.Length; i++)
        {
            ref Particle energy = ref _energies[i];
            if (!energy.Live)
            {
                continue;
            }

            energy.LifeTime -= factor;
            if (energy.LifeTime <= 0f)
            {
                energy.Live = false;
                continue;
            }

            // Energy sprites spin by 20 per unit of factor; they never move from where they were
            // spawned.
            energy.Rotation += 20f * factor;
        }

        for (int i = 0; i < _sparks.Length; i++)
        {
            ref Particle spark = ref _sparks[i];
            if (!spark.Live)
            {
                continue;
            }

            spark.LifeTime -= factor;
            if (spark.LifeTime <= 0f)
            {
                spark.Live = false;
                continue;
            }

            // Trail sparks keep the zero Velocity left by the reset at spawn, so they stay in
            // place; only burst sparks move.
            spark.Position += SourceJointMath.Rotate(spark.Velocity, spark.Angle) * factor;
            // Burst sparks shrink 2 per unit and trail sparks 0.5 per unit. Either way the 2-unit
            // lifetime ends first (6 − 4 = 2 and 4 − 1 = 3), so the 0.2 floor is not reached from
            // these spawn scales.
            spark.Scale -= factor * (spark.SubType == 1 ? 2f : 0.5f);
            if (spark.Scale < 0.2f)
            {
                spark.Live = false;
            }
        }
    }

    private void SpawnEnergy(Vector3 light)
    {
        for (int i = 0; i < _energies.Length; i++)
        {
            ref Particle energy = ref _energies[i];
            if (!energy.Live)
            {
                // The slot is reset to default so no Angle or Velocity from a previous occupant
                // carries over; only the first free slot is filled.
                energy = default;
                energy.Live = true;
                energy.Position = _ballPosition;
                energy.Light = light;
                // Next(8) gives 0 to 7, so the scale ranges from 0.6 to 1.3.
                energy.Scale = (MuGame.Random.Next(8) + 6) * 0.1f;
                energy.Rotation = MuGame.Random.Next(360);
                energy.LifeTime = 2f;
                return;
            }
        }
    }

    private void SpawnSpark(int subType, Vector3 light, float scale)
    {
        for (int i = 0; i < _sparks.Length; i++)
        {
            ref Particle spark = ref _sparks[i];
            if (!spark.Live)
            {
                spark = default;
                spark.Live = true;
                spark.SubType = subType;
                spark.Position = _ballPosition;
                spark.Light = light;
                spark.Scale = scale;
                spark.LifeTime = 2f;
                spark.Angle = _ballAngle;
                if (subType == 1)
                {
                    // Burst sparks get a random angle of 0 to 359 on each axis, and their velocity
                    // is rotated by that angle, so they scatter in all directions.
                    spark.Angle = new Vector3(MuGame.Random.Next(360), MuGame.Random.Next(360), MuGame.Random.Next(360));
                    spark.Velocity = SourceJointMath.Rotate(new Vector3(0f, -50f, 0f), spark.Angle);
                }

                return;
            }
        }
    }

    /// <summary>
    /// A walker counts as alive only when it exists, is not disposed and still belongs to a world.
    /// </summary>
    private static bool IsAlive(WalkerObject walker)
        => walker != null && walker.Status != GameControlStatus.Disposed && walker.World != null;

    /// <summary>
    /// The effect stays active until the ball and every pooled particle have died out.
    /// </summary>
    protected override bool HasActiveContent()
    {
        if (_ballLive)
        {
            return true;
        }

        for (int i = 0; i < _energies.Length; i++)
        {
            if (_energies[i].Live)
            {
                return true;
            }
        }

        for (int i = 0; i < _sparks.Length; i++)
        {
            if (_sparks[i].Live)
            {
                return true;
            }
        }

        return false;
    }

    protected override void OnDraw()
    {
        // End is called only when Begin succeeded, so a failed Begin skips that whole layer.
        if (Batch.Begin(_energyTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            for (int i = 0; i < _energies.Length; i++)
            {
                ref Particle energy = ref _energies[i];
                if (energy.Live)
                {
                    Batch.AddSprite(energy.Position, energy.Scale, energy.Light, energy.Rotation);
                }
            }

            Batch.End();
        }

        if (Batch.Begin(_sparkTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            for (int i = 0; i < _sparks.Length; i++)
            {
                ref Particle spark = ref _sparks[i];
                if (spark.Live)
                {
                    // Sparks are drawn without rotation; only energy sprites pass their spin.
                    Batch.AddSprite(spark.Position, spark.Scale, spark.Light, 0f);
                }
            }

            Batch.End();
        }
    }

    /// <summary>
    /// One particle layout serves both pools; SubType, Angle and Velocity are used only by sparks.
    /// </summary>
    private struct Particle
    {
        public bool Live;
        public int SubType;
        public Vector3 Position;
        public Vector3 Angle;
        public Vector3 Velocity;
        public Vector3 Light;
        public float Scale;
        public float Rotation;
        public float LifeTime;
    }
}
