using Client.Main;
using Microsoft.Xna.Framework;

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
    }

    public MuGame Game { get; }

    /// <summary>Runs frames until <paramref name="done"/> holds or <paramref name="maxFrames"/> have run.</summary>
    public bool RunUntil(Func<bool> done, int maxFrames = 600)
    {
        for (int i = 0; i < maxFrames; i++)
        {
            Game.RunOneFrame();
            if (done())
                return true;
            Thread.Sleep(5);
        }

        return done();
    }

    public void Dispose() => Game.Dispose();
}

[CollectionDefinition(Name)]
public sealed class GameCollection : ICollectionFixture<GameFixture>
{
    public const string Name = "game";
}
