namespace Client.Main.Objects.Effects;

using System;
using System.Collections.Generic;
using Client.Main.Graphics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

/// <summary>
/// The world batch of the full-set auras (the glow around a character wearing a complete set).
/// Aura sprites of every wearer are queued per texture during the item-effect pass, then drawn
/// additively in one call per texture by <see cref="EndWorldBatch"/>, which also empties the
/// queue, the same way <see cref="ItemLinkEffect.EndWorldBatch"/> does for the weapon links.
/// </summary>
public static class FullSetAuraEffect
{
    private sealed class Bucket
    {
        public Texture2D Texture = null!;
        public VertexPositionColorTexture[] Vertices = new VertexPositionColorTexture[64];
        public int Quads;
    }

    // 16-bit indices address at most 65536 vertices, so each draw call takes at most 8000 quads.
    private const int MaxQuadsPerDraw = 8000;

    private static readonly List<Bucket> s_buckets = new();
    private static BasicEffect? s_effect;
    private static bool s_pending;

    /// <summary>Queues one camera-facing aura sprite; it is drawn by the next <see cref="EndWorldBatch"/>.</summary>
    internal static void AddSprite(Texture2D texture, Vector3 center, float halfSize, Color color, float rotationRadians = 0f)
    {
        if (texture == null || texture.IsDisposed || halfSize <= 0f)
        {
            return;
        }

        Bucket? bucket = null;
        foreach (var candidate in s_buckets)
        {
            if (ReferenceEquals(candidate.Texture, texture))
            {
                bucket = candidate;
                break;
            }
        }

        if (bucket == null)
        {
            bucket = new Bucket { Texture = texture };
            s_buckets.Add(bucket);
        }

        if ((bucket.Quads + 1) * 4 > bucket.Vertices.Length)
        {
            Array.Resize(ref bucket.Vertices, bucket.Vertices.Length * 2);
        }

        var cos = MathF.Cos(rotationRadians);
        var sin = MathF.Sin(rotationRadians);
        var right = (Camera.Instance.Right * cos + Camera.Instance.Up * sin) * halfSize;
        var up = (Camera.Instance.Up * cos - Camera.Instance.Right * sin) * halfSize;
        int at = bucket.Quads * 4;
        bucket.Vertices[at] = new VertexPositionColorTexture(center - right - up, color, new Vector2(0f, 1f));
        bucket.Vertices[at + 1] = new VertexPositionColorTexture(center + right - up, color, new Vector2(1f, 1f));
        bucket.Vertices[at + 2] = new VertexPositionColorTexture(center + right + up, color, new Vector2(1f, 0f));
        bucket.Vertices[at + 3] = new VertexPositionColorTexture(center - right + up, color, new Vector2(0f, 0f));
        bucket.Quads++;
        s_pending = true;
    }

    /// <summary>
    /// Draws the queued aura sprites (additive, depth read, no culling) and clears the queue. The
    /// caller's render state is restored afterwards. Does nothing when no sprite is queued.
    /// </summary>
    public static void EndWorldBatch(GraphicsDevice device)
    {
        if (!s_pending || device == null)
        {
            return;
        }

        s_pending = false;
        s_effect ??= new BasicEffect(device)
        {
            VertexColorEnabled = true,
            TextureEnabled = true,
            LightingEnabled = false,
            World = Matrix.Identity,
        };

        var savedBlend = device.BlendState;
        var savedDepth = device.DepthStencilState;
        var savedRaster = device.RasterizerState;
        var savedSampler = device.SamplerStates[0];
        try
        {
            device.BlendState = Blendings.OneOneAdditive;
            device.DepthStencilState = DepthStencilState.DepthRead;
            device.RasterizerState = RasterizerState.CullNone;
            device.SamplerStates[0] = SamplerState.LinearClamp;
            s_effect.View = Camera.Instance.View;
            s_effect.Projection = Camera.Instance.Projection;
            foreach (var bucket in s_buckets)
            {
                if (bucket.Quads == 0 || bucket.Texture.IsDisposed)
                {
                    continue;
                }

                s_effect.Texture = bucket.Texture;
                s_effect.CurrentTechnique.Passes[0].Apply();
                for (int at = 0; at < bucket.Quads; at += MaxQuadsPerDraw)
                {
                    int chunk = Math.Min(MaxQuadsPerDraw, bucket.Quads - at);
                    device.DrawUserIndexedPrimitives(
                        PrimitiveType.TriangleList,
                        bucket.Vertices, at * 4, chunk * 4,
                        QuadIndexCache.Get(chunk), 0, chunk * 2);
                }
            }
        }
        finally
        {
            // Counts are cleared even after a throw, so a frame's sprites are never drawn twice.
            foreach (var bucket in s_buckets)
            {
                bucket.Quads = 0;
            }

            // Buckets of textures that were unloaded are dropped, so they are not held forever.
            s_buckets.RemoveAll(b => b.Texture.IsDisposed);
            device.BlendState = savedBlend;
            device.DepthStencilState = savedDepth;
            device.RasterizerState = savedRaster;
            device.SamplerStates[0] = savedSampler;
        }
    }
}
