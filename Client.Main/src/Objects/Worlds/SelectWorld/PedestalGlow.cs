/*
 * Draws an animated glow under a pedestal: a pulsing soft core, a slowly turning ray disc, an
 * upright beam and a ring turning the other way. LoadContent fetches the ring and ray textures.
 * Draw lazily creates one BasicEffect and saves the device's blend, depth, rasterizer and first
 * sampler states. It then draws each layer through DrawDisc or DrawBeam and restores those states.
 * Both helpers refill one shared six-vertex buffer, so each quad is drawn before the next one
 * overwrites it.
 */
using Client.Main.Content;
using Client.Main.Graphics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Client.Main.Objects.Worlds.SelectWorld;

internal sealed class PedestalGlow : WorldObject
{
    private Texture2D _ring;
    private Texture2D _rays;
    private BasicEffect _effect;
    private float _time;
    /// <summary>
    /// Two triangles (bl, br, tr and bl, tr, tl) per quad, reused by every layer so drawing
    /// allocates no vertices.
    /// </summary>
    private readonly VertexPositionColorTexture[] _quad = new VertexPositionColorTexture[6];

    public PedestalGlow(Vector3 center)
    {
        this.Position = center;
        this.IsTransparent = true;
        this.AffectedByTransparency = false;
        // Holds every layer: disc corners reach about 170 units out (radius 120 times the square
        // root of two), and the beam rises 750 units above its sunken foot.
        this.BoundingBoxLocal = new BoundingBox(new Vector3(-200f, -200f, -20f), new Vector3(200f, 200f, 800f));
    }

    public override WorldObjectRenderPolicy RenderPolicy => base.RenderPolicy.With(keepSceneDraw: true, forceTransparent: true);

    public override async Task LoadContent()
    {
        this._ring = await TextureLoader.Instance.PrepareAndGetTexture("Effect/Magic_Ground1.OZJ");
        this._rays = await TextureLoader.Instance.PrepareAndGetTexture("Effect/Magic_Ground2.OZJ");
        await base.LoadContent();
    }

    public override void Update(GameTime gameTime)
    {
        base.Update(gameTime);
    }

    public override void Draw(GameTime gameTime)
    {
        // Wrapped at an hour so the float time stays precise enough for the sine and rotation
        // angles below.
        this._time = (float)(gameTime.TotalGameTime.TotalSeconds % 3600.0);
        if (!this.Visible)
        {
            return;
        }

        var gd = Client.Main.Controllers.GraphicsManager.Instance.GraphicsDevice;
        // Built on first draw, when the graphics device is at hand; Dispose releases it.
        this._effect ??= new BasicEffect(gd) { TextureEnabled = true, VertexColorEnabled = true, LightingEnabled = false };
        this._effect.World = Matrix.Identity;
        this._effect.View = Camera.Instance.View;
        this._effect.Projection = Camera.Instance.Projection;

        var saveBlend = gd.BlendState;
        var saveDepth = gd.DepthStencilState;
        var saveRs = gd.RasterizerState;
        var saveSampler = gd.SamplerStates[0];
        gd.BlendState = Client.Main.Objects.Effects.Scene.SceneFxTextures.AddPremultiplied;
        // Tested against the scene but writing no depth, so the stacked layers never hide one
        // another.
        gd.DepthStencilState = DepthStencilState.DepthRead;
        // The quads spin and face the camera, so culling is off and whichever side is seen still
        // draws.
        gd.RasterizerState = RasterizerState.CullNone;
        gd.SamplerStates[0] = SamplerState.LinearClamp;

        // Swings between 0.64 and 1.0 with a period of about 3.9 seconds (two pi over 1.6).
        float pulse = 0.82f + (0.18f * MathF.Sin(this._time * 1.6f));
        // A soft core of light under the pedestal, the ray field slowly turning over it, one upright beam,
        // and the ring on top.
        this.DrawDisc(gd, Client.Main.Objects.Effects.Scene.SceneFxTextures.Glow, 120f, 0f, new Vector3(0.20f, 0.35f, 0.9f) * 0.30f * pulse, 2f);
        this.DrawDisc(gd, this._rays, 118f, -this._time * 0.18f, new Vector3(0.62f, 0.40f, 1.0f) * 0.30f * pulse, 3f);
        this.DrawBeam(gd, 95f, 760f, new Vector3(0.35f, 0.55f, 1f) * 0.22f * pulse);
        // The ring only dims to 0.928 of full at the low point of the pulse. The lifts of 2, 3 and
        // 4 stack the discs apart so they do not fight for depth.
        this.DrawDisc(gd, this._ring, 96f, this._time * 0.32f, new Vector3(0.40f, 0.85f, 1.0f) * (0.8f + (0.2f * pulse)), 4f);

        // Restored so objects drawn afterwards get the device as it was before this draw.
        gd.BlendState = saveBlend;
        gd.DepthStencilState = saveDepth;
        gd.RasterizerState = saveRs;
        gd.SamplerStates[0] = saveSampler;
    }

