namespace Client.Main.Objects.Effects.SkillFx;

using System;
using Client.Main.Controllers;
using Client.Main.Graphics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

/// <summary>
/// Camera-facing quads in the scene's depth pass: one BasicEffect + one indexed draw for all
/// particles of an effect. Depth-tested against the world (objects stay in front), depth-written
/// off (overlapping additive particles never punch each other's samples) and cull-disabled (ground
/// marks face any direction). Budget-bounded draws.
/// </summary>
public static class SkillFxQuadBatch
{
    /// <summary>
    /// 512 quads make 2048 vertices, which stays inside the range of the short indices below.
    /// </summary>
    private const int MaxQuads = 512;

    private static readonly VertexPositionColorTexture[] Vertices = new VertexPositionColorTexture[MaxQuads * 4];
    /// <summary>
    /// Built once: every quad is two triangles over its four vertices, 0-1-2 and 0-2-3. Quad 3 uses
    /// vertices 12-15, so indices 18-23 read 12,13,14,12,14,15.
    /// </summary>
    private static readonly short[] Indices = CreateIndices();
    private static BasicEffect _effect;
    private static GraphicsDevice _device;
    private static Texture2D _texture;
    private static int _quadCount;
    private static bool _active;
    private static BlendState _blend = Blendings.OneOneAdditive;

    private static short[] CreateIndices()
    {
        var indices = new short[MaxQuads * 6];
        for (var quad = 0; quad < MaxQuads; quad++)
        {
            var vertex = quad * 4;
            var index = quad * 6;
            indices[index] = (short)vertex;
            indices[index + 1] = (short)(vertex + 1);
            indices[index + 2] = (short)(vertex + 2);
            indices[index + 3] = (short)vertex;
            indices[index + 4] = (short)(vertex + 2);
            indices[index + 5] = (short)(vertex + 3);
        }
        return indices;
    }

    /// <summary>
    /// Starts a batch with the given texture and blend (additive by default); returns false when
    /// there is no usable texture, camera or graphics device.
    /// </summary>
    public static bool Begin(Texture2D texture, BlendState blend = null)
    {
        if (texture == null || texture.IsDisposed || Camera.Instance == null)
            return false;

        var device = GraphicsManager.Instance.GraphicsDevice;
        if (device == null)
            return false;

        // The effect belongs to one graphics device, so a new device disposes the old effect and
        // builds another.
        if (_effect == null || _device != device)
        {
            _effect?.Dispose();
            _device = device;
            _effect = new BasicEffect(device)
            {
                TextureEnabled = true,
                VertexColorEnabled = true,
                LightingEnabled = false,
                FogEnabled = false,
                World = Matrix.Identity,
            };
        }

        _texture = texture;
        _blend = blend ?? Blendings.OneOneAdditive;
        // The count resets without drawing anything, so quads still pending from an earlier batch
        // are dropped unless End ran first.
        _quadCount = 0;
        _active = true;
        return true;
    }

    /// <summary>Camera-facing quad: corners follow the camera basis, optionally rolled by <paramref name="rotation"/> around the line of sight.</summary>
    public static void Billboard(Vector3 center, float halfWidth, float halfHeight, float rotation, Color color, float u0 = 0, float v0 = 0, float u1 = 1, float v1 = 1)
    {
        if (!_active || halfWidth <= 0 || halfHeight <= 0)
            return;

        var camera = Camera.Instance;
        var right = camera.Right;
        var up = camera.Up;
        // Rolls the camera basis by the angle. The new right is built from the unrolled up before
        // up is overwritten, and up uses the unrolled right before right is replaced.
        if (rotation != 0)
        {
            var cos = MathF.Cos(rotation);
            var sin = MathF.Sin(rotation);
            var rolledRight = right * cos + up * sin;
            up = up * cos - right * sin;
            right = rolledRight;
        }

        right *= halfWidth;
        up *= halfHeight;
        // Corners go top-left, top-right, bottom-right, bottom-left, so (u0,v0) lands at the
        // top-left.
        Quad(
            center - right + up, center + right + up, center + right - up, center - right - up,
            color, color, u0, v0, u1, v1);
    }

    /// <summary>Ground-aligned quad: width-axis <paramref name="rotation"/> around +Z, lying on the XY plane (render-space Z is up).</summary>
    public static void Ground(Vector3 center, float halfSize, float rotation, Color color)
    {
        if (!_active || halfSize <= 0)
            return;

        // xAxis and yAxis are perpendicular in XY. At rotation 0 with halfSize 2 they are (2,0,0)
        // and (0,2,0), which gives a 4x4 square around the center.
        var cos = MathF.Cos(rotation) * halfSize;
        var sin = MathF.Sin(rotation) * halfSize;
        var xAxis = new Vector3(cos, sin, 0);
        var yAxis = new Vector3(-sin, cos, 0);
        Quad(center - xAxis - yAxis, center + xAxis - yAxis, center + xAxis + yAxis, center - xAxis + yAxis, color, color, 0, 0, 1, 1);
    }

