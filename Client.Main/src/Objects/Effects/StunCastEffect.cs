/*
 * Animates a stun cast as three falling bolts, with explosions, thunder joints and rising smoke.
 * OnStart places the bolts in a row that turns with the caster's yaw. OnTick moves the bolts and
 * spawns explosions, thunder and smoke into fixed pools. OnDraw renders each pool in its own batch
 * pass. HasActiveContent stays true while any bolt, explosion, smoke particle or thunder joint is
 * still live. All particle state lives in value-type arrays, so every update goes through `ref`
 * locals to write back into the array slot.
 */
using System;
using Client.Main.Content;
using Client.Main.Controllers;
using Client.Main.Graphics;
using Client.Main.Objects.Effects.Joints;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using MUnique.OpenMU.Network.Packets;
using System.Threading.Tasks;

namespace Client.Main.Objects.Effects;

/// <summary>
/// Player stun cast effect: falling bolts with explosions, thunder and smoke.
/// </summary>
internal sealed class StunCastEffect : SourceSkillEffectBase
{
    private const string FlashTexturePath = "Effect/Flashing.jpg";
    private const string ExplosionTexturePath = "Effect/DinoE.jpg";
    private const string SmokeTexturePath = "Effect/fi02.tga";
    private const string ExplosionSound = "Sound/eExplosion.wav";
    private const string StunSound = "Sound/BattleCastle/sDStun.wav";
    /// <summary>
    /// OnStart plays the stun sound only when the current world's index equals this value.
    /// </summary>
    private const short BattleCastleWorldIndex = 31;
    private const int BoltCount = 3;
    /// <summary>
    /// Passed through SourceJointMath.ScaledMaxTails before each bolt's trail is created, so the
    /// real trail length may differ from 30.
    /// </summary>
    private const int BoltMaxTails = 30;

    private Texture2D _flashTexture;
    private Texture2D _explosionTexture;
    private Texture2D _smokeTexture;
    private Texture2D _thunderTexture;
    private Texture2D _shinyTexture;
    /// <summary>
    /// Fixed-size pools. The spawn helpers take the first slot whose Live flag is false, and when
    /// every slot is live the spawn is silently dropped.
    /// </summary>
    private readonly Bolt[] _bolts = new Bolt[BoltCount];
    private readonly Particle[] _explosions = new Particle[32];
    private readonly Particle[] _smokes = new Particle[96];
    /// <summary>
    /// Thunder pool created with room for 80 joints; OnTick advances it through Move and OnDraw
    /// renders it through Draw and DrawSprites.
    /// </summary>
    private readonly SourceThunderPool _thunders = new(80);

    public StunCastEffect(WalkerObject caster)
        : base(caster, float.MaxValue, 0.56f, 32512)
    {
    }

    protected override async Task LoadEffectContent()
    {
        _flashTexture = await LoadTexture(FlashTexturePath);
        _explosionTexture = await LoadTexture(ExplosionTexturePath);
        _smokeTexture = await LoadTexture(SmokeTexturePath);
        _thunderTexture = await LoadTexture("Effect/JointThunder01.jpg");
        _shinyTexture = await LoadTexture("Effect/Shiny02.jpg");
        await SoundController.Instance.PreloadSoundAsync(ExplosionSound);
    }

