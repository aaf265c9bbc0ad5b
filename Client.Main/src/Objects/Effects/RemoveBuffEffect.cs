/*
 * Plays a spell effect around a caster and strips a fixed list of buff ids from that caster's
 * locally tracked state when it starts. OnStart launches six ribbon joints stacked below a point
 * 100 units above the caster. OnTick spirals each joint inward, then lifts it and spawns up to
 * four ground shockwaves. OnDraw renders live joints and shocks in two additive batches using the
 * textures from LoadEffectContent. HasActiveContent reports whether anything is still alive.
 */
using System;
using Client.Main.Controllers;
using Client.Main.Graphics;
using Client.Main.Objects.Effects.Joints;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Client.Main.Objects.Effects;

internal sealed class RemoveBuffEffect : SourceSkillEffectBase
{
    private const int JointCount = 6;
    private const int ShockCount = 4;

    private static readonly byte[] TargetBuffs =
    [
        1, 2, 8, 4, 5, 9,
    ];

    private static readonly byte[] CasterBuffs =
    [
        55, 56, 57, 58, 61, 72, 86, 8, 1, 2, 7, 18, 19, 4, 5, 25,
    ];

    private readonly Joint[] _joints = new Joint[JointCount];
    private readonly Shock[] _shocks = new Shock[ShockCount];
    private Texture2D? _ribbonTexture;
    private Texture2D? _shockTexture;

    public RemoveBuffEffect(WalkerObject caster) : base(caster, 3.5f, 0.56f, 1200)
    {
    }

    protected override async System.Threading.Tasks.Task LoadEffectContent()
    {
        _ribbonTexture = await LoadTexture("Effect/flare02.jpg");
        _shockTexture = await LoadTexture("Effect/ShockWave.jpg");
    }

    protected override void OnStart()
    {
        // Buffs are cleared before any visuals spawn. Null network objects are passed through and
        // skipped inside ClearBuffs.
        ClearCasterBuffs(MuGame.Network?.GetCharacterState(), MuGame.Network?.GetBuffManager(), Caster.NetworkId);
        var position = CasterPosition + Vector3.UnitZ * 100f;
        // Heights step down by 10, so the joints sit at Z offsets 100, 90, 80, 80, 70 and 60. Each
        // subtype appears twice with yaws 180 apart from its pair.
        Spawn(0, position, 45f, 5);
        position.Z -= 10f;
        Spawn(1, position, 135f, 6);
        position.Z -= 10f;
        Spawn(2, position, 225f, 7);
        Spawn(3, position, 90f, 5);
        position.Z -= 10f;
        Spawn(4, position, 180f, 6);
        position.Z -= 10f;
        Spawn(5, position, 270f, 7);
        // The cancel sound plays only when the world index is 31.
        if (World?.WorldIndex == 31)
        {
            SoundController.Instance.PlayBuffer("Sound/BattleCastle/sDMagicCancel.wav");
        }
    }

    private void Spawn(int index, Vector3 start, float yaw, int subtype)
    {
        // A ref local is required because Joint is a struct. A plain copy would leave the array
        // element unchanged.
        ref var joint = ref _joints[index];
        joint.Live = true;
        joint.SubType = subtype;
        joint.Start = start;
        joint.Direction = new Vector3(0f, 800f, 0f);
        joint.Angle = new Vector3(0f, 0f, yaw);
        // Subtype 7 drops red, 6 drops green, and any other subtype drops blue to 0.8.
        joint.Light = subtype switch
        {
            7 => new Vector3(0.8f, 1f, 1f),
            6 => new Vector3(1f, 0.8f, 1f),
            _ => new Vector3(1f, 1f, 0.8f),
        };
        joint.Scale = 170f;
        joint.Life = 60f;
        joint.Trail = new SourceTrail(SourceJointMath.ScaledMaxTails(30));
        // The first trail point is the 800-unit direction rotated by the yaw, so the ribbon starts
        // 800 units out from Start.
        var position = start + SourceJointMath.Rotate(joint.Direction, joint.Angle);
        joint.Trail.Push(position, joint.Angle, joint.Scale);
    }

