/*
 * Plays the Swell Mana cast. OnStart fixes the center at the caster, launches 36 spirits in a ring
 * from 100 units above it, picks two random ground-circle sizes and angles, and plays the sound.
 * OnTick speeds each spirit outward and lets young spirits drop flares at random points 100 units
 * below the center. Each flare waits, then climbs faster and faster, while the circles count down
 * on their own. The effect stays while HasActiveContent finds circle time left, a live spirit or a
 * live flare.
 */
using System;
using System.Threading.Tasks;
using Client.Main.Graphics;
using Client.Main.Objects.Effects.Joints;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Client.Main.Objects.Effects.Player;

/// <summary>
/// Swell Mana (skill 69) cast effect, the mana twin of <see cref="SwellLifeCastEffect"/>: a ring of
/// blue spirit trails bursts outward from above the caster while blue flares rise from the ground
/// and two magic circles pulse under the caster's feet.
/// </summary>
internal sealed class SwellManaEffect : SourceSkillEffectBase
{
    private const string SpiritTexturePath = "Effect/JointSpirit01.jpg";
    private const string FlareTexturePath = "Effect/Flare.jpg";
    private const string LightTexturePath = "Effect/flare01.jpg";
    private const string CircleTexturePath = "Effect/Magic_Ground2.jpg";
    private const string SoundPath = "Sound/eSwellLife.wav";
    private const int SkillId = 69;
    private const float ReleaseDelaySeconds = 0.36f;
    private const int SpiritCount = 36;
    private const int MaxFlares = 64;
    /// <summary>
    /// Ticks the ground circles last. It is also the base from which OnDraw computes the circles'
    /// extra spin.
    /// </summary>
    private const float CircleLife = 40f;
    private static readonly Vector3 ManaLight = new(0.1f, 0.4f, 1f);

    /// <summary>
    /// Fixed arrays of structs. Slots are reused and updated by ref, and Live marks the slots in
    /// use.
    /// </summary>
    private readonly Spirit[] _spirits = new Spirit[SpiritCount];
    private readonly Flare[] _flares = new Flare[MaxFlares];
    private readonly float[] _circleScales = new float[2];
    private readonly float[] _circleAngles = new float[2];
    private Texture2D _spiritTexture = null!;
    private Texture2D _flareTexture = null!;
    private Texture2D _lightTexture = null!;
    private Texture2D _circleTexture = null!;
    private Vector3 _center;
    private float _circleLife;

    public SwellManaEffect(WalkerObject caster)
        : base(caster, float.MaxValue, ReleaseDelaySeconds, 1024)
    {
    }

    protected override async Task LoadEffectContent()
    {
        _spiritTexture = await LoadTexture(SpiritTexturePath);
        _flareTexture = await LoadTexture(FlareTexturePath);
        _lightTexture = await LoadTexture(LightTexturePath);
        _circleTexture = await LoadTexture(CircleTexturePath);
    }

    protected override void OnStart()
    {
        // Captured once, so the circles and the flare spawn points stay here even if the caster
        // moves.
        _center = CasterPosition;
        var start = _center + new Vector3(0f, 0f, 100f);
        for (var i = 0; i < SpiritCount; i++)
        {
            // 36 spirits, 10 degrees apart and tilted slightly upward, fly out in a full circle.
            SourceJointMath.AngleBasis(new Vector3(-10f, 0f, i * 10f), out var right, out var forward, out var up);
            // Direction, Right and Up come from the launch angle and never change, so each spirit
            // flies in a straight line.
            _spirits[i] = new Spirit
            {
                Live = true,
                Position = start,
                Direction = -forward,
                Right = right,
                Up = up,
                Light = ManaLight,
                Velocity = 50f,
                LifeTime = 20f,
                Trail = new SourceTrail(SourceJointMath.ScaledMaxTails(3)),
            };
            // Seeding the trail with the start point anchors the ribbon before the first tick
            // moves the spirit.
            _spirits[i].Trail.Push(start, right, up, 60f);
        }

        for (var i = 0; i < 2; i++)
        {
            // Scale from 2 to 3.96. Next(50) gives 0 to 49, so the scale is (50 to 99) / 100 * 4.
            _circleScales[i] = (MuGame.Random.Next(50) + 50) / 100f * 4f;
            // The second circle starts 200 degrees round from the first, so the two overlays do
            // not line up.
            _circleAngles[i] = CasterYawDegrees + i * 200f;
        }

        _circleLife = CircleLife;
        PlayUnmappedSound(SkillId, SoundPath);
    }

