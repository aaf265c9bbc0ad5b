/*
 * Runs a travelling storm from the caster's position. OnStart places the storm on the terrain,
 * heading along the caster's yaw. While it lives, each OnTick emits smoke, two thunder trails and
 * stones into fixed pools, moves the storm 10 units per factor unit and counts down its 59-unit
 * life. The pools keep updating after the storm ends so leftovers play out, and HasActiveContent
 * holds the effect until all are gone. OnDraw renders thunders, storm model, stones and smoke in
 * that order, and DisposeEffect releases the model renderers.
 */
namespace Client.Main.Objects.Effects;

using Client.Main.Controllers;
using Client.Main.Graphics;
using Client.Main.Objects;
using Client.Main.Objects.Effects.Joints;
using Client.Main.Objects.Player;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

/// <summary>
/// Twister (skill index 8): a storm that travels along the caster's facing direction
/// for its 59 tick lifetime. It combines the <c>Storm01.bmd</c> vortex model, smoke sprites,
/// additive thunder trails that home in on the storm, and tumbling stones ejected at random angles.
/// </summary>
internal sealed class TwisterEffect : SourceSkillEffectBase
{
    private const string StormModelPath = "Skill/Storm01.bmd";
    private static readonly string[] StonePaths = new string[] { "Skill/Stone01.bmd", "Skill/Stone02.bmd" };
    private const string SmokeTexturePath = "Effect/smoke01.jpg";
    private const string ThunderTexturePath = "Effect/JointThunder01.jpg";
    private const string SoundPath = "Sound/sTornado.wav";

    private const int SkillId = 8;
    private const float ReleaseDelaySeconds = 0.56f;
    private const float ModelVelocity = 0.3f;
    private const float ThunderVelocity = 50f;

    /// <summary>
    /// Storm model with automatic animation off; OnDraw sets its frame from _stormFrame before
    /// drawing.
    /// </summary>
    private SourceModelRenderer _stormModel;
    private Texture2D _smokeTexture;
    private Texture2D _thunderTexture;

    /// <summary>
    /// Set in OnStart and cleared when _stormLifeTime reaches zero; gates emission, storm movement
    /// and storm drawing.
    /// </summary>
    private bool _stormLive;
    private Vector3 _stormPosition;
    private Vector3 _stormAngle;
    /// <summary>
    /// Per-factor displacement: (0, -10, 0) turned by the storm angle in OnStart.
    /// </summary>
    private Vector3 _stormStep;
    private float _stormLifeTime;
    private float _stormFrame;
    /// <summary>
    /// Animation time shared by every stone; reset to 0 when a stone spawns into an empty pool and
    /// advanced only while a stone lives.
    /// </summary>
    private float _stoneFrame;

    /// <summary>
    /// Fixed pools; each spawn call takes the first dead slot and does nothing if every slot is
    /// live.
    /// </summary>
    private readonly Smoke[] _smokes = new Smoke[48];
    private readonly Thunder[] _thunders = new Thunder[16];
    private readonly Stone[] _stones = new Stone[32];
    /// <summary>
    /// Indexed like StonePaths and Stone.Model; a slot stays null if its model fails to load and is
    /// then skipped in drawing.
    /// </summary>
    private readonly SourceModelRenderer[] _stoneRenderers = new SourceModelRenderer[2];

    public TwisterEffect(WalkerObject caster)
        : base(caster, 5f, ReleaseDelaySeconds, 1024)
    {
    }

    protected override async Task LoadEffectContent()
    {
        this._smokeTexture = await LoadTexture(SmokeTexturePath);
        this._thunderTexture = await LoadTexture(ThunderTexturePath);
        this._stormModel = await this.LoadModel(StormModelPath, 0, -1);
        if (this._stormModel != null)
        {
            // With animation speed 0 the frame is driven only by SetAnimationTime in OnDraw.
            this._stormModel.AnimationSpeed = 0f;
            this._stormModel.UseNormalBlend();
        }

        for (int i = 0; i < StonePaths.Length; i++)
        {
            var renderer = await this.LoadModel(StonePaths[i], -1, -1);
            if (renderer != null)
            {
                renderer.AnimationSpeed = 0f;
                renderer.UseNormalBlend();
                this._stoneRenderers[i] = renderer;
            }
        }
    }