    protected override void OnStart()
    {
        // Bolt offsets are local X of -100, 0 and +100 at Y -50, rotated by the caster's yaw. The
        // middle bolt (i = 1) therefore starts straight behind the caster.
        var origin = CasterPosition;
        var angle = new Vector3(0f, 0f, CasterYawDegrees);
        var maxTails = SourceJointMath.ScaledMaxTails(BoltMaxTails);

        for (var i = 0; i < BoltCount; i++)
        {
            var position = origin + SourceJointMath.Rotate(new Vector3((i - 1) * 100f, -50f, 0f), angle);
            // Picks 70, 71 or 72 degrees and converts it to radians. Its sine (about 0.94) later
            // sets the upward kick, both at spawn and on each ground bounce.
            var velocity = ((70 + MuGame.Random.Next(3)) * MathF.PI) / 180f;

            // These shifts are applied after the rotation, so they are world-space offsets that do
            // not turn with the caster.
            position.Y -= 20f;
            position.Z += 130f;

            // Weapon and LifeTime both start at 25. OnTick reads Weapon minus LifeTime as elapsed
            // time, and Weapon / 2 as the point where the light starts to fade.
            _bolts[i] = new Bolt
            {
                Live = true,
                Position = position,
                StartPosition = position,
                Angle = angle,
                Direction = new Vector3(0f, -(40 + MuGame.Random.Next(4)), MathF.Sin(velocity) * 10f),
                Light = new Vector3(0.8f, 0.8f, 1.0f),
                Velocity = velocity,
                Scale = 40f,
                Weapon = 25f,
                LifeTime = 25f,
                Trail = new SourceTrail(maxTails),
            };
            // Seeds the trail with the start point so the first tick already has a segment to
            // extend.
            _bolts[i].Trail.PushAxisY(_bolts[i].Position, _bolts[i].Angle, _bolts[i].Scale);
        }

        if (World?.WorldIndex == BattleCastleWorldIndex)
        {
            SoundController.Instance.PlayBuffer(StunSound);
        }
    }

    protected override void OnTick(float factor)
    {
        for (var i = 0; i < _bolts.Length; i++)
        {
            // Bolt is a struct, so the `ref` local is what makes the changes below persist in the
            // array.
            ref var bolt = ref _bolts[i];
            if (!bolt.Live)
            {
                continue;
            }

            // Random lateral drift of -2 to +2 units per frame unit.
            bolt.Direction.Y += (MuGame.Random.Next(5) - 2) * factor;
            // Gravity-like pull: the vertical speed drops by 10 per frame unit, so the initial
            // kick of about 9.4 turns downward after roughly one frame.
            bolt.Direction.Z -= 10f * factor;
            bolt.Position += SourceJointMath.Rotate(bolt.Direction, bolt.Angle) * factor;

            // True for the first 10 frame units of the bolt's life. During that window the bolt is
            // widened to 100, and explosions repeat at the fixed start point whenever FpsCheck
            // allows.
            if (bolt.Weapon - bolt.LifeTime < 10f)
            {
                if (FpsCheck(1, factor))
                {
                    SpawnExplosion(bolt.StartPosition, bolt.Angle, bolt.Light);
                }

                bolt.Scale = 100f;
            }
            else
            {
                bolt.Scale = 40f;
            }

            var terrainHeight = TerrainHeight(bolt.Position);
            // On reaching the ground, a thunder joint spawns at the impact point. A falling bolt
            // is then bounced up by sine(Velocity) * 20, about 18.8 to 19.
            if (bolt.Position.Z <= terrainHeight)
            {
                // The copy keeps the impact X and Y; its Z is set after the bolt is clamped to 5
                // above the terrain, placing the smoke 35 above the ground.
                var thunderEnd = bolt.Position;
                _thunders.Spawn(bolt.Position, bolt.Position, bolt.Angle, 4, 60f, 20f, 60f, 10, new Vector3(0.5f, 0.5f, 1.0f));

                if (bolt.Direction.Z <= 0f)
                {
                    bolt.Direction.Z = MathF.Sin(bolt.Velocity) * 20f;
                }

                bolt.Position.Z = terrainHeight + 5f;
                thunderEnd.Z = bolt.Position.Z + 30f;
                SpawnSmoke(thunderEnd, bolt.Angle);
            }

            bolt.Trail.PushAxisY(bolt.Position, bolt.Angle, bolt.Scale);
            // Fading starts once less than half the life remains (LifeTime below 12.5). Each frame
            // unit multiplies the light by 1/1.3, so the decay does not depend on frame rate.
            if (bolt.LifeTime < bolt.Weapon / 2f)
            {
                bolt.Light *= MathF.Pow(0.7692308f, factor);
            }

            bolt.LifeTime -= factor;
            // The bolt dies only after LifeTime goes negative, so it gets one last update at
            // exactly zero.
            if (bolt.LifeTime < 0f)
            {
                bolt.Live = false;
            }
        }

        _thunders.Move(factor);
        for (var i = 0; i < _explosions.Length; i++)
        {
            ref var explosion = ref _explosions[i];
            if (!explosion.Live)
            {
                continue;
            }

            // Explosions only count down; their animation frame is derived from LifeTime in
            // OnDraw.
            explosion.LifeTime -= factor;
            if (explosion.LifeTime <= 0f)
            {
                explosion.Live = false;
            }
        }

        for (var i = 0; i < _smokes.Length; i++)
        {
            ref var smoke = ref _smokes[i];
            if (!smoke.Live)
            {
                continue;
            }

            smoke.LifeTime -= factor;
            if (smoke.LifeTime <= 0f)
            {
                smoke.Live = false;
                continue;
            }

            // The position advances by the rotated velocity and again by the unrotated velocity in
            // the same tick.
            smoke.Position += SourceJointMath.Rotate(smoke.Velocity, smoke.Angle) * factor;
            smoke.Position += smoke.Velocity * factor;
            // Horizontal speed shrinks by 5% per frame unit while the vertical speed gains 0.6, so
            // smoke slows sideways and drifts upward.
            var speedFactor = MathF.Pow(0.95f, factor);
            smoke.Velocity.X *= speedFactor;
            smoke.Velocity.Y *= speedFactor;
            smoke.Velocity.Z += 0.6f * factor;
            // Each axis jitters by an integer from -2 to +1 (scaled by 0.8 on Z), times factor.
            smoke.Position += new Vector3(
                MuGame.Random.Next(4) - 2,
                MuGame.Random.Next(4) - 2,
                (MuGame.Random.Next(4) - 2) * 0.8f) * factor;
            smoke.Scale += factor * 0.05f;
            // Maps life 24 to 0.92, life 12.5 to 0, and goes negative below that. Only the X
            // component is used, as the strength of the additive light pass.
            smoke.Light = new Vector3(smoke.LifeTime / 25f * 2f - 1f);
            smoke.Rotation += (1 + MuGame.Random.Next(2)) * factor;
        }
    }

