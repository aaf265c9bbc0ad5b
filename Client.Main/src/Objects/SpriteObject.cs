/*
 * Draws a textured square centred on the object's world position and turned to face the camera.
 * The texture is fetched once in LoadContent. Each Draw then rebuilds the square's six vertices
 * from the camera's current axes and renders them with the shared 3D BasicEffect.
 */
using Client.Main.Content;
using Client.Main.Controllers;
using Client.Main.Graphics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Client.Main.Objects
{
    /// <summary>A camera-facing textured quad at the object's position (flares, glows).</summary>
    public class SpriteObject : WorldObject
    {
        /// <summary>
        /// Holds null until LoadContent finishes. DrawSprite then draws with the one-pixel fallback
        /// texture.
        /// </summary>
        private Texture2D _texture;
        /// <summary>
        /// Reused every frame, so drawing allocates no vertex array. It holds two triangles as six
        /// vertices.
        /// </summary>
        private readonly VertexPositionColorTexture[] _quad = new VertexPositionColorTexture[6];

        /// <summary>
        /// Subclasses override this to name the texture LoadContent asks the loader for.
        /// </summary>
        public virtual string TexturePath => null;

        /// <summary>The quad's width and height in world units, before scaling.</summary>
        public float SpriteSize { get; set; } = 100f;

        public override async Task LoadContent()
        {
            _texture = await TextureLoader.Instance.PrepareAndGetTexture(TexturePath);
            await base.LoadContent();
        }

        public override void Draw(GameTime gameTime)
        {
            if (Visible)
                DrawSprite();
            base.Draw(gameTime);
        }

        private void DrawSprite()
        {
            var device = GraphicsDevice;
            var effect = GraphicsManager.Instance.BasicEffect3D;
            if (device == null || effect == null)
                return;

            var camera = Camera.Instance;
            var center = WorldPosition.Translation;
            // Half the scaled edge length. For example, SpriteSize 100 at TotalScale 2 gives half
            // = 100, so the quad spans 200 units.
            float half = SpriteSize * TotalScale / 2f;
            var right = camera.Right * half;
            // The cross product of the camera's right axis and its view direction is perpendicular
            // to both, so the quad lies in the screen's plane.
            var up = Vector3.Normalize(Vector3.Cross(camera.Right, camera.Target - camera.Position)) * half;
            var color = new Color(Light) * TotalAlpha;
            var a = new VertexPositionColorTexture(center - right + up, color, new Vector2(0, 0));
            var b = new VertexPositionColorTexture(center + right + up, color, new Vector2(1, 0));
            var c = new VertexPositionColorTexture(center + right - up, color, new Vector2(1, 1));
            var d = new VertexPositionColorTexture(center - right - up, color, new Vector2(0, 1));
            // The two triangles are a-b-c and a-c-d, sharing the diagonal a-c.
            _quad[0] = a; _quad[1] = b; _quad[2] = c; _quad[3] = a; _quad[4] = c; _quad[5] = d;

            device.BlendState = BlendState;
            device.DepthStencilState = DepthState;
            // Culling is off, so the quad is drawn whichever way its triangles wind.
            device.RasterizerState = RasterizerState.CullNone;
            effect.World = Matrix.Identity;
            effect.View = camera.View;
            effect.Projection = camera.Projection;
            effect.VertexColorEnabled = true;
            effect.TextureEnabled = true;
            // The white pixel stands in while no texture has been loaded.
            effect.Texture = _texture ?? GraphicsManager.Instance.Pixel;
            effect.LightingEnabled = false;
            // The fade is already carried in the vertex colour through TotalAlpha, so the effect's
            // own alpha stays at full.
            effect.Alpha = 1f;
            foreach (var pass in effect.CurrentTechnique.Passes)
            {
                pass.Apply();
                device.DrawUserPrimitives(PrimitiveType.TriangleList, _quad, 0, 2);
            }
        }
    }
}
