/*
 * Draws a plasma-storm skill: lightning bolts leave a point near the caster and home in on a main
 * target and up to ten nearby monsters, while coil joints spiral around the caster. OnStart fills
 * a fixed 50-slot joint array once. OnTick moves every live joint and counts its life down. OnDraw
 * renders the trails in two additive passes, one per texture. The clamped fenrir type picks the
 * subtypes, which choose colour, texture and coil behaviour, and an invalid main target leaves the
 * effect with no joints at all.
 */
namespace Client.Main.Objects.Effects;

using Client.Data;
using Client.Main.Controllers;
using Client.Main.Controls;
using Client.Main.Core.Utilities;
using Client.Main.Graphics;
using Client.Main.Models;
using Client.Main.Objects.Effects.Joints;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

internal sealed class PlasmaStormEffect : SourceSkillEffectBase
{
    /// <summary>
    /// Each target gets 4 bolt joints and 6 coils are added, so 4 + 10 × 4 + 6 = 50 fills MaxJoints
    /// exactly.
    /// </summary>
    private const int MaxSecondaryTargets = 10;
    private const int MaxJoints = 50;
    private readonly WalkerObject _mainTarget;
    private readonly int _fenrirType;
    /// <summary>
    /// Slots fill front to back and _jointCount marks the used prefix; dead joints are only
    /// flagged, never removed or reused.
    /// </summary>
    private readonly Joint[] _joints = new Joint[MaxJoints];
    private int _jointCount;
    private Texture2D _thunderTexture;
    private Texture2D _flashTexture;

    public PlasmaStormEffect(WalkerObject caster, WalkerObject mainTarget, int fenrirType)
        : base(caster, float.MaxValue, 0.56f, 4096)
    {
        this._mainTarget = mainTarget;
        // Clamped to 0–3 so subtypes stay within the ranges the light tables and draw passes
        // handle: bolts 0–7, coils 11–14.
        this._fenrirType = System.Math.Clamp(fenrirType, 0, 3);
        this.BoundingBoxLocal = new BoundingBox(new Vector3(-4000F, -4000F, -1000F), new Vector3(4000F, 4000F, 2000F));
    }

    protected override async System.Threading.Tasks.Task LoadEffectContent()
    {
        this._thunderTexture = await LoadTexture("Effect/JointThunder01.jpg");
        this._flashTexture = await LoadTexture("Effect/Flashing.jpg");
    }

    protected override void OnStart()
    {
        SoundController.Instance.PlayBufferSingleChannel("Sound/pWskill.wav");
        _ = MuGame.Random.Next(360);
        // Returning here leaves _jointCount at zero, so HasActiveContent reports false; the sound
        // has already played.
        if (this._mainTarget == null || this._mainTarget.World == null || this._mainTarget.Status == GameControlStatus.Disposed)
        {
            return;
        }

        // With fenrir type 0 the second subtype is 3, so both main-target bolts use the thunder
        // texture; types 1–3 give subtypes 4–6, which are drawn with the flash texture.
        for (var pair = 0; pair < 2; pair++)
        {
            this.SpawnPair(this._mainTarget, 3 + this._fenrirType);
        }

        if (this.World is WalkableWorldControl world)
        {
            var secondary = 0;
            // Skill 76's range is scaled by 100 into world units, and the check below compares
            // squared horizontal distance from the caster, ignoring height.
            var range = SkillDatabase.GetSkillRange(76) * 100F;
            var casterPosition = this.CasterPosition;
            foreach (var pair in world.WalkerObjectsById)
            {
                // The main target is not excluded, so if it is an in-range monster it gets bolts
                // from both passes.
                if (pair.Value is not MonsterObject monster || monster.IsDead || monster.Status == GameControlStatus.Disposed || monster.World != world)
                {
                    continue;
                }

                var delta = monster.WorldPosition.Translation - casterPosition;
                if ((delta.X * delta.X) + (delta.Y * delta.Y) > range * range)
                {
                    continue;
                }

                for (var repeat = 0; repeat < 2; repeat++)
                {
                    this.SpawnPair(monster, 4 + this._fenrirType);
                }

                // Only monsters that actually received bolts count towards the cap of ten.
                if (++secondary == MaxSecondaryTargets)
                {
                    break;
                }
            }
        }

        // The bolt passes use at most 44 slots, so all six coils always fit.
        for (var i = 0; i < 6; i++)
        {
            this.SpawnCoil();
        }
    }

