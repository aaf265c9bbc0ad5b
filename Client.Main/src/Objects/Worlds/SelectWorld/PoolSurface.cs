using Client.Main.Controllers;
using Client.Main.Controls;
using Client.Data.ATT;
using Client.Main.Graphics;
using Client.Main.Models;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Client.Main.Objects.Worlds.SelectWorld;

/// <summary>
/// The pool's water: every terrain water tile inside the given area, drawn with the scene water effect's
/// pool technique.
/// </summary>
/// <remarks>
/// <para>
/// The surface is gathered once, when the terrain is ready: every tile that is water and has ground, one
/// vertex per tile corner at that corner's own height, which is why the pool is not a plane.
/// </para>
/// <para>
/// Drawn additively with depth read and no write, over everything already in the scene; the fade at the
/// edges does the rest.
/// </para>
/// </remarks>
internal sealed class PoolSurface : WorldObject
{
    /// <summary>
    /// Base texture index that marks a water tile.
    /// </summary>
    private const byte WaterTexture = 5;

    private readonly Rectangle _tiles;
    private VertexPositionColorTexture[] _vertices;
    private float _time;

    // Lifts the surface a hair above the terrain.
    private const float Lift = 2f;

    public PoolSurface(Rectangle tiles)
    {
        _tiles = tiles;
        this.IsTransparent = true;
        this.AffectedByTransparency = false;
    }

    public override WorldObjectRenderPolicy RenderPolicy => base.RenderPolicy.With(keepSceneDraw: true, forceTransparent: true);

    // Sorted last, so everything under the water is already in the framebuffer.
    public override float Depth => float.MaxValue;

    public override void Update(GameTime gameTime)
    {
        base.Update(gameTime);
        // Built once, on the first update with a ready terrain. A pool with no water leaves an
        // empty array, not null, so it is never rebuilt.
        if (_vertices == null && World?.Terrain is { } terrain && World.Status == GameControlStatus.Ready)
        {
            this.Build(terrain);
        }
    }

    private void Build(TerrainControl terrain)
    {
        var vertices = new System.Collections.Generic.List<VertexPositionColorTexture>();
        var min = new Vector3(float.MaxValue);
        var max = new Vector3(float.MinValue);

        // A corner is shallow when any of the four tiles around it is not water, so the pool meets the
        // floor and the rim instead of stopping dead. Measured over tile corners and not centers, because
        // the floor between two tiles belongs to neither's center but is what they share.
        bool IsWater(int x, int y) =>
            x >= 0 && y >= 0 && x < 256 && y < 256 && terrain.GetBaseTextureIndexAt(x, y) == WaterTexture &&
            !terrain.RequestTerrainFlag(x, y).HasFlag(TWFlags.NoGround);

        float Corner(int x, int y)
        {
            // Counts the four tiles that share this corner. Off-map tiles count as dry.
            var wet = (IsWater(x - 1, y - 1) ? 1 : 0) + (IsWater(x, y - 1) ? 1 : 0) + (IsWater(x - 1, y) ? 1 : 0) + (IsWater(x, y) ? 1 : 0);
            var c = wet / 4f;
            // Squared, so a corner with 3 wet tiles gets 0.5625, with 2 gets 0.25, and with 1 gets
            // 0.0625.
            return c * c;
        }

        VertexPositionColorTexture V(int cx, int cy)
        {
            // One tile is 100 world units. Corner (12, 7) sits at (1200, 700).
            var px = cx * 100f;
            var py = cy * 100f;
            var position = new Vector3(px, py, terrain.RequestTerrainHeight(px, py) + Lift);
            min = Vector3.Min(min, position);
            max = Vector3.Max(max, position);
            // Alpha carries the depth fade. Texture coordinates are unused and left at zero.
            return new VertexPositionColorTexture(position, new Color(1f, 1f, 1f, Corner(cx, cy)), Vector2.Zero);
        }

        for (var y = _tiles.Top; y < _tiles.Bottom; y++)
        {
            for (var x = _tiles.Left; x < _tiles.Right; x++)
            {
                if (!IsWater(x, y))
                {
                    continue;
                }

                // Corners are not shared between tiles. Each water tile adds two triangles of its
                // own, six vertices.
                var c00 = V(x, y);
                var c10 = V(x + 1, y);
                var c11 = V(x + 1, y + 1);
                var c01 = V(x, y + 1);
                vertices.Add(c00);
                vertices.Add(c10);
                vertices.Add(c11);
                vertices.Add(c00);
                vertices.Add(c11);
                vertices.Add(c01);
            }
        }

        _vertices = vertices.ToArray();
        // With no water, Position and bounds keep their earlier values, and Draw skips the object.
        if (_vertices.Length == 0)
        {
            return;
        }

        this.Position = (min + max) * 0.5f;
        // The bounds are local to the new center and padded by 10 units on every side.
        this.BoundingBoxLocal = new BoundingBox(min - this.Position - new Vector3(10f), max - this.Position + new Vector3(10f));
    }

    public override void Draw(GameTime gameTime)
    {
        _time = (float)(gameTime.TotalGameTime.TotalSeconds % 3600.0);

        var effect = GraphicsManager.Instance.SceneWaterEffect;
        if (!this.Visible || effect == null || _vertices == null || _vertices.Length == 0)
        {
            return;
        }

        var gd = GraphicsManager.Instance.GraphicsDevice;
        var saveBlend = gd.BlendState;
        var saveDepth = gd.DepthStencilState;
        var saveRs = gd.RasterizerState;

        // Parameters the technique lacks are skipped by the null checks.
        effect.CurrentTechnique = effect.Techniques["Pool"];
        effect.Parameters["WorldViewProjection"]?.SetValue(Camera.Instance.ViewProjection);
        effect.Parameters["Time"]?.SetValue(_time);
        effect.Parameters["Intensity"]?.SetValue(0.75f);
        effect.Parameters["Tint"]?.SetValue(new Vector3(0.45f, 0.90f, 1.0f));
        effect.Parameters["FoamColor"]?.SetValue(new Vector3(0.90f, 1.0f, 1.0f));

        // Added over the scene, so water only ever brightens what is under it, and depth-tested without
        // writing depth.
        gd.BlendState = BlendState.Additive;
        gd.DepthStencilState = DepthStencilState.DepthRead;
        gd.RasterizerState = RasterizerState.CullNone;

        foreach (var pass in effect.CurrentTechnique.Passes)
        {
            pass.Apply();
            // Batches of 30000 vertices, 10000 triangles. Since 30000 and the total are multiples
            // of 3, no batch splits a triangle.
            for (var i = 0; i < _vertices.Length; i += 30000)
            {
                var n = Math.Min(30000, _vertices.Length - i);
                gd.DrawUserPrimitives(PrimitiveType.TriangleList, _vertices, i, n / 3);
            }
        }

        gd.BlendState = saveBlend;
        gd.DepthStencilState = saveDepth;
        gd.RasterizerState = saveRs;
    }
}
