/*
 * Plays a water beam that is rebuilt every tick from the caster's current hand positions and
 * facing. OnStart sets the remaining life to 30 ticks and the length to zero. Each OnTick while
 * life remains re-reads the hand midpoint and facing, grows the length toward 1100, throws
 * droplets from the far end once the beam is full length, and refills the 17-point beam trail from
 * origin to end. OnDraw reads that shared state, drawing the beam, bubbles and glows only while
 * life remains and the droplets while any are active. The effect stays alive until life has run
 * out and the droplet pool is empty.
 */
using System;
using System.Threading.Tasks;
using Client.Main.Controllers;
using Client.Main.Graphics;
using Client.Main.Objects.Effects.Joints;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Client.Main.Objects.Effects;

/// <summary>
/// Aqua Beam (skill 12): a stream of water shoots from between the caster's hands straight along
/// its facing. The beam grows to full length in a few ticks, holds with a flowing texture and
/// bubbles riding along it, splashes droplets at its far end and then thins out.
/// </summary>
internal sealed class AquaBeamEffect : SourceSkillEffectBase
{
    private const string WaterTexturePath = "Effect/water.jpg";
    private const string BubbleTexturePath = "Effect/Shiny02.jpg";
    private const string GlowTexturePath = "Effect/flare01.jpg";
    private const string SoundPath = "Sound/eAquaFlash.wav";
    private const int SkillId = 12;
    private const int RightHandBone = 33;
    private const int LeftHandBone = 42;
    private const float MaxLength = 1100f;
    /// <summary>
    /// With a factor of 1, the beam reaches the 1100 cap on the eighth tick: seven ticks give 980,
    /// and the eighth clamps 1120 down to 1100.
    /// </summary>
    private const float GrowSpeed = 140f;
    /// <summary>
    /// Life is counted in ticks and reduced by the tick factor, so a fractional factor stretches it
    /// over more calls.
    /// </summary>
    private const float LifeFrames = 30f;
    private const int Segments = 16;
    private static readonly Vector3 WaterLight = new(0.3f, 0.6f, 1f);

    /// <summary>
    /// The trail holds one more point than there are segments, so both the hand end and the far end
    /// get a point.
    /// </summary>
    private readonly SourceTrail _beam = new(Segments + 1);
    private readonly SourceParticlePool _droplets = new(96);
    private Texture2D _waterTexture = null!;
    private Texture2D _bubbleTexture = null!;
    private Texture2D _glowTexture = null!;
    private Vector3 _origin;
    private Vector3 _direction;
    private float _length;
    private float _life;

    public AquaBeamEffect(WalkerObject caster)
        : base(caster, 4f, 0.4f, 512)
    {
    }

    protected override async Task LoadEffectContent()
    {
        _waterTexture = await LoadTexture(WaterTexturePath);
        _bubbleTexture = await LoadTexture(BubbleTexturePath);
        _glowTexture = await LoadTexture(GlowTexturePath);
    }

    protected override void OnStart()
    {
        _life = LifeFrames;
        _length = 0f;
        PlayUnmappedSound(SkillId, SoundPath);
    }

    /// <summary>
    /// Fade stays at 1 while at least 8 ticks of life remain and then falls linearly to 0; for
    /// example, 4 ticks left give 0.5. It scales both the beam width and the light.
    /// </summary>
    private float Fade => MathHelper.Clamp(_life / 8f, 0f, 1f);

