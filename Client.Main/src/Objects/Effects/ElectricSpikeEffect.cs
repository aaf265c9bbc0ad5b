// A small pool of joints spawn along a beam, then outer joints helix
// around it before fading.
namespace Client.Main.Objects.Effects;

using System;
using System.Threading.Tasks;
using Client.Main.Controllers;
using Client.Main.Graphics;
using Client.Main.Objects.Effects.Joints;
using Client.Main.Objects.Player;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

/// <summary>
/// Darklord's Electric Spike.
/// </summary>
internal sealed class ElectricSpikeEffect : SourceSkillEffectBase
{
    /// <summary>
    /// Draws a lightning beam and four spiralling bolts in front of the caster, each recorded as a
    /// fading trail. The constructor builds five reusable joints once, and OnStart resets all of
    /// them at a point offset from the caster by its yaw. OnTick then extends the trails, pushing
    /// points until each holds nearly the tail limit, and dims them near the end of their life.
    /// OnDraw renders every living trail additively, and HasActiveContent keeps the effect alive
    /// while any joint still has life.
    /// </summary>
    private const string TexturePath = "Effect/JointThunder01.jpg";
    private const string SoundPath = "Sound/sDarkElecSpike.wav";
    private const int JointCount = 5;
    private const int MaxTails = 30;
    private static readonly float[] JointScales = [250f, 100f, 100f, 100f, 100f];
    /// <summary>
    /// Tail capacity shared by every trail and by the growth and draw limits below.
    /// </summary>
    private readonly int _maxTails = SourceJointMath.ScaledMaxTails(MaxTails);
    private readonly Joint[] _joints = new Joint[JointCount];
    private Texture2D _texture;

    public ElectricSpikeEffect(WalkerObject caster)
        : base(caster, 5.5f, 0.56f, 2000)
    {
        for (int i = 0; i < JointCount; i++)
        {
            this._joints[i] = new Joint
            {
                Trail = new SourceTrail(this._maxTails),
            };
        }
    }

    protected override async Task LoadEffectContent()
    {
        this._texture = await LoadTexture(TexturePath);
    }

    protected override void OnStart()
    {
        float yaw = this.CasterYawDegrees;
        Vector3 angle = new(0f, 0f, yaw);
        // The offset is rotated by yaw only, so the start sits the same distance in front of the
        // caster whichever way it faces.
        Vector3 start = this.CasterPosition + SourceJointMath.Rotate(new Vector3(0f, -90f, -50f), angle);
        if (this.Caster is PlayerObject player)
        {
            if (player.CurrentAction == Models.PlayerAction.PlayerAttackRideAttackFlash)
            {
                start.Z += 80f;
            }
            else if (player.CurrentAction == Models.PlayerAction.PlayerFenrirAttackDarklordFlash)
            {
                start.Z += 40f;
            }
        }

        start.Z += 150f;
        for (int i = 0; i < JointCount; i++)
        {
            Joint joint = this._joints[i];
            joint.SubType = i;
            joint.Scale = JointScales[i];
            joint.Angle = angle;
            joint.StartPosition = start;
            joint.Position = start;
            joint.Light = new Vector3(1f, 0.8f, 1f);
            joint.Velocity = -3f;
            joint.MultiUse = 1f;
            joint.Life = 20f;
            joint.Pushes = 0;
            joint.Trail.Clear();

            // Joint 0 is the straight beam; joints 1 to 4 orbit it at radius 80, with 2 and 4
            // starting half a turn from 1 and 3.
            if (i >= 1)
            {
                joint.Radius = 80f;
                joint.Roll = i is 2 or 4 ? -180f : 180f;
                // Next(3) yields 0 to 2, so joints 1 and 2 wait 2 to 4 ticks; the delay is added
                // to life so the visible lifetime stays 20.
                joint.Delay = i >= 3 ? 0f : MuGame.Random.Next(3) + 2f;
                joint.Life += joint.Delay;
                joint.Position = HelixPosition(joint);
            }
        }

        SoundController.Instance.PlayBuffer(SoundPath);
    }

    private static Vector3 HelixPosition(Joint joint)
    {
        Vector3 spiral = SourceJointMath.Rotate(new Vector3(0f, 0f, joint.Radius), new Vector3(0f, joint.Roll, joint.Angle.Z));
        // Subtypes 3 and 4 subtract the offset, mirroring joints 1 and 2 across the beam.
        return joint.SubType >= 3 ? joint.StartPosition - spiral : joint.StartPosition + spiral;
    }

