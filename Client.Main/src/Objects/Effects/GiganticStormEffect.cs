/*
 * Drives a five-point lightning storm around the caster. OnStart fixes five ground points on a
 * circle, each with a start point high above it. OnTick then spawns thunder bolts, terrain decals
 * and smoke from those points for twenty time units, and OnDraw renders each kind in its own
 * additive pass. Every particle lives in a fixed-size pool of structs that is filled by a
 * first-free-slot scan, so a full pool drops new spawns instead of growing. Particles keep moving
 * after spawning stops, and HasActiveContent stays true until the spawn timer and all three pools
 * are exhausted.
 */
#nullable disable

using System;
using Client.Main.Controllers;
using Client.Main.Controls;
using Client.Main.Graphics;
using Client.Main.Objects.Effects.Joints;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Client.Main.Objects.Effects;

internal sealed class GiganticStormEffect : SourceSkillEffectBase
{
    private const string ThunderTexturePath = "Effect/JointThunder01.jpg";
    private const string MagicTexturePath = "Effect/Magic_Ground2.jpg";
    private const string SmokeTexturePath = "Effect/smoke01.jpg";
    private const string EnergyTexturePath = "Effect/energy02.jpg";
    private const string SoundPath = "Sound/gigantic_storm.wav";
    private const int SkillId = 237;
    private const float ReleaseDelaySeconds = 0.56f;
    /// <summary>
    /// Shared colour: plain storm decals use it as their light, and every smoke starts from it.
    /// </summary>
    private static readonly Vector3 StormLight = new(0.45f, 0.45f, 0.7f);
    /// <summary>
    /// Fixed pools whose lengths cap how many of each element can be live at once.
    /// </summary>
    private readonly Storm[] _storms = new Storm[5];
    private readonly Thunder[] _thunders = new Thunder[64];
    private readonly Decal[] _decals = new Decal[96];
    private readonly Smoke[] _smokes = new Smoke[64];
    private Texture2D _thunderTexture;
    private Texture2D _magicTexture;
    private Texture2D _smokeTexture;
    private Texture2D _energyTexture;
    private float _lifeTime;
    /// <summary>
    /// Only Z is set, to the caster yaw, once in OnStart; every new thunder and decal copies it.
    /// </summary>
    private Vector3 _angle;

    public GiganticStormEffect(WalkerObject caster)
        : base(caster, 8f, ReleaseDelaySeconds, 2048)
    {
    }

    protected override async System.Threading.Tasks.Task LoadEffectContent()
    {
        this._thunderTexture = await LoadTexture(ThunderTexturePath);
        this._magicTexture = await LoadTexture(MagicTexturePath);
        this._smokeTexture = await LoadTexture(SmokeTexturePath);
        this._energyTexture = await LoadTexture(EnergyTexturePath);
    }

    protected override void OnStart()
    {
        var center = this.CasterPosition;
        var yaw = this.CasterYawDegrees;
        this._angle = new Vector3(0f, 0f, yaw);

        // Each step adds 72 degrees, so the five points sit evenly on a circle of radius 200; with
        // yaw 10 they fall at 10, 82, 154, 226 and 298 degrees. Start lies 800 units straight
        // above each point.
        for (var i = 0; i < this._storms.Length; i++)
        {
            var position = center + SourceJointMath.Rotate(new Vector3(0f, 200f, 0f), new Vector3(0f, 0f, yaw + (i * 72f)));
            this._storms[i] = new Storm
            {
                Position = position,
                Start = position + new Vector3(0f, 0f, 800f),
            };
        }

        // Spawning runs while this counts down from 20 by the tick factor; plain decals stop below
        // 10 and energy decals below 5.
        this._lifeTime = 20f;
        PlayUnmappedSound(SkillId, SoundPath);
    }

