/*
 * Draws a life-drain skill with three parts. Red motes rise around the caster and later the
 * target. Ghost trails fly from the caster's bone toward the target, while energy trails leave the
 * target's bones, spiral upward, home back on the caster and flash on arrival. Motes live in a
 * per-instance array, but ghost and energy joints share one static pool across all instances, each
 * slot claimed by setting Owner to the effect and freed by setting it to null. OnTick clears the
 * arrival flares, emits while the 70-unit life lasts and the target is present, then moves motes
 * and joints; losing the target or disposing the effect frees its joints.
 */
using System;
using Client.Main.Controllers;
using Client.Main.Graphics;
using Client.Main.Models;
using Client.Main.Objects.Effects.Joints;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Threading.Tasks;

namespace Client.Main.Objects.Effects.Summoner;

internal sealed class DrainLifeEffect : SourceSkillEffectBase
{
    /// <summary>
    /// Per-instance mote; Live false marks a slot SpawnMote may reuse.
    /// </summary>
    private struct Particle
    {
        public bool Live;
        public Vector3 Position;
        public Vector3 Velocity;
        public Vector3 Force;
        public Vector3 Light;
        public float Life;
        public float Scale;
        public float Alpha;
        public float Rotation;
    }

    /// <summary>
    /// Pooled trail; Ghost chooses the caster-to-target path or the target-to-caster energy path,
    /// and Sprite marks an energy joint that draws a flare at its head this frame.
    /// </summary>
    private struct Joint
    {
        public DrainLifeEffect Owner;
        public bool Ghost;
        public bool Sprite;
        public Vector3 Position;
        public Vector3 Angle;
        public Vector3 Light;
        public float TargetZ;
        public float Life;
        public float Velocity;
        public float Scale;
        public SourceTrail Trail;
    }

    private const int MaxParticles = 3000;
    private const int MaxJoints = 500;
    /// <summary>
    /// Static, so shared by every DrainLifeEffect instance; trails are built once with capacity 200
    /// and reused through Reset.
    /// </summary>
    private static readonly Joint[] s_joints = CreateJointPool();

    private static Joint[] CreateJointPool()
    {
        var joints = new Joint[MaxJoints];
        for (var index = 0; index < joints.Length; index++)
        {
            joints[index].Trail = new SourceTrail(200);
        }

        return joints;
    }

    private readonly WalkerObject _target;
    private readonly Particle[] _particles = new Particle[MaxParticles];
    private int _particleCount;
    /// <summary>
    /// Emission clock that Emit schedules by: caster motes throughout, target motes from 60 down,
    /// ghosts from 70 to 66, energy joints at 64.
    /// </summary>
    private float _life = 70f;

    // Positions of the energy joints collected this tick; rewritten on every tick.
    private readonly Vector3[] _lastFlares = new Vector3[MaxJoints];
    /// <summary>
    /// Also checked by HasActiveContent, so the effect stays alive for the tick that draws these
    /// flares.
    /// </summary>
    private int _lastFlareCount;

    private Texture2D _lightTexture;
    private Texture2D _ghostTexture;
    private Texture2D _energyTexture;
    private Texture2D _flareTexture;

    public DrainLifeEffect(WalkerObject caster, WalkerObject target)
        : base(caster, float.MaxValue, 0.56f, 4096)
    {
        _target = target;
    }

    protected override async Task LoadEffectContent()
    {
        _lightTexture = await LoadTexture("Effect/flare01.jpg");
        _ghostTexture = await LoadTexture("Effect/gostmark01.jpg");
        _energyTexture = await LoadTexture("Effect/JointEnergy01.jpg");
        _flareTexture = await LoadTexture("Effect/flareRed.jpg");
    }

    protected override void OnStart()
    {
        PlayUnmappedSound(214, "Sound/SE_Ch_summoner_skill07_lifedrain.wav");
    }