    /// <summary>
    /// Plays the explosion sound only when a free slot is found, so a full pool neither spawns nor
    /// plays a sound.
    /// </summary>
    private void SpawnExplosion(Vector3 position, Vector3 angle, Vector3 light)
    {
        for (var i = 0; i < _explosions.Length; i++)
        {
            ref var explosion = ref _explosions[i];
            if (explosion.Live)
            {
                continue;
            }

            explosion = new Particle
            {
                Live = true,
                Position = position,
                Angle = angle,
                Light = light,
                Scale = 3f,
                LifeTime = 12f,
            };
            SoundController.Instance.PlayBufferSingleChannel(ExplosionSound);
            return;
        }
    }

    /// <summary>
    /// Starts smoke with a sideways speed of -2 to +1.6 and an upward speed of 1 to 2.8, at scale
    /// 0.5 and a random whole-degree rotation.
    /// </summary>
    private void SpawnSmoke(Vector3 position, Vector3 angle)
    {
        for (var i = 0; i < _smokes.Length; i++)
        {
            ref var smoke = ref _smokes[i];
            if (smoke.Live)
            {
                continue;
            }

            smoke = new Particle
            {
                Live = true,
                Position = position,
                Angle = angle,
                Velocity = new Vector3(
                    (MuGame.Random.Next(10) - 5) * 0.4f,
                    0f,
                    (MuGame.Random.Next(10) + 5) * 0.2f),
                Scale = 0.5f,
                Rotation = MuGame.Random.Next(360),
                LifeTime = 24f,
            };
            return;
        }
    }

