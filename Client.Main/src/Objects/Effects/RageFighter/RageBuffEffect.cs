/*
 * Draws a Rage Fighter self buff around the spot where the caster stood. The constructor picks six
 * tints by skill id, and OnStart freezes the caster's position and angle, so nothing follows later
 * movement. Each tick advances seven independent parts in order: the wisp spawner, which also
 * launches the shockwave once at mark 14; the wisps; three ground ring tiles; the cloud and glyph
 * decals; the wind columns, where the original spawns copies; and the shockwave. Scales grow by a
 * factor raised to the tick size, while every tint fades by a fixed ratio per tick, and
 * HasActiveContent keeps the effect alive until all clocks run out and nothing is live.
 */
namespace Client.Main.Objects.Effects.RageFighter;

using Client.Main.Controllers;
using Client.Main.Graphics;
using Client.Main.Models;
using Client.Main.Objects.Effects.Joints;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

/// <summary>
/// The Rage Fighter self buffs: skill 267 tints the effect purple, skill 268
/// red, and every other skill blue.
/// </summary>
internal sealed class RageBuffEffect : SourceSkillEffectBase
{
    private const string ShockWavePath = "Effect/shockwave01.bmd";
    private const string GroundWavePath = "Effect/shockwave_ground01.bmd";
    private const string WindPath = "Effect/wind_foce.bmd";

    // The wisp, cloud and glyph textures.
    private const string MonoTexturePath = "Effect/SwordEff_mono.jpg";
    private const string CloudTexturePath = "Effect/clouds2.jpg";
    private const string MagicTexturePath = "Effect/Magic_Ground1.jpg";

    // The ground ring: three tiles that grow while they burn away.
    private const float GroundInitialScale = 1f;
    private const float GroundScaleFactor = 1.2f;
    private const float GroundBurnFactor = 0.8f;
    /// <summary>
    /// Multiplier applied to the faded tint when the ground tiles are drawn.
    /// </summary>
    private const float GroundLight = 6f;
    private const float GroundLifeTime = 20f;

    // The wind_foce column.
    private const float WindStartScale = 1f;
    private const float WindMaxScale = 3f;
    /// <summary>
    /// The column grows linearly from 1 by 0.1 per frame unit and stops at 3 after 20 units.
    /// </summary>
    private const float WindGrowth = 0.1f;
    private const float WindLight = 6f;
    /// <summary>
    /// The original column lives 50 units and each copy lives 70, so copies outlive it.
    /// </summary>
    private const float WindLifeTime = 50f;
    private const float CopyWindLifeTime = 70f;
    private const float WindBurnFactor = 0.85f;

    // The wisp sprites: their stretch and raise.
    private const float MonoFrameWidth = 0.9f;
    private const float MonoFrameHeight = 1.1f;
    /// <summary>
    /// Wisp sprites sit 31 units above the origin per unit of scale.
    /// </summary>
    private const float MonoFrameRaise = 31f;

    // The wisp spawner and each wisp's growth.
    private const float MonoLifeTime = 15f;
    private const float MonoStartScale = 1f;
    /// <summary>
    /// MonoLifeTime runs the spawner, and this is each wisp's own life.
    /// </summary>
    private const float MonoEffectLifeTime = 20f;
    private const float MonoGrowthFactor = 1.2f;
    private const float MonoShrinkFactor = 0.8f;
    private const float MonoMaxScale = 6f;
    private const float MonoMinScale = 1f;
    private const float MonoBurnFactor = 0.94f;

    // The shockwave.
    private const float BurstStartScale = 1f;
    private const float BurstScaleFactor = 1.24f;
    private const float BurstRiseFactor = 1.19f;
    private const float BurstBurnFactor = 0.45f;
    private const float BurstLight = 15f;
    /// <summary>
    /// Below this red value the shockwave tint is zeroed.
    /// </summary>
    private const float NilThreshold = 0.001f;