    protected override void OnTick(float factor)
    {
        if (_life > 0f)
        {
            // The beam follows the caster's hands and facing while it lasts.
            _origin = (GetCasterBonePosition(RightHandBone, 120f) + GetCasterBonePosition(LeftHandBone, 120f)) * 0.5f;
            // Rotating the -Y unit vector about Z by the caster's yaw turns the caster's forward
            // axis into a world direction.
            _direction = SourceJointMath.Rotate(new Vector3(0f, -1f, 0f), new Vector3(0f, 0f, CasterYawDegrees));
            _length = MathF.Min(MaxLength, _length + GrowSpeed * factor);
            var end = _origin + _direction * _length;
            // Droplets appear only once the beam is at full length, three per passing FpsCheck.
            // Each gets horizontal speeds of -8 to 7 on X and Y, an upward speed of 6 to 15, a
            // scale of 0.2 to 0.39 and a gravity of -1.5, so it arcs and falls.
            if (_length >= MaxLength && FpsCheck(1, factor))
            {
                for (var i = 0; i < 3; i++)
                {
                    var velocity = new Vector3(MuGame.Random.Next(16) - 8f, MuGame.Random.Next(16) - 8f, MuGame.Random.Next(10) + 6f);
                    _droplets.Spawn(end, velocity, 0.2f + MuGame.Random.Next(20) * 0.01f, WaterLight, 16f, gravity: -1.5f);
                }
            }

            // The beam is rebuilt before life is reduced, so the last live tick still places the
            // beam at the current hands.
            RebuildBeam(end);
            _life -= factor;
        }

        // Droplets keep moving after the beam's life ends, which lets the last splashes finish.
        _droplets.Tick(factor);
    }

    private void RebuildBeam(Vector3 end)
    {
        var right = Vector3.Cross(_direction, Vector3.UnitZ);
        // If the direction were parallel to Z, the cross product would vanish; falling back to
        // UnitX keeps the normalize below from dividing by zero.
        if (right.LengthSquared() < 0.0001f)
        {
            right = Vector3.UnitX;
        }

        right.Normalize();
        var up = Vector3.Normalize(Vector3.Cross(right, _direction));
        // The width swells with a quick ripple and narrows as the beam fades.
        var width = (60f + MathF.Sin((float)FPSCounter.Instance.WorldTime * 0.02f) * 10f) * (0.4f + 0.6f * Fade);
        _beam.Clear();
        for (var i = 0; i <= Segments; i++)
        {
            // Point i sits at i/16 of the way from origin to end, giving 17 evenly spaced points
            // with the same width and orientation.
            _beam.Push(Vector3.Lerp(_origin, end, i / (float)Segments), right, up, width);
        }
    }

    /// <summary>
    /// The effect is kept alive for the beam's life and then for as long as any droplet is still
    /// active.
    /// </summary>
    protected override bool HasActiveContent() => _life > 0f || _droplets.HasActive;

    protected override void OnDraw()
    {
        var light = WaterLight * Fade;
        if (_life > 0f && _length > 0f)
        {
            if (Batch.Begin(_waterTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearWrap))
            {
                // World time modulo 1000, times 0.002, gives a scroll between 0 and 2. The
                // LinearWrap sampler repeats the texture, so the water appears to flow and jumps
                // back every 1000 time units.
                var scroll = (float)(FPSCounter.Instance.WorldTime % 1000 * 0.002);
                Batch.AddTrail(_beam, SourceQuadBatch.TrailFaces.Both, light, SourceQuadBatch.TrailShade.Flat, 4f, scroll);
                Batch.End();
            }

            if (Batch.Begin(_bubbleTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
            {
                // Bubbles travel from the hands toward the far end, one every 100 units.
                var offset = (float)(FPSCounter.Instance.WorldTime * 0.6 % 100);
                // The first bubble sits at an offset between 0 and 100 that grows with time, and
                // each following bubble is 100 further on. The whole row therefore slides outward
                // and restarts near the hands when the offset wraps, with up to 11 bubbles at full
                // length.
                for (var d = offset; d < _length; d += 100f)
                {
                    // Bubble scale swings between 0.2 and 0.5 with distance, so neighbouring
                    // bubbles differ in size.
                    var scale = 0.35f + 0.15f * MathF.Sin(d * 0.05f);
                    Batch.AddSprite(_origin + _direction * d, scale, light, d);
                }

                Batch.End();
            }

            if (Batch.Begin(_glowTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
            {
                // The hand glow spins with world time, while the glow at the far end is larger and
                // unrotated.
                Batch.AddSprite(_origin, 1.2f, light, (float)(FPSCounter.Instance.WorldTime * 0.3 % 360));
                Batch.AddSprite(_origin + _direction * _length, 1.6f, light, 0f);
                Batch.End();
            }
        }

        // Droplets are drawn even after the beam has ended, using the bubble texture.
        if (_droplets.HasActive && Batch.Begin(_bubbleTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            _droplets.Draw(Batch);
            Batch.End();
        }
    }
}
