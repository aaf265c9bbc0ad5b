/*
 * Keeps one process-wide pool of 256 short-lived lightning bolts. Slots are tagged with an owner
 * object instead of a live flag, and a slot is free when its Owner is null. Spawn fills the first
 * free slot with a random scale, orientation and jittered position. Move, DrawSprites and
 * DrawModels each touch only the slots of the owner passed in, so several effects can share the
 * pool without seeing each other's bolts. A bolt stays Fresh only until its owner's next Move, so
 * its flare sprite shows for one frame while its model is drawn for its whole life of 4 units.
 */
using System;
using Client.Main.Graphics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Client.Main.Objects.Effects.Joints
{
    internal sealed class SourceFenrirThunderPool
    {
        public const string ModelPath = "Effect/lightning_type01.bmd";
        public const string LightTexturePath = "Effect/flare01.jpg";
        private const int Capacity = 256;

        /// <summary>
        /// The single shared instance. The private constructor means no other instance can be
        /// created.
        /// </summary>
        public static readonly SourceFenrirThunderPool Shared = new();

        private readonly Bolt[] _bolts = new Bolt[Capacity];

        private SourceFenrirThunderPool()
        {
        }

        /// <summary>
        /// When all 256 slots are taken, nothing is spawned.
        /// </summary>
        public void Spawn(object owner, int subType, Vector3 position, Vector3 light, float factor)
        {
            for (var i = 0; i < _bolts.Length; i++)
            {
                ref var bolt = ref _bolts[i];
                if (bolt.Owner != null)
                {
                    continue;
                }

                bolt.Owner = owner;
                bolt.LifeTime = 4.0f;
                // SubType 3 uses a base of 0.5 and every other subType 0.1, plus 0..0.198. For
                // example, a random 50 with subType 0 gives 0.2.
                bolt.Scale = (subType == 3 ? 0.5f : 0.1f) + (MuGame.Random.Next(100) * 0.002f);
                bolt.AngleRadians = new Vector3(
                    MathHelper.ToRadians(MuGame.Random.Next(360)),
                    MathHelper.ToRadians(MuGame.Random.Next(360)),
                    MathHelper.ToRadians(MuGame.Random.Next(360)));
                bolt.Light = light;

                // SubType 3 spreads each axis by -80..79 times factor, and every other subType by
                // -20..19 times factor. position is a local copy, so the caller's value is
                // unchanged.
                var spread = subType == 3 ? 160 : 40;
                var half = spread / 2;
                position.X += (MuGame.Random.Next(spread) - half) * factor;
                position.Y += (MuGame.Random.Next(spread) - half) * factor;
                position.Z += (MuGame.Random.Next(spread) - half) * factor;
                bolt.Position = position;
                // Marks a bolt spawned since the owner's last Move, and DrawSprites draws only
                // these.
                bolt.Fresh = true;
                break;
            }
        }

        /// <summary>
        /// True while any slot is still tagged with this exact owner object.
        /// </summary>
        public bool HasLive(object owner)
        {
            for (var i = 0; i < _bolts.Length; i++)
            {
                if (ReferenceEquals(_bolts[i].Owner, owner))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Frees every slot of the owner at once, without waiting for their lifetimes to run out.
        /// </summary>
        public void Release(object owner)
        {
            for (var i = 0; i < _bolts.Length; i++)
            {
                if (ReferenceEquals(_bolts[i].Owner, owner))
                {
                    _bolts[i].Owner = null;
                }
            }
        }

        public void Move(object owner, float factor)
        {
            for (var i = 0; i < _bolts.Length; i++)
            {
                ref var bolt = ref _bolts[i];
                if (!ReferenceEquals(bolt.Owner, owner))
                {
                    continue;
                }

                // Fresh is cleared before aging, so the flare shows only until the first Move
                // after Spawn.
                bolt.Fresh = false;
                bolt.LifeTime -= factor;
                if (bolt.LifeTime <= 0.0f)
                {
                    // An expired bolt frees its slot by clearing Owner.
                    bolt.Owner = null;
                }
            }
        }

        public void DrawSprites(object owner, SourceQuadBatch batch, Texture2D lightTexture)
        {
            // Returns without End when Begin fails.
            if (!batch.Begin(
                    lightTexture,
                    Blendings.OneOneAdditive,
                    DepthStencilState.DepthRead,
                    SamplerState.LinearClamp))
            {
                return;
            }

            for (var i = 0; i < _bolts.Length; i++)
            {
                ref var bolt = ref _bolts[i];
                if (!ReferenceEquals(bolt.Owner, owner) || !bolt.Fresh)
                {
                    continue;
                }

                // Each flare is drawn at size 2.0, with the bolt's light lowered by 0.3 on every
                // channel.
                batch.AddSprite(bolt.Position, 2.0f, bolt.Light - new Vector3(0.3f), 0);
            }

            batch.End();
        }

        public void DrawModels(object owner, SourceModelRenderer renderer, Controls.TerrainControl terrain)
        {
            // Without a renderer no models are drawn. The terrain may be null.
            if (renderer == null)
            {
                return;
            }

            for (var i = 0; i < _bolts.Length; i++)
            {
                ref var bolt = ref _bolts[i];
                if (!ReferenceEquals(bolt.Owner, owner))
                {
                    continue;
                }

                // Adds the terrain light at the bolt's X and Y to the bolt's own light. Without
                // terrain only the bolt's light is used.
                var light = (terrain?.EvaluateTerrainLight(bolt.Position.X, bolt.Position.Y) ?? Vector3.Zero)
                    + bolt.Light;
                renderer.DrawInstance(bolt.Position, bolt.AngleRadians, bolt.Scale, light, 1.0f, 1.0f);
            }
        }
        private struct Bolt
        {
            public object Owner;

            public Vector3 Position;

            public Vector3 AngleRadians;

            public Vector3 Light;

            public float Scale;

            public float LifeTime;

            public bool Fresh;
        }
    }
}
