/*
 * Keeps a fixed array of fire sprites of three kinds, plus a running count of live ones that lets
 * Move and Draw return at once when nothing burns. Spawn fills the first free slot with a random
 * lifetime, size, rotation and upward speed. Move fades each fire in, holds it, fades it out over
 * its last stretch, and shrinks and lifts it. It drops the fire once its life, its alpha or its
 * scale runs out. Draw makes one batch pass per kind, each with its own texture. The count stays
 * right only because it changes just where Live flips, in Spawn and Move.
 */
using System;
using Client.Main.Graphics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Client.Main.Objects.Effects.Joints
{
    internal sealed class SourceHikFirePool
    {
        public const string Hik1TexturePath = "Effect/firehik01.jpg";
        public const string CursedLichTexturePath = "Effect/firehik02.jpg";
        public const string Hik3TexturePath = "Effect/firehik03.jpg";
        public const int Hik1 = 0;
        public const int CursedLich = 1;
        public const int Hik3 = 2;

        private readonly Fire[] _fires;
        /// <summary>
        /// Equals the number of Live slots. Spawn raises it only when a slot is claimed, and Move
        /// lowers it once per dropped fire.
        /// </summary>
        private int _live;

        public SourceHikFirePool(int capacity)
        {
            _fires = new Fire[capacity];
        }

        /// <summary>
        /// Reads only the counter, with no scan of the slots.
        /// </summary>
        public bool HasLive => _live > 0;

        public void SpawnRandom(Vector3 position, Vector3 light, float scale, bool rising, float factor)
        {
            // The kind is drawn even when FpsCheck rejects the spawn, so MuGame.Random advances on
            // every call.
            var kind = MuGame.Random.Next(3);
            if (FpsCheck(factor))
            {
                Spawn(kind, position, light, scale, rising);
            }
        }

        public void Spawn(int kind, Vector3 position, Vector3 light, float scale, bool rising)
        {
            for (var i = 0; i < _fires.Length; i++)
            {
                ref var fire = ref _fires[i];
                if (fire.Live)
                {
                    continue;
                }

                fire.Live = true;
                fire.Rising = rising;
                fire.Kind = kind;
                fire.Position = position;
                fire.Light = light;
                // Hik1 lives 27..31 units, CursedLich 12..16 and Hik3 17..21.
                fire.LifeTime = MuGame.Random.Next(5) + (kind == Hik1 ? 27 : kind == CursedLich ? 12 : 17);
                // The size is 0.72..1.43 times the given scale.
                fire.Scale = (MuGame.Random.Next(72) + 72) * 0.01f * scale;
                fire.Rotation = MuGame.Random.Next(360);
                // Upward speed is 6.4..9.1 per factor unit.
                fire.Gravity = (MuGame.Random.Next(24) + 64) * 0.1f;
                // Each fire starts invisible and fades in during Move.
                fire.Alpha = 0.0f;
                _live++;
                break;
            }
        }

        public void Move(float factor)
        {
            if (_live == 0)
            {
                return;
            }

            for (var i = 0; i < _fires.Length; i++)
            {
                ref var fire = ref _fires[i];
                if (!fire.Live)
                {
                    continue;
                }

                fire.LifeTime -= factor;
                // Drop conditions are collected and applied once at the end, so _live falls by
                // exactly one even when several conditions are met in the same frame.
                var drop = fire.LifeTime <= 0.0f;
                if (!drop)
                {
                    // Fading out starts under 15 units for Hik1 and under 10 for the others,
                    // losing 0.2 alpha per factor unit. From an alpha of 1.0 it falls below 0.1
                    // after about 4.5 units.
                    if (fire.LifeTime < (fire.Kind == Hik1 ? 15.0f : 10.0f))
                    {
                        fire.Alpha -= factor * 0.2f;
                    }
                    else if (fire.Alpha < 1.0f)
                    {
                        // Fades in by 0.2 or 0.3 per factor unit. A value pushed above 1 is set
                        // back to 1 by the next Move.
                        fire.Alpha += factor * (MuGame.Random.Next(2) + 2) * 0.1f;
                    }
                    else
                    {
                        fire.Alpha = 1.0f;
                    }

                    // Checked after the alpha update. Only a fading fire is dropped once alpha is
                    // under 0.1.
                    if (fire.Alpha < 0.1f && fire.LifeTime < (fire.Kind == Hik1 ? 15.0f : 10.0f))
                    {
                        drop = true;
                    }

                    // Shrinks by 0.05..0.07 per factor unit for Hik1, 0.06..0.08 for CursedLich
                    // and 0.07..0.09 for Hik3. Once the scale is at or below zero, the following
                    // Move drops the fire.
                    if (fire.Scale > 0.0f)
                    {
                        fire.Scale -= factor * (MuGame.Random.Next(3) + (fire.Kind == Hik1 ? 5
                            : fire.Kind == CursedLich ? 6
                            : 7)) * 0.01f;
                    }
                    else
                    {
                        drop = true;
                    }

                    // Every fire rises by Gravity times factor. A rising fire adds 1.2 times that
                    // again, 2.2 times in total, and its rotation is held at 0.
                    fire.Position.Z += fire.Gravity * factor;
                    fire.Rotation += 3.0f * factor;
                    if (fire.Rising)
                    {
                        fire.Rotation = 0.0f;
                        fire.Position.Z += fire.Gravity * 1.2f * factor;
                    }
                }

                if (drop)
                {
                    fire.Live = false;
                    _live--;
                }
            }
        }

        public void Draw(
            SourceQuadBatch batch,
            Texture2D hik1,
            Texture2D cursedLich,
            Texture2D hik3)
        {
            // Skips all three passes when nothing is live.
            if (_live == 0)
            {
                return;
            }

            DrawKind(batch, hik1, Hik1);
            DrawKind(batch, cursedLich, CursedLich);
            DrawKind(batch, hik3, Hik3);
        }

        private void DrawKind(
            SourceQuadBatch batch,
            Texture2D texture,
            int kind)
        {
            // A null texture or a failed Begin skips only this kind.
            if (texture == null || !batch.Begin(
                    texture,
                    Blendings.OneOneAdditive,
                    DepthStencilState.DepthRead,
                    SamplerState.LinearClamp))
            {
                return;
            }

            for (var i = 0; i < _fires.Length; i++)
            {
                ref var fire = ref _fires[i];
                if (fire.Live && fire.Kind == kind)
                {
                    // Light is scaled by alpha because the blending is additive, so a fire with
                    // alpha 0 adds nothing.
                    batch.AddSprite(fire.Position, fire.Scale, fire.Light * fire.Alpha, fire.Rotation);
                }
            }

            batch.End();
        }

        /// <summary>
        /// Passes with a probability of factor clamped to 0..1. For example, factor 0.5 gives a 50%
        /// chance, any factor of 1 or more always passes because NextDouble is below 1, and 0 never
        /// passes.
        /// </summary>
        private static bool FpsCheck(float factor)
        {
            return MuGame.Random.NextDouble() < MathHelper.Clamp(factor, 0.0f, 1.0f);
        }
        private struct Fire
        {
            public bool Live;

            public bool Rising;

            public int Kind;

            public Vector3 Position;

            public Vector3 Light;

            public float Alpha;

            public float Scale;

            public float Rotation;

            public float Gravity;

            public float LifeTime;
        }
    }
}
