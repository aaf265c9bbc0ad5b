using Client.Main;
using Client.Main.Controls.UI.Game.PauseMenu.Settings;
using Client.Main.Graphics;

namespace Client.Tests;

/// <summary>The settings window's options saved to the settings file and restored from it.</summary>
[Collection(GameCollection.Name)]
public class SettingsTests(GameFixture fixture)
{
    [Fact]
    public void SettingsAreSavedToTheFileAndRestoredClampedOrKept()
    {
        var oldPath = MuGame.SettingsPath;
        var (oldRemastered, oldVolume) = (Constants.REMASTERED_TEXTURES, Constants.BACKGROUND_MUSIC_VOLUME);
        MuGame.SettingsPath = Path.Combine(Directory.CreateTempSubdirectory("mu-options").FullName, "settings.json");
        try
        {
            // Graphics: the remastered toggle (row 3) and the preset's right arrow (row 1), Auto -> Low.
            var window = new SettingsWindow();
            fixture.Click(window, 1000 + 3 * 4);
            fixture.Click(window, 1000 + 1 * 4 + 2);
            Assert.True(Constants.REMASTERED_TEXTURES);
            Assert.Equal(0.75f, Constants.RENDER_SCALE);
            Assert.False(Constants.DRAW_GRASS);

            // Audio: the music volume slider, saved as the window saves a released slider.
            var volume = Option<SettingSlider>("musicVolume");
            volume.Set(volume.Quantize(0.3f));
            SettingsPersistence.Save();

            var saved = MuGame.ReadSettingsSection("Options");
            Assert.True((bool)saved["remasteredTextures"]);
            Assert.Equal("Low", (string)saved["graphicsQuality"]);
            Assert.Equal(0.3, (double)saved["musicVolume"], 3);
            Assert.False((bool)saved["drawGrass"]);

            // Fresh options, as at a new start, then restored from the file.
            GraphicsQualityManager.ApplyPreset(GraphicsQualityPreset.Auto);
            (Constants.REMASTERED_TEXTURES, Constants.BACKGROUND_MUSIC_VOLUME) = (false, 0.5f);
            SettingsPersistence.Restore();
            Assert.True(Constants.REMASTERED_TEXTURES);
            Assert.Equal(0.3f, Constants.BACKGROUND_MUSIC_VOLUME, 3);
            Assert.Equal("Low", Option<SettingChoice>("graphicsQuality").Choices[Option<SettingChoice>("graphicsQuality").GetIndex()]);
            Assert.Equal(0.75f, Constants.RENDER_SCALE);

            // Hand-edited: out-of-range sliders come back clamped, an unknown label keeps the choice.
            saved["musicVolume"] = 7.5;
            saved["renderScale"] = 0.33;
            saved["graphicsQuality"] = "Ultra";
            MuGame.PersistSettingsSection("Options", saved);
            SettingsPersistence.Restore();
            Assert.Equal(1f, Constants.BACKGROUND_MUSIC_VOLUME);
            Assert.Equal(0.5f, Constants.RENDER_SCALE);
            Assert.Equal(GraphicsQualityPreset.Low, GraphicsQualityManager.CurrentPreset);
        }
        finally
        {
            MuGame.SettingsPath = oldPath;
            GraphicsQualityManager.ApplyPreset(GraphicsQualityPreset.Auto);
            (Constants.REMASTERED_TEXTURES, Constants.BACKGROUND_MUSIC_VOLUME) = (oldRemastered, oldVolume);
        }
    }

    private static T Option<T>(string key) => (T)(object)SettingsCatalog.AllOptions().Single(o => o.Key == key).Option;
}
