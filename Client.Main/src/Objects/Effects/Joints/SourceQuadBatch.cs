/*
 * Collects textured quads into a fixed CPU-side vertex array and draws them with one BasicEffect
 * as indexed triangle lists, for sprites, camera-facing billboards, ground quads,
 * terrain-following decals, two-face trails and jittered bolts. Initialize must run once with a
 * device. After that, each batch is Begin (or BeginFlatColor), any number of Add calls, then End.
 * Every Add helper goes through AddQuad, which writes four vertices and flushes early when the
 * array is full. Flush applies the batch's blend, depth and sampler states plus CullNone, draws,
 * then restores the device's previous states.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Client.Main.Controls;
using Client.Main.Graphics;

namespace Client.Main.Objects.Effects.Joints;

/// <summary>
/// Fixed-quad double-sided batch for cosmetic Joints effects. The vertex/index
/// arrays are allocated once at the per-instance budget. No DynamicVertexBuffer
/// or delegate allocation is performed per draw.
/// </summary>
internal sealed class SourceQuadBatch : IDisposable
{
    /// <summary>
    /// Bit flags choosing which pair of trail edge points gets a quad; Both equals One|Two, so both
    /// faces are emitted.
    /// </summary>
    [Flags]
    public enum TrailFaces
    {
        One = 1,
        Two = 2,
        Both = 3,
    }

    /// <summary>
    /// Selects how AddTrail colors segments: one color for all, or the light scaled by segment
    /// index as worked in AddTrail.
    /// </summary>
    public enum TrailShade
    {
        Flat,
        FlareForce,
        JointForce,
    }

    /// <summary>
    /// Adds source color weighted by source alpha onto the target and keeps destination alpha; used
    /// when light is positive in DrawSpriteTexEnvAddLight.
    /// </summary>
    private static readonly BlendState AlphaAdd = new()
    {
        ColorSourceBlend = Blend.SourceAlpha,
        ColorDestinationBlend = Blend.One,
        AlphaSourceBlend = Blend.Zero,
        AlphaDestinationBlend = Blend.One,
    };

    /// <summary>
    /// Result is destination minus source color times source alpha, which darkens the target;
    /// destination alpha is kept. Used when light is negative.
    /// </summary>
    private static readonly BlendState AlphaReverseSubtract = new()
    {
        ColorBlendFunction = BlendFunction.ReverseSubtract,
        ColorSourceBlend = Blend.SourceAlpha,
        ColorDestinationBlend = Blend.One,
        AlphaBlendFunction = BlendFunction.Add,
        AlphaSourceBlend = Blend.Zero,
        AlphaDestinationBlend = Blend.One,
    };

    /// <summary>
    /// Four vertices per quad, sized once in the constructor and reused by every flush.
    /// </summary>
    private readonly VertexPositionColorTexture[] _vertices;
    /// <summary>
    /// Index list for _maxQuads quads; Flush draws two triangles per quad from it.
    /// </summary>
    private readonly short[] _indices;
    private readonly int _maxQuads;

    // BasicEffect is created in Initialize, not in the constructor.
    private BasicEffect? _effect;
    private GraphicsDevice? _device;
    private Texture2D? _texture;
    /// <summary>
    /// Quads written since the last flush, which is also the write position: quad n starts at
    /// vertex n*4.
    /// </summary>
    private int _quadCount;
    /// <summary>
    /// True between a successful Begin and End; the Add methods do nothing while it is false.
    /// </summary>
    private bool _begun;
    private BlendState _blend = Blendings.OneOneAdditive;
    private DepthStencilState _depth = DepthStencilState.DepthRead;
    private SamplerState _sampler = SamplerState.LinearClamp;
    /// <summary>
    /// When set, Flush replaces texel color with this value through fog; null means plain textured
    /// drawing.
    /// </summary>
    private Vector3? _flatColor;

    public SourceQuadBatch(int maxQuads)
    {
        // Clamped to at least one so the arrays are never empty: 0 or -3 both give one quad of
        // four vertices.
        _maxQuads = Math.Max(1, maxQuads);
        _vertices = new VertexPositionColorTexture[_maxQuads * 4];
        _indices = QuadIndexCache.Get(_maxQuads);
    }

    /// <summary>
    /// False until Initialize succeeds, and false again after Dispose; Begin fails while it is
    /// false.
    /// </summary>
    public bool IsReady => _effect != null;

    public void Initialize(GraphicsDevice device)
    {
        // Repeat calls and a null device are ignored, so the first device passed in is kept.
        if (_effect != null || device == null)
        {
            return;
        }

        _device = device;
        // Texture is multiplied by vertex color, unlit and unfogged; Flush turns fog on only for
        // flat-color batches.
        _effect = new BasicEffect(device)
        {
            TextureEnabled = true,
            VertexColorEnabled = true,
            LightingEnabled = false,
            FogEnabled = false,
            World = Matrix.Identity,
        };
    }

    public bool Begin(Texture2D texture, BlendState blend, DepthStencilState depth, SamplerState sampler = null)
    {
        // Returns false so callers skip their Add/End block; nothing from this call is drawn.
        if (_effect == null || texture == null || texture.IsDisposed)
        {
            return false;
        }

        _texture = texture;
        _blend = blend;
        _depth = depth;
        _sampler = sampler ?? SamplerState.LinearClamp;
        // Resets the count without flushing, so quads left over from an earlier Begin that had no
        // End are discarded.
        _quadCount = 0;
        _begun = true;
        _flatColor = null;
        return true;
    }

    public bool BeginFlatColor(Texture2D texture, BlendState blend, DepthStencilState depth, SamplerState sampler, Vector3 flatColor)
    {
        // Begin clears _flatColor, so the flat color is set only after Begin succeeds.
        if (!Begin(texture, blend, depth, sampler))
        {
            return false;
        }

        _flatColor = flatColor;
        return true;
    }

    /// <summary>
    /// Draws the sprite twice: first an ordinary alpha-blended white pass, then a flat-color light
    /// pass added or subtracted on top by DrawSpriteTexEnvAddLight.
    /// </summary>
    public void DrawSpriteTexEnvAdd(Texture2D texture, Vector3 center, float scale, float light, float rotationDegrees)
    {
        if (Begin(texture, Blendings.Alpha, DepthStencilState.DepthRead, SamplerState.LinearClamp)) // Alpha
        {
            AddSprite(center, scale, Vector3.One, rotationDegrees);
            End();
        }

        DrawSpriteTexEnvAddLight(texture, center, scale, light, rotationDegrees);
    }

    public void DrawSpriteTexEnvAddLight(Texture2D texture, Vector3 center, float scale, float light, float rotationDegrees)
    {
        // Zero light would add or subtract nothing, so the second pass is skipped.
        if (light == 0f)
        {
            return;
        }

        // Sign picks the blend and magnitude picks the gray level, capped at 1. Light 0.4 adds
        // gray 0.4 weighted by texture alpha; light -2.5 subtracts full white, darkening the area
        // under the sprite.
        var blend = light > 0f ? AlphaAdd : AlphaReverseSubtract;
        if (BeginFlatColor(texture, blend, DepthStencilState.DepthRead, SamplerState.LinearClamp, new Vector3(MathF.Min(1f, MathF.Abs(light)))))
        {
            AddSprite(center, scale, Vector3.One, rotationDegrees);
            End();
        }
    }

    public void End()
    {
        // Flush also runs when nothing was added; in that case it only resets the count.
        Flush();
        _begun = false;
        _texture = null;
    }

    public void AddQuad(
        Vector3 p0, Vector2 uv0,
        Vector3 p1, Vector2 uv1,
        Vector3 p2, Vector2 uv2,
        Vector3 p3, Vector2 uv3,
        Color color)
    {
        // Same color on all four corners.
        AddQuad(p0, uv0, p1, uv1, p2, uv2, p3, uv3, color, color);
    }

    /// <summary>
    /// Adds one double-sided quad. Points are corners 0..3 in edge order.
    /// Consecutive quads share vertices 2/3, matching trail quad windows.
    /// </summary>
    public void AddQuad(
        Vector3 p0, Vector2 uv0,
        Vector3 p1, Vector2 uv1,
        Vector3 p2, Vector2 uv2,
        Vector3 p3, Vector2 uv3,
        Color color01,
        Color color23)
    {
        // Quads added outside Begin/End are dropped.
        if (!_begun)
        {
            return;
        }

        // When the array is full, pending quads are drawn now with the same texture and states,
        // and writing restarts at quad 0. A batch is limited only per draw call, not in total.
        if (_quadCount >= _maxQuads)
        {
            Flush();
        }

        var vertexIndex = _quadCount * 4;
        // Corners 0 and 1 take color01 and corners 2 and 3 take color23, giving a gradient along
        // the quad.
        _vertices[vertexIndex] = new VertexPositionColorTexture(p0, color01, uv0);
        _vertices[vertexIndex + 1] = new VertexPositionColorTexture(p1, color01, uv1);
        _vertices[vertexIndex + 2] = new VertexPositionColorTexture(p2, color23, uv2);
        _vertices[vertexIndex + 3] = new VertexPositionColorTexture(p3, color23, uv3);
        _quadCount++;
    }

    public void AddSprite(Vector3 center, float scale, Vector3 light, float rotationDegrees = 0f)
    {
        if (!_begun || _texture == null || scale <= 0f)
        {
            return;
        }

        // Size follows the texture's pixel size: a 64x32 texture at scale 0.5 gives half extents
        // of 16 by 8 world units.
        var halfWidth = _texture.Width * scale * 0.5f;
        var halfHeight = _texture.Height * scale * 0.5f;
        AddBillboard(center, halfWidth, halfHeight, MathHelper.ToRadians(rotationDegrees), ToColor(light));
    }

    public void AddBillboard(Vector3 center, float halfWidth, float halfHeight, float rotationRadians, Color color)
    {
        // Camera Right and Up span the view plane, so the quad faces the viewer.
        var right = Camera.Instance.Right;
        var up = Camera.Instance.Up;
        // Rotating both axes by the same angle spins the quad in the screen plane about its
        // center; at angle 0 the trigonometry is skipped.
        if (rotationRadians != 0f)
        {
            var cos = MathF.Cos(rotationRadians);
            var sin = MathF.Sin(rotationRadians);
            var r = right * cos + up * sin;
            up = up * cos - right * sin;
            right = r;
        }

        right *= halfWidth;
        up *= halfHeight;
        // Corners run bottom-left, bottom-right, top-right, top-left; V is 1 at the bottom, so the
        // texture appears upright.
        AddQuad(
            center - right - up, new Vector2(0f, 1f),
            center + right - up, new Vector2(1f, 1f),
            center + right + up, new Vector2(1f, 0f),
            center - right + up, new Vector2(0f, 0f),
            color);
    }

    /// <summary>
    /// Unlike AddSprite, size is given in world units, and the UV rectangle (u, v, uWidth, vHeight)
    /// selects a sub-image with v at the quad's top edge.
    /// </summary>
    public void AddSpriteRegion(
        Vector3 center,
        float width,
        float height,
        Vector3 light,
        float rotationDegrees,
        float u,
        float v,
        float uWidth,
        float vHeight)
    {
        if (!_begun || width <= 0f || height <= 0f)
        {
            return;
        }

        var right = Camera.Instance.Right;
        var up = Camera.Instance.Up;
        if (rotationDegrees != 0f)
        {
            var radians = MathHelper.ToRadians(rotationDegrees);
            var cos = MathF.Cos(radians);
            var sin = MathF.Sin(radians);
            var r = right * cos + up * sin;
            up = up * cos - right * sin;
            right = r;
        }

        right *= width * 0.5f;
        up *= height * 0.5f;
        var color = ToColor(light);
        AddQuad(
            center - right - up, new Vector2(u, v + vHeight),
            center + right - up, new Vector2(u + uWidth, v + vHeight),
            center + right + up, new Vector2(u + uWidth, v),
            center - right + up, new Vector2(u, v),
            color);
    }

    public Texture2D? CurrentTexture => _texture;

    /// <summary>
    /// Lies flat in the XY plane at center.Z, rotated about Z, with halfSize from the center to
    /// each edge. There is no _begun check here because AddQuad performs it.
    /// </summary>
    public void AddGroundQuad(Vector3 center, float halfSize, float rotationRadians, Color color)
    {
        var xAxis = new Vector3(MathF.Cos(rotationRadians) * halfSize, MathF.Sin(rotationRadians) * halfSize, 0f);
        var yAxis = new Vector3(-MathF.Sin(rotationRadians) * halfSize, MathF.Cos(rotationRadians) * halfSize, 0f);
        AddQuad(
            center - xAxis - yAxis, new Vector2(0f, 0f),
            center + xAxis - yAxis, new Vector2(1f, 0f),
            center + xAxis + yAxis, new Vector2(1f, 1f),
            center - xAxis + yAxis, new Vector2(0f, 1f),
            color);
    }

    /// <summary>
    /// Drapes a texture over the terrain grid. Each 100-unit cell near the decal becomes one quad
    /// whose corners sit at terrain height plus height, and UVs place the image so it can cover
    /// cells only partly.
    /// </summary>
    public void AddTerrainDecal(
        TerrainControl terrain,
        float xf,
        float yf,
        float sizeX,
        float sizeY,
        Vector3 light,
        float rotationDegrees = 0f,
        float alpha = 1f,
        float height = 5f)
    {
        if (!_begun || terrain == null || sizeX <= 0f || sizeY <= 0f)
        {
            return;
        }

        // Position arrives in world units; dividing by 100 gives tile coordinates, and sizeX/sizeY
        // are measured in tiles.
        var worldXf = xf / 100f;
        var worldYf = yf / 100f;
        var tileX = (int)worldXf;
        var tileY = (int)worldYf;
        var terrainSize = Math.Max(sizeX, sizeY);
        // Origin is the current tile's corner measured from the decal's lower corner, in tiles.
        // Example: xf 1250 and size 2 give worldXf 12.5, tileX 12, originX 0.5 and textureSize
        // 0.5. Cell 12 then spans U 0.25 to 0.75, and x 1250 maps to U 0.5.
        var originX = tileX - worldXf + 0.5f * terrainSize;
        var originY = tileY - worldYf + 0.5f * terrainSize;
        var textureSize = 1f / terrainSize;
        // Cells up to this many tiles away on each side are visited; size 2 scans a 7x7 block
        // around the tile.
        var search = (int)terrainSize + 1;
        var aspect = sizeX / sizeY;
        var radians = MathHelper.ToRadians(rotationDegrees);
        var cos = MathF.Cos(radians);
        var sin = MathF.Sin(radians);
        var color = ToColor(light);
        // Otherwise alpha stays at full from ToColor.
        if (alpha != 1f)
        {
            color.A = (byte)(MathHelper.Clamp(alpha, 0f, 1f) * 255f);
        }

        for (var ry = -search; ry <= search; ry++)
        {
            var cellY = tileY + ry;
            // Only cells 0 to 254 on each axis are drawn; cells outside that range are skipped.
            if (cellY < 0 || cellY >= 255)
            {
                continue;
            }

            for (var rx = -search; rx <= search; rx++)
            {
                var cellX = tileX + rx;
                if (cellX < 0 || cellX >= 255)
                {
                    continue;
                }

                var uv0 = DecalUv((originX + rx) * textureSize, (originY + ry) * textureSize, cos, sin, aspect);
                var uv1 = DecalUv((originX + rx + 1f) * textureSize, (originY + ry) * textureSize, cos, sin, aspect);
                var uv2 = DecalUv((originX + rx + 1f) * textureSize, (originY + ry + 1f) * textureSize, cos, sin, aspect);
                var uv3 = DecalUv((originX + rx) * textureSize, (originY + ry + 1f) * textureSize, cos, sin, aspect);
                // A cell whose four UVs all lie beyond the same edge of the 0..1 range cannot show
                // the decal, so no quad is made for it.
                if ((uv0.X < 0f && uv1.X < 0f && uv2.X < 0f && uv3.X < 0f) ||
                    (uv0.X > 1f && uv1.X > 1f && uv2.X > 1f && uv3.X > 1f) ||
                    (uv0.Y < 0f && uv1.Y < 0f && uv2.Y < 0f && uv3.Y < 0f) ||
                    (uv0.Y > 1f && uv1.Y > 1f && uv2.Y > 1f && uv3.Y > 1f))
                {
                    continue;
                }

                // Cell corners are in world units, and height is sampled at each corner so the
                // quad follows the slope.
                var left = cellX * 100f;
                var top = cellY * 100f;
                var right = left + 100f;
                var bottom = top + 100f;
                AddQuad(
                    new Vector3(left, top, terrain.RequestTerrainHeight(left, top) + height), uv0,
                    new Vector3(right, top, terrain.RequestTerrainHeight(right, top) + height), uv1,
                    new Vector3(right, bottom, terrain.RequestTerrainHeight(right, bottom) + height), uv2,
                    new Vector3(left, bottom, terrain.RequestTerrainHeight(left, bottom) + height), uv3,
                    color);
            }
        }
    }

    /// <summary>
    /// Rotates a UV point about the texture center (0.5, 0.5), then scales the rotated U by aspect.
    /// At 90 degrees (cos 0, sin 1), (0.75, 0.5) becomes (0.5, 0.75).
    /// </summary>
    private static Vector2 DecalUv(float u, float v, float cos, float sin, float aspect)
    {
        u -= 0.5f;
        v -= 0.5f;
        return new Vector2(
            (u * cos - v * sin) * aspect + 0.5f,
            (u * sin + v * cos) + 0.5f);
    }

    /// <summary>A white, two-sided, flat-lit trail whose texture spans <paramref name="segments"/> segments.</summary>
    public void AddTrail(SourceTrail trail, int segments)
        => AddTrail(trail, TrailFaces.Both, Vector3.One, TrailShade.Flat, segments);

    /// <summary>
    /// Emits one or two quads per segment between samples i and i+1, with U along the trail and V
    /// across it. reverseUV 1 flips V, 2 mirrors U, and 3 spreads U over MaxTails-1 samples
    /// regardless of the current segment count.
    /// </summary>
    public void AddTrail(
        SourceTrail trail,
        TrailFaces faces,
        Vector3 light,
        TrailShade shade,
        float uDenominator,
        float scroll = 0f,
        bool reverseV = false,
        float faceTwoUOffset = 0f,
        int reverseUV = 0)
    {
        if (reverseUV == 1)
        {
            reverseV = true;
        }

        var segments = trail.SegmentCount;
        if (!_begun || segments <= 0)
        {
            return;
        }

        // The floor keeps the division away from zero.
        var denominator = MathF.Max(uDenominator, 0.0001f);
        var v0 = reverseV ? 1f : 0f;
        var v1 = reverseV ? 0f : 1f;
        var baseColor = ToColor(light);

        for (var i = 0; i < segments; i++)
        {
            float u0;
            float u1;
            if (reverseUV == 3)
            {
                u0 = 1f - (float)i / (float)(trail.MaxTails - 1);
                u1 = 1f - (float)(i + 1) / (float)(trail.MaxTails - 1);
            }
            else
            {
                // U falls from the first sample to the last. With 4 segments and denominator 4,
                // segment 0 spans 1 to 0.75 and segment 3 spans 0.25 to 0; scroll shifts every U
                // value.
                u0 = (segments - i) / denominator - scroll;
                u1 = (segments - (i + 1)) / denominator - scroll;
            }
            if (reverseUV == 2)
            {
                u0 = 1f - u0;
                u1 = 1f - u1;
            }
            var color = baseColor;
            // FlareForce dims toward the end of the current segments, while JointForce scales
            // against MaxTails. With MaxTails 10 and light 1, JointForce gives segment 0 a factor
            // of 2.0, clamped to 1, and segment 7 a factor of 0.6.
            if (shade == TrailShade.FlareForce)
            {
                color = ToColor(light * ((segments - 1 - i) / (float)trail.MaxTails * 2f));
            }
            else if (shade == TrailShade.JointForce)
            {
                color = ToColor(light * ((trail.MaxTails - i) / (float)trail.MaxTails * 2f));
            }

            // Face One joins edge points 2 and 3 of each sample and face Two joins points 0 and 1;
            // face Two can shift its U by faceTwoUOffset.
            if ((faces & TrailFaces.One) != 0)
            {
                AddQuad(
                    trail.Get(i, 2), new Vector2(u0, v1),
                    trail.Get(i, 3), new Vector2(u0, v0),
                    trail.Get(i + 1, 3), new Vector2(u1, v0),
                    trail.Get(i + 1, 2), new Vector2(u1, v1),
                    color);
            }

            if ((faces & TrailFaces.Two) != 0)
            {
                var o0 = u0 + faceTwoUOffset;
                var o1 = u1 + faceTwoUOffset;
                AddQuad(
                    trail.Get(i, 0), new Vector2(o0, v0),
                    trail.Get(i, 1), new Vector2(o0, v1),
                    trail.Get(i + 1, 1), new Vector2(o1, v1),
                    trail.Get(i + 1, 0), new Vector2(o1, v0),
                    color);
            }
        }
    }

    /// <summary>
    /// Builds a jagged ribbon from start to end. Interior points are pushed off the straight line
    /// by seeded noise, and each segment becomes a quad widened sideways to the view direction.
    /// </summary>
    public void AddBolt(
        Vector3 start,
        Vector3 end,
        int segments,
        float jitter,
        float width,
        Color color,
        int seed)
    {
        if (!_begun || segments <= 0)
        {
            return;
        }

        var axis = end - start;
        var length = axis.Length();
        if (length < 0.001f)
        {
            return;
        }

        var view = Camera.Instance.Target - Camera.Instance.Position;
        var side = Vector3.Cross(axis, view);
        // When the bolt points along the view direction the cross product vanishes, so world X
        // supplies a fallback side axis.
        if (side.LengthSquared() < 0.0001f)
        {
            side = Vector3.Cross(axis, Vector3.UnitX);
        }

        side.Normalize();
        // Axis and side are perpendicular, so binormal is a unit vector giving the second jitter
        // direction.
        var binormal = Vector3.Cross(axis / length, side);

        unchecked
        {
            // The same seed gives the same state sequence, so a bolt keeps its shape across frames
            // while its seed stays unchanged.
            var state = (uint)(seed * unchecked((int)0x9E3779B1) + 1);
            var previous = start;
            var halfWidth = width * 0.5f;
            var previousU = 0f;
            for (var step = 1; step <= segments; step++)
            {
                var t = step / (float)segments;
                var point = Vector3.Lerp(start, end, t);
                // The last point is not jittered, so the bolt ends exactly at end; start is never
                // moved either.
                if (step < segments)
                {
                    // Side jitter is up to plus or minus jitter; binormal jitter is up to half
                    // that.
                    point += side * (NextSigned(ref state) * jitter);
                    point += binormal * (NextSigned(ref state) * jitter * 0.5f);
                }

                // The width direction is recomputed per segment so each piece faces the camera
                // where the bolt bends; a degenerate segment reuses the bolt's side axis.
                var sideOffset = Vector3.Cross(point - previous, view);
                if (sideOffset.LengthSquared() < 0.0001f)
                {
                    sideOffset = side;
                }
                else
                {
                    sideOffset.Normalize();
                }
                sideOffset *= halfWidth;

                var u0 = previousU;
                // U advances by 1/segments per quad, so the texture spans the whole bolt once.
                var u1 = previousU + 1f / segments;
                AddQuad(
                    previous - sideOffset, new Vector2(u0, 0f),
                    previous + sideOffset, new Vector2(u0, 1f),
                    point + sideOffset, new Vector2(u1, 1f),
                    point - sideOffset, new Vector2(u1, 0f),
                    color);

                previousU = u1;
                previous = point;
            }
        }
    }

    /// <summary>
    /// Clamps each channel to 0..1 and always returns full alpha; (1.8, 0.5, -0.2) gives opaque (1,
    /// 0.5, 0).
    /// </summary>
    public static Color ToColor(Vector3 light)
    {
        light = Vector3.Clamp(light, Vector3.Zero, Vector3.One);
        return new Color(light.X, light.Y, light.Z, 1f);
    }

    /// <summary>
    /// Takes the low 16 bits of the new state and maps 0..65535 onto -1..1: 0 gives -1 and 65535
    /// gives 1.
    /// </summary>
    private static float NextSigned(ref uint state)
    {
        // xorshift32; independent from gameplay/visual RNG streams.
        state ^= state << 13;
        state ^= state >> 17;
        state ^= state << 5;
        return unchecked((state & 0xFFFFu) / 32767.5f) - 1f;
    }

    private void Flush()
    {
        // With nothing to draw, or no usable effect, device or texture, the pending quads are
        // discarded.
        if (_quadCount <= 0 || _effect == null || _device == null || _texture == null || _texture.IsDisposed)
        {
            _quadCount = 0;
            return;
        }

        var device = _device;
        // Device states are saved so the finally block can restore them even if drawing throws.
        var oldBlend = device.BlendState;
        var oldDepth = device.DepthStencilState;
        var oldRasterizer = device.RasterizerState;
        var oldSampler = device.SamplerStates[0];
        try
        {
            device.BlendState = _blend;
            device.DepthStencilState = _depth;
            // With culling off, quads are visible from both sides whatever their winding.
            device.RasterizerState = RasterizerState.CullNone;
            device.SamplerStates[0] = _sampler;
            _effect.Texture = _texture;
            // Camera matrices are read at flush time, not at Begin.
            _effect.View = Camera.Instance.View;
            _effect.Projection = Camera.Instance.Projection;
            _effect.DiffuseColor = Vector3.One;
            _effect.Alpha = 1f;
            // The fog range lies behind the camera, so every visible pixel is fully fogged. Its
            // color becomes flatColor, while the texture's alpha still drives the blend.
            if (_flatColor is { } flatColor)
            {
                _effect.FogEnabled = true;
                _effect.FogColor = flatColor;
                _effect.FogStart = -2f;
                _effect.FogEnd = -1f;
            }
            else
            {
                _effect.FogEnabled = false;
            }

            _effect.CurrentTechnique.Passes[0].Apply();
            // Two triangles per quad, starting from vertex 0 of the array.
            device.DrawUserIndexedPrimitives(
                PrimitiveType.TriangleList,
                _vertices,
                0,
                _quadCount * 4,
                _indices,
                0,
                _quadCount * 2);
        }
        finally
        {
            device.BlendState = oldBlend;
            device.DepthStencilState = oldDepth;
            device.RasterizerState = oldRasterizer;
            device.SamplerStates[0] = oldSampler;
            _quadCount = 0;
            // Fog is switched back off so a later plain batch does not inherit it.
            if (_flatColor != null)
            {
                _effect.FogEnabled = false;
            }
        }
    }

    public void Dispose()
    {
        // Only the effect is disposed here; the device and texture references are just cleared.
        _effect?.Dispose();
        _effect = null;
        _device = null;
        _texture = null;
    }
}
