/*
 * Launches six homing energy streaks from the weapon bone and turns each into a burst when it
 * arrives. OnStart sets a fallback destination 500 units ahead and launches the streaks on a
 * fanned, upward-tilted heading. Each OnTick refreshes the destination from the target while it is
 * still present, steers and advances every live streak, and explodes a streak when it comes within
 * 60 units or its 40-tick life runs out. Explode shares one ground-circle timer and a one-time
 * sound across all streaks, so the circle restarts with each burst and the sound plays only for
 * the first. The effect ends once streaks, bursts, circle and sparks are all finished.
 */
using System;
using System.Threading.Tasks;
using Client.Main.Graphics;
using Client.Main.Objects.Effects.Joints;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Client.Main.Objects.Effects;

/// <summary>
/// Chaotic Diseier (skill 238): six streaks of chaotic dark-red energy leave the caster's weapon
/// in a wide fan, curve onto the target (or a point ahead of the caster when there is none) and
/// burst there in dark flares and sparks over a darkened ground circle.
/// </summary>
internal sealed class ChaoticDiseierEffect : SourceSkillEffectBase
{
    private const string EnergyTexturePath = "Effect/JointEnergy01.jpg";
    private const string BurstTexturePath = "Effect/flareRed.jpg";
    private const string CircleTexturePath = "Effect/Magic_Ground1.jpg";
    private const string SoundPath = "Sound/eExplosion.wav";
    private const int SkillId = 238;
    private const int WeaponBone = 33;
    private const int StreakCount = 6;
    /// <summary>
    /// This is the distance of the fallback destination ahead of the caster, used when there is no
    /// target.
    /// </summary>
    private const float Reach = 500f;
    /// <summary>
    /// Each burst lasts 16 ticks, and its size and light are derived from the fraction of that time
    /// left.
    /// </summary>
    private const float BurstFrames = 16f;
    private static readonly Vector3 ChaosLight = new(1f, 0.25f, 0.45f);

    private readonly WalkerObject? _target;
    private readonly Streak[] _streaks = new Streak[StreakCount];
    private readonly Burst[] _bursts = new Burst[StreakCount];
    private readonly SourceSparkPool _sparks = new(0, 96);
    private Texture2D _energyTexture = null!;
    private Texture2D _burstTexture = null!;
    private Texture2D _circleTexture = null!;
    private Texture2D _sparkTexture = null!;
    /// <summary>
    /// This field caches the destination, so if the target is disposed or leaves the world, the
    /// streaks keep heading for the last known point.
    /// </summary>
    private Vector3 _destination;
    private float _circleLife;
    private bool _soundPlayed;

    public ChaoticDiseierEffect(WalkerObject caster, WalkerObject? target)
        : base(caster, 4f, 0.4f, 1024)
    {
        _target = target;
    }

    protected override async Task LoadEffectContent()
    {
        _energyTexture = await LoadTexture(EnergyTexturePath);
        _burstTexture = await LoadTexture(BurstTexturePath);
        _circleTexture = await LoadTexture(CircleTexturePath);
        _sparkTexture = await LoadTexture(SourceSparkPool.ParticleTexturePath);
    }

    /// <summary>
    /// Refreshes the cached destination to 80 units above the target only while the target is still
    /// usable, then returns the cached value.
    /// </summary>
    private Vector3 Destination()
    {
        if (_target != null && _target.Status != GameControlStatus.Disposed && _target.World != null)
        {
            _destination = _target.WorldPosition.Translation + new Vector3(0f, 0f, 80f);
        }

        return _destination;
    }

    protected override void OnStart()
    {
        var yaw = CasterYawDegrees;
        // The fallback destination is 500 units along the caster's facing and 80 up; Destination
        // overwrites it on the first tick if a target is present.
        _destination = CasterPosition + SourceJointMath.Rotate(new Vector3(0f, -Reach, 0f), new Vector3(0f, 0f, yaw)) + new Vector3(0f, 0f, 80f);
        var start = GetCasterBonePosition(WeaponBone, 120f);
        for (var i = 0; i < StreakCount; i++)
        {
            // Fanned from -75 to +75 degrees around the facing and tilted upward, so the streaks
            // arc out before they turn in.
            var angle = new Vector3(-20f - MuGame.Random.Next(20), 0f, yaw - 75f + i * 30f);
            _streaks[i] = new Streak
            {
                Live = true,
                Position = start,
                Angle = angle,
                Velocity = 20f + MuGame.Random.Next(10),
                LifeTime = 40f,
                Trail = new SourceTrail(SourceJointMath.ScaledMaxTails(14)),
            };
            // Seeding the trail with the start point gives the first tick's segment somewhere to
            // begin.
            _streaks[i].Trail.Push(start, angle, 30f);
        }
    }

