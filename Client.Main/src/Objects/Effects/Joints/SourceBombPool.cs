/*
 * Drives a simple bomb effect. Spawn raises the point by 80 units, throws 20 sparks from there and
 * claims a free explosion slot with 20 units of life. The explosion sound plays only when a slot
 * was found. Move ages sparks and explosions, and Draw renders the sparks, then a 4x4 atlas
 * animation for each live explosion. SourceCastOwnership, in the same file, is a static map from a
 * caster to the one effect object that currently owns it. A newer claim replaces an older one, and
 * only the current owner can release it.
 */
using System;
using System.Collections.Generic;
using Client.Main.Controllers;
using Client.Main.Graphics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Client.Main.Objects.Effects.Joints
{
    internal sealed class SourceBombPool
    {
        public const string ExplosionTexturePath = "Effect/Explotion01.jpg";
        private const string ExplosionSound = "Sound/eExplosion.wav";

        private readonly SourceSparkPool _sparks;
        private readonly Explosion[] _explosions;

        public SourceBombPool(int maxBombs)
        {
            // Spark capacity is 20 per bomb, matching the 20 sparks each Spawn emits.
            _sparks = new SourceSparkPool(1, maxBombs * 20);
            _explosions = new Explosion[maxBombs];
        }

        /// <summary>
        /// True while any spark or any explosion is live. Sparks are checked first, so the
        /// explosion scan is skipped when they are still flying.
        /// </summary>
        public bool HasLive
        {
            get
            {
                if (_sparks.HasLive)
                {
                    return true;
                }

                foreach (var explosion in _explosions)
                {
                    if (explosion.Live)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        public void Spawn(Vector3 position)
        {
            // position is a copy of the caller's value. The raised point is used by both the
            // sparks and the explosion.
            position.Z += 80.0f;
            // Each spark gets its own random angle: X in 150..209, Y 0, Z in 0..29.
            for (var i = 0; i < 20; i++)
            {
                _sparks.SpawnSpark(
                    position,
                    new Vector3(150 + MuGame.Random.Next(60), 0, MuGame.Random.Next(30)),
                    2,
                    0);
            }

            // Sparks are emitted even when no explosion slot is free. Only a claimed slot plays
            // the sound.
            for (var i = 0; i < _explosions.Length; i++)
            {
                ref var explosion = ref _explosions[i];
                if (!explosion.Live)
                {
                    explosion = new Explosion
                    {
                        Live = true,
                        Position = position,
                        LifeTime = 20
                    };
                    SoundController.Instance.PlayBuffer(ExplosionSound);
                    break;
                }
            }
        }

        public void Move(float factor, Client.Main.Controls.TerrainControl terrain)
        {
            _sparks.Move(factor, terrain);
            for (var i = 0; i < _explosions.Length; i++)
            {
                ref var explosion = ref _explosions[i];
                if (!explosion.Live)
                {
                    continue;
                }

                // LifeTime starts at 20 and drops by factor, freeing the slot at 0 or below.
                explosion.LifeTime -= factor;
                if (explosion.LifeTime <= 0.0f)
                {
                    explosion.Live = false;
                }
            }
        }

        public void Draw(SourceQuadBatch batch, Texture2D sparkTexture, Texture2D explosionTexture)
        {
            if (sparkTexture != null)
            {
                _sparks.DrawSparks(batch, sparkTexture);
            }

            // Sparks are still drawn when the explosion texture is missing. This return skips only
            // the explosions, and End is reached only after a successful Begin.
            if (explosionTexture == null || !batch.Begin(
                    explosionTexture,
                    Blendings.OneOneAdditive,
                    DepthStencilState.DepthRead,
                    SamplerState.LinearClamp))
            {
                return;
            }

            // Every explosion uses the same fixed grey light and is drawn at the full texture
            // size, with no per-explosion scale.
            var light = new Vector3(0.7f);
            for (var i = 0; i < _explosions.Length; i++)
            {
                ref var explosion = ref _explosions[i];
                if (!explosion.Live)
                {
                    continue;
                }

                // Shows one atlas frame per 2 units of life, so frames 0..9 over a lifetime of 20.
                // For example, LifeTime 13 gives 3.5, truncated to 3, so u 0.755 and v 0.005.
                var sprite = (int)((20 - explosion.LifeTime) / 2);
                batch.AddSpriteRegion(
                    explosion.Position,
                    explosionTexture.Width,
                    explosionTexture.Height,
                    light,
                    0,
                    (sprite % 4 * 0.25f) + 0.005f,
                    (sprite / 4 * 0.25f) + 0.005f,
                    0.24f,
                    0.24f);
            }

            batch.End();
        }
        private struct Explosion
        {
            public bool Live;

            public Vector3 Position;

            public float LifeTime;
        }
    }

    /// <summary>
    /// Static, so one map serves every effect and caster. It keeps references to each caster and
    /// its effect until Release removes them.
    /// </summary>
    internal static class SourceCastOwnership
    {
        private static readonly Dictionary<WalkerObject, object> Owners = new();

        public static void Claim(WalkerObject caster, object effect)
        {
            // Replaces any earlier owner, so the last effect to claim a caster wins.
            Owners[caster] = effect;
        }

        public static bool IsOwner(WalkerObject caster, object effect)
        {
            // Compares by reference, so only the exact effect object that claimed the caster
            // counts as its owner.
            return Owners.TryGetValue(caster, out var owner) && ReferenceEquals(owner, effect);
        }

        public static void Release(WalkerObject caster, object effect)
        {
            // A release by an effect that has since been replaced does nothing, so it cannot
            // remove the newer claim.
            if (IsOwner(caster, effect))
            {
                Owners.Remove(caster);
            }
        }
    }
}
