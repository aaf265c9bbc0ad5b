using Client.Main;
using Client.Main.Controllers;
using Client.Main.Scenes;

namespace Client.Tests;

[Collection(GameCollection.Name)]
public class StartTests(GameFixture fixture)
{
    [Fact]
    public void StartShowsTheLoginSceneAndDrawsFrames()
    {
        double before = FPSCounter.Instance.WorldTime;
        fixture.Game.RunOneFrame();

        Assert.IsType<LoginScene>(fixture.FirstScene);
        Assert.Equal(1280, fixture.Game.GraphicsDevice.PresentationParameters.BackBufferWidth);
        Assert.True(FPSCounter.Instance.WorldTime > before, "no frame was drawn");
    }
}
