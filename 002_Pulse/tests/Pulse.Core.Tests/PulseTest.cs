using Microsoft.Data.Sqlite;
using Pulse.Core;

namespace Pulse.Core.Tests;

/// <summary>Every test class shares the one database at <see cref="Paths.DbFile"/> and the process's LHM_SENSORS,
/// so all run in one collection, one after another, each from an empty database.</summary>
[Collection("Pulse database")]
public abstract class PulseTest : IDisposable
{
    protected readonly Db Db;

    protected PulseTest()
    {
        // Pooled connections keep the file open, so the pools are cleared first. The -wal and -shm
        // companions are deleted too, so no earlier pages reach the new database.
        SqliteConnection.ClearAllPools();
        Paths.EnsureDataDir();
        foreach (var suffix in new[] { "", "-wal", "-shm" }) File.Delete(Paths.DbFile + suffix);
        Db = new Db();
    }

    public void Dispose() => Db.Dispose();

    /// <summary>Points the LibreHardwareMonitor stand-in at a file holding <paramref name="json"/>.</summary>
    protected static void UseSensors(string json)
    {
        string file = Path.Combine(Path.GetTempPath(), "pulse-tests-sensors.json");
        File.WriteAllText(file, json);
        Environment.SetEnvironmentVariable("LHM_SENSORS", file);
    }

    /// <summary>A stored row with only the given columns set.</summary>
    protected static double?[] Row(params (int Col, double Value)[] values)
    {
        // The row is as long as Col.Names, and columns that are not given stay null.
        var row = new double?[Col.Names.Length];
        foreach (var (col, value) in values) row[col] = value;
        return row;
    }

    /// <summary>
    /// This polls every 100 ms and fails the test once the deadline passes.
    /// </summary>
    protected static void WaitFor(Func<bool> condition, int seconds, string what)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < until, "Timed out waiting for " + what);
            Thread.Sleep(100);
        }
    }
}
