/*
 * Draws a chain-lightning skill as up to three hops, each throwing homing thunder bolts from an
 * owner walker at a target walker and later lighting the target's bones with short-lived flare
 * sprites. The constructor fills the hop slots. Each tick, MoveHop advances every live hop and
 * spawns bolts into the shared SourceHomingThunderPool, keyed by this effect. The pool then moves
 * its bolts and MoveFlashes ages the flares. Drawing passes the pool its textures before batching
 * the flares, disposal releases this effect's pool entries, and the effect stays active while any
 * flare, hop or own pooled bolt remains.
 */
using Client.Data.BMD;
using Client.Main.Controllers;
using Client.Main.Graphics;
using Client.Main.Models;
using Client.Main.Objects.Effects.Joints;
using Client.Main.Objects.Player;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Threading.Tasks;

namespace Client.Main.Objects.Effects.Summoner;

internal sealed class ChainLightningEffect : SourceSkillEffectBase
{
    private static readonly Vector3 JointLight = new Vector3(0.4f, 0.4f, 1.0f);
    private static readonly Vector3 FlashLight = new Vector3(0.2f, 0.2f, 0.8f);

    private const string LightTexturePath = "Effect/flare01.jpg";

    /// <summary>
    /// Number of hop slots; the constructor ignores any hops past this count.
    /// </summary>
    private const int MaxHops = 3;

    /// <summary>
    /// Capacity of the flare array; FlashBones stops adding flares once every slot is live, so a
    /// busy target may get only some of its bones lit.
    /// </summary>
    private const int MaxFlashes = 512;

    /// <summary>
    /// Per-effect runtime state for one hop; Live false marks a free or finished slot that OnTick
    /// skips.
    /// </summary>
    private struct ActiveHop
    {
        public bool Live;

        public WalkerObject Owner;
        public WalkerObject Target;

        public int SubType;

        public float LifeTime;
    }

    private struct Flash
    {
        public bool Live;
        public Vector3 Position;
        public Vector3 Light;
        public float Scale;
        public float LifeTime;
    }

    /// <summary>
    /// Caller-side description of one hop; the constructor copies it into an ActiveHop.
    /// </summary>
    public struct Hop
    {
        public WalkerObject Owner;
        public WalkerObject Target;

        // 0 throws bolts from both hands; any other value a bolt pair from the owner's body.
        public int SubType;
    }

    private readonly ActiveHop[] _hops = new ActiveHop[MaxHops];
    private readonly Flash[] _flashes = new Flash[MaxFlashes];
    /// <summary>
    /// Count of live flares, kept in step by FlashBones and MoveFlashes so MoveFlashes and OnDraw
    /// can skip the array scan when it is zero.
    /// </summary>
    private int _flashCount;

    /// <summary>
    /// Pool shared with other effects; its entries are keyed by effect, which is why Move, HasLive,
    /// Draw and Release all pass this.
    /// </summary>
    private readonly SourceHomingThunderPool _pool = SourceHomingThunderPool.Shared;
    private Texture2D _thunderTexture;
    private Texture2D _energyTexture;
    private Texture2D _smokeTexture;
    private Texture2D _lightTexture;

    public ChainLightningEffect(WalkerObject caster, Hop[] hops, int hopCount)
        : base(caster, 0f, 0f, 4096)
    {
        // Slots past the copied hops keep Live false; each copied hop starts with 20 units of
        // life.
        var count = System.Math.Min(hopCount, MaxHops);
        for (var index = 0; index < count; index++)
        {
            _hops[index] = new ActiveHop
            {
                Live = true,
                Owner = hops[index].Owner,
                Target = hops[index].Target,
                SubType = hops[index].SubType,
                LifeTime = 20f,
            };
        }
    }

    protected override async Task LoadEffectContent()
    {
        _thunderTexture = await LoadTexture("Effect/JointThunder01.jpg");
        _energyTexture = await LoadTexture("Effect/Thunder01.jpg");
        _smokeTexture = await LoadTexture("Effect/smoke01.jpg");
        _lightTexture = await LoadTexture(LightTexturePath);
    }

    protected override void OnStart()
    {
    }

