/*
 * Plays a skill visual around a caster: three arrow models fade at the caster's position, a fourth
 * grows at the chest bone, and a carrier model that is never drawn seeds flares from its bones
 * that then home back onto the chest. The models get AnimationSpeed 0 at load, so every pose comes
 * from the shared _frame that OnTick advances. OnStart arms three timers (40, 15 and 40 ticks)
 * that OnTick counts down by the frame factor while it decays lights, seeds flares and moves them.
 * OnDraw draws whatever timers still run plus every live flare's trail, and HasActiveContent keeps
 * the effect alive until all timers end and the last flare dies.
 */
namespace Client.Main.Objects.Effects;

using System;
using System.Threading.Tasks;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Client.Main.Graphics;
using Client.Main.Objects.Effects.Joints;

internal sealed class InfinityArrowEffect : SourceSkillEffectBase
{
    /// <summary>
    /// Slots follow ArrowPaths in order: slots 0-2 share the fading light and slot 3 is the growing
    /// chest arrow. A slot stays null when its model fails to load, and drawing skips it.
    /// </summary>
    private readonly SourceModelRenderer?[] _arrows = new SourceModelRenderer?[4];
    private SourceModelRenderer? _carrier;
    private Texture2D? _flareTexture;
    /// <summary>
    /// Fixed pool of 384 flare slots reused by their Live flag; when every slot is live, SpawnFlare
    /// drops the new flare.
    /// </summary>
    private readonly Flare[] _flares = new Flare[384];
    /// <summary>
    /// Caster yaw captured once at start, so arrows 0-2 keep that heading even if the caster turns.
    /// </summary>
    private float _yaw;
    /// <summary>
    /// Shared animation time for all arrows and the carrier, grown by 0.3 per tick of factor; after
    /// 10 ticks at factor 1 every model is posed at frame 3.
    /// </summary>
    private float _frame;
    private float _arrowsLifeTime;
    private float _arrow4LifeTime;
    private float _carrierLifeTime;
    private float _arrowLight = 1f;
    private Vector3 _arrow4Light = new(1f, 0.5f, 0.3f);
    private float _arrow4Scale = 1f;

    public InfinityArrowEffect(WalkerObject caster)
        : base(caster, 0f, 0f, 3072)
    {
    }

    private static readonly string[] ArrowPaths =
    {
        "Skill/arrowsre02.bmd",
        "Skill/arrowsre03.bmd",
        "Skill/arrowsre04.bmd",
        "Skill/arrowsre05.bmd",
    };

    protected override async Task LoadEffectContent()
    {
        _flareTexture = await LoadTexture(FlareTexturePath);

        for (int i = 0; i < ArrowPaths.Length; i++)
        {
            var arrow = await LoadModel(ArrowPaths[i], -2, -1);
            if (arrow != null)
            {
                // The arrows do not animate on their own; their frame is set explicitly.
                arrow.AnimationSpeed = 0f;
            }

            _arrows[i] = arrow;
        }

        _carrier = await LoadModel(CarrierPath, -2, -1);
        if (_carrier != null)
        {
            _carrier.AnimationSpeed = 0f;
        }
    }

    protected override void OnStart()
    {
        _yaw = CasterYawDegrees;
        // Timers are in ticks of the frame factor: at factor 1 the three arrows last 40 ticks, the
        // chest arrow 15 and flare seeding 40.
        _arrowsLifeTime = 40f;
        _arrow4LifeTime = 15f;
        _carrierLifeTime = 40f;
    }

    private const string CarrierPath = "Skill/arrowsre01.bmd";
    private const string FlareTexturePath = "Effect/Flare02.jpg";
    private const float ModelVelocity = 0.3f;
    private const int ChestBone = 29;

    private Vector3 ChestPosition
    {
        // Recomputed on each read, so the chest arrow, the carrier and homing flares follow the
        // moving chest bone.
        get { return GetCasterBonePosition(ChestBone, 100f); }
    }

