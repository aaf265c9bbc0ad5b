using System.Reflection;
using System.Text.Json.Nodes;
using Client.Main;
using Client.Main.Controls.UI.Ornate;
using Client.Main.Scenes;
using GameServer;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

// The game's graphics context belongs to the thread that made it. Collections run one after another, so no other
// collection takes the test thread's turn and a game test never resumes on another thread.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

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
        MuGame.PersistSettingsSection("Connection", new JsonObject { ["Host"] = "127.0.0.1", ["Port"] = Server.Port, ["ChatPort"] = Server.ChatPort });

        Game.RunOneFrame();
        FirstScene = Game.ActiveScene;
    }

    public MuGame Game { get; }

    /// <summary>The account the client logged in with.</summary>
    public string Account { get; private set; }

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
            RunFrame();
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

    /// <summary>Types into the focused text field, as the window's text input does ('\r' is Enter).</summary>
    public void Type(string text)
    {
        var raise = typeof(GameWindow).GetMethod("OnTextInput", BindingFlags.Instance | BindingFlags.NonPublic)!;
        foreach (var character in text)
        {
            raise.Invoke(Game.Window, new object[] { new TextInputEventArgs(character, character == '\r' ? Keys.Enter : Keys.None) });
            RunFrame();
        }
    }

    /// <summary>Completes a click on a hit of an ornate window, where its click tracker hands it on.</summary>
    public void Click(OrnateWindowControl window, int hit)
    {
        typeof(OrnateWindowControl).GetMethod("OnActivate", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(window, new object[] { hit });
        RunFrame();
    }

    /// <summary>
    /// Runs one frame with no synchronization context, as the game's own loop has none. Under xUnit's, a test
    /// would end only once the work posted to it had run, and on that work's thread, off the game's.
    /// </summary>
    private void RunFrame()
    {
        SynchronizationContext.SetSynchronizationContext(null);
        Game.RunOneFrame();
    }

    /// <summary>Logs in through the login form with a new account and waits for the character list.</summary>
    public SelectCharacterScene LogIn(string account)
    {
        var login = Assert.IsType<LoginScene>(Game.ActiveScene);
        RunUntil(() => login.Status == GameControlStatus.Ready);
        Account = account;
        Type(account + "\r");
        Type("secret\r");
        Assert.True(RunUntil(() => Game.ActiveScene is SelectCharacterScene { Status: GameControlStatus.Ready }), "no character list");
        return (SelectCharacterScene)Game.ActiveScene;
    }

    /// <summary>Logs a new account in, creates a character with the create dialog and enters the game with it.</summary>
    public GameScene EnterGame(string account)
    {
        if (Game.ActiveScene is GameScene { Status: GameControlStatus.Ready } ready)
            return ready;

        var select = Game.ActiveScene as SelectCharacterScene ?? LogIn(account);
        if (select.Characters.Count == 0)
        {
            select.DiagnosticsOpenCreation();
            Type("Hero" + account + "\r");
            Assert.True(RunUntil(() => select.Characters.Count > 0), "the character was not created");
        }

        select.Enter(select.Characters[select.SelectedIndex]);
        Assert.True(RunUntil(() => Game.ActiveScene is GameScene { Status: GameControlStatus.Ready } scene
            && scene.Hero.Status == GameControlStatus.Ready), "the game scene did not load");
        var game = (GameScene)Game.ActiveScene;

        // The hero stands where the server put the character.
        var state = MuGame.Network.GetCharacterState();
        Assert.Equal(new Microsoft.Xna.Framework.Vector2(state.PositionX, state.PositionY), game.Hero.Location);
        Assert.Equal(state.Id, game.Hero.NetworkId);
        return game;
    }

    /// <summary>Another player in the game: a second network connection that logs in, creates a character and enters.</summary>
    public Client.Main.Networking.NetworkManager SecondPlayer(string name)
    {
        var other = new Client.Main.Networking.NetworkManager(MuGame.AppLoggerFactory);
        Assert.True(Await(other.ConnectAsync("127.0.0.1", Server.Port)));
        var entered = new TaskCompletionSource<bool>();
        other.LoginResult += result => _ = other.GetCharacterService().SendCreateCharacterAsync(name, MUnique.OpenMU.Network.Packets.CharacterClassNumber.FairyElf);
        other.CharacterCreated += (result, created) => _ = other.GetCharacterService().SendSelectCharacterAsync(created);
        other.EnteredGame += () => entered.TrySetResult(true);
        _ = other.GetCharacterService().SendLoginAsync(name.ToLowerInvariant(), "secret");
        Assert.True(Await(entered.Task));
        return other;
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

/// <summary>Runs a class's tests in the order they are declared.</summary>
public sealed class DeclarationOrderer : Xunit.Sdk.ITestCaseOrderer
{
    public const string TypeName = "Client.Tests.DeclarationOrderer";
    public const string AssemblyName = "Client.Tests";

    public IEnumerable<TTestCase> OrderTestCases<TTestCase>(IEnumerable<TTestCase> testCases) where TTestCase : Xunit.Abstractions.ITestCase
        => testCases.OrderBy(c => ((Xunit.Sdk.ReflectionMethodInfo)c.TestMethod.Method).MethodInfo.MetadataToken);
}
