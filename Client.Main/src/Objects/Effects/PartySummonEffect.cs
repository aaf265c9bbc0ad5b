/*
 * Plays a party-summon effect: an emblem circle model and a light circle model drawn at the
 * caster's position and yaw, plus flares rising from random points within 200 units of the center
 * and joints that hover 600 units above such points before falling. OnStart sets the circle and
 * light timers to 250. OnTick emits particles from the light timer, counts both timers down,
 * advances a manual animation frame and moves two fixed pools of 64 particles. OnDraw renders
 * joint trails, the two models with alpha fades, then flare sprites; the effect stays active while
 * any timer or particle remains.
 */
using System;
using System.Threading.Tasks;
using Client.Main.Controllers;
using Client.Main.Graphics;
using Client.Main.Objects.Effects.Joints;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Client.Main.Objects.Effects;

internal sealed class PartySummonEffect : SourceSkillEffectBase
{
    private const string CircleModelPath = "Skill/Circle01.bmd";
    private const string CircleLightModelPath = "Skill/Circle02.bmd";
    private const string EmblemTexturePath = "Effect/Magic_b.jpg";
    private const string FlareTexturePath = "Effect/flareBlue.jpg";
    private const string SoundPath = "Sound/eSummon.wav";
    private const float ModelVelocity = 0.3f;
    private const int JointMaxTails = 20;
    private static readonly Vector3 CircleBodyLight = new(0.5f, 0.5f, 1f);
    private static readonly Vector3 CircleLightBodyLight = new(0.1f, 0.1f, 10f);
    private readonly Flare[] _flares = new Flare[64];
    private readonly Joint[] _joints = new Joint[64];
    private SourceModelRenderer _circle;
    private SourceModelRenderer _circleLight;
    private Texture2D _flareTexture;
    private Vector3 _origin;
    private Vector3 _angle;
    /// <summary>
    /// Both timers count down from 250 by the frame factor; the alpha fades and emission windows
    /// are computed from them, and either one above zero keeps the effect active.
    /// </summary>
    private float _circleLife;
    private float _lightLife;
    /// <summary>
    /// Advanced by 0.3 per unit of factor and pushed into both models at draw time, because their
    /// own AnimationSpeed is set to 0 on load.
    /// </summary>
    private float _frame;

    public PartySummonEffect(WalkerObject caster)
        : base(caster, float.MaxValue, 0.2f, 25664)
    {
    }

    protected override async Task LoadEffectContent()
    {
        // Either model may come back null, so every later use is null-checked; the emblem texture
        // replaces all textures of the first circle only.
        this._circle = await LoadModel(CircleModelPath, 0);
        this._circleLight = await LoadModel(CircleLightModelPath, 0);
        foreach (var model in new[] { this._circle, this._circleLight })
        {
            if (model != null)
            {
                model.AnimationSpeed = 0f;
                model.UseNormalBlend();
            }
        }

        this._circle?.OverrideAllTextures(await LoadTexture(EmblemTexturePath));
        this._flareTexture = await LoadTexture(FlareTexturePath);
    }

    protected override void OnStart()
    {
        this._origin = this.CasterPosition;
        this._angle = new Vector3(0f, 0f, this.CasterYawDegrees);
        this._circleLife = 250f;
        this._lightLife = 250f;
        SoundController.Instance.PlayBuffer(SoundPath);
    }

    protected override void OnTick(float factor)
    {
        if (this._lightLife > 0f)
        {
            // Emission runs while more than 30 light units remain and is further gated by frame
            // checks; joints stop 10 units earlier, at 40.
            if (this._lightLife > 30f && FpsCheck(2, factor))
            {
                // A random yaw applied to a Y offset of 0 to 199 places the point anywhere within
                // a disc of radius 200 around the center; flare and joint share it, with the joint
                // lifted 600 units.
                var angle = new Vector3(0f, 0f, MuGame.Random.Next(360));
                var position = this._origin + SourceJointMath.Rotate(
                    new Vector3(0f, MuGame.Random.Next(200), 0f),
                    angle);
                if (FpsCheck(1, factor))
                {
                    SpawnFlare(position);
                }

                if (this._lightLife > 40f && FpsCheck(1, factor))
                {
                    SpawnJoint(position + Vector3.UnitZ * 600f);
                }
            }

            this._lightLife -= factor;
        }

        if (this._circleLife > 0f)
        {
            this._circleLife -= factor;
        }

        this._frame += ModelVelocity * factor;
        MoveFlares(factor);
        MoveJoints(factor);
    }

    private void SpawnFlare(Vector3 position)
    {
        for (var i = 0; i < this._flares.Length; i++)
        {
            ref var flare = ref this._flares[i];
            if (flare.Live)
            {
                continue;
            }

            // Overwrites the whole slot: life 30 to 39 units, white light and an initial upward
            // speed of 0 to 1.98 (Next(100) / 50); when all 64 slots are live the flare is
            // dropped.
            flare = new Flare
            {
                Live = true,
                Position = position,
                Velocity = new Vector3(0f, 0f, MuGame.Random.Next(100) / 50f),
                Light = Vector3.One,
                LifeTime = 30 + MuGame.Random.Next(10)
            };

            return;
        }
    }

    private void SpawnJoint(Vector3 position)
    {
        for (var i = 0; i < this._joints.Length; i++)
        {
            ref var joint = ref this._joints[i];
            if (joint.Live)
            {
                continue;
            }

            var maximumTails = SourceJointMath.ScaledMaxTails(JointMaxTails);
            if (joint.Trail == null || joint.Trail.MaxTails != maximumTails)
            {
                joint.Trail = new SourceTrail(maximumTails);
            }
            else
            {
                joint.Trail.Clear();
            }

            joint.Live = true;
            joint.Position = position;
            // Downward speed starts at 35 to 54 and life at 25 to 74 units; a joint holds still
            // until its life drops to 25, so any life above that is spent hovering.
            joint.DirectionZ = -(MuGame.Random.Next(20) + 35);
            joint.LifeTime = 25 + MuGame.Random.Next(50);
            return;
        }
    }