    /// <summary>
    /// Rotates the caster-local offset (0, y, z) by the caster's pitch and roll, converted to
    /// degrees, and by its yaw, then adds the caster position.
    /// </summary>
    private Vector3 CasterOffset(float y, float z)
        => this.CasterPosition + SourceJointMath.Rotate(
            new Vector3(0F, y, z),
            new Vector3(MathHelper.ToDegrees(this.Caster.Angle.X), MathHelper.ToDegrees(this.Caster.Angle.Y), this.CasterYawDegrees));

    /// <summary>
    /// Both bolts share one start point and one random heading: a wide one with the base fenrir
    /// subtype at scale 100, and a thinner one with the given subtype at scale 80.
    /// </summary>
    private void SpawnPair(WalkerObject target, int secondSubtype)
    {
        var start = this.CasterOffset(-140F, 130F);
        var angle = new Vector3(MuGame.Random.Next(360), 0F, MuGame.Random.Next(360));
        this.SpawnThunder(target, start, angle, this._fenrirType, 100F);
        this.SpawnThunder(target, start, angle, secondSubtype, 80F);
    }

    private void SpawnThunder(WalkerObject target, Vector3 start, Vector3 angle, int subtype, float scale)
    {
        // Once all 50 slots are used, the bolt is silently dropped.
        if (this._jointCount >= this._joints.Length)
        {
            return;
        }

        ref var joint = ref this._joints[this._jointCount++];
        joint.Live = true;
        joint.SubType = subtype;
        joint.Target = target;
        joint.Position = start;
        joint.Angle = angle;
        joint.Scale = scale;
        // Subtype 7, reached as 4 + 3 for secondary targets, falls through to the default colour.
        joint.Light = subtype switch
        {
            0 => new Vector3(0.7F, 1F, 0.7F),
            1 => new Vector3(1F, 0.6F, 0.6F),
            2 => new Vector3(0.7F, 0.7F, 1F),
            3 => new Vector3(0.9F, 0.9F, 0.3F),
            4 => new Vector3(0.1F, 0.8F, 0.1F),
            5 => new Vector3(1F, 0.3F, 0.2F),
            6 => new Vector3(0.2F, 0.3F, 1F),
            _ => new Vector3(0.8F, 0.8F, 0.1F),
        };
        joint.Velocity = 50F;
        joint.Life = 20F;
        joint.Trail = new SourceTrail(SourceJointMath.ScaledMaxTails(50));
        joint.Trail.Push(start, angle, scale);
    }

    private void SpawnCoil()
    {
        if (this._jointCount >= this._joints.Length)
        {
            return;
        }

        // The side offset is 10 + [0, 40) − 20, so from −10 to 29 units, at a height of 130.
        var start = this.CasterOffset(10F + MuGame.Random.Next(40) - 20F, 130F);
        var angle = new Vector3(MuGame.Random.Next(360), 0F, MuGame.Random.Next(360));
        ref var joint = ref this._joints[this._jointCount++];
        joint.Live = true;
        joint.Coil = true;
        joint.SubType = 11 + this._fenrirType;
        joint.Angle = angle;
        joint.Scale = 60F;
        // Subtype 14 (fenrir type 3) gets no trail, light or motion. MoveCoil returns early for it
        // and OnDraw skips it, so its null Trail is never touched; it only holds a slot for 15
        // life units.
        if (joint.SubType is 14)
        {
            joint.Life = 15F;
            return;
        }

        joint.Trail = new SourceTrail(SourceJointMath.ScaledMaxTails(30));
        joint.Trail.Push(start, angle, joint.Scale);
        joint.Light = joint.SubType switch
        {
            11 => new Vector3(0.7F, 1F, 0.7F),
            12 => new Vector3(1F, 0.6F, 0.6F),
            _ => new Vector3(0.7F, 0.7F, 1F),
        };
        // For coils, Start is the spiral's axis point 150 units above the spawn point.
        // TargetPosition.X is the radius and TargetPosition.Y the spin angle, so the first
        // position sits 80 units off the axis.
        joint.Start = start + (Vector3.UnitZ * 150F);
        joint.TargetPosition = new Vector3(80F, -180F, 0F);
        joint.Position = joint.Start + SourceJointMath.Rotate(new Vector3(0F, 0F, 80F), joint.TargetPosition);
        joint.Velocity = -3F;
        // Weapon is a start delay of 2–4 life units and is added to Life, so every coil keeps the
        // same time after its delay; MultiUse controls the spiral steps per tick.
        joint.Weapon = MuGame.Random.Next(3) + 2;
        joint.MultiUse = 1F;
        joint.Life = 20F + joint.Weapon;
    }