    protected override void OnTick(float factor)
    {
        _lastFlareCount = 0;
        // When the target is disposed or out of a world, emission stops and MoveJoints frees this
        // effect's joints.
        var targetAvailable = _target.Status != GameControlStatus.Disposed && _target.World != null;

        // Emit runs before the decrement, so the first tick sees 70 and lands inside the ghost
        // window.
        if (_life > 0f)
        {
            if (targetAvailable)
            {
                this.Emit(factor);
            }

            _life -= factor;
        }

        this.MoveParticles(factor);
        this.MoveJoints(factor, targetAvailable);
    }

    private void Emit(float factor)
    {
        // Roll 0..9: 0 emits nothing (10%), 1..7 one mote (70%), 8..9 two (20%); the same count is
        // reused for target motes.
        var roll = MuGame.Random.Next(10);
        var count = roll == 0 ? 0 : (roll <= 7 ? 1 : 2);
        for (var index = 0; index < count; index++)
        {
            this.SpawnMote(Caster.WorldPosition.Translation, Caster.Angle, factor);
        }

        if (_life <= 60f)
        {
            for (var index = 0; index < count; index++)
            {
                this.SpawnMote(_target.WorldPosition.Translation, _target.Angle, factor);
            }
        }

        // A fresh roll decides the ghost count: 0 gives none, 1..3 one, 4..8 three, 9 four.
        if (_life <= 70f && _life >= 66f)
        {
            roll = MuGame.Random.Next(10);
            count = roll == 0 ? 0 : (roll <= 3 ? 1 : (roll <= 8 ? 3 : 4));
            for (var index = 0; index < count; index++)
            {
                this.SpawnGhost();
            }
        }

        // Energy joints need a truncated life of 64: at factor 1 (70, 69, …, 64) this happens
        // once, at factor 0.5 twice (64.5, 64.0), and at factor 4 (70, 66, 62) never.
        if ((int)_life != 64)
        {
            return;
        }

        var transforms = _target.GetBoneTransforms();
        var model = _target.Model;
        if (transforms is null || model?.Bones is null)
        {
            return;
        }

        var world = _target.WorldPosition;
        var boneCount = System.Math.Min(transforms.Length, model.Bones.Length);
        for (var index = 0; index < boneCount; index++)
        {
            var position = Vector3.Transform(transforms[index].Translation, world);
            // Both checks must pass for a bone to get an energy joint.
            if (FPSCounter.Instance.RandFPSCheck(2)
                && FPSCounter.Instance.RandFPSCheck(1))
            {
                this.SpawnEnergy(position, ToDegrees(_target.Angle));
            }
        }
    }

    private void SpawnMote(Vector3 position, Vector3 angle, float factor)
    {
        // Offsets span X -40..39, Y -30..29 and Z -20..159; they are drawn before the gate, so the
        // random sequence advances even when no mote spawns.
        position += new Vector3(
            MuGame.Random.Next(80) - 40f,
            MuGame.Random.Next(60) - 30f,
            80f + MuGame.Random.Next(180) - 100f);

        if (!FPSCounter.Instance.RandFPSCheck(1))
        {
            return;
        }

        // Takes the first free slot; when all 3000 are live the mote is dropped.
        for (var index = 0; index < _particles.Length; index++)
        {
            if (_particles[index].Live)
            {
                continue;
            }

            // Scale spans 1.88 to 1.91.
            var scale = 1.8f + ((MuGame.Random.Next(4) + 8) * 0.01f);
            MuGame.Random.Next(1);

            var pushAngle = ToDegrees(angle);
            pushAngle.Z = MuGame.Random.Next(360);
            // A push of 6.0 or 6.1 along local Y, rotated by the walker's pitch and roll with a
            // random yaw, plus an upward boost scaled by factor.
            var force = SourceJointMath.Rotate(new Vector3(0f, (MuGame.Random.Next(2) + 60) * 0.1f, 0f), pushAngle);
            force.Z += 2f * factor;

            _particles[index] = new Particle
            {
                Live = true,
                Position = position,
                Force = force,
                Light = new Vector3(1f, 0.2f, 0.2f),
                Life = 18f,
                Scale = scale,
                Alpha = 1f,
                Rotation = (int)FPSCounter.Instance.WorldTime % 360,
            };
            _particleCount++;
            return;
        }
    }