    private void MoveFlares(float factor)
    {
        var decay = MathF.Pow(0.98f, factor);
        for (var i = 0; i < this._flares.Length; i++)
        {
            ref var flare = ref this._flares[i];
            if (!flare.Live)
            {
                continue;
            }

            // Life is decremented before moving, so a flare that expires this tick does not move.
            flare.LifeTime -= factor;
            if (flare.LifeTime <= 0f)
            {
                flare.Live = false;
                continue;
            }

            flare.Position += flare.Velocity * factor;
            // Upward speed grows by 0.4 per unit of factor, capped at 8 times the factor; light
            // shrinks by 0.98 to the factor in the last 5 life units, floored at zero.
            flare.Velocity.Z = MathF.Min(8f * factor, flare.Velocity.Z + 0.4f * factor);
            if (flare.LifeTime < 5f)
            {
                flare.Light = Vector3.Max(Vector3.Zero, flare.Light * decay);
            }
        }
    }

    private void MoveJoints(float factor)
    {
        var trailAngle = new Vector3(0f, 0f, 45f);
        for (var i = 0; i < this._joints.Length; i++)
        {
            ref var joint = ref this._joints[i];
            if (!joint.Live)
            {
                continue;
            }

            // In the last 25 life units the downward speed grows by 5 per unit of factor, so the
            // fall accelerates; a trail point is pushed every tick, hovering or falling, always
            // with a fixed 45-degree yaw.
            if (joint.LifeTime <= 25f)
            {
                joint.DirectionZ -= 5f * factor;
                joint.Position.Z += joint.DirectionZ * factor;
            }

            joint.Trail.Push(joint.Position, trailAngle);
            joint.LifeTime -= factor;
            if (joint.LifeTime < 0f)
            {
                joint.Live = false;
            }
        }
    }

    protected override bool HasActiveContent()
    {
        if (this._circleLife > 0f || this._lightLife > 0f)
        {
            return true;
        }

        for (var i = 0; i < this._flares.Length; i++)
        {
            if (this._flares[i].Live)
            {
                return true;
            }
        }

        for (var i = 0; i < this._joints.Length; i++)
        {
            if (this._joints[i].Live)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Rounds to a multiple of 0.02: 0.537 becomes round(26.85) = 27, giving 0.54.
    /// </summary>
    private static float Quantize(float v) => MathF.Round(v * 50f) / 50f;

    protected override void OnDraw()
    {
        if (Batch.Begin(this._flareTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead))
        {
            for (var i = 0; i < this._joints.Length; i++)
            {
                ref var joint = ref this._joints[i];
                if (joint.Live)
                {
                    Batch.AddTrail(
                        joint.Trail,
                        SourceQuadBatch.TrailFaces.Both,
                        Vector3.One,
                        SourceQuadBatch.TrailShade.Flat,
                        joint.Trail.MaxTails - 1);
                }
            }

            Batch.End();
        }

        // The yaw was stored in degrees at start and is converted to radians only here.
        var angle = new Vector3(0f, 0f, MathHelper.ToRadians(this._angle.Z));
        if (this._circle != null && this._circleLife > 0f)
        {
            // Alpha ramps from 0 at life 250 to 1 at life 240 (245 gives 0.5), then becomes life
            // times 0.1, which is 24 just below 240 and falls to 1 at 10 and 0 at 0.
            var alpha = this._circleLife > 240f ? (250f - this._circleLife) * 0.1f : this._circleLife * 0.1f;
            this._circle.SetAnimationTime(this._frame);
            this._circle.Update(this.LastGameTime);
            this._circle.DrawInstance(this._origin, angle, 1f, CircleBodyLight, Quantize(alpha));
        }

        if (this._circleLight != null && this._lightLife > 0f)
        {
            // Same ramp, but with >= so life 240 gives 1, and capped at 0.5; the U scroll moves
            // from -2.5 at life 250 towards 0 as life runs out.
            var alpha = this._lightLife >= 240f ? (250f - this._lightLife) * 0.1f : this._lightLife * 0.1f;
            this._circleLight.ScrollU = -this._lightLife * 0.01f;
            this._circleLight.SetAnimationTime(this._frame);
            this._circleLight.Update(this.LastGameTime);
            this._circleLight.DrawInstance(
                this._origin,
                angle,
                1f,
                CircleLightBodyLight,
                Quantize(MathF.Min(0.5f, alpha)));
        }

        if (Batch.Begin(this._flareTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead))
        {
            for (var i = 0; i < this._flares.Length; i++)
            {
                ref var flare = ref this._flares[i];
                if (flare.Live)
                {
                    Batch.AddSprite(flare.Position, 0.2f, flare.Light);
                }
            }

            Batch.End();
        }
    }

    protected override void DisposeEffect()
    {
        // Nulling the models after disposal makes the draw-time null checks skip them.
        this._circle?.Dispose();
        this._circleLight?.Dispose();
        this._circle = null;
        this._circleLight = null;
    }

    private struct Flare
    {
        public bool Live;
        public Vector3 Position;
        public Vector3 Velocity;
        public Vector3 Light;
        public float LifeTime;
    }

    private struct Joint
    {
        public bool Live;
        public Vector3 Position;
        public float DirectionZ;
        public float LifeTime;
        public SourceTrail Trail;
    }
}
