using System.Text.Json.Nodes;
using Client.Main;
using Client.Main.Scenes;
using GameServer;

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
        Server = GameServerHost.StartAsync("127.0.0.1", 0, MuGame.AppLoggerFactory).GetAwaiter().GetResult();

        // The client finds the server through its settings file, pointed at the stand-in's port.
        MuGame.SettingsPath = Path.Combine(Directory.CreateTempSubdirectory("mu-settings").FullName, "settings.json");
        MuGame.PersistSettingsSection("Connection", new JsonObject { ["Host"] = "127.0.0.1", ["Port"] = Server.Port });

        Game.RunOneFrame();
        FirstScene = Game.ActiveScene;
    }

    public MuGame Game { get; }

    /// <summary>The game server stand-in, in process.</summary>
    public GameServerHost Server { get; }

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

    /// <summary>Logs a new account in through the login scene, creates a character and enters the game with it.</summary>
    public GameScene EnterGame(string account)
    {
        if (Game.ActiveScene is GameScene { Status: GameControlStatus.Ready } ready)
            return ready;

        var login = Assert.IsType<LoginScene>(Game.ActiveScene);
        RunUntil(() => login.Status == GameControlStatus.Ready);
        _ = login.LoginAsync(account, "secret");
        Assert.True(RunUntil(() => Game.ActiveScene is SelectCharacterScene { Status: GameControlStatus.Ready }), "no character list");
        var select = (SelectCharacterScene)Game.ActiveScene;

        var created = new TaskCompletionSource<byte>();
        MuGame.Network.CharacterCreated += (result, _) => created.TrySetResult(result);
        _ = MuGame.Network.GetCharacterService().SendCreateCharacterAsync("Hero" + account, MUnique.OpenMU.Network.Packets.CharacterClassNumber.DarkKnight);
        Assert.Equal(1, Await(created.Task));

        select.Enter(MuGame.Network.Characters.Last());
        Assert.True(RunUntil(() => Game.ActiveScene is GameScene { Status: GameControlStatus.Ready } scene
            && scene.Hero.Status == GameControlStatus.Ready), "the game scene did not load");
        var game = (GameScene)Game.ActiveScene;

        // The hero stands where the server put the character.
        var state = MuGame.Network.GetCharacterState();
        Assert.Equal(new Microsoft.Xna.Framework.Vector2(state.PositionX, state.PositionY), game.Hero.Location);
        Assert.Equal(state.Id, game.Hero.NetworkId);
        return game;
    }

    public void Dispose()
    {
        Game.Dispose();
        Server.DisposeAsync().AsTask().Wait();
    }
}

[CollectionDefinition(Name)]
public sealed class GameCollection : ICollectionFixture<GameFixture>
{
    public const string Name = "game";
}