    private void SpawnGhost()
    {
        // Ghosts start from caster bone 18; a caster with 18 or fewer bone transforms emits none.
        var transforms = Caster.GetBoneTransforms();
        if (transforms == null || transforms.Length <= 18)
        {
            return;
        }

        var handPosition = Vector3.Transform(transforms[18].Translation, Caster.WorldPosition);
        var angle = ToDegrees(Caster.Angle);
        SourceJointMath.AngleBasis(angle, out _, out var forward, out _);
        if (forward.LengthSquared() > 0f)
        {
            forward.Normalize();
        }

        // 100 units ahead of the bone along the caster's forward axis, plus 0..45 of jitter on
        // each axis.
        var position = new Vector3(
            handPosition.X + (forward.X * 100f) + (MuGame.Random.Next(10) * 5f),
            handPosition.Y + (forward.Y * 100f) + (MuGame.Random.Next(10) * 5f),
            handPosition.Z + (MuGame.Random.Next(10) * 5f));

        // Ghosts home on a height 100 above the target, jittered by -20..16.
        var targetZ = _target.WorldPosition.Translation.Z + 100f + ((MuGame.Random.Next(10) - 5) * 4f);

        if (!FPSCounter.Instance.RandFPSCheck(1))
        {
            return;
        }

        var index = FindFreeJoint();
        if (index < 0)
        {
            return;
        }

        ref var joint = ref s_joints[index];
        // Turns the ghost 90 degrees to either side, then jitters every axis by -50..49.
        angle.Z += FPSCounter.Instance.RandFPSCheck(2) ? 90f : -90f;
        angle += new Vector3(
            MuGame.Random.Next(100) - 50f,
            MuGame.Random.Next(100) - 50f,
            MuGame.Random.Next(100) - 50f);

        joint.Owner = this;
        joint.Ghost = true;
        joint.Sprite = false;
        joint.Position = position;
        joint.Angle = angle;
        joint.TargetZ = targetZ;
        joint.Velocity = 1f + (MuGame.Random.Next(10) * 0.2f);
        // Life spans 20..39, scale 10..69 and velocity 1..2.8.
        joint.Life = 30 + MuGame.Random.Next(20) - 10;
        joint.Scale = 40 + MuGame.Random.Next(60) - 30;
        joint.Light = new Vector3(0.8f, 0.1f, 0.2f);
        // Trail length derives from 15..24 and starts with the spawn point.
        joint.Trail.Reset(SourceJointMath.ScaledMaxTails(20 + MuGame.Random.Next(10) - 5));
        joint.Trail.Push(position, angle, joint.Scale);
    }

    private void SpawnEnergy(Vector3 position, Vector3 angle)
    {
        var index = FindFreeJoint();
        if (index < 0)
        {
            return;
        }

        ref var joint = ref s_joints[index];
        joint.Owner = this;
        joint.Ghost = false;
        joint.Sprite = false;
        joint.Position = position;
        joint.Angle = angle;
        joint.Velocity = 3f;
        // The first 20 units of this life are spent spiralling in MoveJoints; the rest home on the
        // caster.
        joint.Life = 120f;
        joint.Scale = 10f;
        joint.Light = new Vector3(1f, 0f, 0.1f);
        joint.Trail.Reset(SourceJointMath.ScaledMaxTails(8));
        joint.Trail.Push(position, angle, joint.Scale);
    }

    /// <summary>
    /// Linear scan of the shared pool for an ownerless slot; -1 when all 500 are taken, and the
    /// spawners then skip the joint.
    /// </summary>
    private static int FindFreeJoint()
    {
        for (var index = 0; index < s_joints.Length; index++)
        {
            if (s_joints[index].Owner == null)
            {
                return index;
            }
        }

        return -1;
    }

