/*
 * Shows a charging column of rising lights and homing wisps around a caster while that player's
 * current action is PlayerSkillHellBegin. Two static dictionaries keyed by caster network id link
 * the running effect to its caster and keep the last reported stage. Outside code drives it
 * through GetOrCreate, UpdateStage, StopForCaster and ConsumeStageAndStop; each tick spawns
 * stage-scaled lights from the caster's bones and three wisps, then moves and fades every live
 * particle from fixed-size pools. After Finish, emission stops, and the effect reports no content
 * once every particle has died. Drawing uses two additive passes: wisp trails, then sprites.
 */
using System.Runtime.CompilerServices;
using Client.Data.BMD;
using Client.Main.Controls;
using Client.Main.Graphics;
using Client.Main.Models;
using Client.Main.Objects.Effects.Joints;
using Client.Main.Objects.Player;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Client.Main.Objects.Effects;

/// <summary>
/// Charging column of lights and swirling healing wisps shown while a caster
/// charges a skill. The charge stage is tracked per caster.
/// </summary>
internal sealed class NovaChargeEffect : SourceSkillEffectBase
{
    private const string LightTexturePath = "Effect/flare01.jpg";
    private const string HealingTexturePath = "Effect/JointEnergy01.jpg";
    /// <summary>
    /// UpdateStage clamps incoming stages to this bound, so a reported 20 becomes 12.
    /// </summary>
    private const byte MaxStage = 12;

    /// <summary>
    /// Holds one effect per caster network id that has not finished. Finish removes an entry only
    /// while it still points at that same instance.
    /// </summary>
    private static readonly Dictionary<ushort, NovaChargeEffect> Active = new();
    /// <summary>
    /// Keeps the last stage per caster even when no effect is registered, so ConsumeStageAndStop
    /// can still return it.
    /// </summary>
    private static readonly Dictionary<ushort, byte> RememberedStage = new();

    private readonly ushort _casterId;
    /// <summary>
    /// Fixed particle pools: SpawnLight and CreateForce take the first dead slot and drop the new
    /// particle when every slot is live.
    /// </summary>
    private readonly Light[] _lights = new Light[1024];
    private readonly Healing[] _healings = new Healing[192];

    private Texture2D? _lightTexture;
    private Texture2D? _healingTexture;
    /// <summary>
    /// Once set, no new particles are emitted, and HasActiveContent lets the effect end after the
    /// existing ones die.
    /// </summary>
    private bool _finishing;
    private byte _stage;

    private NovaChargeEffect(WalkerObject caster)
        : base(caster, 0f, 0f, 4096)
    {
        this._casterId = caster.NetworkId;
    }

    public byte Stage => this._stage;

    /// <summary>
    /// Returns the caster's running effect unless it is finishing; otherwise registers a new one,
    /// adds it to the world and starts Load without awaiting it. A null world or caster yields
    /// null.
    /// </summary>
    public static NovaChargeEffect? GetOrCreate(WorldControl world, WalkerObject caster)
    {
        if (world == null || caster == null)
        {
            return null;
        }

        if (Active.TryGetValue(caster.NetworkId, out NovaChargeEffect? active) && !active._finishing)
        {
            return active;
        }

        NovaChargeEffect effect = new(caster);
        Active[caster.NetworkId] = effect;
        // A fresh charge drops any stage left over from an earlier charge of the same caster.
        RememberedStage.Remove(caster.NetworkId);
        world.Objects.Add(effect);
        effect.Load();
        return effect;
    }

    public static void StopForCaster(WorldControl world, ushort casterId)
    {
        if (Active.TryGetValue(casterId, out NovaChargeEffect? active))
        {
            active.Finish();
        }
    }

