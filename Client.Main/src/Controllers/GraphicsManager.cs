using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace Client.Main.Controllers
{
    /// <summary>
    /// The graphics objects the whole client shares: the device, the UI sprite batch, a white
    /// pixel and the UI font.
    /// </summary>
    public class GraphicsManager : IDisposable
    {
        /// <summary>The point size the SpriteFont is built at (Content/Fonts/Default.spritefont).</summary>
        private const float FontBaseSize = 14f;

        public static GraphicsManager Instance { get; } = new();

        public GraphicsDevice GraphicsDevice { get; private set; }
        public SpriteBatch Sprite { get; private set; }
        public Texture2D Pixel { get; private set; }
        public SpriteFont Font { get; private set; }

        /// <summary>The 3-D effect models are drawn with (texture, vertex colour, alpha test).</summary>
        public AlphaTestEffect AlphaTestEffect3D { get; private set; }

        /// <summary>The 3-D effect terrain, sprites and quads are drawn with.</summary>
        public BasicEffect BasicEffect3D { get; private set; }

        // The compiled shaders below cannot be built on this machine (the shader compiler needs
        // Wine) and none ships: they stay null, and their callers skip them.
        public Effect SceneBloomEffect => null;
        public Effect SceneWaterEffect => null;
        public Effect DynamicLightingEffect => null;

        private readonly List<(string effect, string error)> _effectLoadErrors = new();

        /// <summary>The effects that could not be loaded, with the reason.</summary>
        public IReadOnlyList<(string effect, string error)> EffectLoadErrors => _effectLoadErrors;

        /// <summary>
        /// The render scale in use (<see cref="Constants.RENDER_SCALE"/>, 0.25–2): the world is drawn at
        /// that share of the back buffer's size (<see cref="GetWorldTarget"/>) and stretched over it.
        /// </summary>
        public float RenderScale { get; private set; } = 1f;

        private RenderTarget2D _worldTarget;

        /// <summary>Takes <see cref="Constants.RENDER_SCALE"/> over after it changed.</summary>
        public void UpdateRenderScale() => RenderScale = Math.Clamp(Constants.RENDER_SCALE, 0.25f, 2f);

        /// <summary>The target the world is drawn into at <see cref="RenderScale"/>; null at scale 1, where it draws straight to the back buffer.</summary>
        public RenderTarget2D GetWorldTarget()
        {
            if (MathF.Abs(RenderScale - 1f) < 0.001f)
                return null;
            var back = GraphicsDevice.PresentationParameters;
            int width = Math.Max(1, (int)(back.BackBufferWidth * RenderScale)), height = Math.Max(1, (int)(back.BackBufferHeight * RenderScale));
            if (_worldTarget == null || _worldTarget.Width != width || _worldTarget.Height != height)
            {
                _worldTarget?.Dispose();
                _worldTarget = new RenderTarget2D(GraphicsDevice, width, height, false, SurfaceFormat.Color, DepthFormat.Depth24);
            }

            return _worldTarget;
        }

        public void Init(GraphicsDevice graphicsDevice, ContentManager content)
        {
            GraphicsDevice = graphicsDevice;
            Sprite = new SpriteBatch(graphicsDevice);
            Pixel = new Texture2D(graphicsDevice, 1, 1);
            Pixel.SetData(new[] { Color.White });
            AlphaTestEffect3D = new AlphaTestEffect(graphicsDevice) { VertexColorEnabled = true, ReferenceAlpha = 2 };
            BasicEffect3D = new BasicEffect(graphicsDevice) { TextureEnabled = true, VertexColorEnabled = true };
            _effectLoadErrors.Clear();
            foreach (var name in new[] { nameof(SceneBloomEffect), nameof(SceneWaterEffect), nameof(DynamicLightingEffect) })
                _effectLoadErrors.Add((name, "no compiled shader ships with the program"));
            UpdateRenderScale();

            try
            {
                Font = content.Load<SpriteFont>("Fonts/Default");
            }
            catch (ContentLoadException)
            {
                // Without the built font, text is skipped by every caller.
                Font = null;
            }
        }

        /// <summary>The UI font and the scale that draws it at <paramref name="size"/> points; null without a font.</summary>
        public static SpriteFont GetUiFont(float size, out float scale)
        {
            scale = size / FontBaseSize;
            return Instance.Font;
        }

        public void Dispose()
        {
            Sprite?.Dispose();
            _worldTarget?.Dispose();
            AlphaTestEffect3D?.Dispose();
            BasicEffect3D?.Dispose();
            Pixel?.Dispose();
        }
    }
}
