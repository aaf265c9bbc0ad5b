/*
 * Runs two phases in sequence. For 8 ticks an orb flies an arc from the caster's hand to the
 * ground under the target point; then, for 45 ticks, the area spawns poison clouds and falling
 * drops at random points within 220 units. OnTick advances whichever phase is current and always
 * ticks both particle pools, so particles outlive the area phase. OnDraw shows the orb and its
 * trail during flight and the ground circle during the area phase. The effect stays alive until
 * both phases are over and both pools are empty.
 */
using System;
using System.Threading.Tasks;
using Client.Main.Graphics;
using Client.Main.Objects.Effects.Joints;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Client.Main.Objects.Effects;

/// <summary>
/// Decay (skill 38): a poison orb is lobbed from the caster's hand onto the target point, where a
/// green circle spreads on the ground, poison clouds well up from it and venom drops rain down
/// and splash for a while before the area fades.
/// </summary>
internal sealed class DecayEffect : SourceSkillEffectBase
{
    private const string OrbTexturePath = "Effect/Shiny02.jpg";
    private const string TrailTexturePath = "Effect/JointSpirit01.jpg";
    private const string CircleTexturePath = "Effect/Magic_Ground2.jpg";
    private const string CloudTexturePath = "Effect/smoke01.jpg";
    private const string SoundPath = "Sound/sMagic.wav";
    private const int SkillId = 38;
    private const int HandBone = 33;
    private const float FlightFrames = 8f;
    private const float AreaFrames = 45f;
    /// <summary>
    /// The radius bounds both particle spawning and the drawn circle: 220 maps to a full circle
    /// size of 5.4.
    /// </summary>
    private const float Radius = 220f;
    private static readonly Vector3 PoisonLight = new(0.3f, 1f, 0.3f);

    private readonly Vector3 _target;
    private readonly SourceTrail _orbTrail = new(SourceJointMath.ScaledMaxTails(10));
    private readonly SourceParticlePool _clouds = new(48);
    private readonly SourceParticlePool _drops = new(96);
    private Texture2D _orbTexture = null!;
    private Texture2D _trailTexture = null!;
    private Texture2D _circleTexture = null!;
    private Texture2D _cloudTexture = null!;
    private Vector3 _start;
    private Vector3 _ground;
    private Vector3 _orb;
    private float _flight;
    private float _area;

    public DecayEffect(WalkerObject caster, Vector3 target)
        : base(caster, 4f, 0.4f, 1024)
    {
        _target = target;
    }

    protected override async Task LoadEffectContent()
    {
        _orbTexture = await LoadTexture(OrbTexturePath);
        _trailTexture = await LoadTexture(TrailTexturePath);
        _circleTexture = await LoadTexture(CircleTexturePath);
        _cloudTexture = await LoadTexture(CloudTexturePath);
    }

    protected override void OnStart()
    {
        _start = GetCasterBonePosition(HandBone, 120f);
        // Only the target's X and Y are used; the ground point takes its height from the terrain
        // there.
        _ground = new Vector3(_target.X, _target.Y, TerrainHeight(_target));
        _orb = _start;
        _flight = 0f;
        // The first trail point sits at the hand, so the trail starts from the caster.
        _orbTrail.Push(_orb, Vector3.UnitX, Vector3.UnitZ, 30f);
        PlayUnmappedSound(SkillId, SoundPath);
    }

