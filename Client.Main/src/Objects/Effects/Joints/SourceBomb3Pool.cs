/*
 * Runs a fixed-size pool of bomb flashes. Each Spawn places up to two animated explosion sprites
 * near a position, with subType deciding how many and how far off. It then adds one glow sprite,
 * optional stones and a burst of sparks, all at the last explosion point. Move ages every live
 * particle, lets glow particles fade and grow, then forwards to the spark pool. Draw renders
 * explosions from a texture atlas in one batch pass, glows in a second pass, and the sparks last.
 * The last bomb position is static and shared by every instance, so a spawn that places no
 * explosion reuses the point chosen by whichever instance spawned before it.
 */
using System;
using Client.Main.Controllers;
using Client.Main.Controls;
using Client.Main.Graphics;
using Client.Main.Models;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
namespace Client.Main.Objects.Effects.Joints
{
    internal sealed class SourceBomb3Pool
    {
        public const string ExplosionTexturePath = "Effect/loungexflow.jpg";
        public const string Magic1TexturePath = "Effect/Magic_Ground2.jpg";
        /// <summary>
        /// Defaults to Vector3.Zero, so a first Spawn that places no explosion puts its glow,
        /// stones and sparks at the origin.
        /// </summary>
        private static Vector3 s_lastBombPosition;

        /// <summary>
        /// A slot is free when Live is false. When every slot is live, Add drops the new particle
        /// without error.
        /// </summary>
        private readonly Particle[] _particles;
        private readonly SourceSparkPool _sparks;
        public SourceBomb3Pool(int maxParticles, int maxSparks)
        {
            _particles = new Particle[maxParticles];
            // This instance owns the spark pool and drives it through its own Move and Draw.
            _sparks = new SourceSparkPool(0, maxSparks);
        }

        /// <summary>
        /// Optional. Spawn uses it only when an explicit scale other than 1.0 is passed.
        /// </summary>
        public SourceStonePool Stones { get; set; }

        /// <summary>
        /// True while any particle slot or any spark is live. It scans every slot, so its cost
        /// grows with the capacity.
        /// </summary>
        public bool HasLive
        {
            get
            {
                foreach (var particle in _particles)
                {
                    if (particle.Live)
                    {
                        return true;
                    }
                }

                return _sparks.HasLive;
            }
        }

        public void Spawn(Vector3 position, int subType, float factor, float scale = 1.0f)
        {
            // Drawn once per call and shared by the stones and every spark: X falls in 150..209, Y
            // is 0 and Z falls in 0..29.
            var launchAngle = new Vector3(150 + MuGame.Random.Next(60), 0, MuGame.Random.Next(30));
            // Starts at the previous bomb's point so the glow, stones and sparks still have a
            // place when no explosion is placed.
            var bombPosition = s_lastBombPosition;
            for (var i = 0; i < 2; i++)
            {
                // For subType 2 the remaining passes stop when
                // FPSCounter.Instance.RandFPSCheck(10) returns true. Otherwise the offset is
                // -75..74 on X and Y and 30..159 on Z.
                if (subType == 2)
                {
                    if (FPSCounter.Instance.RandFPSCheck(10))
                    {
                        break;
                    }

                    bombPosition = position + new Vector3(
                        MuGame.Random.Next(150) - 75,
                        MuGame.Random.Next(150) - 75,
                        MuGame.Random.Next(130) + 30);
                }
                else if (subType == 1)
                {
                    // For subType 1 there is at most one explosion, because the second pass always
                    // breaks. The offset is -40..39 on X and Y and 30..149 on Z.
                    if (i == 1 || FPSCounter.Instance.RandFPSCheck(5))
                    {
                        break;
                    }

                    bombPosition = position + new Vector3(
                        MuGame.Random.Next(80) - 40,
                        MuGame.Random.Next(80) - 40,
                        MuGame.Random.Next(120) + 30);
                }
                else if (subType == 3)
                {
                    // For subType 3 both passes always place an explosion, with X and Y offsets of
                    // -40..49 and Z of 70..169.
                    bombPosition = position + new Vector3(
                        MuGame.Random.Next(90) - 40,
                        MuGame.Random.Next(90) - 40,
                        MuGame.Random.Next(100) + 70);
                }
                else
                {
                    // For any other subType only the first pass can place an explosion, and only
                    // with a one-in-three chance (Next(3) == 0). The offset is -15..14 on X and Y
                    // and 30..109 on Z.
                    if (i == 1 || MuGame.Random.Next(3) != 0)
                    {
                        break;
                    }

                    bombPosition = position + new Vector3(
                        MuGame.Random.Next(30) - 15,
                        MuGame.Random.Next(30) - 15,
                        MuGame.Random.Next(80) + 30);
                }

                // An explicit scale is used as is. With the default 1.0 the size is random: 0.15
                // times 0..9 gives 0, 0.15, and so on up to 1.35.
                var explosionScale = scale != 1.0f ? scale : 0.15f * MuGame.Random.Next(10);
                // A lifetime of 16 matches the 16 atlas frames that Draw picks with 16 minus
                // LifeTime.
                Add(
                    explosion: true,
                    bombPosition,
                    Vector3.One,
                    explosionScale,
                    rotation: 0,
                    lifeTime: 16);
            }

            // Stored even when the loop broke on its first pass. bombPosition is then still the
            // previous bomb's point, and the glow, stones and sparks land there.
            s_lastBombPosition = bombPosition;
            // The base is 1.0, or 2.2 times scale when a scale is given, plus (48..79) * 0.001 *
            // factor. For example, scale 1.0, factor 1 and a random 0 give 1.048.
            var glowScale = (scale != 1.0f ? 2.2f * scale : 1.0f) + ((MuGame.Random.Next(32) + 48) * 0.001f * factor);
            // The glow is orange, rotated by world time modulo 360, and lives for 10 units.
            Add(
                explosion: false,
                bombPosition,
                new Vector3(1.0f, 0.5f, 0.2f),
                glowScale,
                rotation: (long)FPSCounter.Instance.WorldTime % 360L,
                lifeTime: 10.0f);

            // Stones appear only for an explicit scale and a set Stones pool. All three SpawnSub14
            // calls share this call's launch angle.
            if (scale != 1.0f && Stones != null)
            {
                for (var j = 0; j < 3; j++)
                {
                    Stones.SpawnSub14(
                        bombPosition,
                        launchAngle,
                        new Vector3(1.0f, 0.6f, 0.2f),
                        2.2f * scale,
                        factor);
                }
            }

            // SubType 3 emits 20 sparks and every other subType emits 5, all from bombPosition.
            var num = subType == 3 ? 20 : 5;
            for (var k = 0; k < num; k++)
            {
                _sparks.SpawnSpark(bombPosition, launchAngle, 2, 0);
            }
        }