    /// <summary>
    /// The stage is clamped and remembered before anything else, so it is kept even without an
    /// effect. A live effect just takes the value; otherwise, if the world resolves the id to a
    /// walker, a new effect starts at that stage. Example: stage 15 with no effect stores 12 and
    /// starts the charge at 12.
    /// </summary>
    public static void UpdateStage(WorldControl world, ushort casterId, byte stage)
    {
        stage = Math.Min(stage, MaxStage);
        RememberedStage[casterId] = stage;

        if (Active.TryGetValue(casterId, out NovaChargeEffect? active) && !active._finishing)
        {
            active._stage = stage;
            return;
        }

        if (world is WalkableWorldControl walkable && walkable.TryGetWalkerById(casterId, out WalkerObject? caster))
        {
            NovaChargeEffect? effect = GetOrCreate(world, caster);
            if (effect != null)
            {
                effect._stage = stage;
            }
        }
    }

    /// <summary>
    /// Takes the stage from the registered effect and finishes it, or falls back to the remembered
    /// stage, or returns 0. The remembered entry is cleared in every case, so an immediate second
    /// call returns 0.
    /// </summary>
    public static byte ConsumeStageAndStop(WorldControl world, ushort casterId)
    {
        byte stage = 0;
        if (Active.TryGetValue(casterId, out NovaChargeEffect? active))
        {
            stage = active._stage;
            active.Finish();
        }
        else if (RememberedStage.TryGetValue(casterId, out byte remembered))
        {
            stage = remembered;
        }

        RememberedStage.Remove(casterId);
        return stage;
    }

    /// <summary>
    /// Can be called repeatedly. The identity check keeps an older instance from unregistering a
    /// newer effect that replaced it for the same caster.
    /// </summary>
    private void Finish()
    {
        this._finishing = true;
        if (Active.TryGetValue(this._casterId, out NovaChargeEffect? active) && ReferenceEquals(active, this))
        {
            Active.Remove(this._casterId);
        }
    }

    protected override async Task LoadEffectContent()
    {
        this._lightTexture = await LoadTexture(LightTexturePath);
        this._healingTexture = await LoadTexture(HealingTexturePath);
    }

    protected override void OnStart()
    {
    }

    protected override void OnTick(float factor)
    {
        // When the caster leaves this action, particles already spawned keep animating, but no new
        // ones are added until the action returns.
        if (!this._finishing && this.Caster is PlayerObject { CurrentAction: PlayerAction.PlayerSkillHellBegin } player)
        {
            this.EmitCharge(player);
        }

        // Raising 0.95 to the factor keeps decay independent of frame rate: factor 2 gives 0.9025,
        // the same as two ticks of factor 1.
        float shrink = MathF.Pow(0.95f, factor);
        for (int i = 0; i < this._lights.Length; i++)
        {
            ref Light light = ref this._lights[i];
            if (!light.Live)
            {
                continue;
            }

            light.LifeTime -= factor;
            if (light.LifeTime <= 0)
            {
                light.Live = false;
                continue;
            }

            // Next(2001) - 1000 spans -1000..1000, and /2500 * 0.5 turns that into a drift of up
            // to ±0.2 per unit of factor. The Z step makes each light rise 2.5 per unit.
            light.Position.X += (MuGame.Random.Next(2001) - 1000) / 2500f * factor * 0.5f;
            light.Position.Y += (MuGame.Random.Next(2001) - 1000) / 2500f * factor * 0.5f;
            light.Position.Z += 2.5f * factor;
            light.Scale *= shrink;
            light.Color *= shrink;
            if (light.Scale <= 0.1f)
            {
                light.Live = false;
            }
        }

        this.MoveHealings(factor);
    }