    protected override void OnStart()
    {
        this._stormLive = true;
        // Only the caster's yaw is used, so pitch and roll of the storm start at zero.
        this._stormAngle = new Vector3(0f, 0f, this.CasterYawDegrees);
        this._stormPosition = this.CasterPosition;
        // Starts at the terrain height under the caster rather than at the caster's own height.
        this._stormPosition.Z = this.TerrainHeight(this._stormPosition);
        this._stormStep = SourceJointMath.Rotate(new Vector3(0f, -10f, 0f), this._stormAngle);
        // At 10 units per factor unit the storm covers about 590 units before _stormLive turns
        // false.
        this._stormLifeTime = 59f;
        PlayUnmappedSound(SkillId, SoundPath);
    }

    protected override void OnTick(float factor)
    {
        if (this._stormLive)
        {
            if (FpsCheck(1, factor))
            {
                this.SpawnSmoke(this._stormPosition);
            }

            // Thunders start with pitch 90 and the storm's yaw.
            var thunderAngle = new Vector3(90f, 0f, this._stormAngle.Z);
            if (FpsCheck(2, factor) && FpsCheck(1, factor))
            {
                // The ±200 X and +700 Z offsets are added in world axes, not turned by the storm's
                // yaw.
                this.SpawnThunder(this._stormPosition + new Vector3(-200f, 0f, 700f), thunderAngle);
            }

            if (FpsCheck(2, factor) && FpsCheck(1, factor))
            {
                this.SpawnThunder(this._stormPosition + new Vector3(200f, 0f, 700f), thunderAngle);
            }

            // Re-samples terrain height at the storm's current XY, so stones spawned just below
            // start on the ground.
            this._stormPosition.Z = this.TerrainHeight(this._stormPosition);

            if (FpsCheck(4, factor) && FpsCheck(1, factor))
            {
                this.SpawnStone(this._stormPosition);
            }

            // Frame, position and lifetime all advance by the same factor.
            this._stormFrame += ModelVelocity * factor;
            this._stormPosition += this._stormStep * factor;
            this._stormLifeTime -= factor;
            if (this._stormLifeTime <= 0f)
            {
                this._stormLive = false;
            }
        }

        // Pools update every tick, even after the storm has ended, so existing smoke, thunder and
        // stones finish.
        this.MoveSmokes(factor);
        this.MoveThunders(factor);
        this.MoveStones(factor);
    }

    private void SpawnSmoke(Vector3 position)
    {
        for (int i = 0; i < this._smokes.Length; i++)
        {
            ref Smoke smoke = ref this._smokes[i];
            if (smoke.Live)
            {
                continue;
            }

            // Scale is 0.80..1.11, tilt X -45..44 degrees, yaw 0..359; the speed of 40..47 along
            // -Y is turned by that angle when moving.
            smoke = new Smoke
            {
                Live = true,
                Position = position,
                LifeTime = 10f,
                Light = Vector3.One,
                Scale = (MuGame.Random.Next(32) + 80) * 0.01f,
                Angle = new Vector3(MuGame.Random.Next(90) - 45, 0f, MuGame.Random.Next(360)),
            };
            smoke.Velocity = new Vector3(0f, -(MuGame.Random.Next(8) + 40), 0f);
            return;
        }
    }

    private void MoveSmokes(float factor)
    {
        for (int i = 0; i < this._smokes.Length; i++)
        {
            ref Smoke smoke = ref this._smokes[i];
            if (!smoke.Live)
            {
                continue;
            }

            smoke.LifeTime -= factor;
            if (smoke.LifeTime <= 0f)
            {
                smoke.Live = false;
                continue;
            }

            smoke.Position += SourceJointMath.Rotate(smoke.Velocity, smoke.Angle) * factor;
            // Fading is lifetime / 8: a lifetime of 10 gives 1.25 and 4 gives 0.5; red and green
            // stay at 0.8 of blue, giving a blue cast.
            float fading = smoke.LifeTime / 8f;
            smoke.Light = new Vector3(fading * 0.8f, fading * 0.8f, fading);
            // Speed drops to 40% per tick regardless of factor (40, 16, 6.4), so puffs soon stand
            // still and only keep growing.
            smoke.Velocity *= 0.4f;
            smoke.Scale += factor * 0.1f;
        }
    }