    protected override bool HasActiveContent()
    {
        if (_thunders.HasLive)
        {
            return true;
        }

        for (var i = 0; i < _bolts.Length; i++)
        {
            if (_bolts[i].Live)
            {
                return true;
            }
        }

        for (var i = 0; i < _explosions.Length; i++)
        {
            if (_explosions[i].Live)
            {
                return true;
            }
        }

        for (var i = 0; i < _smokes.Length; i++)
        {
            if (_smokes[i].Live)
            {
                return true;
            }
        }

        return false;
    }

    protected override void OnDraw()
    {
        // Draws each live bolt's trail on both faces with additive blending, tinted by the bolt's
        // fading light.
        if (Batch.Begin(_flashTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            for (var i = 0; i < _bolts.Length; i++)
            {
                ref var bolt = ref _bolts[i];
                if (bolt.Live)
                {
                    Batch.AddTrail(
                        bolt.Trail,
                        SourceQuadBatch.TrailFaces.Both,
                        bolt.Light,
                        SourceQuadBatch.TrailShade.Flat,
                        bolt.Trail.MaxTails - 1,
                        0f,
                        false,
                        0f,
                        3);
                }
            }

            Batch.End();
        }

        // Thunder joints are drawn as strips with one texture, then as sprites with another.
        _thunders.Draw(Batch, _thunderTexture);
        _thunders.DrawSprites(Batch, _shinyTexture);

        // The explosion texture's size is read for sprite dimensions, so this pass is skipped
        // while that texture is null.
        if (_explosionTexture != null && Batch.Begin(_explosionTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            for (var i = 0; i < _explosions.Length; i++)
            {
                ref var explosion = ref _explosions[i];
                if (!explosion.Live)
                {
                    continue;
                }

                // Splits the 12-unit life into four 3-unit frames. For example, life 7 gives (12 -
                // 7) / 3 = 1, which selects the U offset 0.25 in a four-cell horizontal strip.
                var frame = (int)((12f - explosion.LifeTime) / 3f);
                Batch.AddSpriteRegion(
                    explosion.Position,
                    _explosionTexture.Width * explosion.Scale * 0.25f,
                    _explosionTexture.Height * explosion.Scale,
                    explosion.Light,
                    explosion.Angle.X,
                    (frame % 4) * 0.25f,
                    0f,
                    0.25f,
                    1f);
            }

            Batch.End();
        }

        // Smoke is drawn twice: an alpha-blended pass at full color here, then a per-sprite
        // additive light pass scaled by smoke.Light.X.
        if (Batch.Begin(_smokeTexture, Blendings.Alpha, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            for (var i = 0; i < _smokes.Length; i++)
            {
                ref var smoke = ref _smokes[i];
                if (smoke.Live)
                {
                    Batch.AddSprite(smoke.Position, smoke.Scale, Vector3.One, smoke.Rotation);
                }
            }

            Batch.End();
        }

        for (var i = 0; i < _smokes.Length; i++)
        {
            ref var smoke = ref _smokes[i];
            if (smoke.Live)
            {
                Batch.DrawSpriteTexEnvAddLight(_smokeTexture, smoke.Position, smoke.Scale, smoke.Light.X, smoke.Rotation);
            }
        }
    }

    /// <summary>
    /// State of one falling bolt. Weapon holds the starting lifetime, so it works as the reference
    /// for elapsed time and for the fade threshold.
    /// </summary>
    private struct Bolt
    {
        public bool Live;
        public Vector3 Position;
        public Vector3 StartPosition;
        public Vector3 Angle;
        public Vector3 Direction;
        public Vector3 Light;
        public float Velocity;
        public float Scale;
        public float Weapon;
        public float LifeTime;
        public SourceTrail Trail;
    }

    /// <summary>
    /// Shared by explosions and smoke. Explosions leave Velocity and Rotation unset, and smoke
    /// never reads Light from its spawn values.
    /// </summary>
    private struct Particle
    {
        public bool Live;
        public Vector3 Position;
        public Vector3 Velocity;
        public Vector3 Angle;
        public Vector3 Light;
        public float Scale;
        public float Rotation;
        public float LifeTime;
    }
}