    /// <summary>
    /// Adds stage + 1 lights at each even bone index below 40 that exists in both the model and the
    /// transforms and is not a dummy, then three wisps. Example: stage 3 with all 20 bones valid
    /// spawns 80 lights per tick at scale 1.3 + 3 * 0.08 = 1.54.
    /// </summary>
    private void EmitCharge(PlayerObject player)
    {
        BMD? model = player.Model;
        Matrix[]? bones = player.GetBoneTransforms();
        // Without bone data, this tick emits nothing at all, wisps included.
        if (model?.Bones == null || bones == null)
        {
            return;
        }

        Matrix casterMatrix = player.WorldPosition;
        int stage = this._stage;
        Vector3 lightColor = new(0.3f, 0.3f, 1.0f);
        float lightScale = 1.3f + (stage * 0.08f);

        for (int bone = 0; bone < 40; bone += 2)
        {
            if (bone >= model.Bones.Length || bone >= bones.Length || model.Bones[bone] == BMDTextureBone.Dummy)
            {
                continue;
            }

            // The bone translation is mapped through the caster's world matrix, so the light
            // starts at that bone's place in the world.
            Vector3 source = Vector3.Transform(bones[bone].Translation, casterMatrix);
            for (int repeat = 0; repeat < stage + 1; repeat++)
            {
                this.SpawnLight(source, lightColor, lightScale);
            }
        }

        this.CreateForce(CasterPosition);
    }

    private void SpawnLight(Vector3 position, Vector3 color, float scale)
    {
        for (int i = 0; i < this._lights.Length; i++)
        {
            ref Light light = ref this._lights[i];
            if (light.Live)
            {
                continue;
            }

            light.Live = true;
            light.Position = position;
            light.Color = color;
            light.Scale = scale;
            light.LifeTime = 2.0f;
            return;
        }
    }

    private void CreateForce(Vector3 position)
    {
        // Each existing trail is cleared and reused when its length still matches this value, and
        // replaced with a new one otherwise.
        int maxTails = SourceJointMath.ScaledMaxTails(3);
        const float speed = 10.0f;

        for (int i = 0; i < 3; i++)
        {
            // The random angle has X in 0..89 and Z in 0..359. The wisp starts at the caster
            // position minus the rotated (0, -500, 0) offset, raised by 120, and homes to a point
            // 100 above the caster.
            Vector3 angle = new(MuGame.Random.Next(90), 0, MuGame.Random.Next(360));
            Vector3 spawn = position - SourceJointMath.Rotate(new Vector3(0, -500, 0), angle);
            spawn.Z += 120;

            for (int j = 0; j < this._healings.Length; j++)
            {
                ref Healing healing = ref this._healings[j];
                if (healing.Live)
                {
                    continue;
                }

                healing.Live = true;
                healing.Position = spawn;
                healing.Angle = angle;
                healing.TargetPosition = position + new Vector3(0, 0, 100.0f);
                // The blue channel gets 0..127/255 added, so it ranges from 0.5 to about 1.0.
                healing.Light = new Vector3(
                    0.5f,
                    0.5f,
                    (MuGame.Random.Next(128) / 255f) + 0.5f);
                healing.Velocity = 0;
                healing.LifeTime = 17.0f;
                if (healing.Trail == null || healing.Trail.MaxTails != maxTails)
                {
                    healing.Trail = new SourceTrail(maxTails);
                }
                else
                {
                    healing.Trail.Clear();
                }

                healing.Trail.Push(spawn, angle, speed);
                // Each of the three wisps takes only the first free slot. If all 192 slots are
                // live, that wisp is skipped.
                break;
            }
        }
    }