    protected override void OnTick(float factor)
    {
        if (this._lifeTime > 0f)
        {
            for (var i = 0; i < this._storms.Length; i++)
            {
                ref var storm = ref this._storms[i];
                // Next(400) yields 0..399, so scale ranges from 10.0 to 49.9; larger scales give
                // smaller angular wobble in MoveThunders.
                var scale = ((MuGame.Random.Next(400) + 100) / 10.0f);
                // Both ends are jittered by -50..49 on X and Y, so successive bolts from one storm
                // land in slightly different spots.
                var from = storm.Start + new Vector3(MuGame.Random.Next(100) - 50.0f, MuGame.Random.Next(100) - 50.0f, 0f);
                var to = storm.Position + new Vector3(MuGame.Random.Next(100) - 50.0f, MuGame.Random.Next(100) - 50.0f, 0f);
                if (FpsCheck(2, factor) && FpsCheck(1, factor))
                {
                    this.SpawnThunder(from, to, scale);
                }

                if (this._lifeTime > 10f && FpsCheck(2, factor) && FpsCheck(1, factor))
                {
                    this.SpawnDecal(to, StormLight, false);
                }

                if (FpsCheck(4, factor) && FpsCheck(1, factor))
                {
                    this.SpawnSmoke(to);
                }

                if (this._lifeTime > 5f && FpsCheck(5, factor) && FpsCheck(1, factor))
                {
                    this.SpawnDecal(to, new Vector3(0.15f, 0.15f, 0.4f), true);
                }
            }

            // Only the spawn countdown stops at zero; the Move calls below keep aging particles
            // that are already live.
            this._lifeTime -= factor;
        }

        this.MoveThunders(factor);
        this.MoveDecals(factor);
        this.MoveSmokes(factor);
    }

    private void SpawnThunder(Vector3 from, Vector3 to, float scale)
    {
        // The first free slot wins; if all 64 are live, the bolt is dropped without notice.
        for (var i = 0; i < this._thunders.Length; i++)
        {
            ref var item = ref this._thunders[i];
            if (item.Live)
            {
                continue;
            }

            item.Live = true;
            item.Position = from;
            item.Angle = this._angle;
            item.TargetPosition = to;
            // Velocity is 20..29 and LifeTime is 2 or 3.
            item.Velocity = 20f + MuGame.Random.Next(10);
            item.LifeTime = MuGame.Random.Next(2) + 2;
            item.Scale = scale;
            var maxTails = SourceJointMath.ScaledMaxTails(50);
            // The slot keeps its trail across reuse and reallocates it only when the
            // ScaledMaxTails capacity changed; otherwise Clear drops the previous bolt's points.
            if (item.Trail == null || item.Trail.MaxTails != maxTails)
            {
                item.Trail = new SourceTrail(maxTails);
            }
            else
            {
                item.Trail.Clear();
            }

            item.Trail.Push(from, this._angle, scale);
            return;
        }
    }

    private void MoveThunders(float factor)
    {
        for (var i = 0; i < this._thunders.Length; i++)
        {
            ref var thunder = ref this._thunders[i];
            if (!thunder.Live)
            {
                continue;
            }

            SourceJointMath.AngleBasis(thunder.Angle, out var right, out var forward, out var up);
            // The bolt first steps back along its forward axis, then up to MaxTails homing
            // substeps below extend the trail toward the target.
            thunder.Position += -forward * (thunder.Velocity * factor);
            for (var t = thunder.Trail.MaxTails; t > 0; t--)
            {
                var distance = SourceJointMath.MoveHoming(ref thunder.Position, ref thunder.Angle, thunder.TargetPosition, 50f, factor);
                // Random wobble: (Next(1024) - 512) spans -512..511 and is divided by Scale, so at
                // factor 1 a scale-10 bolt swings up to about 51 and a scale-49.9 bolt about 10.
                // Only the trail basis uses this roll; thunder.Angle keeps what MoveHoming set.
                var roll = new Vector3(
                    thunder.Angle.X + ((MuGame.Random.Next(1024) - 512) / thunder.Scale * factor),
                    thunder.Angle.Y,
                    thunder.Angle.Z + ((MuGame.Random.Next(1024) - 512) / thunder.Scale * factor));
                SourceJointMath.AngleBasis(roll, out var rollRight, out var rollForward, out var rollUp);
                thunder.Trail.Push(thunder.Position, rollRight, rollUp, thunder.Scale);

                // Subdividing stops once the returned distance falls below 1.5 times the speed,
                // e.g. 30 for velocity 20.
                if (distance < thunder.Velocity * 1.5f)
                {
                    break;
                }

                thunder.Position += -rollForward * (thunder.Velocity * factor * factor);
            }

            // The closing point uses the unrolled basis computed before the substeps.
            thunder.Trail.Push(thunder.Position, right, up, thunder.Scale);
            thunder.LifeTime -= factor;
            // The test is strict, so at factor 1 a LifeTime of 2 goes 1, 0, -1 and the bolt moves
            // for three ticks.
            if (thunder.LifeTime < 0f)
            {
                thunder.Live = false;
            }
        }
    }