    private void MoveParticles(float factor)
    {
        for (var index = 0; index < _particles.Length; index++)
        {
            ref var mote = ref _particles[index];
            if (!mote.Live)
            {
                continue;
            }

            mote.Life -= factor;
            if (mote.Life <= 0f)
            {
                mote.Live = false;
                _particleCount--;
                continue;
            }

            mote.Position += mote.Velocity * factor;
            // Gravity lowers the force by 0.1 per unit of factor.
            mote.Force.Z -= 0.1f * factor;
            mote.Position += mote.Force * factor;
            mote.Scale += 0.04f * factor;

            // At factor 1 a mote born at 18 begins fading at life 9 (alpha 0.9) and reaches alpha
            // 0.1 at life 1, so its life normally ends before alpha goes negative.
            if (mote.Life < 10f)
            {
                mote.Alpha -= 0.1f * factor;
            }

            // Motes start at 18, so this horizontal damping applies on every tick.
            if (mote.Life < 20f)
            {
                var damping = MathF.Pow(0.6f, factor);
                mote.Force.X *= damping;
                mote.Force.Y *= damping;
            }

            // Scaling by alpha compounds each tick; the life-based term at the end partly restores
            // brightness.
            mote.Light *= mote.Alpha;
            if (mote.Alpha < 0f)
            {
                mote.Live = false;
                _particleCount--;
                continue;
            }

            mote.Velocity.X += 0.05f * factor;
            mote.Velocity.Y += 0.05f * factor;
            mote.Rotation += 2f * factor;
            mote.Light += Vector3.One * (mote.Life / 8f * 0.02f * factor);
        }
    }

    private void MoveJoints(float factor, bool targetAvailable)
    {
        for (var index = 0; index < s_joints.Length; index++)
        {
            ref var joint = ref s_joints[index];
            // Only this instance's joints are moved; other instances' slots are skipped.
            if (!ReferenceEquals(joint.Owner, this))
            {
                continue;
            }

            if (!targetAvailable)
            {
                joint.Owner = null;
                continue;
            }

            // The angle is captured before homing turns the joint, and this earlier angle orients
            // the trail sample pushed below.
            var angle = joint.Angle;
            joint.Position += SourceJointMath.Rotate(new Vector3(0f, -joint.Velocity, 0f), angle) * factor;
            joint.Sprite = false;

            if (joint.Ghost)
            {
                var translation = _target.WorldPosition.Translation;
                translation.Z = joint.TargetZ;
                // Ghosts home on the target's column at their own TargetZ, speed up by 2 per unit,
                // and in their last 10 units lose light by 0.833 per unit.
                SourceJointMath.MoveHoming(ref joint.Position, ref joint.Angle, translation, joint.Velocity, factor);
                joint.Velocity += 2f * factor;
                if (joint.Life < 10f)
                {
                    joint.Light *= MathF.Pow(0.8333333f, factor);
                }
            }
            else
            {
                // From life 120 down to 100 the joint spirals: yaw +10 and height +6 per unit, so
                // 20 ticks give 200 degrees and 120 units of rise.
                if (joint.Life >= 100f)
                {
                    joint.Angle.Z += 10f * factor;
                    joint.Position.Z += 6f * factor;
                }
                else
                {
                    // Speed then grows by 5 per unit, capped at 30, while homing on a point 120
                    // above the caster.
                    joint.Velocity = Math.Min(30f, joint.Velocity + (5f * factor));
                    var before = joint.Angle.Z;
                    var remaining = SourceJointMath.MoveHoming(ref joint.Position, ref joint.Angle, Caster.WorldPosition.Translation + Vector3.UnitZ * 120f, joint.Velocity, factor);

                    // When MoveHoming returns 35 or less, the joint's position becomes this tick's
                    // arrival flare, a sound plays and the slot is freed; each joint arrives once,
                    // so the count stays within MaxJoints.
                    if (remaining <= 35f)
                    {
                        FPSCounter.Instance.RandFPSCheck(1);
                        SoundController.Instance.PlayBuffer("Sound/pEnergy.wav");

                        MuGame.Random.Next(4);
                        _lastFlares[_lastFlareCount++] = joint.Position;
                        joint.Owner = null;
                        continue;
                    }

                    // Within 70, a turn of over 20 degrees this tick at speed 20 or more brakes by
                    // 10 per unit.
                    if (remaining <= 70f && MathF.Abs(before - joint.Angle.Z) > 20f && joint.Velocity >= 20f)
                    {
                        joint.Velocity -= 10f * factor;
                    }
                }

                MuGame.Random.Next(4);
                joint.Sprite = true;
            }

            joint.Trail.Push(joint.Position, angle, joint.Scale);
            joint.Life -= factor;
            // Expired joints are freed, which also removes them from drawing.
            if (joint.Life < 0f)
            {
                joint.Owner = null;
            }
        }
    }

