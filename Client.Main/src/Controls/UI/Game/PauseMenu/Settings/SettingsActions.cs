/*
 * Each setter writes a global option in Constants immediately; render scale, vsync and the
 * frame-rate limit also ask the graphics manager or the running game to apply it, while the rest
 * only store the value.
 */
using Client.Main.Graphics;

namespace Client.Main.Controls.UI.Game.PauseMenu.Settings;

/// <summary>
/// What the settings do: each action sets the game's option (<see cref="Constants"/>) at once and,
/// where the window or the device must follow, applies it there.
/// </summary>
internal static class SettingsActions
{
    public static void ApplyQualityPreset(GraphicsQualityPreset preset) => GraphicsQualityManager.ApplyPreset(preset);

    public static void SetGrass(bool enabled) => Constants.DRAW_GRASS = enabled;

    public static void SetRemasteredTextures(bool enabled) => Constants.REMASTERED_TEXTURES = enabled;

    public static void SetShadows(bool enabled) => Constants.ENABLE_SHADOW_MAPPING = enabled;

    public static void SetWeaponTrail(bool enabled) => Constants.ENABLE_WEAPON_TRAIL = enabled;

    public static void SetRenderScale(float scale)
    {
        Constants.RENDER_SCALE = scale;
        Controllers.GraphicsManager.Instance.UpdateRenderScale();
    }

    public static void SetVSync(bool enabled)
    {
        // The option is kept inverted, so enabling vsync clears DISABLE_VSYNC.
        Constants.DISABLE_VSYNC = !enabled;
        // With no game instance the value is still stored but nothing is applied.
        MuGame.Instance?.ApplyGraphicsOptions();
    }

    public static void SetUnlimitedFps(bool enabled)
    {
        Constants.UNLIMITED_FPS = enabled;
        MuGame.Instance?.ApplyGraphicsOptions();
    }

    public static void SetMusic(bool enabled) => Constants.BACKGROUND_MUSIC = enabled;

    public static void SetMusicVolume(float volume) => Constants.BACKGROUND_MUSIC_VOLUME = volume;

    public static void SetSoundEffects(bool enabled) => Constants.SOUND_EFFECTS = enabled;

    public static void SetSmoothPathCorners(bool enabled) => Constants.SMOOTH_PATH_CORNERS = enabled;
}
