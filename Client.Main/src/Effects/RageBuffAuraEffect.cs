/*
 * Draws a buff aura that follows the caster, in a style fixed by Kind. Attack spawns rising smoke
 * puffs from one of two bones into a fixed pool. Health draws a pulsing additive decal under the
 * caster and pulsing sprites on a list of bones. Defense draws a spinning wind model and now and
 * then a growing, fading mirror copy. LoadEffectContent loads only the chosen kind's assets,
 * OnTick advances emission and decay, and OnDraw renders. Stop ends emission and the Health and
 * Defense visuals at once, but HasActiveContent keeps the effect alive until the last smoke puff
 * dies.
 */
using Client.Main.Controllers;
using Client.Main.Graphics;
using Client.Main.Objects.Effects.Joints;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Threading.Tasks;

namespace Client.Main.Effects;

/// <summary>
/// Buff de Ataque, Salud y Defensa de los wings legendarios.
/// El ataque emite humo desde los huesos; la salud dibuja un decal rojo y destellos en los huesos;
/// la defensa conserva el vórtice pasivo wind_foce y ocasionalmente emite duplicados.
/// Sigue al personaje y vive con el buff del server.
/// </summary>
internal sealed class RageBuffAuraEffect : SourceSkillEffectBase
{
    /// <summary>
    /// Fixed for the effect's lifetime; it selects which assets are loaded and which branches of
    /// OnTick and OnDraw run.
    /// </summary>
    public enum Kind { Attack, Health, Defense }

    private const string RedLightTexturePath = "Effect/flare01_red.jpg";
    private const string SmokeTexturePath = "Effect/smokelines01.jpg";
    private const string WindPath = "Effect/wind_foce.bmd";
    private const string MirrorPath = "Effect/wind_foce_mirror.bmd";
    /// <summary>
    /// Read by OnDraw by array index, not by bone, to pick each sprite's intensity, so reordering
    /// changes the look. Bones 36 and 27 appear twice and get two sprites each.
    /// </summary>
    private static readonly int[] SpriteBones = [12, 17, 5, 10, 36, 27, 37, 28, 11, 35, 2, 3,
        36, 20, 27, 4, 26];
    private static readonly Vector3 WindLight = new Vector3(0.6f, 0.6f, 1f);

    private readonly Kind _kind;
    private SourceModelRenderer _windRenderer, _mirrorRenderer;
    private Texture2D _redLightTexture, _smokeTexture;
    /// <summary>
    /// Fixed pool: SpawnSmoke drops a new puff without notice when all 48 slots are live.
    /// </summary>
    private readonly Smoke[] _smokes = new Smoke[48];
    private float _decalRotation;
    private bool _mirrorLive;
    private Vector3 _mirrorLight;
    private float _mirrorScale;
    private float _mirrorLife;
    /// <summary>
    /// Number of live smoke slots, kept in step by SpawnSmoke and TickSmokes. It lets ticking and
    /// drawing skip the pool when empty and keeps HasActiveContent true after Stop.
    /// </summary>
    private int _smokeCount;
    private bool _stopped;

    private struct Smoke
    {
        public bool Live;
        public Vector3 Position, StartPosition;
        public float Alpha, Scale, Rotation, Gravity, LifeTime;
    }

    public RageBuffAuraEffect(Objects.WalkerObject owner, Kind kind)
        : base(owner, 0f, 0f, 128)
        {
        _kind = kind;
        }

    /// <summary>El buff terminó: las partículas mueren solas; el humo en curso se apaga.</summary>
    public void Stop() => _stopped = true;

    /// <summary>
    /// Assets of the other kinds stay null, which is why OnDraw null-checks textures and renderers.
    /// </summary>
    protected override async Task LoadEffectContent()
    {
        if (_kind == Kind.Health)
        {
            _redLightTexture = await LoadTexture(RedLightTexturePath);
        }
        else if (_kind == Kind.Attack)
        {
            _smokeTexture = await LoadTexture(SmokeTexturePath);
        }
        else
        {
            _windRenderer = await LoadModel(WindPath, -2, -1);
            _mirrorRenderer = await LoadModel(MirrorPath, -2, -1);

            if(_windRenderer != null)
            {
                // Freezes the model's own animation; the visible spin comes from the angle OnDraw
                // builds each frame.
                _windRenderer.AnimationSpeed = 0;
            }

            if(_mirrorRenderer != null)
            {
                _mirrorRenderer.AnimationSpeed = 0;
            }
        }
    }

    /// <summary>
    /// Captures the caster's heading once, in degrees, so the decal keeps its start orientation
    /// even when the caster turns.
    /// </summary>
    protected override void OnStart() => _decalRotation = MathHelper.ToDegrees(Caster.Angle.X);