    protected override void OnTick(float factor)
    {
        for (int i = 0; i < JointCount; i++)
        {
            Joint joint = this._joints[i];
            if (joint.Life <= 0f)
            {
                continue;
            }

            // Growth stops once the trail holds one point fewer than its capacity, but fading and
            // aging continue.
            if (Math.Min(joint.Pushes, this._maxTails) < this._maxTails - 1)
            {
                if (joint.SubType == 0)
                {
                    this.GrowBeam(joint, factor);
                }
                else if (joint.Delay <= 0f)
                {
                    this.GrowHelix(joint, factor);
                }
                else
                {
                    joint.Delay -= factor;
                }
            }

            if (joint.Life < 10f)
            {
                // Scaling by (10/13) to the power factor keeps the fade independent of tick
                // length: about 0.77 per unit of factor, so roughly 0.07 of the light remains
                // after 10 units.
                joint.Light *= MathF.Pow(10f / 13f, factor);
            }

            joint.Life -= factor;
        }
    }

    private void GrowBeam(Joint joint, float factor)
    {
        // MultiUse starts at 1, so the first call pushes nothing; at factor 1 it becomes 3 and the
        // next call pushes two points, then four.
        for (int i = 1; i < joint.MultiUse; i++)
        {
            // The point is recorded before moving, so the trail begins at the reset start
            // position.
            joint.Trail.Push(joint.Position, joint.Angle, joint.Scale);
            joint.Pushes++;
            joint.StartPosition += SourceJointMath.Rotate(new Vector3(0f, joint.Velocity * factor, 0f), joint.Angle);
            joint.Position = joint.StartPosition;
            // Velocity starts at -3 and grows more negative, so each step moves further along the
            // rotated axis.
            joint.Velocity -= 2f * factor;
        }

        joint.MultiUse += 2f * factor;
    }

    private void GrowHelix(Joint joint, float factor)
    {
        for (int i = 1; i < joint.MultiUse; i++)
        {
            joint.Trail.Push(joint.Position, joint.Angle, joint.Scale);
            joint.Pushes++;
            joint.StartPosition += SourceJointMath.Rotate(new Vector3(0f, joint.Velocity * factor, 0f), joint.Angle);
            // Decreasing roll turns the point 20 degrees per step while the radius shrinks, so the
            // helix tightens as it travels.
            joint.Roll -= 20f * factor;
            joint.Position = HelixPosition(joint);
            joint.Velocity -= 2f * factor;
            joint.Radius -= 2.5f * factor;
        }

        joint.MultiUse += 2f * factor;
    }

    protected override bool HasActiveContent()
    {
        for (int i = 0; i < JointCount; i++)
        {
            if (this._joints[i].Life > 0f)
            {
                return true;
            }
        }

        return false;
    }

    protected override void OnDraw()
    {
        // Nothing is drawn when the batch refuses to begin.
        if (!Batch.Begin(this._texture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearWrap))
        {
            return;
        }

        // World time modulo 1000 gives a repeating phase from 0 to just under 1, e.g. 12345
        // becomes 0.345.
        float time = ((long)Client.Main.Controllers.FPSCounter.Instance.WorldTime % 1000L) * 0.001f;
        for (int i = 0; i < JointCount; i++)
        {
            Joint joint = this._joints[i];
            if (joint.Life <= 0f)
            {
                continue;
            }

            Batch.AddTrail(joint.Trail, SourceQuadBatch.TrailFaces.Both, joint.Light, SourceQuadBatch.TrailShade.FlareForce, (this._maxTails - 1) / 2, time, false);
        }

        Batch.End();
    }

    /// <summary>
    /// Mutable per-joint state, reused across casts and reset field by field in OnStart.
    /// </summary>
    private sealed class Joint
    {
        public SourceTrail Trail;
        public int SubType;
        public float Scale;
        public Vector3 Angle;
        public Vector3 Position;
        public Vector3 StartPosition;
        public Vector3 Light;
        public float Velocity;
        public float MultiUse;
        public float Delay;
        public float Radius;
        public float Roll;
        public float Life;
        public int Pushes;
    }
}