    // The cloud ring and the glyphs.
    private const float CloudScaleFactor = 1.08f;
    private const float CloudMaxScale = 3f;
    private const float CloudBurnFactor = 0.9f;
    private const float CloudLifeTime = 30f;
    /// <summary>
    /// The cloud decal is drawn this many times at the same place each frame, stacking under
    /// additive blending.
    /// </summary>
    private const int CloudDecalLayers = 3;
    private const float MagicScaleFactor = 1.1f;
    /// <summary>
    /// Past scale 4 the glyph tint loses an extra half per tick, and past 8 the glyphs end.
    /// </summary>
    private const float MagicHalfwayScale = 4f;
    private const float MagicEdgeScale = 8f;
    private const float MagicBurnFactor = 0.95f;
    private const float MagicFadeBurnFactor = 0.5f;
    private const float MagicLifeTime = 30f;
    private const float TerrainDecalDepthOffset = 5f;

    // The original wind column fades slower than its copies.
    private const float OwnWindBurnFactor = 0.9f;

    /// <summary>This buff's tints.</summary>
    private readonly Vector3 _monoLight;
    private readonly Vector3 _groundLight;
    private readonly Vector3 _cloudLight;
    private readonly Vector3 _windLight;
    private readonly Vector3 _magicLight;
    private readonly Vector3 _burstLight;

    /// <summary>
    /// A failed load leaves a renderer null, and each model draw checks for that before use.
    /// </summary>
    private SourceModelRenderer? _shockRenderer;
    private SourceModelRenderer? _groundRenderer;
    private SourceModelRenderer? _windRenderer;
    private Texture2D? _monoTexture;
    private Texture2D? _cloudTexture;
    private Texture2D? _magicTexture;

    // The wisp spawner's clock.
    private float _monoLife = MonoLifeTime;
    /// <summary>
    /// The spawner clock counts down from 15. This field holds the last mark seen, starting at -1
    /// so the shockwave fires only on the first tick at 14.
    /// </summary>
    private int _monoMark = -1;
    /// <summary>
    /// Number of live wisps; TickMonos and OnDraw skip the pool when it is zero.
    /// </summary>
    private int _monoCount;

    // Three ring tiles that burn away as they grow.
    private readonly float[] _groundScales = new float[3];
    /// <summary>
    /// Working copies of the readonly tints, faded each tick.
    /// </summary>
    private Vector3 _groundColor;
    private float _groundLife = GroundLifeTime;

    private Vector3 _cloudColor;
    private float _cloudScale = 1f;
    private float _cloudLife = CloudLifeTime;

    private Vector3 _magicColor;
    private float _magicScale = 1f;
    private float _magicLife = MagicLifeTime;

    // The wind column and its copies.
    private readonly Wind[] _winds = new Wind[3];

    /// <summary>
    /// Captured once in OnStart; every element is drawn here.
    /// </summary>
    private Vector3 _origin;
    /// <summary>
    /// Caster angle in degrees.
    /// </summary>
    private Vector3 _ownerAngle;

    /// <summary>
    /// Shockwave state, started by TickMonoEffect and advanced by TickBurst.
    /// </summary>
    private bool _burstLive;
    private Vector3 _burstPosition;
    private Vector3 _burstColor;
    private float _burstScale;
    private float _burstLife;

    // The rising wisps.
    private readonly Mono[] _monos = new Mono[24];

    public RageBuffEffect(WalkerObject caster, ushort skillId)
        : base(caster, 0f, 0f, 256)
    {
        // Each branch sets all six readonly tints, so every one of them is assigned.
        switch (skillId)
        {
            case 267:
                this._monoLight = new Vector3(0.5f, 0.28f, 1f);
                this._groundLight = new Vector3(1f, 0.35f, 1f);
                this._cloudLight = new Vector3(0.8f, 0.4f, 1f);
                this._windLight = new Vector3(0.85f, 0.2f, 1f);
                this._magicLight = new Vector3(0.78f, 0.2f, 1f);
                this._burstLight = new Vector3(0.7f, 0.5f, 1f);
                break;
            case 268:
                this._monoLight = new Vector3(1f, 0.15f, 0f);
                this._groundLight = new Vector3(1f, 0.1f, 0f);
                this._cloudLight = new Vector3(1f, 0.3f, 0.2f);
                this._windLight = new Vector3(1f, 0.2f, 0f);
                this._magicLight = new Vector3(1f, 0.15f, 0f);
                this._burstLight = new Vector3(1f, 0.12f, 0f);
                break;
            default:
                this._monoLight = new Vector3(0.2f, 0.4f, 1f);
                this._groundLight = new Vector3(0.6f, 0.65f, 1f);
                this._cloudLight = new Vector3(0.65f, 0.8f, 1f);
                this._windLight = new Vector3(0.5f, 0.55f, 1f);
                this._magicLight = new Vector3(0.5f, 0.55f, 0.9f);
                this._burstLight = new Vector3(0.4f, 0.4f, 1f);
                break;
        }
    }