    // A vertical rectangle turned to face the camera, so the light reads as a column rather than a
    // floor decal.
    private void DrawBeam(GraphicsDevice gd, float halfWidth, float height, Vector3 color)
    {
        var toCamera = Camera.Instance.Position - this.Position;
        // Flattened so the beam stays upright and only turns about the vertical.
        toCamera.Z = 0f;
        // A camera within one unit straight above or below gives no facing direction, so the beam
        // is skipped.
        if (toCamera.LengthSquared() < 1f)
        {
            return;
        }

        toCamera.Normalize();
        // Perpendicular to the camera direction in the ground plane, scaled to half the beam
        // width.
        var side = new Vector3(-toCamera.Y, toCamera.X, 0f) * halfWidth;
        var up = new Vector3(0f, 0f, height);
        // The foot is pushed 45 units away from the camera and 10 below the pedestal, so the beam
        // stands behind the discs.
        var back = this.Position - (toCamera * 45f) + new Vector3(0f, 0f, -10f);

        var color32 = new Color(color);
        var bl = new VertexPositionColorTexture(back - side + up, color32, new Vector2(0f, 0f));
        var br = new VertexPositionColorTexture(back + side + up, color32, new Vector2(1f, 0f));
        var tr = new VertexPositionColorTexture(back + side, color32, new Vector2(1f, 1f));
        var tl = new VertexPositionColorTexture(back - side, color32, new Vector2(0f, 1f));
        this._quad[0] = bl;
        this._quad[1] = br;
        this._quad[2] = tr;
        this._quad[3] = bl;
        this._quad[4] = tr;
        this._quad[5] = tl;

        this._effect.Texture = Client.Main.Objects.Effects.Scene.SceneFxTextures.Beam;
        foreach (var pass in this._effect.CurrentTechnique.Passes)
        {
            pass.Apply();
            gd.DrawUserPrimitives(PrimitiveType.TriangleList, this._quad, 0, 2);
        }
    }

    // One quad under the pedestal, turned about the vertical and lifted a hair off the ground.
    private void DrawDisc(GraphicsDevice gd, Texture2D texture, float radius, float angle, Vector3 color, float lift)
    {
        // A missing or disposed texture skips only this layer.
        if (texture == null || texture.IsDisposed)
        {
            return;
        }

        var center = this.Position + new Vector3(0f, 0f, lift);
        // Right and up are perpendicular half-sides, so the quad is a square of side twice the
        // radius, turned by the angle. For example, a radius of 96 at angle 0 puts the corners at
        // plus or minus 96 on both axes.
        var right = new Vector3(MathF.Cos(angle) * radius, MathF.Sin(angle) * radius, 0f);
        var up = new Vector3(-right.Y, right.X, 0f);
        var color32 = new Color(color);
        var bl = new VertexPositionColorTexture(center - right - up, color32, new Vector2(0f, 0f));
        var br = new VertexPositionColorTexture(center + right - up, color32, new Vector2(1f, 0f));
        var tr = new VertexPositionColorTexture(center + right + up, color32, new Vector2(1f, 1f));
        var tl = new VertexPositionColorTexture(center - right + up, color32, new Vector2(0f, 1f));
        this._quad[0] = bl;
        this._quad[1] = br;
        this._quad[2] = tr;
        this._quad[3] = bl;
        this._quad[4] = tr;
        this._quad[5] = tl;

        this._effect.Texture = texture;
        foreach (var pass in this._effect.CurrentTechnique.Passes)
        {
            pass.Apply();
            gd.DrawUserPrimitives(PrimitiveType.TriangleList, this._quad, 0, 2);
        }
    }

    public override void Dispose()
    {
        // Only the effect is released here; the loaded textures are not disposed.
        this._effect?.Dispose();
        this._effect = null;
        base.Dispose();
    }
}