    protected override void OnTick(float factor)
    {
        _frame += ModelVelocity * factor;

        if (_arrowsLifeTime > 0f)
        {
            // The first three arrows share one fading light; the fourth arrow has its own
            // scale/light timer.
            _arrowLight *= MathF.Pow(0.95f, factor);
            // At factor 1 the shared arrow light ends near 0.95^40, about 0.13.
            _arrowsLifeTime -= factor;
        }

        if (_arrow4LifeTime > 0f)
        {
            // Compound change raised to factor so the result is the same at any frame rate: after
            // 15 ticks the scale is 1.2^15, about 15.4, while the light falls to 0.9^15, about
            // 0.21.
            _arrow4Scale *= MathF.Pow(1.2f, factor);
            _arrow4Light *= MathF.Pow(0.9f, factor);
            _arrow4LifeTime -= factor;
        }

        if (_carrierLifeTime > 0f)
        {
            EmitCarrierFlares(factor);
            _carrierLifeTime -= factor;
        }

        MoveFlares(factor);
    }

    private void EmitCarrierFlares(float factor)
    {
        var carrier = _carrier;
        if (carrier == null)
        {
            return;
        }

        var chestPosition = ChestPosition;
        // The carrier is placed at the chest and posed at _frame before its bones are read, so new
        // flares follow the current pose; its yaw follows the caster's current angle, not _yaw.
        carrier.Position = chestPosition;
        carrier.Angle = new Vector3(0f, 0f, Caster.Angle.Z);
        carrier.SetAnimationTime(_frame);
        carrier.Update(LastGameTime);

        var bones = carrier.GetBoneTransforms();
        if (bones == null)
        {
            return;
        }

        var carrierWorld = carrier.WorldPosition;
        // The bones.Length bound keeps a short skeleton from being indexed past its end; at most
        // eight bones (1-4 and 6-9) emit per tick, each only when FpsCheck passes.
        for (int boneIndex = 1; boneIndex <= 9 && boneIndex < bones.Length; boneIndex++)
        {
            // Bones 1..9 emit flares, except bone 5.
            if (boneIndex == 5 || !FpsCheck(1, factor))
            {
                continue;
            }

            var local = bones[boneIndex].Translation;
            // Bone translations are model-local, so the carrier's world matrix turns them into the
            // world spawn point.
            SpawnFlare(Vector3.Transform(local, carrierWorld));
        }
    }

    private void SpawnFlare(Vector3 position)
    {
        for (int i = 0; i < _flares.Length; i++)
        {
            // Writes through ref so the pooled struct is changed in place rather than copied.
            ref var flare = ref _flares[i];
            if (flare.Live)
            {
                continue;
            }

            flare.Live = true;
            flare.Position = position;
            // Each flare starts with the caster's yaw, light (1, 0.5, 0.3), speed 7 and 35 ticks
            // to live.
            flare.Angle = new Vector3(0f, 0f, CasterYawDegrees);
            flare.Light = new Vector3(1f, 0.5f, 0.3f);
            flare.Velocity = 7f;
            flare.LifeTime = 35f;
            int maxTails = SourceJointMath.ScaledMaxTails(8);
            // A pooled trail is reused only when its capacity matches the current scaled tail
            // count; otherwise it is replaced, so a changed count never leaves a trail of the old
            // size.
            if (flare.Trail == null || flare.Trail.MaxTails != maxTails)
            {
                flare.Trail = new SourceTrail(maxTails);
            }
            else
            {
                flare.Trail.Clear();
            }

            // Seeds the trail with the spawn point so its first segment starts there.
            flare.Trail.Push(position, flare.Angle, 20f);
            return;
        }
    }