    private void SpawnThunder(Vector3 position, Vector3 angle)
    {
        for (int i = 0; i < this._thunders.Length; i++)
        {
            ref Thunder thunder = ref this._thunders[i];
            if (thunder.Live)
            {
                continue;
            }

            thunder.Live = true;
            thunder.Position = position;
            thunder.Angle = angle;
            thunder.LifeTime = 2f;
            // The trail is reused when its capacity equals the scaled maximum for 50 tails;
            // otherwise a new one is allocated, so a change in that scaled value takes effect at
            // the next spawn.
            int maxTails = SourceJointMath.ScaledMaxTails(50);
            if (thunder.Trail is null || thunder.Trail.MaxTails != maxTails)
            {
                thunder.Trail = new SourceTrail(maxTails);
            }
            else
            {
                thunder.Trail.Clear();
            }

            // The start point becomes the trail's first entry.
            thunder.Trail.Push(position, angle, 10f);
            return;
        }
    }

    private void MoveThunders(float factor)
    {
        // Homing target 80 units above the storm; after the storm ends it stays at the storm's
        // last position.
        Vector3 stormHead = this._stormPosition + new Vector3(0f, 0f, 80f);
        for (int i = 0; i < this._thunders.Length; i++)
        {
            ref Thunder thunder = ref this._thunders[i];
            if (!thunder.Live)
            {
                continue;
            }

            // Basis from the angle at the start of this tick; right and up are reused for the
            // closing trail point.
            SourceJointMath.AngleBasis(thunder.Angle, out Vector3 right, out Vector3 forward, out Vector3 up);
            // First step goes straight along the current facing at 50 per factor unit.
            thunder.Position += -forward * (ThunderVelocity * factor);

            int count = thunder.Trail.MaxTails;
            // Up to MaxTails sub-steps, each homing toward the target and pushing one trail point.
            for (int j = 0; j < count; j++)
            {
                float remaining = SourceJointMath.MoveHoming(ref thunder.Position, ref thunder.Angle, stormHead, ThunderVelocity, factor);
                // Jitter on pitch and yaw is (Next(1024) - 512) / 10, i.e. -51.2 to 51.1 degrees,
                // times factor; it shapes only the pushed point's orientation and the following
                // drift, not thunder.Angle.
                SourceJointMath.AngleBasis(new Vector3(
                    thunder.Angle.X + (MuGame.Random.Next(1024) - 512) / 10f * factor,
                    thunder.Angle.Y,
                    thunder.Angle.Z + (MuGame.Random.Next(1024) - 512) / 10f * factor), out Vector3 wanderX, out Vector3 wanderY, out Vector3 wanderZ);
                thunder.Trail.Push(thunder.Position, wanderX, wanderZ, 10f);
                // The sub-steps end early once MoveHoming returns less than 75.
                if (remaining < 75f)
                {
                    break;
                }

                // Extra drift along the jittered axis, scaled by factor twice.
                thunder.Position += -wanderY * (ThunderVelocity * factor * factor);
            }

            // Closing point uses the start-of-tick basis, not the jittered one.
            thunder.Trail.Push(thunder.Position, right, up, 10f);
            thunder.LifeTime -= factor;
            // The strict < 0 lets a thunder whose lifetime lands exactly on 0 live one more tick.
            if (thunder.LifeTime < 0f)
            {
                thunder.Live = false;
            }
        }
    }