    /// <inheritdoc />
    protected override async Task LoadEffectContent()
    {
        this._shockRenderer = await this.LoadModel(ShockWavePath);
        this._groundRenderer = await this.LoadModel(GroundWavePath);
        this._windRenderer = await this.LoadModel(WindPath);

        // Frozen models: no animation.
        if (this._shockRenderer is not null) this._shockRenderer.AnimationSpeed = 0f;
        if (this._groundRenderer is not null) this._groundRenderer.AnimationSpeed = 0f;
        if (this._windRenderer is not null) this._windRenderer.AnimationSpeed = 0f;

        this._monoTexture = await LoadTexture(MonoTexturePath);
        this._cloudTexture = await LoadTexture(CloudTexturePath);
        this._magicTexture = await LoadTexture(MagicTexturePath);
    }

    /// <inheritdoc />
    protected override void OnStart()
    {
        // Captured once, so the buff stays where the caster stood.
        this._origin = this.CasterPosition;
        this._ownerAngle = new Vector3(
            MathHelper.ToDegrees(this.Caster.Angle.X),
            MathHelper.ToDegrees(this.Caster.Angle.Y),
            MathHelper.ToDegrees(this.Caster.Angle.Z));

        for (int i = 0; i < this._groundScales.Length; i++)
        {
            // 1, 0.85, 0.7 — the ring enlarges as it fades.
            this._groundScales[i] = GroundInitialScale - (i * 0.15f);
        }

        this._groundColor = this._groundLight;
        this._cloudColor = this._cloudLight;
        this._magicColor = this._magicLight;

        // The wind script's opening column.
        this._winds[0] = new Wind
        {
            Live = true,
            Light = this._windLight,
            Scale = WindStartScale,
            LifeTime = WindLifeTime,
            LastMark = -1,
        };
    }

    /// <inheritdoc />
    protected override void OnTick(float factor)
    {
        this.TickMonoEffect(factor);
        this.TickMonos(factor);
        this.TickGround(factor);
        this.TickCloud(factor);
        this.TickMagic(factor);
        this.TickWinds(factor);
        this.TickBurst(factor);
    }

    private void TickMonoEffect(float factor)
    {
        if (this._monoLife <= 0f)
        {
            return;
        }

        // Counting down from 15, the marks 15, 12, 9, 6 and 3 skip spawning, and each tick on any
        // other mark may add one wisp.
        int mark = (int)this._monoLife;

        // The spawn gate and the burst mark share one second count: no spawn
        // on multiples of three, the shockwave on the 14.
        if (mark % 3 != 0 && FpsCheck(1, factor)) this.SpawnMono();

        // Life 15 gives mark 15, and one unit tick later mark 14 fires the shockwave; _monoMark
        // stops it refiring while the life stays within 14.x.
        if (mark == 14 && this._monoMark != 14)
        {
            this._burstLive = true;
            this._burstPosition = this._origin;
            this._burstColor = this._burstLight;
            this._burstScale = BurstStartScale;
            // TickBurst ends the shockwave when this reaches zero.
            this._burstLife = 16.666666f;
        }

        this._monoMark = mark;
        this._monoLife -= factor;
    }