    protected override void OnTick(float factor)
    {
        if (!_stopped)
        {
            if (_kind == Kind.Attack)
            {
                // Humo desde un hueso (26 o 35).
                int bone = SourceSkillEffectBase.FpsCheck(2, factor) ? 26 : 35;
                // A separate FpsCheck(1, factor) gate decides whether a puff spawns at all this
                // tick; the first check only chooses between bones 26 and 35.
                if (SourceSkillEffectBase.FpsCheck(1, factor)) SpawnSmoke(GetCasterBonePosition(bone, 100f));
            }
            else if (_kind == Kind.Defense && !_mirrorLive && MuGame.Random.Next(70) == 7
                && SourceSkillEffectBase.FpsCheck(1, factor))
            {
                // Only one mirror exists at a time. It needs Random.Next(70) to return 7 plus the
                // FpsCheck gate, and it starts at scale 1 with WindLight colour and 50 units of
                // life.
                _mirrorLive = true; // duplicado reflejado que escala y se desvanece
                _mirrorLight = WindLight;
                _mirrorScale = 1f;
                _mirrorLife = 50f;
            }
        }

        // Lo emitido termina aunque el buff muera.
        if (_mirrorLive)
        {
            // Growth is 1.015^factor per tick, so it depends on elapsed factor rather than tick
            // count, capped at 1.5. From 1 it reaches the cap after about 27 factor units, before
            // the 50-unit life runs out.
            _mirrorScale = MathF.Min(1.5f, _mirrorScale * MathF.Pow(1.015f, factor)); // GetRateFPS: crece en
            // Fades by a fixed 0.9 per tick, so after 10 ticks the light is about 0.35 of
            // WindLight.
            _mirrorLight *= 0.9f;                                                      // el tiempo real, no por fps
            _mirrorLife -= factor;
            // Stop ends the mirror on the next tick, even with life left.
            if (_mirrorLife <= 0 || _stopped) _mirrorLive = false;
        }

        // Runs after Stop as well, so existing puffs finish fading out.
        TickSmokes(factor);
    }

    /// <summary>
    /// Takes the first free slot. StartPosition records the caster position so TickSmokes can carry
    /// the puff along as the caster moves. Scale starts at 0.0048 to about 0.0096 and Gravity at
    /// 1.2 to 2.7. Alpha starts at 0 so the puff fades in.
    /// </summary>
    private void SpawnSmoke(Vector3 position)
    {
        for (int i = 0; i < _smokes.Length; i++)
        {
            if (!_smokes[i].Live)
            {
                _smokes[i].Live = true;
                _smokes[i].Position = position;
                _smokes[i].StartPosition = CasterPosition;
                _smokes[i].LifeTime = 35f;
                _smokes[i].Scale = (MuGame.Random.Next(96) + 96) * 0.01f * 0.005f;
                _smokes[i].Rotation = MuGame.Random.Next(360);
                _smokes[i].Gravity = (MuGame.Random.Next(16) + 12) * 0.1f;
                _smokes[i].Alpha = 0f;
                _smokeCount++;
                return;
            }
        }
    }

    private void TickSmokes(float factor)
    {
        if (_smokeCount == 0) return;
        var target = CasterPosition;

        for (int i = 0; i < _smokes.Length; i++)
        {
            ref var smoke = ref _smokes[i];
            if (!smoke.Live) continue;

            // Life ticks down first. Above 10 the alpha rises by 0.2 to 0.6 times factor and may
            // overshoot 0.7 for one tick before being clamped. Below 10 it falls by 0.1 times
            // factor, so a full 0.7 puff drops under 0.1 within about 6 or 7 ticks of factor 1,
            // usually before its life reaches 0.
            smoke.LifeTime -= factor;
            bool dead = smoke.LifeTime <= 0;
            if (!dead)
            {
                if (smoke.LifeTime < 10) smoke.Alpha -= factor * 0.1f;
                else if (smoke.Alpha < 0.7f) smoke.Alpha += factor * (MuGame.Random.Next(5) + 2) * 0.1f;
                else smoke.Alpha = 0.7f;

                if (smoke.LifeTime < 10 && smoke.Alpha < 0.1f) dead = true;
                // Scale grows by 0.06 to 0.08 times factor per tick.
                smoke.Scale += (MuGame.Random.Next(3) + 6) * 0.01f * factor;
                smoke.Position.Z += smoke.Gravity * factor;
                // Adds the caster's movement since the last tick, then re-bases StartPosition. The
                // puff keeps its own rise while following the caster.
                smoke.Position += target - smoke.StartPosition;
                smoke.StartPosition = target;
            }

            if (dead)
            {
                smoke.Live = false;
                _smokeCount--;
            }
        }
    }

