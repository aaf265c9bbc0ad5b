// Part of the game server stand-in (a plain stand-in for the game's server, which cannot be had here).
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;

namespace GameServer;

/// <summary>
/// The game server stand-in: listens for game clients and, on a second port, for chat room clients; keeps every
/// account, character and the world in memory, and lets the monsters wander. Usable in-process by tests.
/// </summary>
public sealed class GameServerHost : IAsyncDisposable
{
    /// <summary>The chat server's port when none is given (the client's ChatRoomSession.DefaultPort).</summary>
    public const int ChatRoomDefaultPort = 55980;

    private readonly TcpListener _listener;
    private readonly TcpListener _chatListener;
    private readonly World _world;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger _logger;
    private readonly CancellationTokenSource _stopping = new();
    private readonly HashSet<IHostedSession> _sessions = new();
    private Task _accepting = Task.CompletedTask;
    private Task _chatAccepting = Task.CompletedTask;
    private Task _wandering = Task.CompletedTask;
    private int _disposed;

    private GameServerHost(TcpListener listener, TcpListener chatListener, string host, ILoggerFactory loggerFactory)
    {
        _listener = listener;
        _chatListener = chatListener;
        _loggerFactory = loggerFactory;
        _logger = loggerFactory.CreateLogger<GameServerHost>();
        _world = new World(loggerFactory.CreateLogger<World>(), host);
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        ChatPort = ((IPEndPoint)chatListener.LocalEndpoint).Port;
    }

    /// <summary>The port the server listens on (the one picked when 0 was asked for).</summary>
    public int Port { get; }

    /// <summary>The port the chat server listens on (any free one when the game port asked for was 0).</summary>
    public int ChatPort { get; }

    /// <summary>
    /// Starts listening on <paramref name="host"/> and <paramref name="port"/> (0 = any free port), and the chat server
    /// on the same host and <paramref name="chatPort"/> — or on any free port too when <paramref name="port"/> is 0.
    /// </summary>
    public static async Task<GameServerHost> StartAsync(string host, int port, ILoggerFactory loggerFactory, int chatPort = ChatRoomDefaultPort)
    {
        if (!IPAddress.TryParse(host, out var address))
        {
            var addresses = await Dns.GetHostAddressesAsync(host);
            address = addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? addresses[0];
        }

        var listener = new TcpListener(address, port);
        var chatListener = new TcpListener(address, port == 0 ? 0 : chatPort);
        listener.Start();
        try
        {
            chatListener.Start();
        }
        catch
        {
            listener.Stop();
            throw;
        }

        var server = new GameServerHost(listener, chatListener, host, loggerFactory);
        server._accepting = server.AcceptLoopAsync(listener, "game", socket => new ClientSession(socket, server._world, loggerFactory));
        server._chatAccepting = server.AcceptLoopAsync(chatListener, "chat", socket => new ChatSession(socket, server._world, loggerFactory));
        server._wandering = server.WanderLoopAsync();
        return server;
    }

    /// <summary>Stops listening and the monsters, and closes every client.</summary>
    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;

        _stopping.Cancel();
        _listener.Stop();
        _chatListener.Stop();
        await _accepting;
        await _chatAccepting;
        await _wandering;
        IHostedSession[] sessions;
        lock (_sessions)
            sessions = _sessions.ToArray();
        foreach (var session in sessions)
        {
            try
            {
                await session.CloseAsync();
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Closing {Client} failed.", session);
            }
        }

        _stopping.Dispose();
    }

    private async Task AcceptLoopAsync(TcpListener listener, string kind, Func<Socket, IHostedSession> createSession)
    {
        while (!_stopping.IsCancellationRequested)
        {
            Socket socket;
            try
            {
                socket = await listener.AcceptSocketAsync(_stopping.Token);
            }
            catch (Exception) when (_stopping.IsCancellationRequested)
            {
                return;
            }
            catch (SocketException ex)
            {
                _logger.LogWarning(ex, "Accepting a {Kind} client failed.", kind);
                continue;
            }

            try
            {
                socket.NoDelay = true;
                var session = createSession(socket);
                lock (_sessions)
                    _sessions.Add(session);
                _logger.LogInformation("Client {Client} connected.", session);
                _ = RunSessionAsync(session);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Setting up a {Kind} client failed.", kind);
                socket.Dispose();
            }
        }
    }

    private async Task RunSessionAsync(IHostedSession session)
    {
        try
        {
            await session.RunAsync();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "The connection of {Client} failed.", session);
        }
        finally
        {
            lock (_sessions)
                _sessions.Remove(session);
        }
    }

    /// <summary>Every quarter second, lets the monsters whose time has come (3-5 s each) take a step.</summary>
    private async Task WanderLoopAsync()
    {
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(250));
        try
        {
            while (await timer.WaitForNextTickAsync(_stopping.Token))
            {
                try
                {
                    _world.Wander();
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Moving the monsters failed.");
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }
}

/// <summary>A connected client of either listener, as the host runs and closes it.</summary>
internal interface IHostedSession
{
    Task RunAsync();

    ValueTask CloseAsync();
}