    private static Vector3 ToDegrees(Vector3 angle) =>
        new Vector3(MathHelper.ToDegrees(angle.X), MathHelper.ToDegrees(angle.Y), MathHelper.ToDegrees(angle.Z));

    protected override bool HasActiveContent()
    {
        if (_life > 0f || _particleCount > 0 || _lastFlareCount > 0)
        {
            return true;
        }

        for (var index = 0; index < s_joints.Length; index++)
        {
            if (ReferenceEquals(s_joints[index].Owner, this))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Draw order: ghost trails, energy trails, motes, then flares at energy-joint heads and
    /// arrival points; each pass is skipped when Begin returns false.
    /// </summary>
    protected override void OnDraw()
    {
        this.DrawJoints(_ghostTexture, ghost: true);
        this.DrawJoints(_energyTexture, ghost: false);

        if (this.Batch.Begin(_lightTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            for (var index = 0; index < _particles.Length; index++)
            {
                ref var mote = ref _particles[index];
                if (mote.Live)
                {
                    this.Batch.AddSprite(mote.Position, mote.Scale, mote.Light, mote.Rotation);
                }
            }

            this.Batch.End();
        }

        if (this.Batch.Begin(_flareTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            for (var index = 0; index < s_joints.Length; index++)
            {
                ref var joint = ref s_joints[index];
                if (ReferenceEquals(joint.Owner, this) && joint.Sprite)
                {
                    this.Batch.AddSprite(joint.Position, 0.3f, Vector3.One);
                }
            }

            for (var index = 0; index < _lastFlareCount; index++)
            {
                this.Batch.AddSprite(_lastFlares[index], 0.3f, Vector3.One);
            }

            this.Batch.End();
        }
    }

    private void DrawJoints(Texture2D texture, bool ghost)
    {
        if (!this.Batch.Begin(texture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            return;
        }

        for (var index = 0; index < s_joints.Length; index++)
        {
            ref var joint = ref s_joints[index];
            if (ReferenceEquals(joint.Owner, this) && joint.Ghost == ghost)
            {
                // Each owned joint of the requested kind draws its trail up to the last tail.
                this.Batch.AddTrail(joint.Trail, SourceQuadBatch.TrailFaces.Both, joint.Light, SourceQuadBatch.TrailShade.Flat, joint.Trail.MaxTails - 1, 0f);
            }
        }

        this.Batch.End();
    }

    /// <summary>
    /// Joints claimed in the static pool are reclaimed only through a null Owner, so this frees
    /// them for other instances.
    /// </summary>
    protected override void DisposeEffect()
    {
        for (var index = 0; index < s_joints.Length; index++)
        {
            if (ReferenceEquals(s_joints[index].Owner, this))
            {
                s_joints[index].Owner = null;
            }
        }
    }
}
