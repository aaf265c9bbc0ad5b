namespace Client.Main.Graphics;

/// <summary>
/// The graphics quality presets: each sets a bundle of the <see cref="Constants"/> render options.
/// Changing one of those options afterwards leaves the settings no longer matching any preset
/// (shown as "Custom").
/// </summary>
public static class GraphicsQualityManager
{
    private readonly record struct Bundle(float RenderScale, bool Grass, bool Shadows, bool WeaponTrail, bool DynamicLights, bool HighQualityTextures);

    private static readonly Dictionary<GraphicsQualityPreset, Bundle> Bundles = new()
    {
        [GraphicsQualityPreset.Low] = new(0.75f, false, false, false, false, false),
        [GraphicsQualityPreset.Medium] = new(1f, true, false, true, true, true),
        [GraphicsQualityPreset.High] = new(1f, true, true, true, true, true),
    };

    /// <summary>The preset last applied (Auto until one is chosen).</summary>
    public static GraphicsQualityPreset CurrentPreset { get; private set; } = GraphicsQualityPreset.Auto;

    /// <summary>
    /// Auto picks Low when the client is told to spare an integrated GPU, otherwise Medium (the
    /// options the client starts with).
    /// </summary>
    public static GraphicsQualityPreset Resolve(GraphicsQualityPreset preset) => preset != GraphicsQualityPreset.Auto
        ? preset
        : Constants.OPTIMIZE_FOR_INTEGRATED_GPU ? GraphicsQualityPreset.Low : GraphicsQualityPreset.Medium;

    public static void ApplyPreset(GraphicsQualityPreset preset)
    {
        var bundle = Bundles[Resolve(preset)];
        Constants.RENDER_SCALE = bundle.RenderScale;
        Constants.DRAW_GRASS = bundle.Grass;
        Constants.ENABLE_SHADOW_MAPPING = bundle.Shadows;
        Constants.ENABLE_WEAPON_TRAIL = bundle.WeaponTrail;
        Constants.ENABLE_DYNAMIC_LIGHTS = bundle.DynamicLights;
        Constants.HIGH_QUALITY_TEXTURES = bundle.HighQualityTextures;
        CurrentPreset = preset;
        Controllers.GraphicsManager.Instance.UpdateRenderScale();
    }

    /// <summary>Whether the current options are still those of <see cref="CurrentPreset"/>.</summary>
    public static bool MatchesCurrentPreset()
    {
        var bundle = Bundles[Resolve(CurrentPreset)];
        return MathF.Abs(Constants.RENDER_SCALE - bundle.RenderScale) < 0.0001f
            && Constants.DRAW_GRASS == bundle.Grass
            && Constants.ENABLE_SHADOW_MAPPING == bundle.Shadows
            && Constants.ENABLE_WEAPON_TRAIL == bundle.WeaponTrail
            && Constants.ENABLE_DYNAMIC_LIGHTS == bundle.DynamicLights
            && Constants.HIGH_QUALITY_TEXTURES == bundle.HighQualityTextures;
    }
}
