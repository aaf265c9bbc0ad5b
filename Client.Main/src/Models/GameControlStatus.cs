/*
 * Lifecycle states for a game control, each given an explicit value from 0 to 4.
 */
namespace Client.Main.Models;

public enum GameControlStatus
{
    NonInitialized = 0,
    Initializing = 1,
    Ready = 2,
    Error = 3,
    Disposed = 4
}
