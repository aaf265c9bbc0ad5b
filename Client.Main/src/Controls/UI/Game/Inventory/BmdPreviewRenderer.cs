using System.Collections.Concurrent;
using Client.Data.BMD;
using Client.Main.Content;
using Client.Main.Controllers;
using Client.Main.Graphics;
using Client.Main.Objects;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Client.Main.Controls.UI.Game.Inventory;

/// <summary>
/// Pictures of item models for the item grids, drawn into small render targets: a still one per
/// item and size, and a turning one for the hovered item. An item whose model is not available has
/// no picture (null), and the grid draws its placeholder.
/// </summary>
public static class BmdPreviewRenderer
{
    private static readonly ConcurrentDictionary<string, Task<BMD>> Models = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<(string, int, int), RenderTarget2D> Targets = new();

    public static Texture2D GetPreview(InventoryItem item, int width, int height) => Render(item, width, height, 0f);

    public static Texture2D GetAnimatedPreview(InventoryItem item, int width, int height, GameTime gameTime)
        => Render(item, width, height, (float)gameTime.TotalGameTime.TotalSeconds);

    /// <summary>The still picture; item materials animate on the same model.</summary>
    public static Texture2D GetMaterialAnimatedPreview(InventoryItem item, int width, int height, GameTime gameTime)
        => Render(item, width, height, 0f);

    private static Texture2D Render(InventoryItem item, int width, int height, float turnSeconds)
    {
        var path = item?.Definition?.TexturePath;
        var device = GraphicsManager.Instance.GraphicsDevice;
        if (path == null || device == null || width <= 0 || height <= 0)
            return null;

        var load = Models.GetOrAdd(path, p => BMDLoader.Instance.Prepare(p));
        if (!load.IsCompletedSuccessfully || load.Result is not { } model)
            return null;

        var key = (path, width, height);
        if (!Targets.TryGetValue(key, out var target))
            Targets[key] = target = new RenderTarget2D(device, width, height, false, SurfaceFormat.Color, DepthFormat.Depth24);

        var previous = device.GetRenderTargets();
        var camera = Camera.Instance;
        var view = camera.View;
        try
        {
            device.SetRenderTarget(target);
            device.Clear(Color.Transparent);
            var preview = new ModelObject { Model = model, Angle = new Vector3(0, 0, turnSeconds), LightEnabled = false };
            camera.LookAt(new Vector3(0, -300, 120), new Vector3(0, 0, 60), width / (float)height);
            preview.DrawModel(false);
            preview.DrawModel(true);
        }
        finally
        {
            device.SetRenderTargets(previous);
        }

        return target;
    }
}
