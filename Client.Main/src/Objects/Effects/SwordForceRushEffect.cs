/*
 * Sends one blade and two echoes forward from the caster for 16 ticks at 45 units per tick.
 * OnStart derives forward and side vectors from the caster's yaw and places the blade 60 ahead.
 * OnTick advances the blade, sets its height from the terrain and rebuilds every echo's trail as
 * an arc. OnDraw draws the three ribbons and a glow at the middle of the lead blade. In charge
 * mode, sparks kicked up across a 120-wide band outlive the blade and keep the effect active until
 * they are gone.
 */
using System;
using System.Threading.Tasks;
using Client.Main.Graphics;
using Client.Main.Objects.Effects.Joints;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Client.Main.Objects.Effects;

/// <summary>
/// A blade of sword force rushing away from the caster along its facing. With <c>charge</c>
/// (Charge) the blade stands upright, burns red-orange and kicks up sparks along the ground; without
/// it (Crescent Moon Slash) it lies flat as a pale-blue crescent that widens as it travels. Two
/// fainter echoes trail each blade.
/// </summary>
internal sealed class SwordForceRushEffect : SourceSkillEffectBase
{
    private const string BladeTexturePath = "Effect/JointEnergy01.jpg";
    private const string GlowTexturePath = "Effect/flare01.jpg";
    private const string ChargeSoundPath = "Sound/sKnightSkill4.wav";
    private const string CrescentSoundPath = "Sound/sKnightSkill3.wav";
    private const int ChargeSkillId = 269;
    private const int CrescentSkillId = 240;
    private const int ArcPoints = 12;
    /// <summary>
    /// At factor 1 the blade moves 45 per tick for 16 ticks, about 720 units in all.
    /// </summary>
    private const float LifeFrames = 16f;
    private const float Speed = 45f;
    private static readonly Vector3 ChargeLight = new(1f, 0.45f, 0.15f);
    private static readonly Vector3 CrescentLight = new(0.5f, 0.75f, 1f);
    /// <summary>
    /// Echoes sit 0, 45 and 90 units behind the lead, at the brightness given by EchoLights.
    /// _blades is sized from EchoOffsets and EchoLights is read with the same index, so the two
    /// arrays must stay the same length.
    /// </summary>
    private static readonly float[] EchoOffsets = { 0f, -45f, -90f };
    private static readonly float[] EchoLights = { 1f, 0.5f, 0.25f };

    private readonly bool _charge;
    private readonly SourceTrail[] _blades = new SourceTrail[EchoOffsets.Length];
    private readonly SourceSparkPool _sparks = new(0, 64);
    private Texture2D _bladeTexture = null!;
    private Texture2D _glowTexture = null!;
    private Texture2D _sparkTexture = null!;
    private Vector3 _position;
    private Vector3 _forward;
    private Vector3 _side;
    private float _travelled;
    private float _life;

    public SwordForceRushEffect(WalkerObject caster, bool charge)
        : base(caster, 5f, 0.45f, 512)
    {
        _charge = charge;
        for (var i = 0; i < _blades.Length; i++)
        {
            // Each trail holds exactly ArcPoints points, which RebuildBlades refills in full every
            // time.
            _blades[i] = new SourceTrail(ArcPoints);
        }
    }

    protected override async Task LoadEffectContent()
    {
        _bladeTexture = await LoadTexture(BladeTexturePath);
        _glowTexture = await LoadTexture(GlowTexturePath);
        _sparkTexture = await LoadTexture(SourceSparkPool.ParticleTexturePath);
    }

    private Vector3 BladeLight => _charge ? ChargeLight : CrescentLight;

    protected override void OnStart()
    {
        var yaw = new Vector3(0f, 0f, CasterYawDegrees);
        // Forward is -Y rotated by the caster's yaw, and side is +X rotated by the same yaw.
        _forward = SourceJointMath.Rotate(new Vector3(0f, -1f, 0f), yaw);
        _side = SourceJointMath.Rotate(new Vector3(1f, 0f, 0f), yaw);
        _position = CasterPosition + _forward * 60f;
        _life = LifeFrames;
        _travelled = 0f;
        // Building the arcs now means the first draw, before any tick, already has a shaped blade.
        RebuildBlades();
        if (_charge)
        {
            PlayUnmappedSound(ChargeSkillId, ChargeSoundPath);
        }
        else
        {
            PlayUnmappedSound(CrescentSkillId, CrescentSoundPath);
        }
    }

