/*
 * Plays a slashing attack as trails of five kinds that spawn at set points of the caster's
 * animation. OnTick watches AnimationFramePosition until the release: kinds 2 and 3 spawn early,
 * kinds 0, 1 and 4 spawn later, and then the live joints are advanced and pruned. Joints come from
 * a static pool of 500 shared by every instance. Active marks a pool slot as taken, each instance
 * lists its own joints in _joints, and DisposeEffect hands them back. Each joint waits out the top
 * of its life, then sweeps its head around its start point at distance 200 while its trail grows,
 * and then keeps pushing its current position until its life runs out.
 */
using Client.Main.Controllers;
using Client.Main.Graphics;
using Client.Main.Objects.Effects.Joints;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Threading.Tasks;

namespace Client.Main.Objects.Effects;

internal sealed class SpiralSlashEffect : SourceSkillEffectBase
{
    private const int MaxJoints = 500;
    private const int MaxTailCapacity = 200;
    private const int BaseMaxTails = 15;
    private const float JointScale = 40f;
    private const string TexturePath = "Effect/Flare.jpg";
    private const string SoundPath = "Sound/BattleCastle/sCColdAttack.wav";

    /// <summary>
    /// Indexed by kind 0 to 4: the yaw added to the head angle, and the height of the start point
    /// above the caster.
    /// </summary>
    private static readonly float[] YawOffsets = [90f, 90f, -90f, -90f, 180f];
    private static readonly float[] HeightOffsets = [200f, 10f, 200f, 10f, 100f];

    private static Joint[] CreateJointPool()
    {
        var pool = new Joint[MaxJoints];
        for (int i = 0; i < pool.Length; i++)
            pool[i] = new Joint();
        return pool;
    }

    private int _jointCount;
    private readonly Joint[] _joints = new Joint[MaxJoints];
    /// <summary>
    /// Static, so all instances draw from the same 500 joints; a joint with Active set belongs to
    /// whichever effect listed it.
    /// </summary>
    private static readonly Joint[] JointPool = CreateJointPool();
    private Texture2D _texture;
    /// <summary>
    /// Counts up by factor from 1; once it reaches 15, spawning stops even if the animation never
    /// got past frame 5.
    /// </summary>
    private float _attackTime = 1f;
    private bool _released;

    private sealed class Joint
    {
        public bool Active;
        public int Kind;
        public Vector3 Angle;
        public Vector3 HeadAngle;
        public Vector3 StartPosition;
        public Vector3 Position;
        public float Velocity;
        public float TurnSpeed;
        public float StepCount;
        public float Life;
        public readonly SourceTrail Trail = new(MaxTailCapacity);
    }

    public SpiralSlashEffect(WalkerObject caster) : base(caster, 0f, 0f, 1024)
    {
    }

    protected override async Task LoadEffectContent()
    {
        _texture = await LoadTexture(TexturePath);
    }

    protected override void OnStart()
    {
    }

    protected override void OnTick(float factor)
    {
        if (!_released)
        {
            var animation = Caster.AnimationFramePosition;
            // Past frame 5 the last three kinds spawn and spawning ends.
            if (animation > 5 && FPSCounter.Instance.RandFPSCheck(1))
            {
                Spawn(0);
                Spawn(1);
                Spawn(4);
                _released = true;
                if (World?.WorldIndex == 31)
                    SoundController.Instance.PlayBuffer(SoundPath);
            }
            else if (animation > 2.3f && animation < 2.6f && FPSCounter.Instance.RandFPSCheck(1))
            {
                // As _released stays false in this window, every tick that lands here and passes
                // the check adds another pair.
                Spawn(2);
                Spawn(3);
                if (World?.WorldIndex == 31)
                    SoundController.Instance.PlayBuffer(SoundPath);
            }

            _attackTime += factor;
            if ((int)_attackTime >= 15)
                _released = true;
        }

        // Swap-remove: the last joint fills the gap and i stays put, so that joint is ticked in
        // this pass too, and the vacated slot is nulled.
        for (int i = 0; i < _jointCount;)
        {
            var joint = _joints[i];
            TickJoint(joint, factor);
            if (!joint.Active)
            {
                _joints[i] = _joints[--_jointCount];
                _joints[_jointCount] = null;
            }
            else
            {
                i++;
            }
        }
    }

