using Client.Main;
using Client.Main.Scenes;

namespace Client.Tests;

/// <summary>
/// One <see cref="MuGame"/> for the whole test run, created as Program creates it and driven
/// frame by frame under Xvfb.
/// </summary>
public sealed class GameFixture : IDisposable
{
    public GameFixture()
    {
        Environment.SetEnvironmentVariable("ALSOFT_DRIVERS", "null");
        Game = new MuGame();
        Game.RunOneFrame();
        FirstScene = Game.ActiveScene;
    }

    public MuGame Game { get; }

    /// <summary>The scene the first frame showed.</summary>
    public BaseScene FirstScene { get; }

    /// <summary>Runs frames until <paramref name="done"/> holds or <paramref name="maxFrames"/> have run.</summary>
    public bool RunUntil(Func<bool> done, int maxFrames = 600)
    {
        for (int i = 0; i < maxFrames; i++)
        {
            if (done())
                return true;
            Game.RunOneFrame();
            Thread.Sleep(2);
        }

        return done();
    }

    /// <summary>Runs frames until the task ends (graphics work off the main thread waits for a frame).</summary>
    public T Await<T>(Task<T> task)
    {
        Assert.True(RunUntil(() => task.IsCompleted), "the task did not end");
        return task.GetAwaiter().GetResult();
    }

    public void Dispose() => Game.Dispose();
}

[CollectionDefinition(Name)]
public sealed class GameCollection : ICollectionFixture<GameFixture>
{
    public const string Name = "game";
}
