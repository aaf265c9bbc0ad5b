namespace Client.Main.Graphics;

/// <summary>
/// Graphics quality presets.
/// </summary>
public enum GraphicsQualityPreset
{
    /// <summary>
    /// Auto is 0, so an unset or default preset means Auto.
    /// </summary>
    Auto = 0,
    Low = 1,
    Medium = 2,
    High = 3
}