    protected override void OnTick(float factor)
    {
        // Per-tick fade of 5/6, raised to the frame factor so it works for any frame length. At
        // factor 2 it is about 0.694, the same as two single ticks.
        var decay = MathF.Pow(0.8333333f, factor);
        for (var i = 0; i < SpiritCount; i++)
        {
            // Taken by ref so the changes write back into the array; a copied struct would be
            // discarded.
            ref var spirit = ref _spirits[i];
            if (!spirit.Live)
            {
                continue;
            }

            spirit.Position += spirit.Direction * (spirit.Velocity * factor);
            // Speed rises by 5 per tick, from 50 at launch to 150 after 20 ticks.
            spirit.Velocity += 5f * factor;
            // The trail fades over the last 10 ticks; early on each spirit drops flares that rise
            // from below the caster.
            if (spirit.LifeTime < 10f)
            {
                spirit.Light *= decay;
            }
            else if (spirit.LifeTime > 18f && FpsCheck(1, factor))
            {
                // A random point within about ±100 on X and Y, 100 below the center.
                SpawnFlare(_center + new Vector3(MuGame.Random.Next(200) - 100f, MuGame.Random.Next(200) - 100f, -100f));
            }

            spirit.Trail.Push(spirit.Position, spirit.Right, spirit.Up, 60f);
            spirit.LifeTime -= factor;
            // A spirit dies once LifeTime falls below zero. Starting at 20, it lives 21 ticks at
            // factor 1.
            spirit.Live = spirit.LifeTime >= 0f;
        }

        for (var i = 0; i < MaxFlares; i++)
        {
            ref var flare = ref _flares[i];
            if (!flare.Live)
            {
                continue;
            }

            // Flares wait until their life drops to 25, then rise faster and faster.
            if (flare.LifeTime <= 25f)
            {
                // Rise starts between 35 and 54 and grows by 5 per tick once the flare climbs, so
                // the height it gains each tick keeps growing.
                flare.Rise += 5f * factor;
                flare.Position.Z += flare.Rise * factor;
            }

            // The trail is pushed while the flare waits as well, but OnDraw shows it only once
            // LifeTime is 25 or less.
            flare.Trail.Push(flare.Position, flare.Angle, 40f);
            flare.LifeTime -= factor;
            flare.Live = flare.LifeTime >= 0f;
        }

        _circleLife -= factor;
    }

    /// <summary>
    /// Takes the first free slot. When all 64 slots are live, the flare is dropped.
    /// </summary>
    private void SpawnFlare(Vector3 position)
    {
        for (var i = 0; i < MaxFlares; i++)
        {
            ref var flare = ref _flares[i];
            if (flare.Live)
            {
                continue;
            }

            flare.Live = true;
            flare.Position = position;
            flare.Angle = new Vector3(0f, 0f, MuGame.Random.Next(360));
            flare.Rise = MuGame.Random.Next(20) + 35;
            // Lives 25 to 74 ticks, so it waits up to 49 ticks before it starts to rise.
            flare.LifeTime = 25 + MuGame.Random.Next(50);
            // The trail is allocated once per slot and cleared on reuse, so a reused flare never
            // joins its old path.
            flare.Trail ??= new SourceTrail(SourceJointMath.ScaledMaxTails(20));
            flare.Trail.Clear();
            flare.Trail.Push(position, flare.Angle, 40f);
            return;
        }
    }

    protected override bool HasActiveContent()
    {
        // The circles alone keep the effect alive for 40 ticks, even after every spirit and flare
        // has died.
        if (_circleLife > 0f)
        {
            return true;
        }

        foreach (var spirit in _spirits)
        {
            if (spirit.Live)
            {
                return true;
            }
        }

        foreach (var flare in _flares)
        {
            if (flare.Live)
            {
                return true;
            }
        }

        return false;
    }

    protected override void OnDraw()
    {
        if (_circleLife > 0f && Batch.Begin(_circleTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            // The circles pulse, then fade over their last 5 ticks.
            var pulse = _circleLife < 5f ? _circleLife * 0.2f : MathF.Sin((60f - _circleLife) * 0.05f) + 0.5f;
            for (var i = 0; i < 2; i++)
            {
                // Each circle's angle is negated and turns 2 degrees further per elapsed tick, so
                // both circles spin together from their own start angles.
                Batch.AddTerrainDecal(World?.Terrain!, _center.X, _center.Y, _circleScales[i], _circleScales[i], ManaLight * pulse, -_circleAngles[i] - (CircleLife - _circleLife) * 2f);
            }

            Batch.End();
        }

        if (Batch.Begin(_spiritTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            foreach (var spirit in _spirits)
            {
                if (spirit.Live)
                {
                    Batch.AddTrail(spirit.Trail, SourceQuadBatch.TrailFaces.Two, spirit.Light, SourceQuadBatch.TrailShade.Flat, spirit.Trail.MaxTails - 1);
                }
            }

            Batch.End();
        }

        if (Batch.Begin(_flareTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            foreach (var flare in _flares)
            {
                // Waiting flares stay hidden; only climbing ones draw.
                if (flare.Live && flare.LifeTime <= 25f)
                {
                    Batch.AddTrail(flare.Trail, SourceQuadBatch.TrailFaces.Both, new Vector3(0.5f, 0.7f, 1f), SourceQuadBatch.TrailShade.Flat, flare.Trail.MaxTails - 1);
                }
            }

            Batch.End();
        }

        if (Batch.Begin(_lightTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            foreach (var spirit in _spirits)
            {
                if (spirit.Live)
                {
                    // The head glow grows from 4 to 8 over the spirit's life.
                    Batch.AddSprite(spirit.Position, 4f + (20f - spirit.LifeTime) / 5f, spirit.Light, MuGame.Random.Next(360));
                }
            }

            Batch.End();
        }
    }

    /// <summary>
    /// State of one outward-flying spirit: its fixed heading and basis, its speed, its remaining
    /// life, its fading light and its ribbon trail.
    /// </summary>
    private struct Spirit
    {
        public bool Live;
        public Vector3 Position;
        public Vector3 Direction;
        public Vector3 Right;
        public Vector3 Up;
        public Vector3 Light;
        public float Velocity;
        public float LifeTime;
        public SourceTrail Trail;
    }

    /// <summary>
    /// Angle is a fixed random yaw used when pushing the trail. Rise is the current climb speed.
    /// </summary>
    private struct Flare
    {
        public bool Live;
        public Vector3 Position;
        public Vector3 Angle;
        public float Rise;
        public float LifeTime;
        public SourceTrail Trail;
    }
}