    protected override void OnTick(float factor)
    {
        for (var i = 0; i < this._jointCount; i++)
        {
            ref var joint = ref this._joints[i];
            if (!joint.Live)
            {
                continue;
            }

            if (joint.Coil)
            {
                MoveCoil(ref joint, factor);
            }
            else
            {
                MoveThunder(ref joint, factor);
            }

            // With Life 20, a bolt dies once the count goes negative, after about 20 ticks at
            // factor 1.
            joint.Life -= factor;
            if (joint.Life < 0F)
            {
                joint.Live = false;
            }
        }
    }

    /// <summary>
    /// Moves the bolt forward along local −Y, then walks up to MaxTails homing steps in a single
    /// tick. Each step pushes a trail point whose angle is jittered by up to ±512/Scale degrees
    /// (±5.12 at scale 100, ±6.4 at scale 80), giving a jagged run of points toward the target.
    /// </summary>
    private static void MoveThunder(ref Joint joint, float factor)
    {
        joint.Position += SourceJointMath.Rotate(new Vector3(0F, -joint.Velocity, 0F), joint.Angle) * factor;
        var angle = joint.Angle;
        for (var i = 0; i < joint.Trail.MaxTails; i++)
        {
            // While the target lives, the bolt aims 80 units above its position; after disposal,
            // the last aimed point is kept.
            if (joint.Target != null && joint.Target.Status != GameControlStatus.Disposed)
            {
                joint.TargetPosition = joint.Target.WorldPosition.Translation + (Vector3.UnitZ * 80F);
            }

            // Distance is measured before the homing step; within 1.5 × Velocity, 75 units, the
            // walk stops early.
            var distance = Vector3.Distance(joint.Position, joint.TargetPosition);
            SourceJointMath.MoveHoming(ref joint.Position, ref joint.Angle, joint.TargetPosition, 50F, factor);
            var random = new Vector3((MuGame.Random.Next(1024) - 512) / joint.Scale, 0F, (MuGame.Random.Next(1024) - 512) / joint.Scale);
            angle = joint.Angle + random;
            joint.Trail.Push(joint.Position, angle, joint.Scale);
            if (distance < joint.Velocity * 1.5F)
            {
                break;
            }

            _ = MuGame.Random.Next(4);
            joint.Position += SourceJointMath.Rotate(new Vector3(0F, -joint.Velocity * factor, 0F), angle) * factor;
        }

        // A final point at the end position closes the run, whether the loop broke early or ran to
        // MaxTails.
        joint.Trail.Push(joint.Position, angle, joint.Scale);
    }