    private void MoveHealings(float factor)
    {
        // The per-unit fade factor is 1 - 0.4444444 ≈ 0.556, so at factor 1 a fading wisp keeps
        // about 56% of its color each tick.
        float fade = MathF.Pow(1 - 0.4444444f, factor);
        for (int i = 0; i < this._healings.Length; i++)
        {
            ref Healing healing = ref this._healings[i];
            if (!healing.Live)
            {
                continue;
            }

            SourceJointMath.AngleBasis(healing.Angle, out Vector3 right, out Vector3 forward, out Vector3 up);
            const float speed = 10.0f;

            // Velocity grows by 4 per unit of factor, pushing the wisp backwards along its
            // forward axis.
            healing.Position += -forward * (healing.Velocity * factor);
            healing.Velocity += factor * 4;

            // LifeTime starts at 17. Above 10 the wisp steers toward its target, from 10 down to 6
            // it moves only by velocity, and below 6 its color fades. At factor 1 that gives about
            // 7 ticks of homing.
            if (healing.LifeTime > 10.0f)
            {
                SourceJointMath.MoveHoming(
                    ref healing.Position,
                    ref healing.Angle,
                    healing.TargetPosition,
                    speed,
                    factor);
            }
            else if (healing.LifeTime < 6.0f)
            {
                healing.Light *= fade;
            }

            // Pushing the current position with this tick's right and up axes each tick makes the
            // ribbon follow the wisp's path.
            healing.Trail.Push(healing.Position, right, up, speed);
            healing.LifeTime -= factor;
            if (healing.LifeTime < 0)
            {
                healing.Live = false;
            }
        }
    }

    /// <summary>
    /// An unfinished effect reports content even while it has no particles, so it survives gaps in
    /// emission; after Finish it lasts until every slot is dead.
    /// </summary>
    protected override bool HasActiveContent()
    {
        if (!this._finishing)
        {
            return true;
        }

        for (int i = 0; i < this._lights.Length; i++)
        {
            if (this._lights[i].Live)
            {
                return true;
            }
        }

        for (int i = 0; i < this._healings.Length; i++)
        {
            if (this._healings[i].Live)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Both passes blend additively and only read depth. Trails use the wisp texture, then wisp
    /// heads at scale 1 and the lights share the flare texture. A pass is skipped when Begin
    /// returns false.
    /// </summary>
    protected override void OnDraw()
    {
        if (this.Batch.Begin(
            this._healingTexture,
            Blendings.OneOneAdditive,
            DepthStencilState.DepthRead,
            SamplerState.LinearClamp))
        {
            for (int i = 0; i < this._healings.Length; i++)
            {
                ref Healing healing = ref this._healings[i];
                if (healing.Live)
                {
                    this.Batch.AddTrail(
                        healing.Trail,
                        SourceQuadBatch.TrailFaces.Both,
                        healing.Light,
                        SourceQuadBatch.TrailShade.Flat,
                        healing.Trail.MaxTails - 1);
                }
            }

            this.Batch.End();
        }

        if (this.Batch.Begin(
            this._lightTexture,
            Blendings.OneOneAdditive,
            DepthStencilState.DepthRead,
            SamplerState.LinearClamp))
        {
            for (int i = 0; i < this._healings.Length; i++)
            {
                ref Healing healing = ref this._healings[i];
                if (healing.Live)
                {
                    this.Batch.AddSprite(healing.Position, 1.0f, healing.Light);
                }
            }

            for (int i = 0; i < this._lights.Length; i++)
            {
                ref Light light = ref this._lights[i];
                if (light.Live)
                {
                    this.Batch.AddSprite(light.Position, light.Scale, light.Color);
                }
            }

            this.Batch.End();
        }
    }

    /// <summary>
    /// Routing disposal through Finish drops this instance from the registry if it is still the
    /// registered one; the remembered stage stays.
    /// </summary>
    protected override void DisposeEffect()
    {
        this.Finish();
    }

    /// <summary>
    /// A homing wisp with a ribbon trail. Velocity grows every tick, and LifeTime selects the
    /// homing, coasting and fading phases.
    /// </summary>
    private struct Healing
    {
        public bool Live;
        public Vector3 Position;
        public Vector3 Angle;
        public Vector3 TargetPosition;
        public Vector3 Light;
        public float Velocity;
        public float LifeTime;
        public SourceTrail Trail;
    }

    /// <summary>
    /// A rising spark from a caster bone. Color and Scale shrink by the same factor each tick, and
    /// LifeTime starts at 2.
    /// </summary>
    private struct Light
    {
        public bool Live;
        public Vector3 Position;
        public Vector3 Color;
        public float Scale;
        public float LifeTime;
    }
}