        /// <summary>
        /// Claims the first free slot and overwrites the whole struct, so no field carries over
        /// from an earlier particle. When no slot is free, nothing is added.
        /// </summary>
        private void Add(bool explosion, Vector3 position, Vector3 light, float scale, float rotation, float lifeTime)
        {
            for (var i = 0; i < _particles.Length; i++)
            {
                ref var particle = ref _particles[i];
                if (!particle.Live)
                {
                    particle = new Particle
                    {
                        Live = true,
                        IsExplosion = explosion,
                        Position = position,
                        Light = light,
                        Scale = scale,
                        Rotation = rotation,
                        LifeTime = lifeTime
                    };
                    break;
                }
            }
        }
        public void Move(float factor, TerrainControl terrain)
        {
            // Makes the fade independent of frame rate. For example, factor 2 gives 0.81, the same
            // as two steps with factor 1.
            var decay = MathF.Pow(0.9f, factor);
            for (var i = 0; i < _particles.Length; i++)
            {
                ref var particle = ref _particles[i];
                if (!particle.Live)
                {
                    continue;
                }

                // Both kinds age by factor, and a slot is freed once LifeTime reaches 0 or below.
                particle.LifeTime -= factor;
                if (particle.LifeTime <= 0.0f)
                {
                    particle.Live = false;
                }
                else if (!particle.IsExplosion)
                {
                    particle.Light *= decay;
                    particle.Scale += factor * 0.1f;
                }
            }

            // Sparks advance after the particles and need the terrain passed in.
            _sparks.Move(factor, terrain);
        }

        public void Draw(
            SourceQuadBatch batch,
            Texture2D explosionTexture,
            Texture2D magic1Texture,
            Texture2D sparkTexture)
        {
            // The whole explosion pass is skipped when the texture is null or Begin fails, so End
            // runs only after a successful Begin.
            if (explosionTexture != null && batch.Begin(
                    explosionTexture,
                    Blendings.OneOneAdditive,
                    DepthStencilState.DepthRead,
                    SamplerState.LinearClamp))
            {
                for (var i = 0; i < _particles.Length; i++)
                {
                    ref var particle = ref _particles[i];
                    if (!particle.Live || !particle.IsExplosion)
                    {
                        continue;
                    }

                    // Treats the texture as a 4x4 atlas. For example, LifeTime 16 gives frame 0 at
                    // u 0.005, v 0.005. LifeTime 9.5 gives 6.5, truncated to 6, so column 2 and
                    // row 1 at u 0.505, v 0.255. The 0.24 region with the 0.005 inset stays inside
                    // each 0.25 cell.
                    var sprite = (int)(16 - particle.LifeTime);
                    // Explosions are drawn at the full texture size times the particle scale, with
                    // the light set by Spawn.
                    batch.AddSpriteRegion(
                        particle.Position,
                        explosionTexture.Width * particle.Scale,
                        explosionTexture.Height * particle.Scale,
                        particle.Light,
                        0,
                        (sprite % 4 * 0.25f) + 0.005f,
                        (sprite / 4 * 0.25f) + 0.005f,
                        0.24f,
                        0.24f);
                }

                batch.End();
            }

            // Glows are drawn in a second pass with the magic texture, each turned by its own
            // rotation.
            if (batch.Begin(
                    magic1Texture,
                    Blendings.OneOneAdditive,
                    DepthStencilState.DepthRead,
                    SamplerState.LinearClamp))
            {
                for (var i = 0; i < _particles.Length; i++)
                {
                    ref var particle = ref _particles[i];
                    if (particle.Live && !particle.IsExplosion)
                    {
                        batch.AddSprite(particle.Position, particle.Scale, particle.Light, particle.Rotation);
                    }
                }

                batch.End();
            }

            // Sparks are drawn last, after both particle passes.
            _sparks.DrawSparks(batch, sparkTexture);
        }
        /// <summary>
        /// Holds both kinds. IsExplosion chooses which Draw pass renders the particle and whether
        /// Move fades and grows it.
        /// </summary>
        private struct Particle
        {
            public bool Live;

            public bool IsExplosion;

            public Vector3 Position;

            public Vector3 Light;

            public float Scale;

            public float Rotation;

            public float LifeTime;
        }
    }
}