    private void SpawnStone(Vector3 position)
    {
        for (int i = 0; i < this._stones.Length; i++)
        {
            ref Stone stone = ref this._stones[i];
            if (stone.Live)
            {
                continue;
            }

            // With the pool empty, the shared stone animation restarts at frame 0 for the new
            // batch.
            if (!this.AnyStone())
            {
                this._stoneFrame = 0f;
            }

            stone.Live = true;
            stone.Model = MuGame.Random.Next(StonePaths.Length);
            stone.Position = position;
            // Pitch and roll come from the storm; yaw is then replaced by a random 0..359.
            stone.Angle = this._stormAngle;
            // Lifetime 32..47, scale 0.8..1.1, launch speed (Next(256) + 64) * 0.1 = 6.4..31.9,
            // Gravity 8..23.
            stone.LifeTime = MuGame.Random.Next(16) + 32;
            stone.Scale = (MuGame.Random.Next(4) + 8) * 0.1f;
            stone.Angle.Z = MuGame.Random.Next(360);
            stone.Direction = SourceJointMath.Rotate(new Vector3(0f, (MuGame.Random.Next(256) + 64) * 0.1f, 0f), stone.Angle);
            stone.Gravity = MuGame.Random.Next(16) + 8;
            return;
        }
    }

    private bool AnyStone()
    {
        for (int i = 0; i < this._stones.Length; i++)
        {
            if (this._stones[i].Live)
            {
                return true;
            }
        }

        return false;
    }

    private void MoveStones(float factor)
    {
        bool any = false;
        for (int i = 0; i < this._stones.Length; i++)
        {
            ref Stone stone = ref this._stones[i];
            if (!stone.Live)
            {
                continue;
            }

            any = true;
            // Direction is turned by the current Angle each tick, and Angle.Z grows 20 per factor
            // unit, so the travel heading spins with the stone.
            stone.Position += SourceJointMath.Rotate(stone.Direction, stone.Angle) * factor;
            // Horizontal push decays to 90% per tick regardless of factor.
            stone.Direction *= 0.9f;
            // Z changes by Gravity, and Gravity grows 0.5 per factor unit: with factor 1 a stone
            // starting at 8 moves 8, then 8.5, then 9.
            stone.Position.Z += stone.Gravity * factor;
            stone.Angle.Z += 20f * factor;
            stone.Gravity += 0.5f * factor;
            stone.LifeTime -= factor;
            if (stone.LifeTime <= 0f)
            {
                stone.Live = false;
            }
        }

        // The shared frame advances only while at least one stone lives.
        if (any)
        {
            this._stoneFrame += ModelVelocity * factor;
        }
    }

    protected override bool HasActiveContent()
    {
        // Active while the storm lives or any pooled element is still live.
        if (this._stormLive || this.AnyStone())
        {
            return true;
        }

        for (int i = 0; i < this._smokes.Length; i++)
        {
            if (this._smokes[i].Live)
            {
                return true;
            }
        }

        for (int i = 0; i < this._thunders.Length; i++)
        {
            if (this._thunders[i].Live)
            {
                return true;
            }
        }

        return false;
    }