    /// <summary>Camera-facing trail segment between two world points; <paramref name="u"/> coordinates tile a strip texture along its length.</summary>
    public static void Segment(Vector3 from, Vector3 to, float halfWidthFrom, float halfWidthTo, Color colorFrom, Color colorTo, float uFrom, float uTo)
    {
        if (!_active)
            return;

        var along = to - from;
        var toView = Camera.Instance.Position - (from + to) * 0.5f;
        // The cross product of the segment and the direction to the camera gives a side vector
        // perpendicular to both. This turns the strip to face the viewer.
        var side = Vector3.Cross(along, toView);
        var length = side.Length();
        // A zero-length segment, or one seen straight along its length, has no usable side, so it
        // is skipped.
        if (length < 0.0001f)
            return;

        side /= length;
        var sideFrom = side * halfWidthFrom;
        var sideTo = side * halfWidthTo;

        var start = Reserve();
        if (start < 0)
            return;

        Vertices[start] = new VertexPositionColorTexture(from - sideFrom, colorFrom, new Vector2(uFrom, 0));
        Vertices[start + 1] = new VertexPositionColorTexture(from + sideFrom, colorFrom, new Vector2(uFrom, 1));
        Vertices[start + 2] = new VertexPositionColorTexture(to + sideTo, colorTo, new Vector2(uTo, 1));
        Vertices[start + 3] = new VertexPositionColorTexture(to - sideTo, colorTo, new Vector2(uTo, 0));
    }

    /// <summary>Explicit quad for decals that must follow terrain shape; corners wind 0-1-2, 0-2-3.</summary>
    public static void Quad(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, Color c0, Color c1, float u0, float v0, float u1, float v1)
    {
        // c0 colors the p0-p1 edge and c1 colors the p2-p3 edge, so a quad can shade from one end
        // to the other.
        var start = Reserve();
        if (start < 0)
            return;

        Vertices[start] = new VertexPositionColorTexture(p0, c0, new Vector2(u0, v0));
        Vertices[start + 1] = new VertexPositionColorTexture(p1, c0, new Vector2(u1, v0));
        Vertices[start + 2] = new VertexPositionColorTexture(p2, c1, new Vector2(u1, v1));
        Vertices[start + 3] = new VertexPositionColorTexture(p3, c1, new Vector2(u0, v1));
    }

    // Ensures room for one quad (splitting past the 512-quad budget); returns its first vertex
    // index, or -1 when the batch is inactive.
    private static int Reserve()
    {
        if (!_active)
            return -1;

        // When the batch is full, the 512 quads are drawn and the count goes back to zero, so this
        // quad starts again at vertex 0.
        if (_quadCount >= MaxQuads)
            Flush();
        return _quadCount++ * 4;
    }

    public static void End()
    {
        if (!_active)
            return;
        Flush();
        _active = false;
        _texture = null;
    }

    private static void Flush()
    {
        // With nothing to draw, or with no effect, device or texture, pending quads are discarded
        // rather than kept.
        if (_quadCount == 0 || _effect == null || _device == null || _texture == null)
        {
            _quadCount = 0;
            return;
        }

        var device = _device;
        // The device states are captured here and restored in finally. The rest of the scene gets
        // its blend, depth, rasterizer and sampler back even if the draw throws.
        var previousBlend = device.BlendState;
        var previousDepth = device.DepthStencilState;
        var previousRasterizer = device.RasterizerState;
        var previousSampler = device.SamplerStates[0];
        try
        {
            device.BlendState = _blend;
            // DepthRead tests against the world without writing depth.
            device.DepthStencilState = DepthStencilState.DepthRead;
            device.RasterizerState = RasterizerState.CullNone;
            // Clamp keeps edge texels from sampling the opposite side of the texture.
            device.SamplerStates[0] = SamplerState.LinearClamp;

            _effect.Texture = _texture;
            _effect.View = Camera.Instance.View;
            _effect.Projection = Camera.Instance.Projection;
            // A white diffuse color and full alpha leave the vertex colors as the only tint.
            _effect.DiffuseColor = Vector3.One;
            _effect.Alpha = 1f;
            foreach (var pass in _effect.CurrentTechnique.Passes)
            {
                pass.Apply();
                // Each quad adds four vertices and two triangles.
                device.DrawUserIndexedPrimitives(PrimitiveType.TriangleList, Vertices, 0, _quadCount * 4, Indices, 0, _quadCount * 2);
            }
        }
        finally
        {
            device.BlendState = previousBlend;
            device.DepthStencilState = previousDepth;
            device.RasterizerState = previousRasterizer;
            device.SamplerStates[0] = previousSampler;
            _quadCount = 0;
        }
    }

    /// <summary>Opaque color from a 0-1 light vector, scaled and clamped.</summary>
    public static Color Light(Vector3 light, float scale = 1f)
        => new(MathHelper.Clamp(light.X * scale, 0, 1), MathHelper.Clamp(light.Y * scale, 0, 1), MathHelper.Clamp(light.Z * scale, 0, 1), 1f);
}
