// Part of the game server stand-in (a plain stand-in for the game's server, which cannot be had here).
using System.Runtime.InteropServices;
using System.Text.Json;
using GameServer;
using Microsoft.Extensions.Logging;

var settingsPath = Path.Combine(AppContext.BaseDirectory, "server-settings.json");
var settings = JsonSerializer.Deserialize<ServerSettings>(File.ReadAllText(settingsPath)) ?? new ServerSettings();

using var loggerFactory = LoggerFactory.Create(b => b.AddSimpleConsole(o => o.SingleLine = true));
var logger = loggerFactory.CreateLogger("GameServer");
await using var host = await GameServerHost.StartAsync(settings.Host, settings.Port, loggerFactory, settings.ChatPort);
logger.LogInformation("Game server listening on {Host}:{Port}, chat server on port {ChatPort}", settings.Host, host.Port, host.ChatPort);

var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.TrySetResult(); });
await stop.Task;
logger.LogInformation("Game server stopping.");

/// <summary>The contents of server-settings.json.</summary>
internal sealed record ServerSettings(string Host = "127.0.0.1", int Port = 44405, int ChatPort = GameServerHost.ChatRoomDefaultPort);