    protected override void OnDraw()
    {
        var terrain = this.World?.Terrain;

        // Thunders draw first, with a wrapping sampler so the texture can repeat along each trail.
        if (this.Batch.Begin(this._thunderTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearWrap))
        {
            // Texture offset runs 0.000..0.999 through each block of 1000 in WorldTime.
            float textureFlow = ((long)FPSCounter.Instance.WorldTime % 1000) * 0.001f;
            // The tail count passed to AddTrail is divided by 2^FrameFactor; with FrameFactor 0 it
            // is MaxTails - 1.
            float scaleRate = MathF.Pow(2f, SourceJointMath.FrameFactor);
            for (int i = 0; i < this._thunders.Length; i++)
            {
                ref Thunder thunder = ref this._thunders[i];
                if (!thunder.Live)
                {
                    continue;
                }

                this.Batch.AddTrail(
                    thunder.Trail,
                    SourceQuadBatch.TrailFaces.Both,
                    Vector3.One,
                    SourceQuadBatch.TrailShade.Flat,
                    (thunder.Trail.MaxTails - 1) / scaleRate,
                    textureFlow,
                    false,
                    textureFlow * 2f,
                    0);
            }

            this.Batch.End();
        }

        if (this._stormLive && this._stormModel is not null)
        {
            // Scroll follows remaining lifetime plus FrameFactor; ScrollU is rounded to steps of
            // 1/50, e.g. a flow of 30 gives round(-150) / 50 = -3.
            float textureFlow = this._stormLifeTime + SourceJointMath.FrameFactor;
            this._stormModel.ScrollU = MathF.Round(-textureFlow * 0.1f * 50f) / 50f;
            this._stormModel.SetAnimationTime(this._stormFrame);
            this._stormModel.Update(this.LastGameTime);
            Vector3 terrainLight = terrain?.EvaluateTerrainLight(this._stormPosition.X, this._stormPosition.Y) ?? Vector3.One;
            // The fifth argument uses the same rounding with a floor of 0.003, so it stays
            // positive as the lifetime nears zero.
            this._stormModel.DrawInstance(
                this._stormPosition,
                new Vector3(0f, 0f, MathHelper.ToRadians(this._stormAngle.Z)),
                0.9f,
                terrainLight,
                MathF.Max(MathF.Round(textureFlow * 0.1f * 50f) / 50f, 0.003f),
                1f);
        }

        for (int model = 0; model < this._stoneRenderers.Length; model++)
        {
            var renderer = this._stoneRenderers[model];
            if (renderer is null)
            {
                continue;
            }

            bool animated = false;
            // Stones draw grouped by model; each renderer's animation is set and updated once,
            // before its first live stone, then reused for every stone of that model.
            for (int i = 0; i < this._stones.Length; i++)
            {
                ref Stone stone = ref this._stones[i];
                if (!stone.Live || stone.Model != model)
                {
                    continue;
                }

                if (!animated)
                {
                    renderer.SetAnimationTime(this._stoneFrame);
                    renderer.Update(this.LastGameTime);
                    animated = true;
                }

                // Light is sampled from the terrain under each stone, or white when there is no
                // world or terrain.
                Vector3 terrainLight = terrain?.EvaluateTerrainLight(stone.Position.X, stone.Position.Y) ?? Vector3.One;
                renderer.DrawInstance(stone.Position, new Vector3(0f, 0f, MathHelper.ToRadians(stone.Angle.Z)), stone.Scale, terrainLight, 1f, 1f);
            }
        }

        // Smoke draws last, with a clamping sampler.
        if (this.Batch.Begin(this._smokeTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            for (int i = 0; i < this._smokes.Length; i++)
            {
                ref Smoke smoke = ref this._smokes[i];
                if (smoke.Live)
                {
                    this.Batch.AddSprite(smoke.Position, smoke.Scale, smoke.Light, 0f);
                }
            }

            this.Batch.End();
        }
    }

    protected override void DisposeEffect()
    {
        this._stormModel?.Dispose();
        // Both stone slots are disposed directly; either may be null if its model failed to load.
        this._stoneRenderers[0]?.Dispose();
        this._stoneRenderers[1]?.Dispose();
    }

    /// <summary>
    /// Light is a per-channel colour so MoveSmokes can tint each puff.
    /// </summary>
    private struct Smoke
    {
        public bool Live;
        public Vector3 Position;
        public Vector3 Angle;
        public Vector3 Velocity;
        public Vector3 Light;
        public float Scale;
        public float LifeTime;
    }

    private struct Stone
    {
        public bool Live;
        /// <summary>
        /// Index into _stoneRenderers, chosen at spawn.
        /// </summary>
        public int Model;
        public Vector3 Position;
        public Vector3 Angle;
        public Vector3 Direction;
        public float Scale;
        public float Gravity;
        public float LifeTime;
    }

    private struct Thunder
    {
        public bool Live;
        public Vector3 Position;
        public Vector3 Angle;
        public float LifeTime;
        /// <summary>
        /// Kept across spawns in the same slot and cleared for reuse while its capacity still
        /// matches.
        /// </summary>
        public SourceTrail Trail;
    }
}