    protected override void OnTick(float factor)
    {
        if (_flight < FlightFrames)
        {
            // A shallow arc that peaks 120 units above the straight line.
            _flight = MathF.Min(FlightFrames, _flight + factor);
            var t = _flight / FlightFrames;
            // The lift is sin(t*pi)*120, which is 0 at both ends; at t = 0.25 it is about 85.
            _orb = Vector3.Lerp(_start, _ground, t) + new Vector3(0f, 0f, MathF.Sin(t * MathF.PI) * 120f);
            _orbTrail.Push(_orb, Camera.Instance.Right, Vector3.UnitZ, 30f);
            if (_flight >= FlightFrames)
            {
                // The area phase starts on the tick the orb lands; because of the else branch, its
                // own countdown and spawning begin on the next tick.
                _area = AreaFrames;
            }
        }
        else if (_area > 0f)
        {
            if (FpsCheck(2, factor))
            {
                var cloud = RandomPointInArea();
                cloud.Z = TerrainHeight(cloud) + 20f;
                // Clouds start 20 units above the terrain at their point, rise at 2 to 4 per tick,
                // have a scale of 0.6 to 0.99 and grow as they live.
                _clouds.Spawn(cloud, new Vector3(0f, 0f, 2f + MuGame.Random.Next(3)), 0.6f + MuGame.Random.Next(40) * 0.01f, PoisonLight * 0.6f, 30f, scaleGrowth: 0.04f);
            }

            if (FpsCheck(1, factor))
            {
                // Drops start 250 to 349 units above the ground point's height, not the terrain
                // under them, and fall at 8 per tick under gravity.
                var drop = RandomPointInArea() + new Vector3(0f, 0f, 250f + MuGame.Random.Next(100));
                _drops.Spawn(drop, new Vector3(0f, 0f, -8f), 0.25f, PoisonLight, 24f, gravity: -1.2f);
            }

            _area -= factor;
        }

        _clouds.Tick(factor);
        _drops.Tick(factor);
    }

    private Vector3 RandomPointInArea()
    {
        var angle = MathHelper.ToRadians(MuGame.Random.Next(360));
        // Taking the square root of a uniform number spreads points evenly over the disc instead
        // of bunching them at the centre; for example, a draw of 0.25 gives a distance of 110.
        var distance = MathF.Sqrt((float)MuGame.Random.NextDouble()) * Radius;
        return _ground + new Vector3(MathF.Sin(angle) * distance, MathF.Cos(angle) * distance, 0f);
    }

    /// <summary>
    /// The effect stays alive through the flight, the area phase and any clouds or drops still
    /// active.
    /// </summary>
    protected override bool HasActiveContent() => _flight < FlightFrames || _area > 0f || _clouds.HasActive || _drops.HasActive;

    protected override void OnDraw()
    {
        if (_flight < FlightFrames)
        {
            if (Batch.Begin(_trailTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
            {
                Batch.AddTrail(_orbTrail, SourceQuadBatch.TrailFaces.Both, PoisonLight, SourceQuadBatch.TrailShade.FlareForce, _orbTrail.MaxTails - 1);
                Batch.End();
            }

            if (Batch.Begin(_orbTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
            {
                // The orb spins 40 per tick of flight.
                Batch.AddSprite(_orb, 1.2f, PoisonLight, _flight * 40f);
                Batch.End();
            }
        }

        if (_area > 0f && Batch.Begin(_circleTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            // The circle opens over the first 5 ticks and fades over the last 10.
            var age = AreaFrames - _area;
            // At full size the circle is 220*2/100 + 1 = 5.4; halfway through the opening (age
            // 2.5) it is 2.7.
            var size = MathF.Min(1f, age / 5f) * (Radius * 2f / 100f + 1f);
            var fade = MathHelper.Clamp(_area / 10f, 0f, 1f);
            // The circle turns 3 per tick of age.
            Batch.AddTerrainDecal(World?.Terrain!, _ground.X, _ground.Y, size, size, PoisonLight * fade, age * 3f);
            Batch.End();
        }

        if (_clouds.HasActive && Batch.Begin(_cloudTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            _clouds.Draw(Batch);
            Batch.End();
        }

        // Drops are drawn with the orb texture while any remain, after the area has ended as well.
        if (_drops.HasActive && Batch.Begin(_orbTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            _drops.Draw(Batch);
            Batch.End();
        }
    }
}