    protected override void OnTick(float factor)
    {
        for (var index = 0; index < _hops.Length; index++)
        {
            // ref makes MoveHop's changes to LifeTime and Live land in the array element, not in a
            // copy.
            ref var hop = ref _hops[index];
            if (!hop.Live)
            {
                continue;
            }

            MoveHop(ref hop, factor);
        }

        _pool.Move(this, factor);
        MoveFlashes(factor);
    }

    private void MoveHop(ref ActiveHop hop, float factor)
    {
        // A hop ends at once when either walker is disposed or out of a world, or when the target
        // monster or player is dead.
        if (!IsPresent(hop.Owner) || !IsPresent(hop.Target) || IsDead(hop.Target))
        {
            hop.Live = false;
            return;
        }

        // A single-bolt hop from a walker back at itself throws no bolt.
        if (hop.SubType == 0 || !ReferenceEquals(hop.Owner, hop.Target))
        {
            var targetPosition = hop.Target.WorldPosition.Translation + new Vector3(0f, 0f, 80f);
            if (hop.SubType == 0)
            {
                // Angle.Z is converted to degrees for the spawner; each hand bone gets a bolt pair
                // pitched -60 on the owner's yaw and a pair turned +60 (bone 37) or -60 (bone 28)
                // from it.
                var yaw = MathHelper.ToDegrees(hop.Owner.Angle.Z);
                this.SpawnHandBolts(hop.Target, BonePosition(hop.Owner, 37), yaw, yaw + 60f, targetPosition);
                this.SpawnHandBolts(hop.Target, BonePosition(hop.Owner, 28), yaw, yaw - 60f, targetPosition);
            }
            else
            {
                // The bolt pair starts 80 units above the owner's origin and takes the target's
                // own facing, in degrees, as its angle.
                var from = hop.Owner.WorldPosition.Translation + new Vector3(0f, 0f, 80f);
                var angle = ToDegrees(hop.Target.Angle);
                this.SpawnChecked(from, angle, 50f, hop.Target, targetPosition);
                this.SpawnChecked(from, angle, 10f, hop.Target, targetPosition);
            }
        }

        // Flares fire on a tick whose truncated lifetime is 15: at factor 1 (20, 19, …) that
        // happens once, at factor 0.5 twice (15.5 and 15.0), and at factor 2 (20, 18, 16, 14)
        // never.
        if ((int)hop.LifeTime == 15)
        {
            this.FlashBones(hop.Target);
        }

        hop.LifeTime -= factor;
        if (hop.LifeTime <= 0f)
        {
            hop.Live = false;
        }
    }

    private void SpawnHandBolts(WalkerObject target, Vector3 hand, float yaw, float sideYaw, Vector3 targetPosition)
    {
        var angle = new Vector3(-60f, 0f, yaw);
        var sideAngle = new Vector3(0f, 0f, sideYaw);
        this.SpawnChecked(hand, angle, 50f, target, targetPosition);
        this.SpawnChecked(hand, angle, 10f, target, targetPosition);
        this.SpawnChecked(hand, sideAngle, 50f, target, targetPosition);
        this.SpawnChecked(hand, sideAngle, 10f, target, targetPosition);
    }

    private void SpawnChecked(Vector3 from, Vector3 angle, float scale, WalkerObject target, Vector3 targetPosition)
    {
        // Every bolt passes its own RandFPSCheck gate, so the number spawned per tick varies.
        if (FPSCounter.Instance.RandFPSCheck(1))
        {
            _pool.SpawnThunder(this, 0, from, angle, JointLight, scale, target, targetPosition);
        }
    }

