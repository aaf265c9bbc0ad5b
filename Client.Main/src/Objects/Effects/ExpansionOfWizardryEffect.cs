/*
 * Drives the Expansion of Wizardry visual from the countdown _lifeTime, which starts at 45 and
 * falls by factor each tick. While it runs, OnTick spawns rings at three points, two bone flares
 * on the first tick and ghost trails while the countdown is at least 30. Each kind lives in a
 * fixed pool that reuses dead slots and drops spawns when full, and ages on its own timer, so
 * elements can outlast the countdown. OnDraw renders ground decals, ghost trails, the body model,
 * flare models and additive glow sprites. Only a PlayerObject caster produces anything.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using MUnique.OpenMU.Network.Packets.ServerToClient;

namespace Client.Main.Objects.Effects;

using Client.Main.Graphics;
using Client.Main.Controls;
using Client.Main.Objects.Effects.Joints;
using Client.Main.Objects.Player;

/// <summary>
/// Expansion of Wizardry skill effect: ground shock rings, ghost trails circling the caster,
/// the power-up body model, flares on the caster's bones and bone glows.
/// </summary>
internal sealed class ExpansionOfWizardryEffect : SourceSkillEffectBase
{
    private const string BodyModelPath = "Effect/magic_powerup.bmd";
    private const string FlareModelPath = "Effect/arrowsre06.bmd";
    private const string ShockTexturePath = "Effect/ShockWave.jpg";
    private const string TwlightTexturePath = "Skill/twlighthik01.jpg";
    private const string GhostTexturePath = "Skill/2line_gost.jpg";
    private const string LightTexturePath = "Effect/flare01.jpg";

    // Animation frames advanced per tick for the body and flare models.
    private const float ModelVelocity = 0.3f;

    // The ring light is scaled by PKKey * 0.1 when drawn.
    private static readonly Vector3 RingLight = new Vector3(0.4f, 0.3f, 0.9f);
    /// <summary>
    /// Glow colour put on every caster bone during the last 20 countdown ticks, scaled by _lifeTime
    /// * 0.05.
    /// </summary>
    private static readonly Vector3 BoneLight = new Vector3(0.7f, 0.3f, 0.9f);
    /// <summary>
    /// Shared by the flare models and the flare sprites.
    /// </summary>
    private static readonly Vector3 FlareLight = new Vector3(0.2f, 0.2f, 0.9f);
    /// <summary>
    /// Ghost trail colour, constant over a ghost's whole life.
    /// </summary>
    private static readonly Vector3 GhostLight = new Vector3(0.3f, 0.2f, 0.9f);

    /// <summary>
    /// A ground decal around the caster. Scale shrinks while PKKey ramps brightness up, holds it
    /// and ramps it down over the ring's 30-tick life.
    /// </summary>
    private struct Ring
    {
        public bool Live;
        public bool Twlight;   // drawn with the twlighthik01.jpg texture and spinning
        public float Scale;
        public float AngleZ;
        /// <summary>
        /// Integer brightness step. DrawRings multiplies RingLight by PKKey * 0.1.
        /// </summary>
        public int PKKey;
        public float KeyLevel;  // unrounded PKKey, so fractional steps accumulate
        public float LifeTime;
    }

    /// <summary>
    /// A glow attached to a caster bone. Scale grows and then shrinks, and Alpha fades near the
    /// end.
    /// </summary>
    private struct Flare
    {
        public bool Live;
        /// <summary>
        /// Bone index passed to GetCasterBonePosition. SpawnFlare is only called with 28 and 37.
        /// </summary>
        public int Bone;
        public float Scale;
        public float Alpha;
        public float LifeTime;
    }

    /// <summary>
    /// A trail that flies toward the caster's position at spawn time and bends around it.
    /// </summary>
    private struct Ghost
    {
        public bool Live;
        public Vector3 Position;
        public Vector3 TargetPosition;
        public Vector3 Angle;
        public float Velocity;
        public float Scale;
        public float LifeTime;
        public SourceTrail Trail;
    }

    private SourceModelRenderer _bodyModel;
    private SourceModelRenderer _flareModel;
    private Texture2D _shockTexture;
    private Texture2D _twlightTexture;
    private Texture2D _ghostTexture;
    private Texture2D _lightTexture;

    private float _frame;      // body model animation frame
    /// <summary>
    /// Animation frame shared by all flare instances. It advances only while a flare is live and
    /// restarts when SpawnFlare finds slots 0 and 1 both dead.
    /// </summary>
    private float _flareFrame;

    /// <summary>
    /// Twelve ring slots. Each of the three spawn windows requests up to three rings.
    /// </summary>
    private readonly Ring[] _rings = new Ring[12];
    private readonly Flare[] _flares = new Flare[4];
    private readonly Ghost[] _ghosts = new Ghost[96];
    /// <summary>
    /// Countdown that drives the spawns, the body model and the bone glows. It is set to 0 for
    /// non-player casters.
    /// </summary>
    private float _lifeTime = 45f;

    /// <summary>Creates the Expansion of Wizardry controller for <paramref name="caster" />; load and start wait for <see cref="SourceSkillEffectBase.Play" />.</summary>
    public ExpansionOfWizardryEffect(WalkerObject caster)
        : base(caster, 0f, 0f, 2048)
    {
    }

    /// <summary>
    /// Loads four textures and two models. Either model may come back null, and OnDraw checks each
    /// one before use.
    /// </summary>
    protected override async Task LoadEffectContent()
    {
        this._shockTexture = await LoadTexture(ShockTexturePath);
        this._twlightTexture = await LoadTexture(TwlightTexturePath);
        this._ghostTexture = await LoadTexture(GhostTexturePath);
        this._lightTexture = await LoadTexture(LightTexturePath);

        this._bodyModel = await LoadModel(BodyModelPath, -1, -1);
        if (this._bodyModel != null)
        {
            this._bodyModel.AnimationSpeed = 0f;
            this._bodyModel.UseNormalBlend();
        }

        this._flareModel = await LoadModel(FlareModelPath, -1, -1);
        if (this._flareModel != null)
        {
            this._flareModel.AnimationSpeed = 0f;
            this._flareModel.UseNormalBlend();
        }
    }

    /// <summary>
    /// Nothing is seeded here, because OnTick spawns everything from the countdown.
    /// </summary>
    protected override void OnStart()
    {
    }

    protected override void OnTick(float factor)
    {
        // A non-player caster zeroes the countdown and returns before any pool is touched. Since
        // nothing was spawned, HasActiveContent then returns false.
        if (this.Caster is not PlayerObject)
        {
            this._lifeTime = 0f;
            return;
        }

        if (this._lifeTime > 0f)
        {
            // The truncated countdown selects the spawn windows. _lifeTime starts at exactly 45
            // and only falls, so 45 matches only the first tick. The values 35 and 25 can match on
            // several ticks when factor is below 1.
            var tick = (int)this._lifeTime;
            if (tick == 45 || tick == 35 || tick == 25)
            {
                // Each window asks for two shock rings and one twlight ring, and FpsCheck gates
                // each request separately.
                if (FpsCheck(1, factor))
                {
                    this.SpawnRing(false);
                }

                if (FpsCheck(1, factor))
                {
                    this.SpawnRing(false);
                }

                if (FpsCheck(1, factor))
                {
                    this.SpawnRing(true);
                }
            }

            // Both bone flares are requested only on the first tick.
            if (tick == 45)
            {
                if (FpsCheck(1, factor))
                {
                    this.SpawnFlare(28);
                }

                if (FpsCheck(1, factor))
                {
                    this.SpawnFlare(37);
                }
            }

            // Ghosts are requested twice per tick while the countdown is 45 down to 30. At factor
            // 1 that is 16 ticks and up to 32 ghosts.
            if (this._lifeTime >= 30f)
            {
                for (var i = 0; i < 2; i++)
                {
                    if (FpsCheck(1, factor))
                    {
                        this.SpawnGhost();
                    }
                }
            }

            // The body frame advances only with the countdown. OnDraw also stops drawing the body
            // once the countdown ends.
            this._frame += ModelVelocity * factor;
            this._lifeTime -= factor;
        }

        for (var i = 0; i < this._rings.Length; i++)
        {
            ref var r = ref this._rings[i];
            if (!r.Live)
            {
                continue;
            }

            // Shrinks 0.15 per tick at factor 1, so a shock ring goes from 5 to 0.5 and a twlight
            // ring from 6 to 1.5 over 30 ticks. Max keeps the scale from going negative.
            r.Scale = MathF.Max(0f, r.Scale - 0.15f * factor);
            if (r.Twlight)
            {
                r.AngleZ += 10f * factor;
            }

            // Traced at factor 1: KeyLevel rises on LifeTime 30 to 20 to reach 11 and holds
            // through 19 to 11. It then falls on 10 to 1 to reach 1 before the ring dies, so PKKey
            // peaks at 11 (1.1 × RingLight).
            if (r.LifeTime >= 20f)
            {
                r.KeyLevel += factor;
            }
            else if (r.LifeTime <= 10f)
            {
                r.KeyLevel -= factor;
            }

            // Truncates toward zero, so with factor below 1 PKKey lags KeyLevel by up to one step.
            r.PKKey = (int)r.KeyLevel;

            r.LifeTime -= factor;
            if (r.LifeTime <= 0f)
            {
                r.Live = false;
            }
        }

        var anyFlare = false;
        for (var i = 0; i < this._flares.Length; i++)
        {
            ref var f = ref this._flares[i];
            if (!f.Live)
            {
                continue;
            }

            anyFlare = true;
            // Pow with factor keeps growth frame-rate independent. At factor 1 scale grows 5% per
            // tick on LifeTime 40 to 15, peaking near 0.9 × 1.05^26 ≈ 3.2, then shrinks 5% per
            // tick.
            f.Scale *= MathF.Pow(f.LifeTime >= 15f ? 1.05f : 0.95f, factor);
            if (f.LifeTime <= 10f)
            {
                // Alpha fades 5% per tick over the last 10 ticks, to about 0.6 at factor 1.
                f.Alpha *= MathF.Pow(0.95f, factor);
            }

            f.LifeTime -= factor;
            if (f.LifeTime <= 0f)
            {
                f.Live = false;
            }
        }

        if (anyFlare)
        {
            this._flareFrame += ModelVelocity * factor;
        }

        // Ghosts keep moving after the countdown ends, until each one's own LifeTime runs out.
        this.MoveGhosts(factor);
    }

    /// <summary>
    /// The first free slot gets a fresh ring facing the caster's current yaw. KeyLevel and PKKey
    /// start at 0, so the ring fades in. If all 12 slots are live, the request is dropped.
    /// </summary>
    private void SpawnRing(bool twlight)
    {
        for (var i = 0; i < this._rings.Length; i++)
        {
            ref var r = ref this._rings[i];
            if (!r.Live)
            {
                r = new Ring
                {
                    Live = true,
                    Twlight = twlight,
                    Scale = twlight ? 6f : 5f,
                    AngleZ = this.CasterYawDegrees,
                    LifeTime = 30f,
                };
                return;
            }
        }
    }

    private void SpawnFlare(int bone)
    {
        for (var i = 0; i < this._flares.Length; i++)
        {
            ref var f = ref this._flares[i];
            if (!f.Live)
            {
                // Restarts the shared flare animation when slots 0 and 1 are both dead, so a newly
                // spawned pair begins at frame 0.
                if (!this._flares[0].Live && !this._flares[1].Live)
                {
                    this._flareFrame = 0f;
                }

                f = new Flare
                {
                    Live = true,
                    Bone = bone,
                    Scale = 0.9f,
                    Alpha = 1f,
                    LifeTime = 40f,
                };
                return;
            }
        }
    }

    private void SpawnGhost()
    {
        for (var i = 0; i < this._ghosts.Length; i++)
        {
            ref var g = ref this._ghosts[i];
            if (g.Live)
            {
                continue;
            }

            var casterPosition = this.CasterPosition;
            // A point 300 units from the caster at a random yaw of 0 to 359 degrees.
            var offset = SourceJointMath.Rotate(new Vector3(0f, 300f, 0f), new Vector3(0f, 0f, MuGame.Random.Next(360)));
            g.Live = true;
            // Next(10) gives scale 20 to 29, LifeTime 25 to 34 and velocity 20 to 29.
            g.Scale = 20f + MuGame.Random.Next(10);
            g.LifeTime = 25 + MuGame.Random.Next(10);
            g.Velocity = 20f + MuGame.Random.Next(10);
            // Z is absolute, 200 to 299, and is not an offset from the caster's height.
            g.Position = new Vector3(casterPosition.X + offset.X, casterPosition.Y + offset.Y, MuGame.Random.Next(100) + 200);
            g.TargetPosition = casterPosition;
            // Next(100) - 100 is -100 to -1 and the sign is flipped at random, so the target
            // height ends 1 to 100 units above or below the start. X and Y are the caster's
            // position at spawn and are never updated.
            g.TargetPosition.Z = g.Position.Z - (MuGame.Random.Next(100) - 100) * (MuGame.Random.Next(2) == 0 ? 1 : -1);
            // The initial yaw points from the ghost toward its target.
            g.Angle = new Vector3(0f, 0f, SourceJointMath.CreateAngle2D(g.Position, g.TargetPosition));

            var maxTails = SourceJointMath.ScaledMaxTails(15);
            // The trail object is kept across spawns and is reallocated only when ScaledMaxTails
            // returns a different length.
            if (g.Trail == null || g.Trail.MaxTails != maxTails)
            {
                g.Trail = new SourceTrail(maxTails);
            }
            else
            {
                g.Trail.Clear();
            }

            g.Trail.Push(g.Position, g.Angle, g.Scale);
            return;
        }
    }

    private void MoveGhosts(float factor)
    {
        for (var i = 0; i < this._ghosts.Length; i++)
        {
            ref var g = ref this._ghosts[i];
            if (!g.Live)
            {
                continue;
            }

            SourceJointMath.AngleBasis(g.Angle, out var right, out var forward, out var up);
            // Moves by Velocity * factor along -forward, using the basis from the angle set on the
            // previous tick.
            g.Position += -forward * (g.Velocity * factor);

            var yaw = SourceJointMath.CreateAngle2D(g.Position, g.TargetPosition);
            // Offsetting the yaw 65 degrees from the heading to the target sends the ghost around
            // the target instead of straight at it.
            g.Angle.Z = yaw - 65f;

            var dx = g.Position.X - g.TargetPosition.X;
            var dy = g.Position.Y - g.TargetPosition.Y;
            var distance = MathF.Sqrt(dx * dx + dy * dy);
            // Outside 60 horizontal units, the pitch turns toward the target's height through
            // TurnAngle2 with a step of 3. Inside, the yaw is offset 90 degrees, across the target
            // direction, and the pitch is left as it is.
            if (distance > 60f)
            {
                var pitch = 360f - SourceJointMath.CreateAngle(g.Position.Z, distance, g.TargetPosition.Z, 0f);
                g.Angle.X = SourceJointMath.TurnAngle2(g.Angle.X, pitch, 3f);
            }
            else
            {
                g.Angle.Z = yaw - 90f;
            }

            // right and up come from the basis computed before this tick's yaw and pitch changes.
            g.Trail.Push(g.Position, right, up, g.Scale);
            g.LifeTime -= factor;
            if (g.LifeTime < 0f)
            {
                g.Live = false;
            }
        }
    }

    /// <summary>
    /// True while the countdown runs or any ring, flare or ghost slot is live.
    /// </summary>
    protected override bool HasActiveContent()
    {
        if (this._lifeTime > 0f)
        {
            return true;
        }

        for (var i = 0; i < this._rings.Length; i++)
        {
            if (this._rings[i].Live)
            {
                return true;
            }
        }

        for (var i = 0; i < this._flares.Length; i++)
        {
            if (this._flares[i].Live)
            {
                return true;
            }
        }

        for (var i = 0; i < this._ghosts.Length; i++)
        {
            if (this._ghosts[i].Live)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Draws in order: both ring decal sets, the ghost trails, the body model, the flare models,
    /// then the flare sprites and bone glows in one additive batch.
    /// </summary>
    protected override void OnDraw()
    {
        TerrainControl terrain = this.World?.Terrain;
        var casterPosition = this.CasterPosition;

        // DrawRings filters by Twlight, so each ring is drawn once, with its own texture.
        this.DrawRings(this._shockTexture, false, casterPosition);
        this.DrawRings(this._twlightTexture, true, casterPosition);

        if (this.Batch.Begin(this._ghostTexture, Graphics.Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            for (var i = 0; i < this._ghosts.Length; i++)
            {
                ref var g = ref this._ghosts[i];
                if (!g.Live)
                {
                    continue;
                }

                this.Batch.AddTrail(
                    g.Trail,
                    SourceQuadBatch.TrailFaces.Both,
                    GhostLight,
                    SourceQuadBatch.TrailShade.Flat,
                    g.Trail.MaxTails - 1,
                    0f,
                    false,
                    0f,
                    0);
            }

            this.Batch.End();
        }

        // Falls back to white when there is no world or terrain.
        var terrainLight = terrain?.EvaluateTerrainLight(casterPosition.X, casterPosition.Y) ?? Vector3.One;
        var rotation = new Vector3(0f, 0f, MathHelper.ToRadians(this.CasterYawDegrees));

        if (this._lifeTime > 0f && this._bodyModel != null)
        {
            this._bodyModel.SetAnimationTime(this._frame);
            this._bodyModel.Update(this.LastGameTime);
            this._bodyModel.DrawInstance(casterPosition, rotation, 0.9f, terrainLight * new Vector3(0.3f, 0.2f, 0.9f), 1f, 1f);
        }

        if (this._flareModel != null)
        {
            var animated = false;
            for (var i = 0; i < this._flares.Length; i++)
            {
                ref var f = ref this._flares[i];
                if (!f.Live)
                {
                    continue;
                }

                // The shared flare frame is applied once per draw, before the first live flare.
                // With no live flare the model is not updated.
                if (!animated)
                {
                    this._flareModel.SetAnimationTime(this._flareFrame);
                    this._flareModel.Update(this.LastGameTime);
                    animated = true;
                }

                this._flareModel.DrawInstance(this.GetCasterBonePosition(f.Bone, 100f), rotation, f.Scale, FlareLight, 1f, MathF.Max(f.Alpha, 0.003f));
            }
        }

        if (this.Batch.Begin(this._lightTexture, Graphics.Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            for (var i = 0; i < this._flares.Length; i++)
            {
                ref var f = ref this._flares[i];
                if (!f.Live)
                {
                    continue;
                }

                var bonePosition = this.GetCasterBonePosition(f.Bone, 100f);
                // Two additive sprites per flare, at full and 0.8 scale, stacked on the same bone
                // position.
                this.Batch.AddSprite(bonePosition, f.Scale, FlareLight, 0f);
                this.Batch.AddSprite(bonePosition, f.Scale * 0.8f, FlareLight, 0f);
            }

            // Glow on every bone of the caster during the last 20 ticks.
            if (this._lifeTime > 0f && this._lifeTime <= 20f && this.Caster is PlayerObject player)
            {
                // Bone translations are moved into world space with the player's world matrix. The
                // light is BoneLight × _lifeTime × 0.05, so it is 1.0 at countdown 20 and fades to
                // 0.
                var bones = player.GetBoneTransforms();
                if (bones != null)
                {
                    var world = player.WorldPosition;
                    var light = BoneLight * (this._lifeTime * 0.05f);
                    for (var i = 0; i < bones.Length; i++)
                    {
                        this.Batch.AddSprite(Vector3.Transform(bones[i].Translation, world), 1.5f, light, 0f);
                    }
                }
            }

            this.Batch.End();
        }
    }

    /// <summary>
    /// Each ring is a terrain decal centred on the position passed in, which OnDraw takes from the
    /// caster each frame, so rings follow the caster. AngleZ is negated for the decal.
    /// </summary>
    private void DrawRings(Texture2D texture, bool twlight, Vector3 owner)
    {
        if (!this.Batch.Begin(texture, Graphics.Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            return;
        }

        for (var i = 0; i < this._rings.Length; i++)
        {
            ref var r = ref this._rings[i];
            if (!r.Live || r.Twlight != twlight)
            {
                continue;
            }

            var light = RingLight * (r.PKKey * 0.1f);
            this.Batch.AddTerrainDecal(this.World?.Terrain, owner.X, owner.Y, r.Scale, r.Scale, light, -r.AngleZ, 1f, 5f);
        }

        this.Batch.End();
    }

    protected override void DisposeEffect()
    {
        // Disposes both model renderers, either of which may be null.
        this._bodyModel?.Dispose();
        this._flareModel?.Dispose();
    }
}
