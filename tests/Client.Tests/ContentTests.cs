/*
 * Points the global data path at a temporary folder with one real PNG, then checks that missing
 * models, textures and sounds give null, false or silent no-ops, while a differently cased request
 * still finds the PNG.
 */
using Client.Data.ATT;
using Client.Main;
using Client.Main.Content;
using Client.Main.Controllers;
using Client.Main.Scenes;
using Microsoft.Xna.Framework;

namespace Client.Tests;

/// <summary>
/// The shared collection keeps these tests from running in parallel with others that read the
/// global data path.
/// </summary>
[Collection(GameCollection.Name)]
public class ContentTests(GameFixture fixture)
{
    [Fact]
    public void MissingArtGivesPlaceholdersAndFilesAreFoundIgnoringCase()
    {
        var oldPath = Constants.DataPath;
        var data = Directory.CreateTempSubdirectory("mu-data").FullName;
        try
        {
            Constants.DataPath = data;
            Directory.CreateDirectory(Path.Combine(data, "Effect"));
            var png = Path.Combine(data, "Effect", "Sample05.png");
            using (var stream = File.Create(png))
            {
                // The 2x2 size is checked later against the loaded width.
                using var texture = new Microsoft.Xna.Framework.Graphics.Texture2D(fixture.Game.GraphicsDevice, 2, 2);
                texture.SaveAsPng(stream, 2, 2);
            }

            Assert.Null(fixture.Await(BMDLoader.Instance.Prepare("Skill/Missing01.bmd")));
            Assert.False(fixture.Await(BMDLoader.Instance.AssetExist("Skill/Missing01.bmd")));
            Assert.Null(fixture.Await(TextureLoader.Instance.PrepareAndGetTexture("Effect/missing.jpg")));
            // ContinueWith gives a task that completes even if preloading faults, so this only
            // waits.
            fixture.Await(SoundController.Instance.PreloadSoundAsync("Sound/missing.wav").ContinueWith(_ => true));
            SoundController.Instance.PlayBuffer("Sound/missing.wav");
            SoundController.Instance.PlayBufferSingleChannel("Sound/missing.wav");

            // Only Sample05.png exists, so this succeeds only by ignoring case and the .jpg
            // extension.
            var found = fixture.Await(TextureLoader.Instance.PrepareAndGetTexture("effect/SAMPLE05.jpg"));
            Assert.NotNull(found);
            Assert.Equal(2, found.Width);
        }
        finally
        {
            Constants.DataPath = oldPath;
            Directory.Delete(data, true);
        }
    }
}
