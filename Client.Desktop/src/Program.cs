/*
 * Starts the desktop client: optional data path from MU_DATA_PATH, GC latency tuning, then the
 * game loop until it exits.
 */
using System;
using Client.Main;

class Program
{
    static void Main(string[] args)
    {
        string dataPath = Environment.GetEnvironmentVariable("MU_DATA_PATH");
        // An unset or empty variable leaves Constants.DataPath unchanged.
        if (dataPath != null && dataPath.Length > 0)
        {
            Constants.DataPath = dataPath;
        }

        PerformanceRuntimeTuning.Apply();

        using var game = new MuGame();
        game.Run();
    }
}
