using Client.Data.ATT;
using Client.Main;
using Client.Main.Content;
using Client.Main.Controllers;
using Client.Main.Scenes;
using Microsoft.Xna.Framework;

namespace Client.Tests;

[Collection(GameCollection.Name)]
public class WorldTests(GameFixture fixture)
{
    [Fact]
    public void HeroWalksAroundABlockedTileAndStopsAtOne()
    {
        var scene = fixture.EnterGame("walker");
        var hero = scene.Hero;
        var terrain = scene.World.Terrain;
        hero.Location = new Vector2(100, 100);
        terrain.SetTerrainFlag(102, 100, TWFlags.NoMove);

        var visited = new List<Vector2>();
        hero.MoveTo(new Vector2(104, 100), sendToServer: false, usePathfinding: true);
        Assert.True(fixture.RunUntil(() => { visited.Add(hero.Location); return !hero.IsMoving; }));
        Assert.Equal(new Vector2(104, 100), hero.Location);
        Assert.DoesNotContain(new Vector2(102, 100), visited);
        Assert.Contains(visited, tile => tile.Y != 100);

        // Straight toward the goal, the walk ends in front of the blocked tile.
        hero.Location = new Vector2(100, 100);
        hero.MoveTo(new Vector2(104, 100), sendToServer: false, usePathfinding: false);
        Assert.True(fixture.RunUntil(() => !hero.IsMoving));
        Assert.Equal(new Vector2(101, 100), hero.Location);
        terrain.SetTerrainFlag(102, 100, TWFlags.None);
    }

    [Fact]
    public void MissingArtGivesPlaceholdersAndFilesAreFoundIgnoringCase()
    {
        var oldPath = Constants.DataPath;
        var data = Directory.CreateTempSubdirectory("mu-data").FullName;
        try
        {
            Constants.DataPath = data;
            Directory.CreateDirectory(Path.Combine(data, "Effect"));
            var png = Path.Combine(data, "Effect", "Shiny05.png");
            using (var stream = File.Create(png))
            {
                using var texture = new Microsoft.Xna.Framework.Graphics.Texture2D(fixture.Game.GraphicsDevice, 2, 2);
                texture.SaveAsPng(stream, 2, 2);
            }

            Assert.Null(fixture.Await(BMDLoader.Instance.Prepare("Skill/Missing01.bmd")));
            Assert.False(fixture.Await(BMDLoader.Instance.AssestExist("Skill/Missing01.bmd")));
            Assert.Null(fixture.Await(TextureLoader.Instance.PrepareAndGetTexture("Effect/missing.jpg")));
            fixture.Await(SoundController.Instance.PreloadSoundAsync("Sound/missing.wav").ContinueWith(_ => true));
            SoundController.Instance.PlayBuffer("Sound/missing.wav");
            SoundController.Instance.PlayBufferSingleChannel("Sound/missing.wav");

            var found = fixture.Await(TextureLoader.Instance.PrepareAndGetTexture("effect/SHINY05.jpg"));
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
