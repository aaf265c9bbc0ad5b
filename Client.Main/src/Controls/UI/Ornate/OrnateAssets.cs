using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Xna.Framework.Graphics;

namespace Client.Main.Controls.UI.Ornate;

/// <summary>
/// Resolves the shared "Ornate" skin texture set: a per-widget chrome kit plus optional
/// themed content art (icons, emblems).
/// </summary>
/// <remarks>
/// <para>
/// Textures are loaded through <see cref="UiThemeManager"/> so the kit ships as one file per widget rather
/// than one monolithic atlas. Loading is asynchronous and memoised: requesting a texture that is not yet
/// ready returns <see langword="null"/>, which every widget already tolerates as "skip until next frame".
/// </para>
/// </remarks>
public static class OrnateAssets
{
    /// <summary>
    /// Files resolve as Root plus the relative path plus ".webp", so "Frame/corner" loads
    /// "Interface/Ornate/Frame/corner.webp".
    /// </summary>
    public const string Root = "Interface/Ornate/";

    // ── Picture lookup ────────────────────────────────────────────────────
    private static readonly ConcurrentDictionary<string, Task<Texture2D?>> Tasks = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The kit files shipped under <c>Interface/Ornate/</c>, one per widget.</summary>
    private static readonly string[] KitPaths =
    [
        "Frame/corner", "Frame/background", "Frame/title", "Frame/divider",
        "Controls/button", "Controls/button_hover", "Controls/button_primary", "Controls/button_primary_hover",
        "Controls/card", "Controls/card_selected", "Controls/toggle_on", "Controls/toggle_off",
        "Controls/slider_knob", "Controls/arrow_left", "Controls/close",
    ];

    // ── Kit accessors ─────────────────────────────────────────────────────

    public static Texture2D? Corner => Get("Frame/corner");

    public static Texture2D? Background => Get("Frame/background");

    public static Texture2D? Title => Get("Frame/title");

    public static Texture2D? Divider => Get("Frame/divider");

    public static Texture2D? Button => Get("Controls/button");

    public static Texture2D? ButtonHover => Get("Controls/button_hover");

    public static Texture2D? ButtonPrimary => Get("Controls/button_primary");

    public static Texture2D? ButtonPrimaryHover => Get("Controls/button_primary_hover");

    public static Texture2D? Card => Get("Controls/card");

    public static Texture2D? ProgressFrame => Get("Controls/progress_frame");

    public static Texture2D? LoadingSigil => Get("Controls/loading_sigil");

    public static Texture2D? CardSelected => Get("Controls/card_selected");

    public static Texture2D? ToggleOn => Get("Controls/toggle_on");

    public static Texture2D? ToggleOff => Get("Controls/toggle_off");

    public static Texture2D? SliderKnob => Get("Controls/slider_knob");

    public static Texture2D? ArrowLeft => Get("Controls/arrow_left");

    public static Texture2D? Close => Get("Controls/close");

    /// <summary>
    /// A themed icon by name, or <c>null</c> when none is supplied.
    /// </summary>
    public static Texture2D? Icon(string? name) => string.IsNullOrEmpty(name) ? null : Get($"Icons/{name}");

    /// <summary>
    /// A themed emblem by name, or <c>null</c> when none is supplied.
    /// </summary>
    public static Texture2D? Emblem(string? name) => string.IsNullOrEmpty(name) ? null : Get($"Emblems/{name}");

    /// <summary>Resolves a kit texture by its path under <see cref="Root"/> (relative, no extension).</summary>
    public static Texture2D? Get(string path)
    {
        // Keys ignore case, so "frame/Corner" and "Frame/corner" share one task. Under contention
        // GetOrAdd may call Load more than once, but every caller gets the single stored task.
        var task = Tasks.GetOrAdd(path, Load);
        // Returns null while the load is running, after it failed, or once the texture is
        // disposed. The finished task stays cached, so a disposed texture is not loaded again.
        return task.IsCompletedSuccessfully && task.Result is { IsDisposed: false } texture ? texture : null;
    }

    /// <summary>
    /// Prefetch the kit and any extra <paramref name="paths"/> so widgets have their textures ready
    /// before the first frame they paint.
    /// </summary>
    public static Task PreloadAsync(IEnumerable<string>? paths = null)
    {
        List<Task> loads = [];
        foreach (var kitPath in KitPaths)
        {
            // These are the same cached tasks that Get reads, so preloading and later lookups
            // never load a path twice.
            loads.Add(Tasks.GetOrAdd(kitPath, Load));
        }

        if (paths != null)
        {
            foreach (var path in paths)
            {
                loads.Add(Tasks.GetOrAdd(path, Load));
            }
        }

        // Load never throws, so this never faults for a missing file. It completes once every path
        // has settled, and some textures may still be null.
        return Task.WhenAll(loads);
    }

    private static async Task<Texture2D?> Load(string path)
    {
        try
        {
            return await UiThemeManager.LoadThemeTextureAsync(Root + path + ".webp");
        }
        catch
        {
            // Any failure becomes a null result that stays cached for that path, so Get keeps
            // returning null for it.
            return null;
        }
    }
}