    protected override void OnTick(float factor)
    {
        if (_life > 0f)
        {
            var step = Speed * factor;
            _position += _forward * step;
            _travelled += step;
            // The blade center follows the ground, and RebuildBlades adds the arc's height offsets
            // on top of it.
            _position.Z = TerrainHeight(_position);
            RebuildBlades();
            if (_charge && FpsCheck(1, factor))
            {
                // The spark lands up to 60 to either side of the path, 10 above the ground there.
                // It is aimed back toward the caster, within 30 degrees of the reverse yaw.
                var ground = _position + _side * (MuGame.Random.Next(120) - 60f);
                ground.Z = TerrainHeight(ground) + 10f;
                _sparks.SpawnSpark(ground, new Vector3(0f, 0f, CasterYawDegrees + 180f + MuGame.Random.Next(60) - 30f));
            }

            _life -= factor;
        }

        // Sparks keep moving after the blade has ended.
        _sparks.Move(factor, World?.Terrain);
    }

    /// <summary>
    /// Lays each blade's ribbon along its arc, one trail point per arc point, so the strip of
    /// quads draws the blade's outline.
    /// </summary>
    private void RebuildBlades()
    {
        for (var e = 0; e < _blades.Length; e++)
        {
            var trail = _blades[e];
            trail.Clear();
            var center = _position + _forward * EchoOffsets[e];
            for (var i = 0; i < ArcPoints; i++)
            {
                // t runs from -1 to 1 across the 12 points: i = 0 gives -1 and i = 11 gives 1.
                var t = i / (float)(ArcPoints - 1) * 2f - 1f;
                // The middle of the arc leads, the tips lag behind it.
                var bow = _forward * ((1f - t * t) * 40f);
                // Example for i = 3: t is about -0.45 and the bow is about 31.7 forward. A charge
                // point sits about 69 up; a crescent point sits about 0.45 half widths along the
                // negative side.
                Vector3 point;
                if (_charge)
                {
                    // Upright from the ground to head height.
                    point = center + bow + new Vector3(0f, 0f, 20f + (t + 1f) * 90f);
                }
                else
                {
                    // Flat at waist height, widening from 160 to about 420 across.
                    var halfWidth = 80f + _travelled * 0.2f;
                    point = center + bow + _side * (t * halfWidth) + new Vector3(0f, 0f, 100f);
                }

                trail.Push(point, _forward, Vector3.UnitZ, 40f);
            }
        }
    }

    protected override bool HasActiveContent() => _life > 0f || _sparks.HasLive;

    protected override void OnDraw()
    {
        if (_life > 0f)
        {
            // Fade stays at 1 until the last 6 ticks, then falls linearly; _life 3 gives 0.5.
            var fade = MathHelper.Clamp(_life / 6f, 0f, 1f);
            if (Batch.Begin(_bladeTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
            {
                for (var e = 0; e < _blades.Length; e++)
                {
                    // Each echo's colour is BladeLight times its EchoLights entry times the fade,
                    // so the third echo at _life 3 draws at 0.125.
                    Batch.AddTrail(_blades[e], SourceQuadBatch.TrailFaces.Both, BladeLight * (EchoLights[e] * fade), SourceQuadBatch.TrailShade.Flat, _blades[e].MaxTails - 1);
                }

                Batch.End();
            }

            if (Batch.Begin(_glowTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
            {
                // ArcPoints / 2 is 6, so the glow sits at the trail point beside the middle of the
                // lead blade's 12-point arc.
                var middle = _blades[0].GetCenter(ArcPoints / 2);
                // The glow's rotation follows _life at 15 per tick, so it turns as the blade runs
                // out.
                Batch.AddSprite(middle, 2f, BladeLight * fade, _life * 15f);
                Batch.End();
            }
        }

        // Sparks are drawn outside the _life check, so they show after the blade has gone.
        _sparks.DrawSparks(Batch, _sparkTexture);
    }
}