    private void SpawnDecal(Vector3 position, Vector3 light, bool energy)
    {
        for (var i = 0; i < this._decals.Length; i++)
        {
            ref var decal = ref this._decals[i];
            if (!decal.Live)
            {
                // Assigning the whole struct resets every field, so nothing carries over from the
                // slot's previous decal; energy decals last 30 units and plain ones 20.
                decal = new Decal
                {
                    Live = true,
                    Energy = energy,
                    Position = position,
                    Light = light,
                    AngleZ = this._angle.Z,
                    LifeTime = energy ? 30f : 20f,
                };
                return;
            }
        }
    }

    private void MoveDecals(float factor)
    {
        // Raising 0.8 to the factor makes dimming independent of frame rate: two ticks at factor
        // 0.5 equal one tick at factor 1.
        var dim = MathF.Pow(0.8f, factor);
        for (var i = 0; i < this._decals.Length; i++)
        {
            ref var decal = ref this._decals[i];
            if (!decal.Live)
            {
                continue;
            }

            // Only energy decals dim, and only in their last 10 units; plain decals keep Light and
            // fade in OnDraw instead.
            if (decal.Energy && decal.LifeTime < 10f)
            {
                decal.Light *= dim;
            }

            decal.LifeTime -= factor;
            if (decal.LifeTime <= 0f)
            {
                decal.Live = false;
            }
        }
    }

    private void SpawnSmoke(Vector3 position)
    {
        for (var i = 0; i < this._smokes.Length; i++)
        {
            ref var smoke = ref this._smokes[i];
            if (smoke.Live)
            {
                continue;
            }

            const float delay = 2.8f;
            smoke.Live = true;
            smoke.Position = position;
            smoke.Light = StormLight;
            // (int)(2.8 * 8) truncates 22.4 to 22.
            smoke.LifeTime = (int)(delay * 8f);
            smoke.Scale = delay + (MuGame.Random.Next(50) * 0.01f * SourceJointMath.FrameFactor);
            smoke.Rotation = MuGame.Random.Next(360);
            // Gravity starts at 2.5..3.95 and loses 0.05 per unit in MoveSmokes, so the rise slows
            // over time.
            smoke.Gravity = (MuGame.Random.Next(30) + 50) * 0.05f;
            return;
        }
    }

    private void MoveSmokes(float factor)
    {
        var dim = MathF.Pow(0.98039216f, factor);
        for (var i = 0; i < this._smokes.Length; i++)
        {
            ref var smoke = ref this._smokes[i];
            if (!smoke.Live)
            {
                continue;
            }

            // Life is checked before dimming, so a smoke whose light drops too low below still
            // moves this tick and is freed on the next.
            smoke.LifeTime -= factor;
            if (smoke.LifeTime <= 0f)
            {
                smoke.Live = false;
                continue;
            }

            smoke.Light *= dim;
            // At factor 1, starting from 0.45, the light needs about 111 ticks to reach this, far
            // beyond the 22-unit lifetime, so the lifetime normally ends a smoke first.
            if (smoke.Light.X <= 0.05f)
            {
                smoke.LifeTime = 0f;
            }

            smoke.Gravity -= 0.05f * factor;
            // Gravity is reduced first, so a smoke with Scale 2.8 and Gravity 2.5 rises (2.8 +
            // 2.45) * 1.5 = 7.875 on its first tick at factor 1; Scale then grows by 1% of itself
            // per unit.
            smoke.Position.Z += (smoke.Scale + smoke.Gravity) * 1.5f * factor;
            smoke.Scale += smoke.Scale * factor / 100f;
        }
    }

    protected override bool HasActiveContent()
    {
        // The spawning phase counts as active even while every pool is empty.
        if (this._lifeTime > 0f)
        {
            return true;
        }

        for (var i = 0; i < this._thunders.Length; i++)
        {
            if (this._thunders[i].Live)
            {
                return true;
            }
        }

        for (var i = 0; i < this._decals.Length; i++)
        {
            if (this._decals[i].Live)
            {
                return true;
            }
        }

        for (var i = 0; i < this._smokes.Length; i++)
        {
            if (this._smokes[i].Live)
            {
                return true;
            }
        }

        return false;
    }

