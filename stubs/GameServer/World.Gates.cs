// Part of the game server stand-in (a plain stand-in for the game's server, which cannot be had here).
using Microsoft.Extensions.Logging;

namespace GameServer;

/// <summary>The warp list: moving a character through a gate to another map.</summary>
internal sealed partial class World
{
    private const byte WarpNoGate = 0, WarpDone = 1, WarpLevelTooLow = 2, WarpNoZen = 3;

    /// <summary>The gates by number (the numbers of the client's gate table): target map and tile, the level needed, the zen it costs.</summary>
    private static readonly Dictionary<ushort, (string Name, byte Map, byte X, byte Y, ushort Level, uint Zen)> Gates = new()
    {
        [1] = ("Lorencia", 0, 135, 128, 1, 2000),
        [2] = ("Noria", 3, 173, 115, 1, 2000),
        [3] = ("Devias", 2, 197, 35, 10, 3000),
        [4] = ("Gate of Grace", 51, 120, 140, 1, 4000),
        [5] = ("Kanturu", 38, 90, 130, 1, 15000),
    };

    /// <summary>
    /// C1 8E 02 [4..5] gate: when the character's level and zen reach the gate, the zen is paid, the
    /// players who saw the character see it go, and it stands on the gate's tile with what is in view there.
    /// </summary>
    private void Warp(ClientSession s, byte[] p)
    {
        if (s.Character is not { } c)
        {
            Ignore(s, "warp outside the game");
            return;
        }

        ushort number = Packets.ReadUInt16(p, 4);
        byte result = !Gates.TryGetValue(number, out var gate) ? WarpNoGate
            : c.Level < gate.Level ? WarpLevelTooLow
            : c.Zen < gate.Zen ? WarpNoZen
            : WarpDone;
        _logger.LogInformation("{Name} warps through gate {Gate} ({Target}): result {Result}.", c.Name, number, gate.Name, result);
        if (result != WarpDone)
        {
            s.Send(Packets.WarpResult(result, c));
            return;
        }

        foreach (var other in _players.Where(o => o != s && Sees(o.Character!, c.Map, c.X, c.Y)))
            other.Send(Packets.RemoveObjects([s.Id]));
        c.Zen -= gate.Zen;
        (c.Map, c.X, c.Y) = (gate.Map, gate.X, gate.Y);
        s.Send(Packets.WarpResult(WarpDone, c));
        s.Send(Packets.Zen(c.Zen));
        ShowSurroundings(s, c);
    }
}