    private void SpawnMono()
    {
        // Takes the first free of 24 slots, and a full pool drops the spawn. The whole struct is
        // replaced, so Shrinking starts false.
        for (int i = 0; i < this._monos.Length; i++)
        {
            ref var mono = ref this._monos[i];
            if (mono.Live)
            {
                continue;
            }

            mono = new Mono
            {
                Live = true,
                Light = this._monoLight,
                Scale = MonoStartScale,
                LifeTime = MonoEffectLifeTime,
            };
            this._monoCount++;
            return;
        }
    }

    private void TickMonos(float factor)
    {
        if (this._monoCount == 0)
        {
            return;
        }

        // Grow up to the maximum scale, then shrink down to the minimum.
        var growth = MathF.Pow(MonoGrowthFactor, factor);
        var shrink = MathF.Pow(MonoShrinkFactor, factor);

        for (int i = 0; i < this._monos.Length; i++)
        {
            ref var mono = ref this._monos[i];
            if (!mono.Live)
            {
                continue;
            }

            mono.LifeTime -= factor;
            bool expired = mono.LifeTime <= 0f;

            if (!expired)
            {
                // With factor 1, the scale passes 6 on tick 10 (1.2^10 ≈ 6.19), then shrinks by
                // 0.8 a tick and drops below 1 on tick 19 (≈ 0.83), one tick before its 20-unit
                // life would end it.
                mono.Scale *= mono.Shrinking ? shrink : growth;

                if (mono.Scale > MonoMaxScale)
                {
                    // The tick that flips to shrinking skips the burn.
                    mono.Shrinking = true;
                    continue;
                }

                if (mono.Shrinking && mono.Scale < MonoMinScale)
                {
                    expired = true;
                }
                else
                {
                    // Light fades by 0.94 per tick, whatever the factor.
                    mono.Light *= MonoBurnFactor;
                }
            }

            if (expired)
            {
                mono.Live = false;
                this._monoCount--;
            }
        }
    }

    // The ground ring: three tiles that grow while they burn away.
    private void TickGround(float factor)
    {
        if (this._groundLife <= 0f)
        {
            return;
        }

        var grow = MathF.Pow(GroundScaleFactor, factor);

        for (int i = 0; i < this._groundScales.Length; i++)
        {
            // With factor 1, the largest tile reaches 1.2^5 ≈ 2.49 after five ticks, while the
            // tint falls to 0.8^5 ≈ 0.33.
            this._groundScales[i] *= grow;
        }

        this._groundColor *= GroundBurnFactor;
        this._groundLife -= factor;
    }

    private void TickCloud(float factor)
    {
        if (this._cloudLife <= 0f)
        {
            return;
        }

        // Capped at 3, which is reached between ticks 14 and 15 at factor 1 (1.08^14 ≈ 2.94).
        this._cloudScale = MathF.Min(CloudMaxScale, this._cloudScale * MathF.Pow(CloudScaleFactor, factor));
        this._cloudColor *= CloudBurnFactor;
        this._cloudLife -= factor;
    }

    private void TickMagic(float factor)
    {
        if (this._magicLife <= 0f)
        {
            return;
        }

        this._magicScale *= MathF.Pow(MagicScaleFactor, factor);
        // The tint fades by 0.95 a tick, or 0.475 once the scale exceeds 4, which happens from
        // tick 15 at factor 1 (1.1^15 ≈ 4.18).
        this._magicColor *= MagicBurnFactor;

        if (this._magicScale > MagicHalfwayScale)
        {
            this._magicColor *= MagicFadeBurnFactor;
        }

        this._magicLife -= factor;

        // Past the edge scale the glyphs end.
        if (this._magicScale > MagicEdgeScale)
        {
            // At factor 1 the scale exceeds 8 on tick 22 (1.1^22 ≈ 8.14), so the glyphs end well
            // before their 30-unit life.
            this._magicLife = 0f;
        }
    }

