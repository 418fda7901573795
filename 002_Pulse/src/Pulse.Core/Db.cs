/*
 * Stores metric samples, per-process samples, JSON state, alerts and boot times in one SQLite
 * database. Every statement runs over one shared connection while holding _gate. InsertRaw writes
 * raw one-second rows, and Rollup builds the minute and hour tiers from the tier below. Purge
 * trims each table by age, so a tier's Rollup must run before Purge deletes the source rows it
 * needs. All samples SQL lists its value columns in Col.Names order, which also sets the table
 * layout.
 */
using Microsoft.Data.Sqlite;
using System.Collections.Concurrent;
using System.Text.Json;

namespace Pulse.Core;

/// <summary>Zeitreihen-Speicher mit SQLite-Round-Robin-Archiv.
/// samples: tier = 0 Roh (1 s), 1 Minuten-Mittel, 2 Stunden-Mittel.</summary>
public sealed class Db : IDisposable
{
    /// <summary>
    /// Rollup reads from tier - 1, so Minute is built from Raw and Hour from Minute; these values
    /// must stay consecutive.
    /// </summary>
    public const int Raw = 0, Minute = 1, Hour = 2;

    /// <summary>
    /// The constructor opens this connection and Dispose closes it. Cmd does not lock, so every use
    /// must run inside _gate.
    /// </summary>
    private readonly SqliteConnection _c;
    private readonly object _gate = new();

