/*
 * Describes the settings window as data: four categories, each with a builder delegate that makes
 * its rows on demand, and each row reading and writing its option through a getter and a
 * SettingsActions setter. The quality choice asks for a rebuild because applying a preset changes
 * the values other rows show. Some rows map values: the vsync toggle and the mute row invert their
 * option, sliders show percentages such as 0.75 as 75%, and the music volume is available only
 * while music is on. AllOptions builds every category once with a rebuild that does nothing and
 * keeps only rows that have a key.
 */
using System.Globalization;
using Client.Main.Graphics;

namespace Client.Main.Controls.UI.Game.PauseMenu.Settings;

/// <summary>
/// Every option of the settings window, by category. Rows read the current values, so a category
/// can be rebuilt at any time; the keys name the options in the saved settings file.
/// </summary>
internal static class SettingsCatalog
{
    /// <summary>
    /// The choice lists the presets in this order and its index is the position here, so
    /// Array.IndexOf turns the current preset back into an index; a current preset not in this
    /// array also reads as -1.
    /// </summary>
    private static readonly GraphicsQualityPreset[] Presets =
        [GraphicsQualityPreset.Auto, GraphicsQualityPreset.Low, GraphicsQualityPreset.Medium, GraphicsQualityPreset.High];

    /// <param name="requestRebuild">Called when a change alters other rows of the window.</param>
    public static List<SettingsCategory> Create(Action requestRebuild) =>
    [
        new SettingsCategory("Graphics", "graphics", "Quality and detail of the world.", () =>
        [
            new SettingHeader("Quality"),
            new SettingChoice("graphicsQuality", "Quality preset",
                "Sets render scale, grass, shadows, weapon trails and lights together. Auto fits the graphics card.",
                Presets.Select(p => p.ToString()).ToList(),
                // Custom (-1) once a single option differs from the preset.
                () => GraphicsQualityManager.MatchesCurrentPreset() ? Array.IndexOf(Presets, GraphicsQualityManager.CurrentPreset) : -1,
                index =>
                {
                    // The index comes from the choice list, which is built from Presets in the
                    // same order, so index 2 applies Medium.
                    SettingsActions.ApplyQualityPreset(Presets[index]);
                    // The rebuild lets the render scale, grass, shadow and trail rows read the
                    // values the preset just set.
                    requestRebuild();
                }),
            new SettingSlider("renderScale", "Render scale",
                "Resolution of the 3-D scene relative to the window. Lower is faster.",
                0.5f, 1f, 0.05f, () => Constants.RENDER_SCALE, SettingsActions.SetRenderScale,
                v => (v * 100f).ToString("0", CultureInfo.InvariantCulture) + "%")
            {
                ApplyOnRelease = true,
            },
            new SettingToggle("remasteredTextures", "Remastered textures",
                "Uses the remastered textures where they exist.",
                () => Constants.REMASTERED_TEXTURES, SettingsActions.SetRemasteredTextures),
            new SettingHeader("Detail"),
            new SettingToggle("drawGrass", "Grass", "Draws the grass on the ground.",
                () => Constants.DRAW_GRASS, SettingsActions.SetGrass),
            new SettingToggle("renderShadows", "Shadows", "Casts shadows of the world's objects.",
                () => Constants.ENABLE_SHADOW_MAPPING, SettingsActions.SetShadows),
            new SettingToggle("weaponTrail", "Weapon trails", "Draws a trail behind a swinging weapon.",
                () => Constants.ENABLE_WEAPON_TRAIL, SettingsActions.SetWeaponTrail),
        ]),
        new SettingsCategory("Display", "display", "Frame rate and synchronisation.", () =>
        [
            new SettingToggle("vsync", "Vertical sync", "Waits for the display's refresh; prevents tearing.",
                () => !Constants.DISABLE_VSYNC, SettingsActions.SetVSync),
            new SettingToggle("unlimitedFps", "Unlimited frame rate", "Draws as many frames as the machine can.",
                () => Constants.UNLIMITED_FPS, SettingsActions.SetUnlimitedFps),
        ]),
        new SettingsCategory("Audio", "audio", "Music and sound effects.", () =>
        [
            new SettingToggle("music", "Music", "Plays the background music of the maps.",
                () => Constants.BACKGROUND_MUSIC, SettingsActions.SetMusic),
            new SettingSlider("musicVolume", "Music volume", "The loudness of the background music.",
                0f, 1f, 0.05f, () => Constants.BACKGROUND_MUSIC_VOLUME, SettingsActions.SetMusicVolume,
                v => (v * 100f).ToString("0", CultureInfo.InvariantCulture) + "%")
            {
                IsAvailable = () => Constants.BACKGROUND_MUSIC,
            },
            new SettingToggle("soundMute", "Mute sound effects", "Silences the sounds of the game.",
                () => !Constants.SOUND_EFFECTS, mute => SettingsActions.SetSoundEffects(!mute)),
        ]),
        new SettingsCategory("Gameplay", "gameplay", "How the hero moves.", () =>
        [
            new SettingToggle("smoothPath", "Smooth path corners", "The hero cuts the corners of a walked path.",
                () => Constants.SMOOTH_PATH_CORNERS, SettingsActions.SetSmoothPathCorners),
        ]),
    ];

    /// <summary>The saved options of every category, by key, in catalog order (the preset before the options it sets).</summary>
    public static IEnumerable<(string Key, SettingOption Option)> AllOptions() =>
        Create(() => { })
            .SelectMany(c => c.Build())
            .Where(o => o.Key != null)
            .Select(o => (o.Key, o));
}
