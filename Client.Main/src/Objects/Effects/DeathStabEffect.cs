/*
 * Plays a timed sword attack in fixed particle pools, then lightning over the hit target's
 * skeleton. While the caster's attack stage runs, a float timer schedules charge trails that
 * gather at a point ahead of the sword, stationary spears that shed flares, and a claim on the
 * target. The claim lives in a dictionary shared by every instance, so only the effect that
 * claimed a target last spawns thunders between its bones. Each tick runs the stage, the claim
 * countdown and the spears, then moves charges, flares and thunders. A spawn finds the first dead
 * slot and does nothing when the pool is full.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Client.Data.BMD;
using Client.Main.Controllers;
using Client.Main.Graphics;
using Client.Main.Models;
using Client.Main.Objects;
using Client.Main.Objects.Effects.Joints;
using Client.Main.Objects.Player;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Client.Main.Objects.Effects;

/// <summary>
/// Death Stab skill effect: charge trails gathering at the sword, spear flares and thunder over the hit target's bones.
/// </summary>
internal sealed class DeathStabEffect : SourceSkillEffectBase
{
    private const string ChargeTexturePath = "Effect/NSkill.jpg";
    private const string FlareTexturePath = "Effect/Flare.jpg";
    private const string ThunderTexturePath = "Effect/JointThunder01.jpg";
    private const string SoundPath = "Sound/sKnightSkill2.wav";
    /// <summary>
    /// Passed together with SoundPath to PlayUnmappedSound when the timer reaches 8.
    /// </summary>
    private const int SkillId = 43;
    private const int WeaponBone = 33;
    /// <summary>
    /// The stage ends once the truncated timer reaches this value; the timer is also forced to it
    /// as soon as it passes 12.
    /// </summary>
    private const float LimitAttackTime = 15f;
    /// <summary>
    /// Starting value of the claim countdown; it is reloaded on every stage tick while the timer is
    /// between 10 and 12.
    /// </summary>
    private const byte HurtFrames = 35;
    private const int MaxCharges = 64;
    private const int MaxSpears = 32;
    private const int MaxFlares = 128;
    private const int MaxThunders = 512;
    private static readonly Vector3 ChargeLight = new(1.0f, 0.3f, 0.3f);
    private static readonly Vector3 FlareLight = new(0.1f, 0.1f, 1.0f);
    private static readonly Vector3 ThunderLight = new(0.5f, 0.5f, 1.0f);
    /// <summary>
    /// Static and shared by all instances: maps each target to the effect currently allowed to
    /// spawn thunders on it, so a newer claim replaces an older one.
    /// </summary>
    private static readonly Dictionary<WalkerObject, DeathStabEffect> HurtOwners = [];

    /// <summary>
    /// Declared non-nullable, yet every use still checks it for null.
    /// </summary>
    private readonly WalkerObject _target;
    private readonly Charge[] _charges = new Charge[MaxCharges];
    private readonly Spear[] _spears = new Spear[MaxSpears];
    private readonly Flare[] _flares = new Flare[MaxFlares];
    private readonly Thunder[] _thunders = new Thunder[MaxThunders];
    private Texture2D? _chargeTexture;
    private Texture2D? _flareTexture;
    private Texture2D? _thunderTexture;
    private bool _stageActive;
    /// <summary>
    /// The point charges converge on; it is refreshed while the timer is at most 8 and then frozen.
    /// </summary>
    private Vector3 _posSword;
    /// <summary>
    /// Timeline: charges spawn from 2 to 8, the sound plays at 8, spears spawn from 6 to 12 and the
    /// target is claimed from 10 to 12.
    /// </summary>
    private float _attackTime = 1.0f;
    /// <summary>
    /// Holds the integer timer value whose sound has already played, so it plays only once.
    /// </summary>
    private int _lastAttackEffectTime = -1;
    private float _hurt;

    public DeathStabEffect(WalkerObject caster, WalkerObject target)
        : base(caster, 0, 0, 2048)
        => _target = target;

    protected override async Task LoadEffectContent()
    {
        _chargeTexture = await LoadTexture(ChargeTexturePath);
        _flareTexture = await LoadTexture(FlareTexturePath);
        _thunderTexture = await LoadTexture(ThunderTexturePath);
    }

    protected override void OnStart()
    {
        // Only player casters run the attack stage; for any other caster nothing is ever spawned
        // or claimed.
        _stageActive = Caster is PlayerObject;
        _posSword = SwordPoint();
    }

    /// <summary>
    /// Spawning happens before the move passes, so particles born this tick are also moved this
    /// tick.
    /// </summary>
    protected override void OnTick(float factor)
    {
        if (_stageActive)
        {
            TickAttackStage(factor);
        }

        TickHurt(factor);
        for (var i = 0; i < MaxSpears; i++)
        {
            ref var spear = ref _spears[i];
            if (!spear.Live)
            {
                continue;
            }

            // Spears never move; their only job is to emit flares from the spot where they were
            // spawned.
            if (FpsCheck(1, factor))
            {
                SpawnFlare(spear.Position, spear.Yaw);
            }

            spear.LifeTime -= factor;
            if (spear.LifeTime <= 0f)
            {
                spear.Live = false;
            }
        }

        MoveCharges(factor);
        MoveFlares(factor);
        MoveThunders(factor);
    }

    private void TickAttackStage(float factor)
    {
        var yaw = CasterYawDegrees;
        var radians = MathHelper.ToRadians(yaw);
        var sin = MathF.Sin(radians);
        var cos = MathF.Cos(radians);

        // The timer spends several ticks with integer part 8, so the guard field keeps the sound
        // to one play.
        if ((int)_attackTime == 8 && _lastAttackEffectTime != 8)
        {
            PlayUnmappedSound(SkillId, SoundPath);
            _lastAttackEffectTime = 8;
        }

        if (_attackTime >= 2f && _attackTime <= 8f && FpsCheck(1, factor))
        {
            for (var i = 0; i < 3; i++)
            {
                // Each charge starts within ±300 of a point 120 above the caster, then shifts 1400
                // along (-sin, cos) of the yaw. That is the opposite side from the sword point's
                // (sin, -cos) offset, so charges sweep across toward it. For yaw 0 the shift is
                // +1400 on Y.
                var position = NearRandom(CasterPosition + new Vector3(0f, 0f, 120f), 300);
                position.X += -1400f * sin;
                position.Y += 1400f * cos;
                SpawnCharge(position, yaw);
            }
        }

        if (_attackTime <= 8f && FpsCheck(1, factor))
        {
            _posSword = SwordPoint();
        }

        if (_attackTime >= 6f && _attackTime <= 12f)
        {
            if (FpsCheck(2, factor))
            {
                var weapon = GetCasterBonePosition(WeaponBone, 100f);
                // Spear distance follows the timer: 80 at 6, 100 at 8 and 140 at 12, so later
                // spears appear further forward. Two spears go to the same spot on each pass.
                var height = 100f + ((_attackTime - 8f) * 10f);
                weapon.X += height * sin;
                weapon.Y += -height * cos;
                SpawnSpear(weapon, yaw);
                SpawnSpear(weapon, yaw);
            }

            // Re-claiming each tick keeps resetting the countdown, so the 35 frames of thunder
            // really begin once the timer leaves this window.
            if (_attackTime >= 10f && IsAlive(_target))
            {
                HurtOwners[_target] = this;
                _hurt = HurtFrames;
            }
        }

        // The jump to 15 plus the factor added below makes the truncated timer at least 15, so the
        // stage switches off on the same tick. For example, 12.3 becomes 15 + factor.
        if (_attackTime >= 12f)
        {
            _attackTime = LimitAttackTime;
        }

        _attackTime += factor;
        if ((int)_attackTime >= LimitAttackTime)
        {
            _stageActive = false;
        }
    }

    /// <summary>
    /// The weapon bone position moved 300 along (sin, -cos) of the caster yaw.
    /// </summary>
    private Vector3 SwordPoint()
    {
        var radians = MathHelper.ToRadians(CasterYawDegrees);
        var point = GetCasterBonePosition(WeaponBone, 100f);
        point.X += 300f * MathF.Sin(radians);
        point.Y += -300f * MathF.Cos(radians);
        return point;
    }

    /// <summary>
    /// True only while the countdown is running and the shared map still names this instance for
    /// the target, so a superseded effect stops spawning thunders at once.
    /// </summary>
    private bool OwnsHurt => _hurt > 0 && _target is not null && HurtOwners.TryGetValue(_target, out var owner) && ReferenceEquals(owner, this);

    private void TickHurt(float factor)
    {
        if (!OwnsHurt)
        {
            return;
        }

        // A disposed target, or one with no world, ends the claim immediately.
        if (!IsAlive(_target))
        {
            ReleaseHurt();
            return;
        }

        if (FpsCheck(2, factor))
        {
            var target = _target;
            if (target is not null)
            {
                SpawnBoneThunders(target);
            }
        }

        // Clamped at zero so the equality check below ends the claim; with factor 1 it lasts 35
        // ticks.
        _hurt = Math.Max(0f, _hurt - factor);
        if (_hurt == 0)
        {
            ReleaseHurt();
        }
    }

    /// <summary>
    /// Draws one thunder from each bone to its parent. Bone translations are moved into world space
    /// through the model's WorldPosition matrix and jittered by up to 20 on each axis. Only as many
    /// bones as both the model's bone list and its transform array hold are used; dummy bones and
    /// bones whose parent is negative or beyond that count are skipped. The model angle is
    /// converted to degrees for the thunder basis.
    /// </summary>
    private void SpawnBoneThunders(ModelObject model)
    {
        var bmd = model.Model;
        var transforms = model.GetBoneTransforms();
        if (bmd?.Bones is null || transforms is null)
        {
            return;
        }

        var matrix = model.WorldPosition;
        var count = Math.Min(bmd.Bones.Length, transforms.Length);
        var angle = new Vector3(
            MathHelper.ToDegrees(model.Angle.X),
            MathHelper.ToDegrees(model.Angle.Y),
            MathHelper.ToDegrees(model.Angle.Z));
        for (var i = 0; i < count; i++)
        {
            var bone = bmd.Bones[i];
            if (ReferenceEquals(bone, BMDTextureBone.Dummy))
            {
                continue;
            }

            var parent = bone.Parent;
            if (parent <= -1 || parent >= count)
            {
                continue;
            }

            var child = NearRandom(Vector3.Transform(transforms[i].Translation, matrix), 20);
            var root = NearRandom(Vector3.Transform(transforms[parent].Translation, matrix), 20);
            // A full thunder pool ends the whole pass, because later bones would fail as well.
            if (!SpawnThunder(child, root, angle))
            {
                return;
            }
        }
    }

    /// <summary>
    /// Always clears this instance's countdown. It removes the map entry only if this instance
    /// still owns it, so a newer effect's claim on the same target is never evicted.
    /// </summary>
    private void ReleaseHurt()
    {
        _hurt = 0;
        if (_target is not null && HurtOwners.TryGetValue(_target, out var owner) && ReferenceEquals(owner, this))
        {
            _ = HurtOwners.Remove(_target);
        }
    }

    /// <summary>
    /// Takes the first free slot and reuses its trail when the capacity matches. TargetPosition
    /// keeps the spawn point as the centre of the charge's orbit.
    /// </summary>
    private void SpawnCharge(Vector3 position, float yaw)
    {
        for (var i = 0; i < MaxCharges; i++)
        {
            ref var charge = ref _charges[i];
            if (charge.Live)
            {
                continue;
            }

            charge.Live = true;
            charge.Position = position;
            charge.TargetPosition = position;
            charge.LifeTime = 20f;
            charge.Scale = 40f;
            charge.Trail = PrepareTrail(charge.Trail, SourceJointMath.ScaledMaxTails(5));
            Basis(yaw, out charge.Right, out charge.Up);
            charge.Trail.Push(position, charge.Right, charge.Up, charge.Scale);
            return;
        }
    }

    /// <summary>
    /// Each charge lives 20 units of life. Its position blends from its orbit towards the sword
    /// point with amount = clamp((life-10)/10). For example, life 20 gives amount 1 (fully on the
    /// orbit), 15 gives half of each, and 10 or less sits on the sword point. Scale shrinks with
    /// life, from 60 down to 0.
    /// </summary>
    private void MoveCharges(float factor)
    {
        for (var i = 0; i < MaxCharges; i++)
        {
            ref var charge = ref _charges[i];
            if (!charge.Live)
            {
                continue;
            }

            // When the caster is gone, the position and scale stay frozen, but the trail keeps
            // growing and life still runs out.
            if (IsAlive(Caster))
            {
                charge.Scale = charge.LifeTime * 3f;
                var amount = MathHelper.Clamp((charge.LifeTime - 10f) / 10f, 0f, 1f);
                var inverse = 1f - amount;
                // The orbit offset is seeded from the slot index, so each slot follows its own
                // path.
                var orbit = SourceJointMath.MagicScrew(i * 17721, 1.4f) + charge.TargetPosition;
                charge.Position = (inverse * _posSword) + (amount * orbit);
            }

            charge.Trail.Push(charge.Position, charge.Right, charge.Up, charge.Scale);
            charge.LifeTime -= factor;
            if (charge.LifeTime < 0f)
            {
                charge.Live = false;
            }
        }
    }

    /// <summary>
    /// Spears are stationary emitters that live 10 units of life.
    /// </summary>
    private void SpawnSpear(Vector3 position, float yaw)
    {
        for (var i = 0; i < MaxSpears; i++)
        {
            ref var spear = ref _spears[i];
            if (spear.Live)
            {
                continue;
            }

            spear.Live = true;
            spear.Position = position;
            spear.Yaw = yaw;
            spear.LifeTime = 10f;
            return;
        }
    }

    /// <summary>
    /// Direction0 is a random phase from 0 to 359. Direction1 and Direction2 work out to (4·sin,
    /// -4·cos) of the yaw, so flares drift the same way the sword point lies from the bone.
    /// </summary>
    private void SpawnFlare(Vector3 position, float yaw)
    {
        for (var i = 0; i < MaxFlares; i++)
        {
            ref var flare = ref _flares[i];
            if (flare.Live)
            {
                continue;
            }

            var radians = MathHelper.ToRadians(yaw);
            Basis(yaw, out var right, out var up);
            flare.Live = true;
            flare.Position = position;
            flare.TargetPosition = position;
            flare.Right = right;
            flare.Up = up;
            flare.Yaw = yaw;
            flare.LifeTime = 70f;
            flare.Direction0 = MuGame.Random.Next(360);
            flare.Direction1 = -4f * MathF.Sin(-radians);
            flare.Direction2 = -4f * MathF.Cos(-radians);
            flare.Trail = PrepareTrail(flare.Trail, SourceJointMath.ScaledMaxTails(50));
            flare.Trail.Push(position, right, up, 100f);
            return;
        }
    }

    /// <summary>
    /// Each flare runs sub-steps, each lowering life by the factor and adding a trail point, until
    /// the truncated life hits a multiple of 12. For example, starting at 70 with factor 1, the
    /// first tick stops at 60 and the next at 48. That makes a tick advance about 12 units whatever
    /// the factor, unless the 256 step cap stops it first; with factor 0.01 that is 2.56 units.
    /// </summary>
    private void MoveFlares(float factor)
    {
        for (var i = 0; i < MaxFlares; i++)
        {
            ref var flare = ref _flares[i];
            if (!flare.Live)
            {
                continue;
            }

            var radians = MathHelper.ToRadians(90f - flare.Yaw);
            var sin = MathF.Sin(radians);
            var cos = MathF.Cos(radians);
            for (var steps = 0; steps < 256; steps++)
            {
                // The flare loops on a circle of radius 26 in the vertical plane turned by 90 -
                // yaw. It sinks by (90 - life) × 0.3, which is 6 at life 70 and 27 at life 0,
                // while its centre drifts every step.
                var angle = (flare.Direction0 + flare.LifeTime) * 0.1f;
                var horizontal = -MathF.Cos(angle) * 26f;
                var vertical = (MathF.Sin(angle) * 26f) - ((90f - flare.LifeTime) * 0.3f);
                flare.TargetPosition.X += flare.Direction1 * factor;
                flare.TargetPosition.Y += flare.Direction2 * factor;
                flare.Position = new Vector3(
                    (horizontal * sin) + flare.TargetPosition.X,
                    (horizontal * cos) + flare.TargetPosition.Y,
                    vertical + flare.TargetPosition.Z);
                flare.Trail.Push(flare.Position, flare.Right, flare.Up, 100f);
                flare.LifeTime -= factor;
                // Dead flares are checked before the multiple-of-12 test, because truncating a
                // small negative life gives 0.
                if (flare.LifeTime < 0f)
                {
                    flare.Live = false;
                    break;
                }

                if ((int)flare.LifeTime % 12 == 0)
                {
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Returns false when the pool is full, so the bone pass can stop. The first point is pushed
    /// with the angle overload and one homing step is taken right away.
    /// </summary>
    private bool SpawnThunder(Vector3 from, Vector3 to, Vector3 angle)
    {
        for (var i = 0; i < MaxThunders; i++)
        {
            ref var thunder = ref _thunders[i];
            if (thunder.Live)
            {
                continue;
            }

            thunder.Live = true;
            thunder.Position = from;
            thunder.StartPosition = from;
            thunder.TargetPosition = to;
            thunder.Angle = angle;
            thunder.LifeTime = 1f;
            thunder.Trail = PrepareTrail(thunder.Trail, SourceJointMath.ScaledMaxTails(3));
            thunder.Trail.Push(from, angle, 20f);
            SourceJointMath.MoveHoming(ref thunder.Position, ref thunder.Angle, thunder.TargetPosition, 360f, SourceJointMath.FrameFactor);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Each tick rebuilds the whole bolt from StartPosition. Every tail step applies a homing move
    /// with a random value from 50 to 149, adds random 20 to 119 (times the factor) to the X and Z
    /// angles for the point's basis, and backs off along forward by 5·factor². The angle changes
    /// carry over to later ticks.
    /// </summary>
    private void MoveThunders(float factor)
    {
        for (var i = 0; i < MaxThunders; i++)
        {
            ref var thunder = ref _thunders[i];
            if (!thunder.Live)
            {
                continue;
            }

            SourceJointMath.AngleBasis(thunder.Angle, out var firstRight, out _, out var firstUp);
            thunder.Position = thunder.StartPosition;
            var tails = thunder.Trail.MaxTails;
            for (var tail = 0; tail < tails; tail++)
            {
                SourceJointMath.MoveHoming(ref thunder.Position, ref thunder.Angle, thunder.TargetPosition, MuGame.Random.Next(100) + 50, factor);
                SourceJointMath.AngleBasis(
                    new Vector3(
                        thunder.Angle.X + ((MuGame.Random.Next(100) + 20) * factor),
                        thunder.Angle.Y,
                        thunder.Angle.Z + ((MuGame.Random.Next(100) + 20) * factor)),
                    out var right,
                    out var forward,
                    out var up);
                thunder.Trail.Push(thunder.Position, right, up, 20f);
                thunder.Position += -forward * (5f * factor * factor);
            }

            // Each rebuilt bolt ends exactly on the parent bone point, using the basis of the
            // angle from the start of the tick.
            thunder.Position = thunder.TargetPosition;
            thunder.Trail.Push(thunder.Position, firstRight, firstUp, 20f);
            // With life 1 and factor 1, a bolt reaches 0 after one move and dies on the next, so
            // it lasts two ticks.
            thunder.LifeTime -= factor;
            if (thunder.LifeTime < 0f)
            {
                thunder.Live = false;
            }
        }
    }

    /// <summary>
    /// Reuses a trail only when its capacity still matches the requested tail count; otherwise it
    /// allocates a new one.
    /// </summary>
    private static SourceTrail PrepareTrail(SourceTrail? trail, int maxTails)
    {
        if (trail is null || trail.MaxTails != maxTails)
        {
            return new SourceTrail(maxTails);
        }

        trail.Clear();
        return trail;
    }

    private static void Basis(float yaw, out Vector3 right, out Vector3 up)
        => SourceJointMath.AngleBasis(new Vector3(0f, 0f, yaw), out right, out _, out up);

    /// <summary>
    /// Next(size) returns 0 to size-1, so each axis moves by a whole number from -range to +range.
    /// For range 20 the size is 41.
    /// </summary>
    private static Vector3 NearRandom(Vector3 pos, int range)
    {
        var size = (range * 2) + 1;
        return new Vector3(
            pos.X + MuGame.Random.Next(size) - range,
            pos.Y + MuGame.Random.Next(size) - range,
            pos.Z + MuGame.Random.Next(size) - range);
    }

    private static bool IsAlive(WalkerObject? walker)
        => walker is not null
            && walker.Status != GameControlStatus.Disposed
            && walker.World is not null;

    /// <summary>
    /// Keeps the effect alive while the stage runs, while this instance still owns a claim, or
    /// while any particle in any pool is live.
    /// </summary>
    protected override bool HasActiveContent()
    {
        if (_stageActive || OwnsHurt)
        {
            return true;
        }

        for (var i = 0; i < MaxCharges; i++)
        {
            if (_charges[i].Live)
            {
                return true;
            }
        }

        for (var i = 0; i < MaxSpears; i++)
        {
            if (_spears[i].Live)
            {
                return true;
            }
        }

        for (var i = 0; i < MaxFlares; i++)
        {
            if (_flares[i].Live)
            {
                return true;
            }
        }

        for (var i = 0; i < MaxThunders; i++)
        {
            if (_thunders[i].Live)
            {
                return true;
            }
        }

        return false;
    }

    protected override void OnDraw()
    {
        // World time modulo 1000, scaled to [0, 1); for example 12345 gives 0.345. It scrolls the
        // flare and thunder textures.
        var drift = (long)FPSCounter.Instance.WorldTime % 1000L * 0.001f;

        // Each pass is skipped entirely when Begin returns false.
        if (Batch.Begin(_chargeTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            for (var i = 0; i < MaxCharges; i++)
            {
                ref var charge = ref _charges[i];
                if (!charge.Live)
                {
                    continue;
                }

                // Brightness fades with life: 1 at 20 and 0.5 at 10.
                var alpha = MathF.Min(charge.LifeTime, 20.0f) * 0.05f;
                Batch.AddTrail(
                    charge.Trail,
                    SourceQuadBatch.TrailFaces.Both,
                    ChargeLight * alpha,
                    SourceQuadBatch.TrailShade.Flat,
                    charge.Trail.MaxTails - 1,
                    0f,
                    false,
                    0f);
            }

            Batch.End();
        }

        if (Batch.Begin(_flareTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            for (var i = 0; i < MaxFlares; i++)
            {
                ref var flare = ref _flares[i];
                if (!flare.Live)
                {
                    continue;
                }

                Batch.AddTrail(
                    flare.Trail,
                    SourceQuadBatch.TrailFaces.Both,
                    FlareLight,
                    SourceQuadBatch.TrailShade.FlareForce,
                    (flare.Trail.MaxTails - 1) / 2,
                    drift,
                    false,
                    0f);
            }

            Batch.End();
        }

        // Uses wrap sampling, unlike the other two passes, because the thunder texture offset here
        // can exceed 1.
        if (Batch.Begin(_thunderTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearWrap))
        {
            var factor = SourceJointMath.FrameFactor;
            // With FrameFactor 1, repeated is 2, giving step 4 and offset 4·drift; with
            // FrameFactor 0, the step is 16 and the offset is 2·drift.
            var repeated = MathF.Pow(2f, factor);
            var step = 16f / (repeated * repeated);
            var offset = 2f * drift * repeated;
            for (var i = 0; i < MaxThunders; i++)
            {
                ref var thunder = ref _thunders[i];
                if (!thunder.Live)
                {
                    continue;
                }

                Batch.AddTrail(
                    thunder.Trail,
                    SourceQuadBatch.TrailFaces.Both,
                    ThunderLight,
                    SourceQuadBatch.TrailShade.Flat,
                    step,
                    offset,
                    false,
                    offset);
            }

            Batch.End();
        }
    }

    /// <summary>
    /// Drops this instance's claim so the static map keeps no entry pointing at a disposed effect.
    /// </summary>
    protected override void DisposeEffect() => ReleaseHurt();

    /// <summary>
    /// One converging trail; TargetPosition is its spawn point, which its orbit is built around.
    /// </summary>
    private struct Charge
    {
        public bool Live;
        public Vector3 Position;
        public Vector3 TargetPosition;
        public Vector3 Right;
        public Vector3 Up;
        public float LifeTime;
        public float Scale;
        public SourceTrail? Trail;
    }

    /// <summary>
    /// One drifting spiral trail; Direction0 is the phase offset, and Direction1 and Direction2 are
    /// the drift per unit of factor on X and Y.
    /// </summary>
    private struct Flare
    {
        public bool Live;
        public Vector3 Position;
        public Vector3 TargetPosition;
        public Vector3 Right;
        public Vector3 Up;
        public float Yaw;
        public float Direction0;
        public float Direction1;
        public float Direction2;
        public float LifeTime;
        public SourceTrail? Trail;
    }

    /// <summary>
    /// A stationary flare emitter.
    /// </summary>
    private struct Spear
    {
        public bool Live;
        public Vector3 Position;
        public float Yaw;
        public float LifeTime;
    }

    /// <summary>
    /// One lightning bolt; StartPosition anchors the path that is rebuilt each tick towards
    /// TargetPosition.
    /// </summary>
    private struct Thunder
    {
        public bool Live;
        public Vector3 Position;
        public Vector3 StartPosition;
        public Vector3 TargetPosition;
        public Vector3 Angle;
        public float LifeTime;
        public SourceTrail? Trail;
    }
}
