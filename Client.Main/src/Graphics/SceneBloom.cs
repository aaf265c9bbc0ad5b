/*
 * Renders the 3D scene into an offscreen target between Begin and End, then runs fullscreen sprite
 * passes through the shared bloom effect. Two extract passes step down to half then quarter size,
 * four blur passes ping-pong between the two quarter targets, and a combine pass draws the scene
 * back with the blurred texture bound to sampler slot 1. Begin records the caller's render targets
 * and viewport and End restores them, so calls must come in Begin/End pairs on one device. Targets
 * are rebuilt only when size or multisample count changes.
 */
using Client.Main.Controllers;
using Client.Main.Helpers;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Client.Main.Graphics;

/// <summary>
/// Bright-bloom pass applied to the 3D scene. The scene is drawn into an offscreen target, then
/// bright areas are extracted, blurred at quarter resolution and composited back, with a colour
/// grade (saturation, contrast, lift, vignette) applied in the same combine pass.
/// </summary>
internal sealed class SceneBloom : IDisposable
{
    private RenderTarget2D _scene;
    private RenderTarget2D _half;
    private RenderTarget2D _quarterA;
    private RenderTarget2D _quarterB;
    /// <summary>
    /// Targets bound when Begin ran; End rebinds them and then drops the reference.
    /// </summary>
    private RenderTargetBinding[] _previousTargets;
    private Viewport _previousViewport;
    /// <summary>
    /// True only after Begin has redirected drawing, so End does nothing when Begin failed or was
    /// never called.
    /// </summary>
    private bool _active;

    /// <summary>Luminance above which pixels begin to bloom (0..1).</summary>
    public float Threshold { get; set; } = 0.62f;

    /// <summary>Width of the soft transition below the threshold (0..1).</summary>
    public float Knee { get; set; } = 0.25f;

    /// <summary>How strongly the blurred highlights are added back over the scene.</summary>
    public float Intensity { get; set; } = 0.9f;

    /// <summary>Per-channel multiply on the bloom.</summary>
    public Vector3 Tint { get; set; } = Vector3.One;

    public float Saturation { get; set; } = 1.08f;

    public float Contrast { get; set; } = 1.05f;

    /// <summary>
    /// Passed to the Combine technique's Lift parameter; like every parameter here, it is skipped
    /// if the effect does not declare it.
    /// </summary>
    public Vector3 Lift { get; set; } = Vector3.Zero;

    /// <summary>0 off, 1 strong edge darkening.</summary>
    public float Vignette { get; set; } = 0.45f;

    /// <summary>Captures the render target that is current when the scene starts drawing.</summary>
    public bool Begin(GraphicsDevice device, Color clearColor)
    {
        // Reset before any early return, so a failed Begin leaves End a no-op.
        _active = false;
        if (device == null || GraphicsManager.Instance?.SceneBloomEffect == null)
        {
            return false;
        }

        _previousTargets = device.GetRenderTargets();
        _previousViewport = device.Viewport;
        int width;
        int height;
        int samples;

        // Sizes match the first bound target; with none bound, drawing goes to the back buffer and
        // its presentation size is used.
        if (_previousTargets.Length > 0 && _previousTargets[0].RenderTarget is RenderTarget2D target)
        {
            width = target.Width;
            height = target.Height;
            samples = target.MultiSampleCount;
        }
        else
        {
            width = device.PresentationParameters.BackBufferWidth;
            height = device.PresentationParameters.BackBufferHeight;
            samples = device.PresentationParameters.MultiSampleCount;
        }

        // Very small targets are refused; at width 15 the quarter targets would be only 3 pixels
        // wide.
        if (width < 16 || height < 16)
        {
            return false;
        }

        EnsureTargets(device, width, height, samples);
        device.SetRenderTarget(_scene);
        device.Clear(clearColor);
        _active = true;
        return true;
    }