    private void Spawn(int kind)
    {
        Joint joint = null;
        for (int i = 0; i < JointPool.Length; i++)
        {
            if (JointPool[i].Active) continue;
            joint = JointPool[i];
            break;
        }

        // With all 500 pooled joints active, the spawn is dropped.
        if (joint is null) return;

        var angle = Caster.Angle;
        // Caster.Angle is converted from radians to degrees, the unit that the yaw offsets and
        // turn steps use.
        angle = new Vector3(MathHelper.ToDegrees(angle.X), MathHelper.ToDegrees(angle.Y), MathHelper.ToDegrees(angle.Z));
        joint.Active = true;
        _joints[_jointCount++] = joint;
        joint.Kind = kind;
        joint.Angle = angle;
        joint.HeadAngle = angle;
        joint.HeadAngle.Z += YawOffsets[kind];
        joint.StartPosition = CasterPosition + Vector3.UnitZ * HeightOffsets[kind];
        joint.Position = joint.StartPosition;
        joint.Velocity = 0f;
        joint.TurnSpeed = 5f;
        joint.StepCount = 1f;
        // Kind 0 starts at 24 and kind 4 at 20; since motion needs Life below 20, higher kinds
        // start sweeping sooner, with kind 4 starting on its second tick at factor 1.
        joint.Life = 20f + (4 - kind);
        joint.Trail.Reset(SourceJointMath.ScaledMaxTails(BaseMaxTails));
    }

    private static void TickJoint(Joint joint, float factor)
    {
        if (!joint.Active) return;

        // Moves along the spawn angle by the velocity left from the previous tick.
        if (joint.Velocity != 0f)
        {
            joint.Position += SourceJointMath.Rotate(new Vector3(0f, -joint.Velocity, 0f), joint.Angle) * factor;
        }

        if (joint.Life < 20f)
        {
            joint.Velocity = 200f;
            // Below life 8 the head stops sweeping, and the trail takes the current position each
            // tick.
            if (joint.Life < 8f)
            {
                joint.Velocity = 0f;
                joint.Trail.Push(joint.Position, joint.HeadAngle, JointScale);
            }
            else
            {
                // StepCount grows by 4 * factor each tick, so every tick runs more sub-steps: 1 on
                // the first sweep tick and 5 on the next at factor 1.
                for (float i = 0f; i < joint.StepCount; i++)
                {
                    // TurnSpeed rises by 1.5 * factor per sub-step and is clamped to 15 only after
                    // turnValue is taken, so one step can turn by up to 16.5 * factor.
                    joint.TurnSpeed += 1.5f * factor;
                    var turnValue = joint.TurnSpeed * factor;
                    // Kinds 0 and 1 turn yaw down and kinds 2 and 3 turn it up, each pair pitching
                    // in opposite directions; kind 4 only turns yaw.
                    switch (joint.Kind)
                    {
                        case 0:
                            joint.HeadAngle.X += 3f * factor;
                            joint.HeadAngle.Z -= turnValue;
                            break;
                        case 1:
                            joint.HeadAngle.X -= 3f * factor;
                            joint.HeadAngle.Z -= turnValue;
                            break;
                        case 2:
                            joint.HeadAngle.X += 3f * factor;
                            joint.HeadAngle.Z += turnValue;
                            break;
                        case 3:
                            joint.HeadAngle.X -= 3f * factor;
                            joint.HeadAngle.Z += turnValue;
                            break;
                        case 4:
                            joint.HeadAngle.Z -= turnValue;
                            break;
                    }

                    joint.TurnSpeed = MathF.Min(15f, joint.TurnSpeed);
                    // Rebuilt from the start point at distance 200, so the head sweeps around the
                    // start instead of drifting.
                    joint.Position = joint.StartPosition + SourceJointMath.Rotate(new Vector3(0f, -joint.Velocity, 0f), joint.HeadAngle);
                    joint.Trail.Push(joint.Position, joint.HeadAngle, JointScale);
                    // A full trail ends this tick's sub-steps, and velocity is set back to 200 on
                    // the next tick while life is still at least 8.
                    if (joint.Trail.SegmentCount >= joint.Trail.MaxTails - 1)
                    {
                        joint.Velocity = 0f;
                        break;
                    }
                }

                joint.StepCount += 4f * factor;
            }
        }

        joint.Life -= factor;
        // OnTick then swap-removes the joint, and its cleared Active flag frees the pool slot.
        if (joint.Life < 0f)
            joint.Active = false;
    }

    /// <summary>
    /// Stays alive while spawning is still possible or any joint remains.
    /// </summary>
    protected override bool HasActiveContent() => !_released || _jointCount > 0;

    protected override void OnDraw()
    {
        if (!Batch.Begin(_texture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
            return;

        for (int i = 0; i < _jointCount; i++)
        {
            var joint = _joints[i];
            // Draws all MaxTails - 1 segments of each trail.
            Batch.AddTrail(joint.Trail, segments: joint.Trail.MaxTails - 1);
        }

        Batch.End();
    }

    protected override void DisposeEffect()
    {
        for (int i = 0; i < _jointCount; i++)
        {
            // Clearing Active returns each joint to the shared static pool, since otherwise those
            // slots would stay taken for every later instance.
            _joints[i].Active = false;
            _joints[i] = null;
        }

        _jointCount = 0;
    }
}