    /// <summary>
    /// Coils wait out their Weapon delay, then add MultiUse − 1 spiral steps per tick. In each step
    /// the axis slides along the coil's angle by Velocity, which starts at −3 and keeps falling,
    /// while the spin angle drops 20 and the radius 2.5 per unit factor. At factor 1, MultiUse goes
    /// 1, 3, 5, so the first tick after the delay adds no points, the next two, then four. Growth
    /// stops once the trail is one point short of full.
    /// </summary>
    private static void MoveCoil(ref Joint joint, float factor)
    {
        if (joint.SubType is 14)
        {
            return;
        }

        if (joint.Trail.SegmentCount < joint.Trail.MaxTails - 1)
        {
            if (joint.Weapon <= 0F)
            {
                for (var i = 1; i < joint.MultiUse; i++)
                {
                    joint.Trail.Push(joint.Position, joint.Angle, joint.Scale);
                    joint.Start += SourceJointMath.Rotate(new Vector3(0F, joint.Velocity * factor, 0F), joint.Angle);
                    joint.TargetPosition.Y -= 20F * factor;
                    var rotation = new Vector3(0F, joint.TargetPosition.Y, joint.Angle.Z);
                    joint.Position = joint.Start + SourceJointMath.Rotate(new Vector3(0F, 0F, joint.TargetPosition.X), rotation);
                    joint.Velocity -= 2F * factor;
                    joint.TargetPosition.X -= 2.5F * factor;
                }

                joint.MultiUse += 2F * factor;
            }
            else
            {
                joint.Weapon -= factor;
            }
        }

        if (joint.Life < 10F)
        {
            // Over the last 10 life units the light is multiplied by 1/1.3 per unit factor, ending
            // at about 0.07 of its value.
            joint.Light *= MathF.Pow(0.7692308F, factor);
        }
    }

    protected override bool HasActiveContent()
    {
        for (var i = 0; i < this._jointCount; i++)
        {
            if (this._joints[i].Live)
            {
                return true;
            }
        }

        return false;
    }

    protected override void OnDraw()
    {
        var frameFactor = SourceJointMath.FrameFactor;
        // World time in milliseconds modulo 1000, as a fraction: 12345 ms gives 0.345.
        var textureTime = ((long)FPSCounter.Instance.WorldTime % 1000L) * 0.001F;
        // 2 raised to the frame factor; bolt trails get 16 divided by it and the texture time
        // multiplied by it.
        var scaleRate = MathF.Pow(2F, frameFactor);
        if (this.Batch.Begin(this._thunderTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearWrap))
        {
            for (var i = 0; i < this._jointCount; i++)
            {
                ref var joint = ref this._joints[i];
                // This thunder-texture pass takes every coil except subtype 14 and bolts of
                // subtypes 0–3; bolts 4–7 are left for the flash pass.
                if (!joint.Live || (joint.Coil && joint.SubType is 14) || (!joint.Coil && joint.SubType > 3))
                {
                    continue;
                }

                if (joint.Coil)
                {
                    // Coils use the flare shade, with (MaxTails − 1) / 2 computed in integer
                    // division.
                    this.Batch.AddTrail(joint.Trail, SourceQuadBatch.TrailFaces.Both, joint.Light, SourceQuadBatch.TrailShade.FlareForce, (joint.Trail.MaxTails - 1) / 2, textureTime, false);
                }
                else
                {
                    this.Batch.AddTrail(joint.Trail, SourceQuadBatch.TrailFaces.Both, joint.Light, SourceQuadBatch.TrailShade.Flat, 16F / scaleRate, textureTime * scaleRate);
                }
            }

            this.Batch.End();
        }

        // If the flash batch cannot begin, the whole flash pass is skipped.
        if (!this.Batch.Begin(this._flashTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            return;
        }

        for (var i = 0; i < this._jointCount; i++)
        {
            ref var joint = ref this._joints[i];
            if (!joint.Live || joint.Coil || joint.SubType <= 3)
            {
                continue;
            }

            this.Batch.AddTrail(joint.Trail, SourceQuadBatch.TrailFaces.Both, joint.Light, SourceQuadBatch.TrailShade.Flat, 16F / scaleRate, textureTime * scaleRate);
        }

        this.Batch.End();
    }

    /// <summary>
    /// Bolts and coils share this layout. For coils, TargetPosition holds radius and spin angle,
    /// Weapon the start delay and MultiUse the steps per tick. Target is used only by bolts.
    /// </summary>
    private struct Joint
    {
        public bool Live;
        public bool Coil;
        public int SubType;
        public WalkerObject Target;
        public Vector3 Position;
        public Vector3 Start;
        public Vector3 TargetPosition;
        public Vector3 Angle;
        public Vector3 Light;
        public float Scale;
        public float Velocity;
        public float Life;
        public float Weapon;
        public float MultiUse;
        public SourceTrail Trail;
    }
}