    protected override void OnTick(float factor)
    {
        for (var index = 0; index < _shocks.Length; index++)
        {
            ref var shock = ref _shocks[index];
            if (!shock.Live)
            {
                continue;
            }
            // Shocks start with Life 15, so Light starts at 0.75 and fades linearly to 0 as Scale
            // grows by 2 per unit of factor.
            shock.Scale += 2f * factor;
            shock.Light = new Vector3(shock.Life / 20f);
            shock.Life -= factor;
            if (shock.Life <= 0f)
            {
                shock.Live = false;
            }
        }

        for (var index = 0; index < _joints.Length; index++)
        {
            ref var joint = ref _joints[index];
            if (!joint.Live)
            {
                continue;
            }
            // Three substeps per tick add 30 × factor to the yaw and push three trail points,
            // which gives a denser ribbon.
            for (var step = 0; step < 3; step++)
            {
                joint.Angle.Z += 10f * factor;
                var position = joint.Start + SourceJointMath.Rotate(joint.Direction, joint.Angle);
                joint.Trail.Push(position, joint.Angle, joint.Scale);
                // Weapon stays 0 until the radius goes negative. Until then the radius shrinks by
                // 0.95^factor each substep. At factor 1, 800 falls below 10 after 86 substeps,
                // about 29 ticks, and is then flipped to -10 to start the next phase.
                if (joint.Weapon == 0f)
                {
                    joint.Direction.Y *= MathF.Pow(0.95f, factor);
                    if (joint.Direction.Y < 10f)
                    {
                        joint.Direction.Y = -10f;
                    }
                }
                if (joint.Weapon > 40f)
                {
                    joint.Direction.Y -= 20f * factor;
                    joint.Angle.Z -= 5f * factor;
                    joint.Scale += 15f * factor;
                }
                // Once the radius is negative, Weapon counts elapsed substeps. Below 20 it holds
                // the radius at -30 and Scale at 40. From 20 on, the joint rises 5 × factor per
                // substep.
                if (joint.Direction.Y < 0f)
                {
                    // Only subtypes 5 and 6 spawn shocks, and only on the substep where Weapon
                    // equals exactly 40. Four joints qualify, which matches the four shock slots.
                    if (joint.Weapon == 40f && joint.SubType <= 6 && FpsCheck(1, factor))
                    {
                        SpawnShock(joint.Start, joint.Angle.Z, joint.Light);
                    }
                    joint.Weapon += factor;
                    if (joint.Weapon < 20f)
                    {
                        joint.Direction.Y = -30f;
                        joint.Scale = 40f;
                    }
                    else
                    {
                        joint.Start.Z += 5f * factor;
                    }
                }
            }
            // During the last 10 units of Life the colour is divided by 1.2 per unit of factor.
            // The joint dies once Life drops below zero, after 61 ticks at factor 1.
            if (joint.Life < 10f)
            {
                joint.Light *= MathF.Pow(1f / 1.2f, factor);
            }
            joint.Scale -= 5f * factor;
            joint.Life -= factor;
            if (joint.Life < 0f)
            {
                joint.Live = false;
            }
        }
    }

    private void SpawnShock(Vector3 position, float angle, Vector3 light)
    {
        // The shock takes the first free slot. If all four slots are live, the request is dropped.
        for (var index = 0; index < _shocks.Length; index++)
        {
            if (_shocks[index].Live)
            {
                continue;
            }
            _shocks[index] = new Shock { Live = true, Position = position, Angle = angle, Life = 15f, Scale = 1f, Light = light };
            return;
        }
    }

    protected override bool HasActiveContent()
    {
        // Returns false only when every joint and every shock is dead.
        for (var index = 0; index < _joints.Length; index++)
        {
            if (_joints[index].Live)
            {
                return true;
            }
        }
        for (var index = 0; index < _shocks.Length; index++)
        {
            if (_shocks[index].Live)
            {
                return true;
            }
        }
        return false;
    }

    protected override void OnDraw()
    {
        // Both batches use DepthRead, so the effect is depth-tested but never writes depth. When
        // Begin returns false, that pass is skipped.
        if (Batch.Begin(_ribbonTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            for (var index = 0; index < _joints.Length; index++)
            {
                ref var joint = ref _joints[index];
                if (!joint.Live)
                {
                    continue;
                }
                // Each live joint draws its trail across MaxTails - 1 segments.
                Batch.AddTrail(
                    joint.Trail,
                    SourceQuadBatch.TrailFaces.One,
                    joint.Light,
                    SourceQuadBatch.TrailShade.Flat,
                    joint.Trail.MaxTails - 1);
            }
            Batch.End();
        }
        if (Batch.Begin(_shockTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            for (var index = 0; index < _shocks.Length; index++)
            {
                ref var shock = ref _shocks[index];
                if (!shock.Live)
                {
                    continue;
                }
                // The shock is drawn as a decal on the world terrain at its X/Y position, with the
                // angle negated.
                Batch.AddTerrainDecal(
                    World?.Terrain,
                    shock.Position.X,
                    shock.Position.Y,
                    shock.Scale,
                    shock.Scale,
                    shock.Light,
                    -shock.Angle,
                    1f,
                    5f);
            }
            Batch.End();
        }
    }

    internal static void ClearTargetBuffs(Client.Main.Core.Client.CharacterState? state, Client.Main.Core.Client.BuffManager? manager, ushort targetId)
    {
        ClearBuffs(state, manager, targetId, TargetBuffs);
    }

    private static void ClearCasterBuffs(Client.Main.Core.Client.CharacterState? state, Client.Main.Core.Client.BuffManager? manager, ushort casterId)
    {
        ClearBuffs(state, manager, casterId, CasterBuffs);
    }

    private static void ClearBuffs(Client.Main.Core.Client.CharacterState? state, Client.Main.Core.Client.BuffManager? manager, ushort id, byte[] effects)
    {
        // Only the low 15 bits identify the character, so 0x8005 becomes 5. An id that masks to 0
        // clears nothing.
        id &= 0x7FFF;
        if (id == 0)
        {
            return;
        }
        foreach (var effect in effects)
        {
            // A buff is deactivated in the state only if it is currently active. The manager is
            // told the buff is off for every listed id regardless.
            if (state?.HasActiveBuff(effect, id) == true)
            {
                state.DeactivateBuff(effect, id);
            }
            manager?.ProcessMagicEffectStatus(id, effect, false);
        }
    }

    private struct Joint
    {
        public bool Live;
        public int SubType;
        public Vector3 Start;
        public Vector3 Direction;
        public Vector3 Angle;
        public Vector3 Light;
        public float Scale;
        /// <summary>
        /// Weapon serves as the phase counter described in OnTick. It starts at the default 0
        /// because Spawn never sets it.
        /// </summary>
        public float Weapon;
        public float Life;
        public SourceTrail Trail;
    }

    private struct Shock
    {
        public bool Live;
        public Vector3 Position;
        public float Angle;
        public float Life;
        public float Scale;
        public Vector3 Light;
    }
}
