using System.Diagnostics;
using System.Globalization;

namespace Client.Tests;

/// <summary>
/// The stress mode runs the program as a user starts it (<c>dotnet Client.Desktop.dll</c> with
/// <c>MU_STRESS=1</c>): it reads its switches once at start and exits the program when done, so
/// it runs in a process of its own, on the tests' display.
/// </summary>
public class StressModeTests
{
    [Fact]
    public void CrowdRunWritesABaselineAndOneRowPerMonsterType()
    {
        var dir = Directory.CreateTempSubdirectory("mu-stress").FullName;
        var csv = Path.Combine(dir, "stress.csv");
        var start = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "Client.Desktop.dll")}\"")
        {
            WorkingDirectory = dir,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        start.Environment["ALSOFT_DRIVERS"] = "null";
        start.Environment["MU_STRESS"] = "1";
        start.Environment["MU_STRESS_TYPES"] = "3,,x,24";
        start.Environment["MU_STRESS_COUNT"] = "20";
        start.Environment["MU_STRESS_WARMUP"] = "1";
        start.Environment["MU_STRESS_SECONDS"] = "2";
        start.Environment["MU_STRESS_OUT"] = csv;
        start.Environment["MU_STRESS_SHOTS"] = Path.Combine(dir, "shots");

        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEndAsync();
        _ = process.StandardError.ReadToEndAsync();
        if (!process.WaitForExit(TimeSpan.FromSeconds(150)))
        {
            process.Kill(entireProcessTree: true);
            Assert.Fail("the stress run did not end: " + output.Result);
        }

        Assert.True(File.Exists(csv), "no CSV written: " + output.Result);
        var lines = File.ReadAllLines(csv);
        Assert.Equal(4, lines.Length);
        Assert.StartsWith("label;type;name;count;fps;", lines[0]);
        Assert.Equal(25, lines[0].Split(';').Length);

        var rows = lines.Skip(1).Select(l => l.Split(';')).ToArray();
        Assert.Equal(new[] { "baseline", "3", "24" }, rows.Select(r => r[1]));
        foreach (var row in rows)
        {
            Assert.Equal(25, row.Length);
            Assert.True(double.Parse(row[4], CultureInfo.InvariantCulture) > 0, "fps");
            Assert.True(double.Parse(row[5], CultureInfo.InvariantCulture) > 0, "cpuMs");
            Assert.True(double.Parse(row[16], CultureInfo.InvariantCulture) > 0, "modelObjects");
        }

        // Each crowd row counts its 20 monsters besides the hero; the baseline only the hero.
        Assert.Equal("0", rows[0][3]);
        Assert.All(rows.Skip(1), r => Assert.Equal("20", r[3]));
        Assert.All(rows.Skip(1), r => Assert.True(double.Parse(r[16], CultureInfo.InvariantCulture) >= 20));
        Assert.True(File.Exists(Path.Combine(dir, "shots", "_3.png")));
    }
}