    protected override void OnDraw()
    {
        // Terrain is null when World is null and is passed on as it is.
        TerrainControl terrain = this.World?.Terrain;
        // Each pass, End included, is skipped when Begin returns false; all four passes blend
        // additively and read depth without writing it.
        if (this.Batch.Begin(this._magicTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            for (var i = 0; i < this._decals.Length; i++)
            {
                ref var decal = ref this._decals[i];
                if (decal.Live && !decal.Energy)
                {
                    // Plain decals stay at full strength until their last 5 units, then fade
                    // linearly: LifeTime 2.5 gives 1 - 2.5 * 0.2 = 0.5. Their size grows from 0 at
                    // spawn to 3 at expiry.
                    var fade = decal.LifeTime < 5f ? 1f - ((5f - decal.LifeTime) * 0.2f) : 1f;
                    var size = (20f - decal.LifeTime) * 0.15f;
                    this.Batch.AddTerrainDecal(terrain, decal.Position.X, decal.Position.Y, size, size, decal.Light * fade, -decal.AngleZ, 1f, 5f);
                }
            }

            this.Batch.End();
        }

        if (this.Batch.Begin(this._energyTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            for (var i = 0; i < this._decals.Length; i++)
            {
                ref var decal = ref this._decals[i];
                if (decal.Live && decal.Energy)
                {
                    // Energy decals keep a fixed 1.5 size and no rotation; their brightness comes
                    // only from the Light dimmed in MoveDecals.
                    this.Batch.AddTerrainDecal(terrain, decal.Position.X, decal.Position.Y, 1.5f, 1.5f, decal.Light, 0f, 1f, 5f);
                }
            }

            this.Batch.End();
        }

        if (this.Batch.Begin(this._thunderTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearWrap))
        {
            // World time modulo 1000 gives an offset of 0..0.999 that repeats every 1000 units,
            // and LinearWrap lets the scrolled coordinates tile.
            var textureOffset = ((long)FPSCounter.Instance.WorldTime % 1000L) * 0.001f;
            var frameStep = MathF.Pow(2f, SourceJointMath.FrameFactor);
            for (var i = 0; i < this._thunders.Length; i++)
            {
                ref var thunder = ref this._thunders[i];
                if (thunder.Live)
                {
                    this.Batch.AddTrail(thunder.Trail, SourceQuadBatch.TrailFaces.Both, Vector3.One, SourceQuadBatch.TrailShade.Flat, (thunder.Trail.MaxTails - 1) / frameStep, textureOffset, false, 2f * textureOffset);
                }
            }

            this.Batch.End();
        }

        if (this.Batch.Begin(this._smokeTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            for (var i = 0; i < this._smokes.Length; i++)
            {
                ref var smoke = ref this._smokes[i];
                if (smoke.Live)
                {
                    this.Batch.AddSprite(smoke.Position, smoke.Scale, smoke.Light, smoke.Rotation);
                }
            }

            this.Batch.End();
        }
    }

    /// <summary>
    /// Set once per storm in OnStart: bolts begin near Start and home toward Position, 800 units
    /// below it.
    /// </summary>
    private struct Storm
    {
        public Vector3 Position;
        public Vector3 Start;
    }

    /// <summary>
    /// One pool slot per bolt; Trail stays on the slot after it dies so that SpawnThunder can reuse
    /// it.
    /// </summary>
    private struct Thunder
    {
        public bool Live;
        public Vector3 Position;
        public Vector3 Angle;
        public Vector3 TargetPosition;
        public float Velocity;
        public float Scale;
        public float LifeTime;
        public SourceTrail Trail;
    }

    /// <summary>
    /// Energy selects the texture, the 30-unit lifetime and the late dimming; only plain decals
    /// read AngleZ.
    /// </summary>
    private struct Decal
    {
        public bool Live;
        public bool Energy;
        public Vector3 Position;
        public Vector3 Light;
        public float AngleZ;
        public float LifeTime;
    }

    /// <summary>
    /// Light, Scale and Position.Z change every tick in MoveSmokes; Rotation stays fixed from
    /// spawn.
    /// </summary>
    private struct Smoke
    {
        public bool Live;
        public Vector3 Position;
        public Vector3 Light;
        public float Scale;
        public float Gravity;
        public float Rotation;
        public float LifeTime;
    }
}
