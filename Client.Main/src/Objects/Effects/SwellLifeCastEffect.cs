/*
 * Animates a Swell Life cast: a ring of spirit trails bursting outward, rising flares and two
 * pulsing ground circles. OnStart fills the spirit and circle arrays and plays the skill sound.
 * While young, each spirit spawns flares beneath the cast point. OnTick advances all three arrays
 * and counts down their lifetimes. OnDraw renders circles, spirit trails, moving flares and spirit
 * glow sprites in separate additive passes. HasActiveContent reports whether any spirit, flare or
 * circle is still live. Elements are structs updated through `ref` locals.
 */
using System;
using Client.Main.Content;
using Client.Main.Graphics;
using Client.Main.Objects.Effects.Joints;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using MUnique.OpenMU.Network.Packets;
using System.Threading.Tasks;

namespace Client.Main.Objects.Effects;

/// <summary>
/// Player Swell Life cast effect: rising spirit trails, flares and ground circles.
/// </summary>
internal sealed class SwellLifeCastEffect : SourceSkillEffectBase
{
    private const string SpiritTexturePath = "Effect/JointSpirit01.jpg";
    private const string FlareTexturePath = "Effect/Flare.jpg";
    private const string LightTexturePath = "Effect/flare01.jpg";
    private const string CircleTexturePath = "Effect/Magic_Ground2.jpg";
    private const string SoundPath = "Sound/eSwellLife.wav";
    private const int SkillId = 48;
    private const float ReleaseDelaySeconds = 0.36f;
    private const int SpiritCount = 36;
    private const int MaxFlares = 64;
    /// <summary>
    /// Orange tint for spirit glow sprites while more than 10 life units remain. After that, the
    /// sprite follows the spirit's decaying Light.
    /// </summary>
    private static readonly Vector3 SpiritSpriteLight = new(1f, 0.5f, 0.1f);

    private Texture2D _spiritTexture;
    private Texture2D _flareTexture;
    private Texture2D _lightTexture;
    private Texture2D _circleTexture;
    /// <summary>
    /// Flares are pooled and reused by SpawnFlare. Spirits and circles are filled once in OnStart.
    /// </summary>
    private readonly Spirit[] _spirits = new Spirit[SpiritCount];
    private readonly Flare[] _flares = new Flare[MaxFlares];
    /// <summary>
    /// Two slots match the two values of i that pass the `i % 20 == 0` test in OnStart (0 and 20).
    /// </summary>
    private readonly Circle[] _circles = new Circle[2];

    public SwellLifeCastEffect(WalkerObject caster)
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
        var casterPosition = CasterPosition;
        // Every spirit starts at one shared point, 100 units above the caster.
        var spawnPosition = casterPosition + new Vector3(0f, 0f, 100f);
        // Spirit trails are short: a base length of 3 tails, adjusted by ScaledMaxTails.
        var maxTails = SourceJointMath.ScaledMaxTails(3);
        var circleIndex = 0;

        for (var i = 0; i < SpiritCount; i++)
        {
            // Yaw steps 10 degrees per spirit, so 36 spirits cover 0 to 350 degrees at a fixed
            // pitch of -10. Each spirit flies along its basis's negative forward vector.
            var angle = new Vector3(-10f, 0f, i * 10f);
            SourceJointMath.AngleBasis(angle, out var right, out var forward, out var up);
            var direction = -forward;

            _spirits[i] = new Spirit
            {
                Live = true,
                Position = spawnPosition,
                StartPosition = spawnPosition,
                Direction = direction,
                Right = right,
                Up = up,
                Light = new Vector3(0.5f),
                Velocity = 50f,
                LifeTime = 20f,
                SpriteScale = 0f,
                Trail = new SourceTrail(maxTails),
            };
            // Seeds the trail with a 60-wide segment oriented by the spirit's right and up
            // vectors. OnTick keeps pushing with the same basis, so the ribbon never twists.
            _spirits[i].Trail.Push(spawnPosition, right, up, 60f);

            // Yields circles at yaw 0 and 200 degrees, each with a random scale from 2.0 to 3.96
            // and a life of 40.
            if (i % 20 == 0)
            {
                _circles[circleIndex++] = new Circle
                {
                    Live = true,
                    Position = casterPosition,
                    AngleZ = angle.Z,
                    Scale = ((MuGame.Random.Next(50) + 50) / 100f) * 4f,
                    LifeTime = 40f,
                };
            }
        }