    // The wind script: one column that spawns a copy at the 40 and 30 marks.
    private void TickWinds(float factor)
    {
        for (int i = 0; i < this._winds.Length; i++)
        {
            ref var wind = ref this._winds[i];
            if (!wind.Live)
            {
                continue;
            }

            wind.Scale = MathF.Min(WindMaxScale, wind.Scale + (WindGrowth * factor));

            if (!wind.Copy)
            {
                wind.Light *= OwnWindBurnFactor;

                // The truncated life is compared to the 40 and 30 marks.
                int mark = (int)wind.LifeTime;

                // LastMark makes each mark spawn only once. At factor 1, mark 40 is seen on tick
                // 11 and mark 30 on tick 21, giving two copies.
                if (mark != wind.LastMark && (mark == 40 || mark == 30))
                {
                    // The original sits in slot 0, so a copy lands in a later slot and is advanced
                    // in this same loop pass.
                    this.SpawnWindCopy();
                }

                wind.LastMark = mark;
            }
            else
            {
                wind.Light *= WindBurnFactor;
            }

            wind.LifeTime -= factor;
            if (wind.LifeTime <= 0f)
            {
                wind.Live = false;
            }
        }
    }

    private void SpawnWindCopy()
    {
        // Slot 0 holds the original from OnStart, so copies land in slots 1 and 2; with all three
        // live, no further copy spawns.
        for (int i = 0; i < this._winds.Length; i++)
        {
            if (this._winds[i].Live)
            {
                continue;
            }

            this._winds[i] = new Wind
            {
                Live = true,
                Copy = true,
                Light = this._windLight,
                Scale = WindStartScale,
                LifeTime = CopyWindLifeTime,
                LastMark = -1,
            };
            return;
        }
    }

    // The shockwave: grows and rises while it burns away.
    private void TickBurst(float factor)
    {
        if (!this._burstLive)
        {
            return;
        }

        this._burstScale *= MathF.Pow(BurstScaleFactor, factor);
        // Height grows in proportion to itself: Z 100 becomes 119 after one unit tick, while a Z
        // of zero stays zero.
        this._burstPosition.Z *= MathF.Pow(BurstRiseFactor, factor);
        this._burstColor *= BurstBurnFactor;

        // Only the red channel is tested. A red of 1 falls to 0.45^9 ≈ 0.00076 on tick 9, well
        // before the burst life runs out, so the shockwave then draws with a zero tint.
        if (this._burstColor.X < NilThreshold)
        {
            this._burstColor = Vector3.Zero;
        }

        this._burstLife -= factor;
        if (this._burstLife <= 0f)
        {
            this._burstLive = false;
        }
    }

    /// <inheritdoc />
    protected override bool HasActiveContent()
    {
        if (this._monoLife > 0f || this._monoCount > 0 ||
            this._groundLife > 0f ||
            this._cloudLife > 0f || this._magicLife > 0f || this._burstLive)
        {
            return true;
        }

        // Wind slots are checked separately, because copies can outlive every other clock.
        for (int i = 0; i < this._winds.Length; i++)
        {
            if (this._winds[i].Live)
            {
                return true;
            }
        }

        return false;
    }

