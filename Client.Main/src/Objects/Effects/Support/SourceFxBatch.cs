/*
 * Collects textured, colored quads in one shared static vertex array and draws them in a few
 * indexed draw calls. Callers run Begin with a device, effect, texture and sampler, then add quads
 * directly or through Billboard (camera-facing) or Ground (flat, lifted above its center). End
 * draws whatever is left and clears the references. Quad flushes on its own when the buffer holds
 * MaxQuads quads. All state is static, so only one batch can be open at a time.
 */
using System;
using Client.Main.Graphics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Client.Main.Objects.Effects.Support;

internal static class SourceFxBatch
{
    private const int MaxQuads = 4096;
    private static readonly VertexPositionColorTexture[] Vertices = new VertexPositionColorTexture[MaxQuads * 4];
    /// <summary>
    /// The shared index list is sized for MaxQuads, and Flush reads it from offset 0 for two
    /// triangles per quad.
    /// </summary>
    private static readonly short[] Indices = QuadIndexCache.Get(MaxQuads);
    private static int _quadCount;
    private static Texture2D? _texture;
    private static BasicEffect? _effect;
    private static GraphicsDevice? _device;
    private static SamplerState _sampler = SamplerState.LinearClamp;

    public static void Begin(GraphicsDevice device, BasicEffect effect, Texture2D texture,
        SamplerState sampler)
    {
        _device = device;
        _effect = effect;
        _texture = texture;
        _sampler = sampler;
        _quadCount = 0;
    }

    public static void Quad(Vector3 a, Vector2 uvA, Vector3 b, Vector2 uvB,
        Vector3 c, Vector2 uvC, Vector3 d, Vector2 uvD, Color color)
    {
        // Quads added before Begin or after End are dropped without notice, because the texture is
        // null then.
        if (_texture is null)
            return;

        // When the buffer is full, the pending quads are drawn and filling restarts at slot 0, so
        // quad 4097 lands in slot 0.
        if (_quadCount >= MaxQuads)
            Flush();

        var i = _quadCount * 4;
        Vertices[i] = new VertexPositionColorTexture(a, color, uvA);
        Vertices[i + 1] = new VertexPositionColorTexture(b, color, uvB);
        Vertices[i + 2] = new VertexPositionColorTexture(c, color, uvC);
        Vertices[i + 3] = new VertexPositionColorTexture(d, color, uvD);
        _quadCount++;
    }

    public static void Billboard(Vector3 center, float size, float rotationDeg, Color color)
    {
        var cam = Camera.Instance;
        if (cam is null || size <= 0f)
            return;

        var half = size * 0.5f;
        var right = cam.Right;
        var up = cam.Up;

        // Rotating both camera axes within their own plane spins the sprite around the view
        // direction; at 90 degrees, right becomes up and up becomes minus right.
        if (rotationDeg != 0f)
        {
            var rad = MathHelper.ToRadians(rotationDeg);
            var cos = MathF.Cos(rad);
            var sin = MathF.Sin(rad);
            var rotRight = right * cos + up * sin;
            var rotUp = up * cos - right * sin;
            right = rotRight;
            up = rotUp;
        }

        right *= half;
        up *= half;

        // V runs from 1 at the bottom to 0 at the top, so the texture shows upright.
        Quad(
            center - right - up, new Vector2(0f, 1f),
            center + right - up, new Vector2(1f, 1f),
            center + right + up, new Vector2(1f, 0f),
            center - right + up, new Vector2(0f, 0f),
            color);
    }

    public static void Ground(Vector3 center, float sizeTiles, float rotationDeg, Color color)
    {
        if (sizeTiles <= 0f)
            return;

        // Size is in tiles of 100 world units each, so a sizeTiles of 2 gives a half-extent of
        // 100.
        var half = sizeTiles * 0.5f * 100f;
        var rad = MathHelper.ToRadians(rotationDeg);
        var cos = MathF.Cos(rad) * half;
        var sin = MathF.Sin(rad) * half;

        // The quad lies in the XY plane with Z as height, and it is raised 5 units above the
        // center.
        var right = new Vector3(cos, sin, 0f);
        var up = new Vector3(-sin, cos, 0f);
        var offset = center + new Vector3(0f, 0f, 5f);

        Quad(
            offset - right - up, new Vector2(0f, 0f),
            offset + right - up, new Vector2(1f, 0f),
            offset + right + up, new Vector2(1f, 1f),
            offset - right + up, new Vector2(0f, 1f),
            color);
    }

    public static void Flush()
    {
        // With nothing to draw, or no Begin, the counter is still reset, so stale quads are never
        // drawn later.
        if (_quadCount == 0 || _texture is null || _effect is null || _device is null)
        {
            _quadCount = 0;
            return;
        }

        _device.SamplerStates[0] = _sampler;
        _effect.Texture = _texture;

        foreach (var pass in _effect.CurrentTechnique.Passes)
        {
            pass.Apply();
            _device.DrawUserIndexedPrimitives(
                PrimitiveType.TriangleList,
                Vertices, 0, _quadCount * 4,
                Indices, 0, _quadCount * 2);
        }

        _quadCount = 0;
    }

    public static void End()
    {
        // Leftover quads are drawn before the references are cleared, so later Quad calls are
        // ignored until Begin runs again.
        Flush();
        _texture = null;
        _effect = null;
        _device = null;
    }
}
