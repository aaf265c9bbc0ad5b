using Client.Data.ATT;
using Client.Main.Content;
using Client.Main.Controllers;
using Client.Main.Graphics;
using Client.Main.Objects;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Client.Main.Controls
{
    /// <summary>
    /// A world's ground: 256×256 tiles of 100 units with heights, attributes (walkable, safe zone,
    /// water…), a light map and the dynamic lights effects add. The game's map files are encrypted
    /// and not read here, so a world starts flat, lit and walkable; the world marks what its own
    /// layout needs.
    /// </summary>
    public class TerrainControl
    {
        public const int Size = 256;
        public const float TerrainScale = 100f;
        private const int GridStep = 4;

        private static readonly Vector3 AmbientLight = new(0.85f, 0.85f, 0.8f);

        /// <summary>The colour of ground whose texture is missing: dark, so glows and effects show on it.</summary>
        private static readonly Vector3 BlankGround = new(0.22f, 0.26f, 0.2f);

        private readonly float[] _heights = new float[Size * Size];
        private readonly TWFlags[] _flags = new TWFlags[Size * Size];
        private readonly byte[] _baseTextures = new byte[Size * Size];
        private readonly List<DynamicLight> _dynamicLights = new();
        private VertexPositionColorTexture[] _ground;
        private Texture2D _groundTexture;

        public TerrainControl(short worldIndex) => WorldIndex = worldIndex;

        public short WorldIndex { get; }

        /// <summary>The last draw's draw calls (the ground grid: one per effect pass).</summary>
        public FrameMetricsSnapshot FrameMetrics { get; private set; }

        /// <summary>
        /// The ground draws with one texture (<c>TileGrass01</c>, base texture 0) and the renderer has
        /// no grass layer of its own: a grass tile is a walkable tile of base texture 0.
        /// </summary>
        public bool IsGrassTile(int x, int y) => GetBaseTextureIndexAt(x, y) == 0 && IsWalkable(x, y);

        /// <summary>The grass tile nearest to <paramref name="around"/> within <paramref name="radius"/> world units.</summary>
        public bool TryFindGrassTile(Vector3 around, int radius, out Vector2 tile)
        {
            tile = default;
            int cx = (int)(around.X / TerrainScale), cy = (int)(around.Y / TerrainScale);
            int reach = (int)(radius / TerrainScale);
            for (int ring = 0; ring <= reach; ring++)
            {
                for (int y = cy - ring; y <= cy + ring; y++)
                {
                    for (int x = cx - ring; x <= cx + ring; x++)
                    {
                        if (Math.Max(Math.Abs(x - cx), Math.Abs(y - cy)) == ring && IsGrassTile(x, y))
                        {
                            tile = new Vector2(x, y);
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>The grass switch, the ground texture and how many grass tiles the drawn grid covers.</summary>
        public string DescribeGrassForDiagnostics()
        {
            var center = Camera.Instance.Target;
            int cx = (int)(center.X / TerrainScale), cy = (int)(center.Y / TerrainScale), grass = 0, tiles = 0;
            for (int y = cy - 48; y < cy + 48; y++)
            {
                for (int x = cx - 48; x < cx + 48; x++)
                {
                    if (!Inside(x, y))
                        continue;
                    tiles++;
                    if (IsGrassTile(x, y))
                        grass++;
                }
            }

            return $"DRAW_GRASS={Constants.DRAW_GRASS} groundTexture={(_groundTexture != null ? "TileGrass01" : "missing")} grassTiles={grass}/{tiles} grassLayer=none";
        }

        public Task Load() => LoadGroundTexture();

        private async Task LoadGroundTexture()
            => _groundTexture = await TextureLoader.Instance.PrepareAndGetTexture($"World{WorldIndex + 1}/TileGrass01.jpg");

        private static bool Inside(int x, int y) => x >= 0 && y >= 0 && x < Size && y < Size;

        /// <summary>The tile's attributes; outside the map every tile is blocked.</summary>
        public TWFlags RequestTerrainFlag(int x, int y) => Inside(x, y) ? _flags[y * Size + x] : TWFlags.NoMove;

        public void SetTerrainFlag(int x, int y, TWFlags flags)
        {
            if (Inside(x, y))
                _flags[y * Size + x] = flags;
        }

        /// <summary>Whether a walker may stand on the tile.</summary>
        public bool IsWalkable(int x, int y)
            => (RequestTerrainFlag(x, y) & (TWFlags.NoMove | TWFlags.NoWalk | TWFlags.NoGround)) == 0;

        public byte GetBaseTextureIndexAt(int x, int y) => Inside(x, y) ? _baseTextures[y * Size + x] : (byte)0;

        public void SetBaseTextureIndex(int x, int y, byte index)
        {
            if (Inside(x, y))
                _baseTextures[y * Size + x] = index;
        }

        /// <summary>The ground height under a world position, interpolated between the tile corners.</summary>
        public float RequestTerrainHeight(float x, float y)
        {
            float fx = x / TerrainScale, fy = y / TerrainScale;
            int x0 = (int)MathF.Floor(fx), y0 = (int)MathF.Floor(fy);
            if (!Inside(x0, y0) || !Inside(x0 + 1, y0 + 1))
                return 0f;

            float tx = fx - x0, ty = fy - y0;
            float top = MathHelper.Lerp(_heights[y0 * Size + x0], _heights[y0 * Size + x0 + 1], tx);
            float bottom = MathHelper.Lerp(_heights[(y0 + 1) * Size + x0], _heights[(y0 + 1) * Size + x0 + 1], tx);
            return MathHelper.Lerp(top, bottom, ty);
        }

        /// <summary>The light at a world position: the ambient light plus every dynamic light in reach.</summary>
        public Vector3 EvaluateTerrainLight(float x, float y)
        {
            var light = AmbientLight;
            lock (_dynamicLights)
            {
                foreach (var dynamic in _dynamicLights)
                {
                    float distance = Vector2.Distance(new Vector2(x, y), new Vector2(dynamic.Position.X, dynamic.Position.Y));
                    if (distance < dynamic.Radius && dynamic.Radius > 0)
                        light += dynamic.Color * dynamic.Intensity * (1f - distance / dynamic.Radius);
                }
            }

            return Vector3.Clamp(light, Vector3.Zero, Vector3.One);
        }

        public void AddDynamicLight(DynamicLight light)
        {
            lock (_dynamicLights)
                _dynamicLights.Add(light);
        }

        public void RemoveDynamicLight(DynamicLight light)
        {
            lock (_dynamicLights)
                _dynamicLights.Remove(light);
        }

        /// <summary>Draws the ground as a grid of cells around the camera's target, lit per vertex.</summary>
        public void Draw()
        {
            var device = GraphicsManager.Instance.GraphicsDevice;
            var effect = GraphicsManager.Instance.BasicEffect3D;
            if (device == null || effect == null)
                return;

            const int cells = 24;
            _ground ??= new VertexPositionColorTexture[cells * cells * 6];
            var center = Camera.Instance.Target;
            int startX = Math.Clamp((int)(center.X / TerrainScale) - cells * GridStep / 2, 0, Size - cells * GridStep);
            int startY = Math.Clamp((int)(center.Y / TerrainScale) - cells * GridStep / 2, 0, Size - cells * GridStep);

            int v = 0;
            for (int cy = 0; cy < cells; cy++)
            {
                for (int cx = 0; cx < cells; cx++)
                {
                    int x0 = startX + cx * GridStep, y0 = startY + cy * GridStep;
                    var a = Corner(x0, y0);
                    var b = Corner(x0 + GridStep, y0);
                    var c = Corner(x0 + GridStep, y0 + GridStep);
                    var d = Corner(x0, y0 + GridStep);
                    _ground[v++] = a; _ground[v++] = b; _ground[v++] = c;
                    _ground[v++] = a; _ground[v++] = c; _ground[v++] = d;
                }
            }

            device.BlendState = BlendState.Opaque;
            device.DepthStencilState = DepthStencilState.Default;
            device.RasterizerState = RasterizerState.CullNone;
            device.SamplerStates[0] = SamplerState.LinearWrap;
            effect.World = Matrix.Identity;
            effect.View = Camera.Instance.View;
            effect.Projection = Camera.Instance.Projection;
            effect.VertexColorEnabled = true;
            effect.TextureEnabled = true;
            effect.Texture = _groundTexture ?? GraphicsManager.Instance.Pixel;
            effect.LightingEnabled = false;
            effect.Alpha = 1f;
            int drawCalls = 0;
            foreach (var pass in effect.CurrentTechnique.Passes)
            {
                pass.Apply();
                device.DrawUserPrimitives(PrimitiveType.TriangleList, _ground, 0, v / 3);
                Diagnostics.DrawPathCounter.Add(Diagnostics.DrawPathCounter.Terrain);
                drawCalls++;
            }

            FrameMetrics = new FrameMetricsSnapshot(drawCalls, 0, 0, 0);
        }

        private VertexPositionColorTexture Corner(int x, int y)
        {
            float wx = x * TerrainScale, wy = y * TerrainScale;
            var light = EvaluateTerrainLight(wx, wy);
            if (_groundTexture == null)
                light *= BlankGround;
            return new VertexPositionColorTexture(new Vector3(wx, wy, RequestTerrainHeight(wx, wy)), new Color(light),
                new Vector2(x / 4f, y / 4f));
        }
    }
}