        PlayUnmappedSound(SkillId, SoundPath);
    }

    protected override void OnTick(float factor)
    {
        // Computed once per tick so each spirit fades by 1/1.2 per frame unit, independent of
        // frame rate.
        var lightDecay = MathF.Pow(0.8333333f, factor);
        for (var i = 0; i < SpiritCount; i++)
        {
            ref var spirit = ref _spirits[i];
            if (!spirit.Live)
            {
                continue;
            }

            // Speed starts at 50 and grows by 5 per frame unit, so spirits accelerate outward.
            spirit.Position += spirit.Direction * (spirit.Velocity * factor);
            if (spirit.LifeTime < 10f)
            {
                spirit.Light *= lightDecay;
                spirit.SpriteLight = spirit.Light;
            }
            else
            {
                spirit.SpriteLight = SpiritSpriteLight;
                // Flares spawn only during the first 2 life units. They land within ±100 of the
                // start point horizontally and 200 below it, which is 100 below the caster.
                if (spirit.LifeTime > 18f && spirit.LifeTime < 20f && FpsCheck(1, factor))
                {
                    SpawnFlare(new Vector3(
                        spirit.StartPosition.X + MuGame.Random.Next(200) - 100f,
                        spirit.StartPosition.Y + MuGame.Random.Next(200) - 100f,
                        spirit.StartPosition.Z - 200f), factor);
                }
            }

            // The glow grows linearly from 4 at life 20 to 8 at life 0; for example, life 15 gives
            // 4 + 5 / 5 = 5.
            spirit.SpriteScale = 4f + ((20f - spirit.LifeTime) / 5f);
            // A new random rotation every tick makes the glow flicker rather than spin.
            spirit.SpriteRotation = MuGame.Random.Next(360);
            spirit.Velocity += factor * 5f;
            spirit.Trail.Push(spirit.Position, spirit.Right, spirit.Up, 60f);
            spirit.LifeTime -= factor;
            if (spirit.LifeTime < 0f)
            {
                spirit.Live = false;
            }
        }

        for (var i = 0; i < MaxFlares; i++)
        {
            ref var flare = ref _flares[i];
            if (!flare.Live)
            {
                continue;
            }

            // A flare sits still until its life drops to 25. It then accelerates upward: Rise
            // starts at 35 to 54, grows by 5 per frame unit and is added to Z.
            if (flare.LifeTime <= 25f)
            {
                flare.Moving = true;
                flare.Rise += 5f * factor;
                flare.Position.Z += flare.Rise * factor;
            }

            // The trail is pushed even while the flare is still, but OnDraw draws it only once
            // Moving is set.
            flare.Trail.Push(flare.Position, flare.Angle, 40f);
            flare.LifeTime -= factor;
            if (flare.LifeTime < 0f)
            {
                flare.Live = false;
            }
        }

        for (var i = 0; i < _circles.Length; i++)
        {
            ref var circle = ref _circles[i];
            if (!circle.Live)
            {
                continue;
            }

            circle.LifeTime -= factor;
            if (circle.LifeTime <= 0f)
            {
                circle.Live = false;
            }
        }
    }

    /// <summary>
    /// Takes the first dead slot and does nothing if all 64 are live. Life is 25 to 74, so the
    /// still phase lasts 0 to 49 units.
    /// </summary>
    private void SpawnFlare(Vector3 position, float factor)
    {
        for (var i = 0; i < MaxFlares; i++)
        {
            ref var flare = ref _flares[i];
            if (flare.Live)
            {
                continue;
            }

            flare.Live = true;
            flare.Moving = false;
            flare.Position = position;
            flare.Angle = new Vector3(0f, 0f, MuGame.Random.Next(360));
            flare.Rise = MuGame.Random.Next(20) + 35;
            flare.LifeTime = 25 + MuGame.Random.Next(50);

            var maxTails = SourceJointMath.ScaledMaxTails(20);
            // An existing trail of the right length is cleared and reused. A new one is allocated
            // only when none exists or when ScaledMaxTails now returns a different length.
            if (flare.Trail == null || flare.Trail.MaxTails != maxTails)
            {
                flare.Trail = new SourceTrail(maxTails);
            }
            else
            {
                flare.Trail.Clear();
            }

            flare.Trail.Push(position, flare.Angle, 40f);
            return;
        }
    }

    protected override bool HasActiveContent()
    {
        for (var i = 0; i < SpiritCount; i++)
        {
            if (_spirits[i].Live)
            {
                return true;
            }
        }

        for (var i = 0; i < MaxFlares; i++)
        {
            if (_flares[i].Live)
            {
                return true;
            }
        }

        for (var i = 0; i < _circles.Length; i++)
        {
            if (_circles[i].Live)
            {
                return true;
            }
        }

        return false;
    }

    protected override void OnDraw()
    {
        if (Batch.Begin(_circleTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            for (var i = 0; i < _circles.Length; i++)
            {
                ref var circle = ref _circles[i];
                if (!circle.Live)
                {
                    continue;
                }

                // Brightness stays at 1 until the last 5 life units, then falls by 0.2 per unit to
                // 0 at death.
                var decal = 1f;
                if (circle.LifeTime < 5f)
                {
                    decal -= (5f - circle.LifeTime) * 0.2f;
                }

                // While not fading, brightness pulses as sin((60 - life) * 0.05) + 0.5. For
                // example, life 40 gives sin(1.0) + 0.5, about 1.34.
                if (decal == 1f)
                {
                    decal = MathF.Sin((60f - circle.LifeTime) * 0.05f) + 0.5f;
                }

                // Orange tint scaled by the brightness. The circle's yaw is passed negated to the
                // terrain decal.
                var light = new Vector3(decal, decal * 0.5f, decal * 0.1f);
                Batch.AddTerrainDecal(
                    World?.Terrain,
                    circle.Position.X,
                    circle.Position.Y,
                    circle.Scale,
                    circle.Scale,
                    light,
                    -circle.AngleZ,
                    1f,
                    5f);
            }

            Batch.End();
        }

        if (Batch.Begin(_spiritTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            for (var i = 0; i < SpiritCount; i++)
            {
                ref var spirit = ref _spirits[i];
                if (spirit.Live)
                {
                    // Spirit trails use the spirit's Light, so they dim along with the glow once
                    // fading begins.
                    Batch.AddTrail(spirit.Trail, SourceQuadBatch.TrailFaces.Two, spirit.Light, SourceQuadBatch.TrailShade.Flat, spirit.Trail.MaxTails - 1);
                }
            }

            Batch.End();
        }

        if (Batch.Begin(_flareTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            for (var i = 0; i < MaxFlares; i++)
            {
                ref var flare = ref _flares[i];
                // Only moving flares are drawn, which hides the trail that builds up at the still
                // position.
                if (flare.Live && flare.Moving)
                {
                    Batch.AddTrail(flare.Trail, SourceQuadBatch.TrailFaces.Both, Vector3.One, SourceQuadBatch.TrailShade.Flat, flare.Trail.MaxTails - 1);
                }
            }

            Batch.End();
        }

        if (Batch.Begin(_lightTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            for (var i = 0; i < SpiritCount; i++)
            {
                ref var spirit = ref _spirits[i];
                // SpriteScale is 0 until the first tick sets it, so glows are not drawn in the
                // frame right after OnStart.
                if (spirit.Live && spirit.SpriteScale > 0f)
                {
                    Batch.AddSprite(spirit.Position, spirit.SpriteScale, spirit.SpriteLight, spirit.SpriteRotation);
                }
            }

            Batch.End();
        }
    }

    /// <summary>
    /// State of one spirit. Right and Up are fixed at spawn from the angle basis and orient every
    /// trail segment.
    /// </summary>
    private struct Spirit
    {
        public bool Live;
        public Vector3 Position;
        public Vector3 StartPosition;
        public Vector3 Direction;
        public Vector3 Right;
        public Vector3 Up;
        public Vector3 Light;
        public float Velocity;
        public float LifeTime;
        public Vector3 SpriteLight;
        public float SpriteScale;
        public float SpriteRotation;
        public SourceTrail Trail;
    }

    /// <summary>
    /// Pooled flare state. Trail is kept across reuse so SpawnFlare can clear it instead of
    /// allocating.
    /// </summary>
    private struct Flare
    {
        public bool Live;
        public bool Moving;
        public Vector3 Position;
        public Vector3 Angle;
        public float Rise;
        public float LifeTime;
        public SourceTrail Trail;
    }

    /// <summary>
    /// Ground circle. Only its X and Y reach the terrain decal, and LifeTime drives both the pulse
    /// and the fade-out.
    /// </summary>
    private struct Circle
    {
        public bool Live;
        public Vector3 Position;
        public float AngleZ;
        public float Scale;
        public float LifeTime;
    }
}
