using Client.Main.Content;
using Client.Main.Controllers;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Client.Main.Objects.Effects.Joints;

/// <summary>
/// A weapon swing trail: edge pairs (blade tip and base) added while the weapon moves, fading
/// out over a few frames, drawn as a ribbon of quads with the blur texture of its thickness.
/// </summary>
internal sealed class SourceBlur
{
    private const int Capacity = 120;
    private const int Life = 12;

    private static readonly string[] TexturePaths = { "Effect/blur01.jpg", "Effect/blur02.jpg", "Effect/motion_blur.jpg" };

    private readonly List<Part> _parts = new(Capacity);

    public bool Live => _parts.Count > 0;

    public static void PreloadAsync()
    {
        foreach (var path in TexturePaths)
            _ = TextureLoader.Instance.Prepare(path);
    }

    /// <summary>Adds an edge; <paramref name="joinPrevious"/> false starts a new ribbon at it.</summary>
    public void Create(Vector3 first, Vector3 second, Vector3 color, int thickness, bool joinPrevious)
    {
        if (_parts.Count == Capacity)
            _parts.RemoveAt(0);
        _parts.Add(new Part(first, second, color, thickness, joinPrevious, Life));
    }

    /// <summary>Ages the edges; an edge past its life is dropped.</summary>
    public void Move()
    {
        for (int i = _parts.Count - 1; i >= 0; i--)
        {
            var part = _parts[i];
            part.Life--;
            if (part.Life <= 0)
                _parts.RemoveAt(i);
            else
                _parts[i] = part;
        }
    }

    public void Clear() => _parts.Clear();

    /// <summary>Draws the ribbons between consecutive joined edges, fading with age.</summary>
    public void Render(SourceQuadBatch batch, int kind)
    {
        if (_parts.Count < 2)
            return;

        // Kind 0 picks the texture by the newest edge's thickness; other kinds name a texture.
        int index = Math.Clamp(kind != 0 ? kind : _parts[^1].Thickness, 0, TexturePaths.Length - 1);
        var texture = TextureLoader.Instance.GetTexture2D(TexturePaths[index]) ?? GraphicsManager.Instance.Pixel;
        if (!batch.Begin(texture, Graphics.Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
            return;

        for (int i = 1; i < _parts.Count; i++)
        {
            var a = _parts[i - 1];
            var b = _parts[i];
            if (!b.JoinPrevious)
                continue;
            float va = (float)a.Life / Life, vb = (float)b.Life / Life;
            batch.AddQuad(
                a.First, new Vector2(va, 0f),
                a.Second, new Vector2(va, 1f),
                b.Second, new Vector2(vb, 1f),
                b.First, new Vector2(vb, 0f),
                SourceQuadBatch.ToColor(a.Color * va),
                SourceQuadBatch.ToColor(b.Color * vb));
        }

        batch.End();
    }

    private record struct Part(Vector3 First, Vector3 Second, Vector3 Color, int Thickness, bool JoinPrevious, int Life);
}