    /// <summary>Extracts, blurs and composites the highlights, then restores the previous target.</summary>
    public void End(GraphicsDevice device)
    {
        if (!_active)
        {
            return;
        }

        _active = false;
        var effect = GraphicsManager.Instance.SceneBloomEffect;
        var sprite = GraphicsManager.Instance.Sprite;
        // Clear the batch-begin guard before drawing the fullscreen passes.
        SpriteBatchScope.ForceReset();

        // Extract runs twice, scene to half then half to quarter; a 1920x1080 scene gives 960x540
        // then 480x270, with TexelStep one source texel, e.g. (1/1920, 1/1080) first.
        Pass(device, sprite, effect, "Extract", _scene, _half, new Vector2(1f / _scene.Width, 1f / _scene.Height));
        Pass(device, sprite, effect, "Extract", _half, _quarterA, new Vector2(1f / _half.Width, 1f / _half.Height));

        // Each round blurs horizontally into _quarterB then vertically back into _quarterA, with
        // radius 1 then 2 texels, so the final result always ends in _quarterA for the combine
        // pass.
        for (var pass = 0; pass < 2; pass++)
        {
            var radius = 1f + pass;
            Pass(device, sprite, effect, "Blur", _quarterA, _quarterB, new Vector2(radius / _quarterA.Width, 0f));
            Pass(device, sprite, effect, "Blur", _quarterB, _quarterA, new Vector2(0f, radius / _quarterA.Height));
        }

        // Restored before combining so the final draw lands in the caller's target.
        device.SetRenderTargets(_previousTargets);
        device.Viewport = _previousViewport;
        _previousTargets = null;

        effect.CurrentTechnique = effect.Techniques["Combine"];
        effect.Parameters["BloomIntensity"]?.SetValue(Intensity);
        effect.Parameters["BloomTint"]?.SetValue(Tint);
        effect.Parameters["Saturation"]?.SetValue(Saturation);
        effect.Parameters["Contrast"]?.SetValue(Contrast);
        effect.Parameters["Lift"]?.SetValue(Lift);
        effect.Parameters["Vignette"]?.SetValue(Vignette);
        // Give the bloom texture its own linear sampler.
        device.Textures[1] = _quarterA;
        device.SamplerStates[1] = SamplerState.LinearClamp;
        sprite.Begin(sortMode: SpriteSortMode.Immediate, blendState: BlendState.Opaque, samplerState: SamplerState.LinearClamp,
            depthStencilState: DepthStencilState.None, rasterizerState: RasterizerState.CullNone, effect: effect);
        // The destination uses the saved viewport size, since _scene was sized from the same
        // target.
        sprite.Draw(_scene, new Rectangle(0, 0, _previousViewport.Width, _previousViewport.Height), Color.White);
        sprite.End();
        // Unbinds slot 1 so _quarterA is no longer held as a texture when a later frame renders
        // into it.
        device.Textures[1] = null;
    }

    /// <summary>
    /// Threshold and Knee are uploaded on every pass, including Blur; the opaque draw stretches
    /// source over the whole destination, so no clear is needed.
    /// </summary>
    private void Pass(GraphicsDevice device, SpriteBatch sprite, Effect effect, string technique,
        RenderTarget2D source, RenderTarget2D destination, Vector2 texelStep)
    {
        device.SetRenderTarget(destination);
        effect.CurrentTechnique = effect.Techniques[technique];
        effect.Parameters["Threshold"]?.SetValue(Threshold);
        effect.Parameters["Knee"]?.SetValue(Knee);
        effect.Parameters["TexelStep"]?.SetValue(texelStep);
        sprite.Begin(sortMode: SpriteSortMode.Immediate, blendState: BlendState.Opaque, samplerState: SamplerState.LinearClamp,
            depthStencilState: DepthStencilState.None, rasterizerState: RasterizerState.CullNone, effect: effect);
        sprite.Draw(source, new Rectangle(0, 0, destination.Width, destination.Height), Color.White);
        sprite.End();
    }

    private void EnsureTargets(GraphicsDevice device, int width, int height, int samples)
    {
        // Existing targets are reused only if all still match and are undisposed.
        if (_scene != null && !_scene.IsDisposed && _scene.Width == width && _scene.Height == height && _scene.MultiSampleCount == samples)
        {
            return;
        }

        DisposeTargets();
        // Only the scene target carries depth-stencil and multisampling because the 3D scene draws
        // into it; the smaller ones are only sampled and are clamped to at least one pixel.
        _scene = new RenderTarget2D(device, width, height, false, SurfaceFormat.Color, DepthFormat.Depth24Stencil8,
            samples, RenderTargetUsage.DiscardContents);
        _half = new RenderTarget2D(device, Math.Max(1, width / 2), Math.Max(1, height / 2), false, SurfaceFormat.Color, DepthFormat.None);
        _quarterA = new RenderTarget2D(device, Math.Max(1, width / 4), Math.Max(1, height / 4), false, SurfaceFormat.Color, DepthFormat.None);
        _quarterB = new RenderTarget2D(device, Math.Max(1, width / 4), Math.Max(1, height / 4), false, SurfaceFormat.Color, DepthFormat.None);
    }

    private void DisposeTargets()
    {
        _scene?.Dispose();
        _half?.Dispose();
        _quarterA?.Dispose();
        _quarterB?.Dispose();
        // Nulled so the next EnsureTargets rebuilds them and a repeated Dispose does nothing.
        _scene = _half = _quarterA = _quarterB = null;
    }

    /// <summary>
    /// Begin may still be called afterwards, since EnsureTargets recreates null targets.
    /// </summary>
    public void Dispose() => DisposeTargets();
}
