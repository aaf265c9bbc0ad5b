/*
 * Plays a one-shot finisher burst whose state is set up entirely in OnStart. It records the caster
 * and weapon positions, starts a 12-tick flash and a 20-tick ring, places eight streaks on an
 * 80-unit circle around the caster and fires 16 sparks from the weapon. OnTick counts the timers
 * down, keeps the flash on the weapon bone while it lasts, and accelerates the streaks upward
 * while adding a camera-facing trail point each tick. OnDraw renders ring, streaks, flash and
 * sparks from that state, and the effect lives until all four are done.
 */
using System;
using System.Threading.Tasks;
using Client.Main.Graphics;
using Client.Main.Objects.Effects.Joints;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Client.Main.Objects.Effects;

/// <summary>
/// Combo (skill 270) finisher flash on the caster: a bright spinning burst at the weapon, a
/// golden shock ring spreading over the ground, eight light streaks shooting up around the caster
/// and a shower of sparks.
/// </summary>
internal sealed class ComboEffect : SourceSkillEffectBase
{
    private const string FlashTexturePath = "Effect/Shiny02.jpg";
    private const string RingTexturePath = "Effect/ShockWave.jpg";
    private const string StreakTexturePath = "Effect/Flare.jpg";
    private const string SoundPath = "Sound/sKnightSkill2.wav";
    private const int SkillId = 270;
    private const int WeaponBone = 33;
    private const int StreakCount = 8;
    private const float FlashFrames = 12f;
    private const float RingFrames = 20f;
    private static readonly Vector3 ComboLight = new(1f, 0.8f, 0.4f);

    private readonly Streak[] _streaks = new Streak[StreakCount];
    private readonly SourceSparkPool _sparks = new(0, 48);
    private Texture2D _flashTexture = null!;
    private Texture2D _ringTexture = null!;
    private Texture2D _streakTexture = null!;
    private Texture2D _sparkTexture = null!;
    private Vector3 _weapon;
    /// <summary>
    /// The centre is captured once at start, so the ring and streaks stay where the caster stood
    /// even if it moves.
    /// </summary>
    private Vector3 _center;
    private float _flashLife;
    private float _ringLife;

    public ComboEffect(WalkerObject caster)
        : base(caster, 0f, 0f, 512)
    {
    }

    protected override async Task LoadEffectContent()
    {
        _flashTexture = await LoadTexture(FlashTexturePath);
        _ringTexture = await LoadTexture(RingTexturePath);
        _streakTexture = await LoadTexture(StreakTexturePath);
        _sparkTexture = await LoadTexture(SourceSparkPool.ParticleTexturePath);
    }

    protected override void OnStart()
    {
        _center = CasterPosition;
        _weapon = GetCasterBonePosition(WeaponBone, 120f);
        _flashLife = FlashFrames;
        _ringLife = RingFrames;
        for (var i = 0; i < StreakCount; i++)
        {
            // Streaks are spaced 45 degrees apart, each with a random extra 0 to 19 degrees. An
            // angle of 0 places a streak 80 units along -Y, and 90 degrees places it along +X.
            var radians = MathHelper.ToRadians(i * (360f / StreakCount) + MuGame.Random.Next(20));
            var start = _center + new Vector3(MathF.Sin(radians) * 80f, -MathF.Cos(radians) * 80f, 0f);
            _streaks[i] = new Streak
            {
                Live = true,
                Position = start,
                Rise = 12f + MuGame.Random.Next(8),
                LifeTime = 18f,
                Trail = new SourceTrail(SourceJointMath.ScaledMaxTails(10)),
            };
            // Seeding the trail with the ground point gives the first upward step a segment to
            // draw.
            _streaks[i].Trail.Push(start, Vector3.UnitX, Vector3.UnitY, 30f);
        }

        for (var i = 0; i < 16; i++)
        {
            _sparks.SpawnSpark(_weapon, new Vector3(0f, 0f, MuGame.Random.Next(360)), 13);
        }

        PlayUnmappedSound(SkillId, SoundPath);
    }

    protected override void OnTick(float factor)
    {
        // The flash follows the weapon while it lasts.
        if (_flashLife > 0f)
        {
            // The weapon position is re-read every tick only while the flash lasts; afterwards the
            // last value stays.
            _weapon = GetCasterBonePosition(WeaponBone, 120f);
            _flashLife -= factor;
        }

        if (_ringLife > 0f)
        {
            _ringLife -= factor;
        }

        // Every streak uses the camera's right vector, so the streak ribbons face the viewer.
        var right = Camera.Instance.Right;
        for (var i = 0; i < StreakCount; i++)
        {
            ref var streak = ref _streaks[i];
            if (!streak.Live)
            {
                continue;
            }

            streak.Position.Z += streak.Rise * factor;
            // The climb speed grows by 1.5 per tick. With a factor of 1 and a start of 12, a
            // streak rises about 12*18 + 1.5*153 = 445 units over its 18 ticks.
            streak.Rise += 1.5f * factor;
            streak.Trail.Push(streak.Position, right, Vector3.Cross(right, Vector3.UnitZ), 30f);
            streak.LifeTime -= factor;
            // A streak dies as soon as its life reaches zero and is skipped from then on.
            streak.Live = streak.LifeTime > 0f;
        }

        _sparks.Move(factor, World?.Terrain);
    }

    protected override bool HasActiveContent()
    {
        foreach (var streak in _streaks)
        {
            if (streak.Live)
            {
                return true;
            }
        }

        return _flashLife > 0f || _ringLife > 0f || _sparks.HasLive;
    }

    protected override void OnDraw()
    {
        if (_ringLife > 0f && Batch.Begin(_ringTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            // The ring spreads from 1 to 6 cells across and fades as it grows.
            var t = _ringLife / RingFrames;
            // For example, halfway through (t = 0.5) the ring is 3.5 across at half brightness.
            var size = 1f + (1f - t) * 5f;
            Batch.AddTerrainDecal(World?.Terrain!, _center.X, _center.Y, size, size, ComboLight * t);
            Batch.End();
        }

        if (Batch.Begin(_streakTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            foreach (var streak in _streaks)
            {
                if (streak.Live)
                {
                    // Streaks fade only over their last 8 ticks.
                    var fade = MathHelper.Clamp(streak.LifeTime / 8f, 0f, 1f);
                    Batch.AddTrail(streak.Trail, SourceQuadBatch.TrailFaces.Both, ComboLight * fade, SourceQuadBatch.TrailShade.FlareForce, streak.Trail.MaxTails - 1);
                }
            }

            Batch.End();
        }

        if (_flashLife > 0f && Batch.Begin(_flashTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            var t = _flashLife / FlashFrames;
            // The spin grows by 25 per tick of flash age, reaching 300 when the flash ends.
            var spin = (FlashFrames - _flashLife) * 25f;
            // The tinted burst grows from 1 to 4, and the white core grows from 0.8 to 2.8 while
            // spinning the other way; both dim with t.
            Batch.AddSprite(_weapon, 1f + (1f - t) * 3f, ComboLight * t, spin);
            Batch.AddSprite(_weapon, 0.8f + (1f - t) * 2f, Vector3.One * t, -spin);
            Batch.End();
        }

        _sparks.DrawSparks(Batch, _sparkTexture);
    }

    private struct Streak
    {
        public bool Live;
        public Vector3 Position;
        public float Rise;
        public float LifeTime;
        public SourceTrail Trail;
    }
}