    private void MoveFlares(float factor)
    {
        var chestPosition = ChestPosition;
        // Computed once for all flares: at factor 1 each tick keeps 25/30 of the light, so the
        // last 10 ticks leave about 0.16 of it.
        float fade = MathF.Pow(25f / 30f, factor);
        for (int i = 0; i < _flares.Length; i++)
        {
            ref var flare = ref _flares[i];
            if (!flare.Live)
            {
                continue;
            }

            SourceJointMath.AngleBasis(flare.Angle, out var right, out var forward, out var up);
            // Each step moves the flare along its negative forward axis at its current speed.
            flare.Position += -forward * (flare.Velocity * factor);

            // Phase one, LifeTime 35 down to 25: the flare turns 10 per tick and climbs 2.5 per
            // tick without homing.
            if (flare.LifeTime >= 25f)
            {
                flare.Angle.Z -= 10f * factor;
                flare.Position.Z += 2.5f * factor;
            }
            else
            {
                // Phase two: speed grows 5 per tick up to 30; from 7 at factor 1 it goes 12, 17,
                // 22, 27, then clamps at 30.
                flare.Velocity = MathF.Min(flare.Velocity + (factor * 5f), 30f);
                float previousZ = flare.Angle.Z;
                float distance = SourceJointMath.MoveHoming(ref flare.Position, ref flare.Angle, chestPosition, flare.Velocity, factor);
                // A flare within 70 of the chest that turned more than 20 in this step at speed 20
                // or more loses 10 per tick of factor, which the next tick's +5 only partly
                // restores.
                if (distance <= 70f && MathF.Abs(previousZ - flare.Angle.Z) > 20f && flare.Velocity >= 20f)
                {
                    flare.Velocity -= factor * 10f;
                }

                if (flare.LifeTime < 10f)
                {
                    // All three channels are set from the red channel times fade, so from here the
                    // flare is drawn in equal channels.
                    flare.Light = new Vector3(flare.Light.X * fade);
                }
            }

            // The trail records the new position with the basis computed at the start of this
            // step.
            flare.Trail.Push(flare.Position, right, up, 20f);
            flare.LifeTime -= factor;
            // Dies once LifeTime goes negative, so at factor 1 a flare lives 36 ticks.
            if (flare.LifeTime < 0f)
            {
                flare.Live = false;
            }
        }
    }

    protected override bool HasActiveContent()
    {
        if (_arrowsLifeTime > 0f || _arrow4LifeTime > 0f || _carrierLifeTime > 0f)
        {
            return true;
        }

        for (int i = 0; i < _flares.Length; i++)
        {
            if (_flares[i].Live)
            {
                return true;
            }
        }

        return false;
    }

    protected override void OnDraw()
    {
        // Arrows 0-2 use the start yaw converted to radians; the chest arrow below uses
        // Caster.Angle.Z as is.
        var angleRadians = new Vector3(0f, 0f, MathHelper.ToRadians(_yaw));
        var casterPosition = CasterPosition;

        // Arrows 0-2 render while their shared lifetime remains positive. Arrow 3 is drawn
        // separately at the chest bone with its own scale and light.
        if (_arrowsLifeTime > 0f)
        {
            for (int i = 0; i < 3; i++)
            {
                var arrow = _arrows[i];
                if (arrow == null)
                {
                    continue;
                }

                arrow.SetAnimationTime(_frame);
                arrow.Update(LastGameTime);
                arrow.DrawInstance(casterPosition, angleRadians, scale: 1f, light: new Vector3(_arrowLight));
            }
        }

        if (_arrow4LifeTime > 0f && _arrows[3] != null)
        {
            var arrow = _arrows[3]!;
            arrow.SetAnimationTime(_frame);
            arrow.Update(LastGameTime);
            arrow.DrawInstance(
                ChestPosition,
                new Vector3(0f, 0f, Caster.Angle.Z),
                scale: _arrow4Scale,
                light: _arrow4Light);
        }

        // Flares are drawn, and End is called, only when Begin succeeds.
        if (Batch.Begin(_flareTexture!, Blendings.InverseSourceColorAdditive, DepthStencilState.DepthRead, SamplerState.LinearWrap))
        {
            for (int i = 0; i < _flares.Length; i++)
            {
                ref readonly var flare = ref _flares[i];
                if (!flare.Live)
                {
                    continue;
                }

                Batch.AddTrail(flare.Trail, SourceQuadBatch.TrailFaces.Two, flare.Light, SourceQuadBatch.TrailShade.Flat, flare.Trail.MaxTails - 1, 0f, false, 0f, 0);
            }

            Batch.End();
        }
    }

    protected override void DisposeEffect()
    {
        // Disposes the arrow models and the carrier; null slots are skipped.
        for (int i = 0; i < _arrows.Length; i++)
        {
            _arrows[i]?.Dispose();
        }

        _carrier?.Dispose();
    }
    /// <summary>
    /// Pool entry changed in place through ref; its Trail survives between uses of a slot so it can
    /// be cleared instead of reallocated.
    /// </summary>
    private struct Flare
    {
        public bool Live;
        public Vector3 Position;
        public Vector3 Angle;
        public Vector3 Light;
        public float Velocity;
        public float LifeTime;
        public SourceTrail? Trail;
    }
}