    protected override void OnTick(float factor)
    {
        var destination = Destination();
        for (var i = 0; i < StreakCount; i++)
        {
            ref var streak = ref _streaks[i];
            if (!streak.Live)
            {
                continue;
            }

            // MoveHoming turns the streak's angle toward the destination by reference. Its result,
            // checked against 60 below, decides arrival.
            var remaining = SourceJointMath.MoveHoming(ref streak.Position, ref streak.Angle, destination, 14f, factor);
            // The streak then moves along its heading, from the rotated -Y axis, by its current
            // speed times the factor.
            streak.Position += SourceJointMath.Rotate(new Vector3(0f, -streak.Velocity * factor, 0f), streak.Angle);
            streak.Velocity += 2.5f * factor;
            // A little wobble keeps the streaks chaotic.
            var wobble = streak.Angle + new Vector3(0f, 0f, MuGame.Random.Next(40) - 20f);
            streak.Trail.Push(streak.Position, wobble, 30f);
            streak.LifeTime -= factor;
            // A streak bursts either on reaching within 60 units of the destination or after its
            // 40-tick life runs out, so it cannot fly forever if homing keeps missing.
            if (remaining < 60f || streak.LifeTime <= 0f)
            {
                streak.Live = false;
                Explode(i, streak.Position);
            }
        }

        for (var i = 0; i < StreakCount; i++)
        {
            if (_bursts[i].LifeTime > 0f)
            {
                // Burst timers count down independently of their streak, which is already dead by
                // the time its burst runs.
                _bursts[i].LifeTime -= factor;
            }
        }

        if (_circleLife > 0f)
        {
            _circleLife -= factor;
        }

        _sparks.Move(factor, World?.Terrain);
    }

    private void Explode(int index, Vector3 position)
    {
        // Each streak owns the burst slot with its own index, so six bursts never overwrite one
        // another.
        _bursts[index] = new Burst { Position = position, LifeTime = BurstFrames, Rotation = MuGame.Random.Next(360) };
        for (var s = 0; s < 8; s++)
        {
            // Every burst throws 8 sparks in random ground-plane directions.
            _sparks.SpawnSpark(position, new Vector3(0f, 0f, MuGame.Random.Next(360)), 2);
        }

        // The circle timer is restarted to 30 by every burst, so it lasts 30 ticks after the last
        // streak arrives.
        _circleLife = 30f;
        if (!_soundPlayed)
        {
            _soundPlayed = true;
            PlayUnmappedSound(SkillId, SoundPath);
        }
    }

    protected override bool HasActiveContent()
    {
        for (var i = 0; i < StreakCount; i++)
        {
            if (_streaks[i].Live || _bursts[i].LifeTime > 0f)
            {
                return true;
            }
        }

        return _circleLife > 0f || _sparks.HasLive;
    }

    protected override void OnDraw()
    {
        if (_circleLife > 0f && Batch.Begin(_circleTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            // The circle stays fully lit until its last 10 ticks, then fades linearly.
            var fade = MathHelper.Clamp(_circleLife / 10f, 0f, 1f);
            // The size grows as the timer runs down: from 1.5 at 30 ticks to 3 at 0. The rotation
            // winds down from 180 to 0 at the same time.
            var size = 3f - _circleLife * 0.05f;
            // The circle sits under the cached destination, not under individual burst positions.
            Batch.AddTerrainDecal(World?.Terrain!, _destination.X, _destination.Y, size, size, ChaosLight * fade, _circleLife * 6f);
            Batch.End();
        }

        if (Batch.Begin(_energyTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            foreach (var streak in _streaks)
            {
                if (streak.Live)
                {
                    Batch.AddTrail(streak.Trail, SourceQuadBatch.TrailFaces.Both, ChaosLight, SourceQuadBatch.TrailShade.JointForce, streak.Trail.MaxTails - 1);
                }
            }

            Batch.End();
        }

        if (Batch.Begin(_burstTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            foreach (var streak in _streaks)
            {
                if (streak.Live)
                {
                    // Each live streak carries a randomly rotated flare at its head.
                    Batch.AddSprite(streak.Position, 0.6f, ChaosLight, MuGame.Random.Next(360));
                }
            }

            foreach (var burst in _bursts)
            {
                if (burst.LifeTime > 0f)
                {
                    // Each burst swells from 1 to 4 while it fades out.
                    var t = burst.LifeTime / BurstFrames;
                    Batch.AddSprite(burst.Position, 1f + (1f - t) * 3f, ChaosLight * t, burst.Rotation);
                    // A white core grows from 0.5 to 2 and spins opposite to the tinted flare,
                    // fading at the same rate.
                    Batch.AddSprite(burst.Position, 0.5f + (1f - t) * 1.5f, Vector3.One * t, -burst.Rotation);
                }
            }

            Batch.End();
        }

        _sparks.DrawSparks(Batch, _sparkTexture);
    }

    private struct Streak
    {
        public bool Live;
        public Vector3 Position;
        public Vector3 Angle;
        public float Velocity;
        public float LifeTime;
        public SourceTrail Trail;
    }

    private struct Burst
    {
        public Vector3 Position;
        public float Rotation;
        public float LifeTime;
    }
}