    /// <summary>
    /// Health and Defense visuals are not counted because they stop drawing as soon as _stopped is
    /// set.
    /// </summary>
    protected override bool HasActiveContent() => !_stopped || _smokeCount > 0;

    protected override void OnDraw()
    {
        double worldTime = FPSCounter.Instance.WorldTime;
        var target = CasterPosition;

        // Decal rojo (BITMAP_FLARE_RED) bajo el personaje.
        if (_kind == Kind.Health && !_stopped && _redLightTexture != null
            && Batch.Begin(_redLightTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            // Pulses between 0.2 and 0.7.
            var color = new Vector3((float)(Math.Sin(worldTime * 0.0005) + 1) * 0.25f + 0.2f);
            // The same decal is added twice; with additive blending this doubles its brightness,
            // to 0.4 to 1.4.
            Batch.AddTerrainDecal(World?.Terrain, target.X, target.Y, 3.5f, 3.5f, color,
                _decalRotation, 1f, 5f);
            Batch.AddTerrainDecal(World?.Terrain, target.X, target.Y, 3.5f, 3.5f, color,
                _decalRotation, 1f, 5f);

            // short_ swings 0 to 2 at the faster rate; long_ swings 0.5 to 1.0 at half that rate.
            float short_ = (float)(Math.Sin(worldTime * 0.01) + 1);
            float long_ = (float)(Math.Sin(worldTime * 0.005) + 1) * 0.25f + 0.5f;
            for (int i = 0; i < SpriteBones.Length; i++)
            {
                float intensity;
                // Indices 0 to 2 give 0.2 to 0.7, and indices 5, 7 to 9, 12 and 14 to 16 use
                // long_. The rest give 0.3 to 0.9. Bone 36 at index 4 thus pulses fast, while its
                // copy at index 12 pulses slowly.
                if (i <= 2) intensity = short_ * 0.25f + 0.2f;
                else if (i is 5 or 12 or 7 or 8 or 9 or 14 or 15 or 16) intensity = long_;
                else intensity = short_ * 0.3f + 0.3f;
                Batch.AddSprite(
                    GetCasterBonePosition(SpriteBones[i], 100f),
                    1.5f, new Vector3(intensity), 0);
            }
            Batch.End();
        }

        if (_kind == Kind.Defense)
        {
            // Both models share heading and pitch; only their Z spin differs.
            float headingX = Caster.Angle.X;
            float pitch = Caster.Angle.Y;

            if (!_stopped && _windRenderer != null)
            {
                // layer runs 0.2 to 0.7 and is then multiplied by 6, so at the low end the light
                // is (0.72, 0.72, 1.2).
                float layer = (float)(Math.Sin(worldTime * 0.001) + 1) * 0.25f + 0.2f; // tt%1000
                // Spins negatively at 0.3 degrees per world-time unit, while the mirror spins
                // positively at 0.4. Casting to long drops the fraction before the modulo.
                var angle = new Vector3(headingX, pitch,
                    MathHelper.ToRadians((float)(-(long)worldTime * 0.3 % 360))); // CreateOperator
                _windRenderer.DrawInstance(target, angle, 1f, WindLight * layer * 6f, 1f, 1f); // DrawOperator
            }

            if (_mirrorLive && _mirrorRenderer != null)
            {
                var angle = new Vector3(headingX, pitch,
                    MathHelper.ToRadians((float)((long)worldTime * 0.4 % 360))); // tt*0.4%360
                _mirrorRenderer.DrawInstance(target, angle, _mirrorScale, _mirrorLight * 6f, 1f, 1f);
            }
        }

        // Not limited to Attack, but only Attack spawns smoke and loads _smokeTexture, so other
        // kinds never pass the count check.
        if (_smokeCount > 0
            && Batch.Begin(_smokeTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearWrap))
        {
            // Each puff's fixed red tint is scaled by its alpha.
            var light = new Vector3(1f, 0.12f, 0f); // RGB(25,3,0): rojo oscuro, sin azules
            for (int i = 0; i < _smokes.Length; i++)
            {
                ref var smoke = ref _smokes[i];
                if (smoke.Live)
                    Batch.AddSprite(smoke.Position, smoke.Scale, light * smoke.Alpha, smoke.Rotation);
            }
            Batch.End();
        }
    }

    protected override void DisposeEffect()
    {
        // The renderers are null for the Health and Attack kinds, hence the null-conditional
        // calls.
        _windRenderer?.Dispose();
        _mirrorRenderer?.Dispose();
    }
}