    /// <summary>
    /// The CREATE IF NOT EXISTS statements let this run against an existing file. A table that
    /// already exists keeps its old columns, even if Col.Names has changed.
    /// </summary>
    public Db()
    {
        Paths.EnsureDataDir();
        _c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Paths.DbFile }.ToString());
        _c.Open();
        // WAL mode writes beside the database into a -wal file, which FileSize adds in.
        // busy_timeout makes a locked database wait up to 5000 ms before failing.
        Exec("PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL; PRAGMA busy_timeout=5000;");
        // For names cpu and mem this gives "cpu REAL, mem REAL".
        string cols = string.Join(", ", Col.Names.Select(n => n + " REAL"));
        // The (tier, ts) key allows one row per tier and second, which the INSERT OR REPLACE in
        // InsertRaw and Rollup relies on.
        Exec($@"CREATE TABLE IF NOT EXISTS samples (tier INTEGER NOT NULL, ts INTEGER NOT NULL, {cols}, PRIMARY KEY (tier, ts)) WITHOUT ROWID;
CREATE TABLE IF NOT EXISTS proc_samples (ts INTEGER NOT NULL, name TEXT NOT NULL, cpu_avg REAL, cpu_max REAL, mem_mb REAL, PRIMARY KEY (ts, name)) WITHOUT ROWID;
CREATE TABLE IF NOT EXISTS state (key TEXT PRIMARY KEY, value TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS alerts (id INTEGER PRIMARY KEY AUTOINCREMENT, ts INTEGER NOT NULL, key TEXT NOT NULL, severity INTEGER NOT NULL, title TEXT NOT NULL, message TEXT NOT NULL, shown INTEGER NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS boots (boot_ts INTEGER PRIMARY KEY);");
    }

    public void Dispose() => _c.Dispose();

    /// <summary>
    /// A null value is bound as DBNull, so it is stored as SQL NULL.
    /// </summary>
    private SqliteCommand Cmd(string sql, params (string, object?)[] args)
    {
        var cmd = _c.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in args) cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return cmd;
    }
    private void Exec(string sql, params (string, object?)[] args) { lock (_gate) using (var c = Cmd(sql, args)) c.ExecuteNonQuery(); }

    // ---------- Zustand ----------
    public void SetState<T>(string key, T value) =>
        Exec("INSERT INTO state (key, value) VALUES (@k, @v) ON CONFLICT(key) DO UPDATE SET value = excluded.value",
             ("@k", key), ("@v", JsonSerializer.Serialize(value)));

    /// <summary>
    /// Returns null when the key is missing or the stored JSON cannot be deserialized to T.
    /// </summary>
    public T? GetState<T>(string key) where T : class
    {
        lock (_gate)
        using (var c = Cmd("SELECT value FROM state WHERE key = @k", ("@k", key)))
            return c.ExecuteScalar() is string json ? Deserialize<T>(json) : null;
    }

    /// <summary>
    /// Any deserialization exception becomes null, so callers cannot tell bad JSON from a missing
    /// key.
    /// </summary>
    private static T? Deserialize<T>(string json) where T : class { try { return JsonSerializer.Deserialize<T>(json); } catch { return null; } }

    /// <summary>
    /// A missing or unreadable settings entry falls back to a new Settings.
    /// </summary>
    public Settings LoadSettings() => GetState<Settings>("settings") ?? new Settings();
    public void SaveSettings(Settings s) => SetState("settings", s);

    // ---------- Schreiben ----------
    public void InsertRaw(long ts, double?[] values)
    {
        // Parameter @vN goes to the N-th name in Col.Names, so values must match that order and
        // length.
        var sb = new System.Text.StringBuilder("INSERT OR REPLACE INTO samples (tier, ts, ")
            .Append(string.Join(", ", Col.Names)).Append(") VALUES (0, @ts");
        var args = new List<(string, object?)> { ("@ts", ts) };
        for (int i = 0; i < values.Length; i++)
        {
            sb.Append(", @v").Append(i);
            // NaN and null are both stored as NULL, which avg, max and count skip.
            args.Add(("@v" + i, values[i] is double d && !double.IsNaN(d) ? d : null));
        }
        sb.Append(')');
        Exec(sb.ToString(), args.ToArray());
    }

    // max-Spalten werden mit max statt avg verdichtet.
    private static string AggList() => string.Join(", ", Col.Names.Select((n, i) =>
        Col.IsMax(i) ? $"max({n})" : $"avg({n})"));

    /// <summary>Schreibt fehlende vollständige Buckets der Stufe <paramref name="tier"/> aus der Stufe davor.</summary>
    public void Rollup(int tier, int bucketSec, long now)
    {
        // last is the first bucket after the newest existing row of this tier. With no rows it is
        // 0, so all source rows are rolled up.
        long last; lock (_gate) using (var c = Cmd("SELECT max(ts) FROM samples WHERE tier = @t", ("@t", tier)))
            last = c.ExecuteScalar() is long t ? t + bucketSec : 0;
        // Example: now = 3725 and bucketSec = 60 give until = 3720. Bucket 3660–3719 is written;
        // bucket 3720 is still filling and is left for a later call.
        long until = now / bucketSec * bucketSec; // nur volle Buckets
        // Nothing is written until at least one new full bucket lies between last and until.
        if (until <= last) return;
        // Source rows are grouped by bucket start and condensed with AggList. REPLACE overwrites a
        // bucket that already exists.
        Exec($@"INSERT OR REPLACE INTO samples (tier, ts, {string.Join(", ", Col.Names)})
SELECT @t, ts / @b * @b AS bucket, {AggList()} FROM samples
WHERE tier = @src AND ts >= @from AND ts < @to GROUP BY bucket",
            ("@t", tier), ("@b", bucketSec), ("@src", tier - 1), ("@from", last), ("@to", until));
    }

    // ---------- Lesen ----------
    public SeriesData GetSeries(int tier, long from, long to, int bucketSec = 0)
    {
        // With bucketSec > 0 the rows are condensed on the fly; otherwise rows come back as
        // stored. Both bounds are inclusive.
        string sql = bucketSec > 0
            ? $"SELECT ts / @b * @b AS bucket, {AggList()} FROM samples WHERE tier = @t AND ts >= @from AND ts <= @to GROUP BY bucket ORDER BY bucket"
            : $"SELECT ts, {string.Join(", ", Col.Names)} FROM samples WHERE tier = @t AND ts >= @from AND ts <= @to ORDER BY ts";

        var ts = new List<long>();
        var cols = Col.Names.Select(_ => new List<double>()).ToArray();
        // @b is bound even when unused and is clamped to at least 1.
        lock (_gate) using (var c = Cmd(sql, ("@t", tier), ("@from", from), ("@to", to), ("@b", Math.Max(1, bucketSec))))
        using (var r = c.ExecuteReader())
            while (r.Read())
            {
                ts.Add(r.GetInt64(0));
                // Reader column 0 is ts or bucket, so value i is at i + 1. NULL becomes NaN.
                for (int i = 0; i < cols.Length; i++) cols[i].Add(r.IsDBNull(i + 1) ? double.NaN : r.GetDouble(i + 1));
            }
        return new SeriesData { Ts = ts.ToArray(), Cols = cols.Select(c => c.ToArray()).ToArray() };
    }

    /// <summary>Mittel und Messpunktzahl einer Roh-Spalte ab <paramref name="from"/>.</summary>
    public (double avg, int samples) AvgRaw(int col, long from)
    {
        // count counts only non-null values. If there are none, avg is NULL and the result is
        // (NaN, 0).
        lock (_gate) using (var c = Cmd($"SELECT avg({Col.Names[col]}), count({Col.Names[col]}) FROM samples WHERE tier = 0 AND ts >= @from", ("@from", from)))
        using (var r = c.ExecuteReader())
            return r.Read() && !r.IsDBNull(0) ? (r.GetDouble(0), r.GetInt32(1)) : (double.NaN, 0);
    }

    /// <summary>Netzvolumen je lokalem Tag aus den Minuten-Zeilen: Σ net × 60 = Bytes,
    /// getrennt nach Download und Upload.</summary>
    public List<(DateTime Day, double Down, double Up)> NetDaily(int days)
    {
        // Today's UTC offset is applied to every row, so days before a daylight-saving change are
        // cut at the current offset.
        long off = (long)TimeZoneInfo.Local.GetUtcOffset(DateTime.Now).TotalSeconds;
        var list = new List<(DateTime, double, double)>();
        // Example: ts = 3·86400 + 3600 and off = 7200 give d = 3, the fourth day after the epoch
        // in local time.
        lock (_gate) using (var c = Cmd(
            $"SELECT (ts + @off) / 86400 AS d, sum(net_down) * 60, sum(net_up) * 60 FROM samples\n"
            + $"WHERE tier = 1 AND ts >= @from GROUP BY d ORDER BY d DESC",
            ("@off", off), ("@from", Fmt.Now - days * 86400L)))
        using (var r = c.ExecuteReader())
            while (r.Read())
                list.Add((DateTime.UnixEpoch.AddDays(r.GetInt64(0)),
                          r.IsDBNull(1) ? 0 : r.GetDouble(1), r.IsDBNull(2) ? 0 : r.GetDouble(2)));
        return list;
    }

    /// <summary>
    /// All rows go in one transaction. If an insert throws before Commit, disposing tx rolls back
    /// the whole batch.
    /// </summary>
    public void AddProcSamples(long ts, IEnumerable<(string Name, double CpuAvg, double CpuMax, double MemMb)> rows)
    {
        lock (_gate)
        using (var tx = _c.BeginTransaction())
        {
            foreach (var (name, cpuAvg, cpuMax, memMb) in rows)
            {
                using var c = Cmd("INSERT OR REPLACE INTO proc_samples (ts, name, cpu_avg, cpu_max, mem_mb) VALUES (@ts, @n, @a, @m, @mem)",
                    ("@ts", ts), ("@n", name), ("@a", cpuAvg), ("@m", cpuMax), ("@mem", memMb));
                // Each command must be joined to tx, or it would run outside the open transaction.
                c.Transaction = tx;
                c.ExecuteNonQuery();
            }
            tx.Commit();
        }
    }

    /// <summary>
    /// Rows are ordered by ts, so ProcSummary's First and Last give the earliest and latest memory
    /// values.
    /// </summary>
    public List<(long Ts, string Name, double Cpu, double MemMb)> ProcRows(long from)
    {
        var rows = new List<(long, string, double, double)>();
        lock (_gate) using (var c = Cmd("SELECT ts, name, cpu_avg, mem_mb FROM proc_samples WHERE ts >= @from ORDER BY ts", ("@from", from)))
        using (var r = c.ExecuteReader())
            while (r.Read()) rows.Add((r.GetInt64(0), r.GetString(1), r.GetDouble(2), r.GetDouble(3)));
        return rows;
    }

    /// <summary>Verdichtet den Prozessverlauf ab <paramref name="from"/> zu Kennzahlen je Prozess:
    /// Summe der CPU-Mittel geteilt durch die Zahl der Messzeitpunkte — proc_samples hat keine 0-%-Zeilen,
    /// ein Prozess ohne CPU-Last im Intervall fehlt.</summary>
    public List<ProcHistory> ProcSummary(long from)
    {
        var rows = ProcRows(from);
        // periods counts distinct timestamps across all processes. Example: 3 timestamps and one
        // process seen twice at 30 and 60 give AvgCpu = 90 / 3 = 30.
        int periods = rows.Select(r => r.Ts).Distinct().Count();
        if (periods == 0) return new List<ProcHistory>();
        return rows
            .GroupBy(r => r.Name)
            .Select(g => new ProcHistory
            {
                Name = g.Key,
                AvgCpu = g.Sum(x => x.Cpu) / periods,
                MaxCpu = g.Max(x => x.Cpu),
                MaxMemMb = g.Max(x => x.MemMb),
                FirstMemMb = g.First().MemMb,
                LastMemMb = g.Last().MemMb
            })
            .ToList();
    }

    // ---------- Alerts ----------
    /// <summary>Legt einen Alert an, sofern der Alert-Cooldown für <paramref name="key"/> abgelaufen ist.</summary>
    public bool AddAlert(string key, int severity, string title, string message, int cooldownSec)
    {
        // The cooldown check and the insert share one lock, so two calls through this instance
        // cannot both pass the check for the same key.
        long now = Fmt.Now;
        lock (_gate)
        {
            using (var c = Cmd("SELECT count(*) FROM alerts WHERE key = @k AND ts > @since", ("@k", key), ("@since", now - cooldownSec)))
                if (c.ExecuteScalar() is long n && n > 0) return false;
            using var c2 = Cmd("INSERT INTO alerts (ts, key, severity, title, message) VALUES (@ts, @k, @s, @t, @m)",
                ("@ts", now), ("@k", key), ("@s", severity), ("@t", title), ("@m", message));
            c2.ExecuteNonQuery();
        }
        return true;
    }

    /// <summary>
    /// Does not lock; both callers already hold _gate.
    /// </summary>
    private List<AlertRow> ReadAlerts(string sql, params (string, object?)[] args)
    {
        var list = new List<AlertRow>();
        using (var c = Cmd(sql, args))
        using (var r = c.ExecuteReader())
            while (r.Read())
                list.Add(new AlertRow { Id = r.GetInt64(0), Ts = r.GetInt64(1), Key = r.GetString(2), Severity = r.GetInt32(3), Title = r.GetString(4), Message = r.GetString(5) });
        return list;
    }

    public List<AlertRow> TakeUnshownAlerts()
    {
        lock (_gate)
        {
            var list = ReadAlerts("SELECT id, ts, key, severity, title, message FROM alerts WHERE shown = 0 ORDER BY id");
            if (list.Count > 0)
                using (var c = Cmd("UPDATE alerts SET shown = 1 WHERE id <= @id", ("@id", list[^1].Id))) c.ExecuteNonQuery();
            return list;
        }
    }

    public List<AlertRow> RecentAlerts(int count)
    {
        // Returns the newest count alerts first, whether shown or not.
        lock (_gate) return ReadAlerts("SELECT id, ts, key, severity, title, message FROM alerts ORDER BY id DESC LIMIT @n", ("@n", count));
    }

    // ---------- Bootzeiten ----------
    public void AddBoot(long bootTs)
    {
        // Example: with 1000 stored, 1100 is skipped (difference 100) and 1200 is inserted
        // (difference 200).
        lock (_gate)
        {
            // counts any existing entries within tolerance
            using (var c = Cmd("SELECT count(*) FROM boots WHERE abs(boot_ts - @b) < 180", ("@b", bootTs)))
                if (c.ExecuteScalar() is long n && n > 0) return;

            // OR IGNORE also covers an exact duplicate of the primary key.
            using var c2 = Cmd("INSERT OR IGNORE INTO boots (boot_ts) VALUES (@b)", ("@b", bootTs));
            c2.ExecuteNonQuery();
        }
    }

    public List<long> RecentBoots(int count)
    {
        var list = new List<long>();
        lock (_gate) using (var c = Cmd("SELECT boot_ts FROM boots ORDER BY boot_ts DESC LIMIT @n", ("@n", count)))
        using (var r = c.ExecuteReader()) while (r.Read()) list.Add(r.GetInt64(0));
        return list;
    }

    // ---------- Wartung ----------
    public void Purge(int retentionDays)
    {
        // Raw rows keep one day, minute rows retentionDays (at least 1), hour rows 365 days,
        // process rows 14 days and alerts 90 days. state and boots are not purged.
        long now = Fmt.Now;
        Exec("DELETE FROM samples WHERE tier = 0 AND ts < @a", ("@a", now - 24 * 3600));
        Exec("DELETE FROM samples WHERE tier = 1 AND ts < @a", ("@a", now - Math.Max(1, retentionDays) * 86400L));
        Exec("DELETE FROM samples WHERE tier = 2 AND ts < @a", ("@a", now - 365 * 86400L));
        Exec("DELETE FROM proc_samples WHERE ts < @a", ("@a", now - 14 * 86400L));
        Exec("DELETE FROM alerts WHERE ts < @a", ("@a", now - 90 * 86400L));
    }

    /// <summary>Dateigröße samt WAL.</summary>
    public static long FileSize()
    {
        // Reads file lengths without _gate, and counts only files that exist.
        long n = 0;
        foreach (var suffix in new[] { "", "-wal" })
        { var f = new FileInfo(Paths.DbFile + suffix); if (f.Exists) n += f.Length; }
        return n;
    }
}