    // Lights every loaded body bone of the target; RandFPSCheck gates each flash, never the bone loop.
    private void FlashBones(WalkerObject target)
    {
        var transforms = target.GetBoneTransforms();
        if (transforms == null)
        {
            return;
        }

        var world = target.WorldPosition;
        // Only bones present in both the transform array and the model are used; a missing model
        // or bone list gives zero and lights nothing.
        var max = System.Math.Min(transforms.Length, target.Model?.Bones?.Length ?? 0);
        for (var index = 0; index < max; index++)
        {
            // Scale is drawn before the gate so every bone consumes one random value; Next(20)
            // yields 0..19, giving a scale from 2.0 to 3.9.
            var scale = 3f + ((MuGame.Random.Next(20) - 10) * 0.1f);
            if (!FPSCounter.Instance.RandFPSCheck(1))
            {
                continue;
            }

            var slot = this.FindFreeFlash();
            if (slot < 0)
            {
                // No slot frees up during this loop, so once the pool is full the remaining bones
                // are skipped.
                break;
            }

            ref var flash = ref _flashes[slot];
            flash.Live = true;
            // Bone translations are in model space; the world matrix places them in the scene.
            flash.Position = Vector3.Transform(transforms[index].Translation, world);
            flash.Light = FlashLight;
            flash.Scale = scale;
            flash.LifeTime = 50f;
            _flashCount++;
        }
    }

    private int FindFreeFlash()
    {
        for (var index = 0; index < _flashes.Length; index++)
        {
            if (!_flashes[index].Live)
            {
                return index;
            }
        }

        return -1;
    }

    private void MoveFlashes(float factor)
    {
        if (_flashCount == 0)
        {
            return;
        }

        // Scale shrinks by 0.95 per unit of factor (factor 2 gives 0.9025), while light dims by a
        // flat 0.9 on each call whatever the factor.
        var diminish = System.MathF.Pow(0.95f, factor);
        for (var index = 0; index < _flashes.Length; index++)
        {
            ref var flash = ref _flashes[index];
            if (!flash.Live)
            {
                continue;
            }

            flash.LifeTime -= factor;
            if (flash.LifeTime <= 0f)
            {
                flash.Live = false;
                _flashCount--;
                continue;
            }

            flash.Light *= 0.9f;
            flash.Scale *= diminish;
        }
    }

    /// <summary>
    /// Prefers the player's own bone world matrix, then the model-space bone moved by the world
    /// matrix, and falls back to the walker's origin when no transforms exist or the index is out
    /// of range.
    /// </summary>
    private static Vector3 BonePosition(WalkerObject walker, int bone)
    {
        if (walker is PlayerObject player && player.TryGetBoneWorldMatrix(bone, out var matrix))
        {
            return matrix.Translation;
        }

        var transforms = walker.GetBoneTransforms();
        return transforms != null && bone < transforms.Length
            ? Vector3.Transform(transforms[bone].Translation, walker.WorldPosition)
            : walker.WorldPosition.Translation;
    }

    private static Vector3 ToDegrees(Vector3 angle) =>
        new Vector3(MathHelper.ToDegrees(angle.X), MathHelper.ToDegrees(angle.Y), MathHelper.ToDegrees(angle.Z));

    private static bool IsPresent(WalkerObject walker) =>
        walker is not null && walker.Status != GameControlStatus.Disposed && walker.World is not null;

    /// <summary>
    /// Only monsters and players carry a dead flag here; any other walker is never treated as dead.
    /// </summary>
    private static bool IsDead(WalkerObject walker)
    {
        if (walker is MonsterObject { IsDead: true })
        {
            return true;
        }

        return walker is PlayerObject { IsDead: true };
    }

    /// <summary>
    /// Checks the cheap counters first and asks the shared pool last.
    /// </summary>
    protected override bool HasActiveContent()
    {
        if (_flashCount > 0)
        {
            return true;
        }

        for (var index = 0; index < _hops.Length; index++)
        {
            if (_hops[index].Live)
            {
                return true;
            }
        }

        return _pool.HasLive(this);
    }

    protected override void OnDraw()
    {
        _pool.Draw(this, this.Batch, _thunderTexture, _smokeTexture, _energyTexture);

        // Bolts are drawn even without flares; the flare batch is skipped when none is live or
        // Begin returns false.
        if (_flashCount == 0 || !this.Batch.Begin(_lightTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            return;
        }

        for (var index = 0; index < _flashes.Length; index++)
        {
            ref var flash = ref _flashes[index];
            if (flash.Live)
            {
                this.Batch.AddSprite(flash.Position, flash.Scale, flash.Light);
            }
        }

        this.Batch.End();
    }

    /// <summary>
    /// Returns this effect's entries in the shared pool.
    /// </summary>
    protected override void DisposeEffect()
    {
        _pool.Release(this);
    }
}