    /// <inheritdoc />
    protected override void OnDraw()
    {
        var terrain = this.World?.Terrain;
        // WorldTime drives the cloud and wind rotation.
        var time = FPSCounter.Instance.WorldTime;

        // The glyphs and the cloud ring, both on the ground.
        if (this._magicLife > 0f &&
            this.Batch.Begin(this._magicTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            // Drawn twice with the same arguments, which doubles the glyph's brightness under
            // additive blending. The rotation is the negated caster yaw in degrees.
            this.Batch.AddTerrainDecal(terrain, this._origin.X, this._origin.Y, this._magicScale, this._magicScale, this._magicColor, -this._ownerAngle.Z, 1f, TerrainDecalDepthOffset);
            this.Batch.AddTerrainDecal(terrain, this._origin.X, this._origin.Y, this._magicScale, this._magicScale, this._magicColor, -this._ownerAngle.Z, 1f, TerrainDecalDepthOffset);
            this.Batch.End();
        }

        if (this._cloudLife > 0f &&
            this.Batch.Begin(this._cloudTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            // Time is truncated to a whole number, halved and wrapped: time 1000 gives -500 % 360
            // = -140 degrees.
            var rotation = (float)(-(long)time * 0.5 % 360.0);

            // The cloud ring is layered several times.
            for (int j = 0; j < CloudDecalLayers; j++)
            {
                // Every layer uses the same scale, tint and rotation.
                this.Batch.AddTerrainDecal(terrain, this._origin.X, this._origin.Y, this._cloudScale, this._cloudScale, this._cloudColor, rotation, 1f, TerrainDecalDepthOffset);
            }

            this.Batch.End();
        }

        // The ground rings, turned with the caster.
        var radians = ToRadians(this._ownerAngle);

        // The ground rings and the shockwave use all three caster angles in radians, while the
        // winds keep only pitch and roll.
        if (this._groundLife > 0f && this._groundRenderer is not null)
        {
            for (int i = 0; i < this._groundScales.Length; i++)
            {
                // Each tile uses its own scale with the shared faded tint times 6.
                this._groundRenderer.DrawInstance(this._origin, radians, this._groundScales[i], this._groundColor * GroundLight);
            }
        }

        // The wind columns, spinning with the world clock.
        if (this._windRenderer is not null)
        {
            for (int i = 0; i < this._winds.Length; i++)
            {
                ref var wind = ref this._winds[i];
                if (!wind.Live)
                {
                    continue;
                }

                // Copies spin three times as fast as the original (0.9 against 0.3 per time unit),
                // and the spin replaces the caster's yaw.
                var spin = (float)(-(long)time * (wind.Copy ? 0.9 : 0.3) % 360.0);
                var windRadians = new Vector3(radians.X, radians.Y, MathHelper.ToRadians(spin));

                this._windRenderer.DrawInstance(this._origin, windRadians, wind.Scale, wind.Light * WindLight);
            }
        }

        // The shockwave, drawn twice.
        if (this._burstLive && this._shockRenderer is not null)
        {
            this._shockRenderer.DrawInstance(this._burstPosition, radians, this._burstScale, this._burstColor * BurstLight);
            this._shockRenderer.DrawInstance(this._burstPosition, radians, this._burstScale, this._burstColor * BurstLight);
        }

        // The wisps.
        if (this._monoCount > 0 && this._monoTexture is not null &&
            this.Batch.Begin(this._monoTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            for (int i = 0; i < this._monos.Length; i++)
            {
                ref var mono = ref this._monos[i];
                if (!mono.Live)
                {
                    continue;
                }

                var position = this._origin;
                // The raise grows with the wisp's scale.
                position.Z += MonoFrameRaise * mono.Scale;

                // A wisp at its peak scale near 6.19 sits about 192 units up and is drawn at 0.9
                // by 1.1 times its texture size, multiplied by that scale.
                this.Batch.AddSpriteRegion(
                    position,
                    this._monoTexture.Width * mono.Scale * MonoFrameWidth,
                    this._monoTexture.Height * mono.Scale * MonoFrameHeight,
                    mono.Light,
                    0f,
                    0f,
                    0f,
                    1f,
                    1f);
            }

            this.Batch.End();
        }
    }

    private static Vector3 ToRadians(Vector3 deg)
    {
        return new Vector3(
            MathHelper.ToRadians(deg.X),
            MathHelper.ToRadians(deg.Y),
            MathHelper.ToRadians(deg.Z));
    }

    /// <inheritdoc />
    protected override void DisposeEffect()
    {
        this._shockRenderer?.Dispose();

        this._groundRenderer?.Dispose();

        this._windRenderer?.Dispose();
    }

    /// <summary>One rising wisp.</summary>
    private struct Mono
    {
        /// <summary>
        /// Set once the scale passes the maximum, and cleared only when the slot is reused.
        /// </summary>
        public bool Live;
        public bool Shrinking;
        public Vector3 Light;
        public float Scale;
        public float LifeTime;
    }

    /// <summary>One wind-script column; copies fade faster than the original.</summary>
    private struct Wind
    {
        public bool Live;
        /// <summary>
        /// Selects the faster fade and spin; copies never spawn further copies.
        /// </summary>
        public bool Copy;
        public Vector3 Light;
        public float Scale;
        public float LifeTime;
        /// <summary>
        /// Used only by the original column, so that each copy mark spawns once.
        /// </summary>
        public int LastMark;
    }
}
