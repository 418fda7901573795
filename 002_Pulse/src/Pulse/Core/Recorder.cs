/*
 * Runs a loop about every two seconds that samples the machine, publishes the sample as the "live"
 * state, and folds it into 10-second raw rows and 5-minute per-process buckets. Each new minute
 * triggers minute and hour rollups and a settings reload. It then records the boot on the first
 * minute or checks alerts on later ones, refreshes health every fifth minute and purges hourly. A
 * non-service instance retires once a different service process is writing recent live samples.
 */
namespace Pulse.Core;

/// <summary>Samples the machine, folds it into history and fires alerts. Run by the service, or by whichever
/// app instance got there first, so that history never depends on an app being open.</summary>
public sealed class Recorder(string mode)
{
    public const int IntervalMs = 2000;
    public const int RawBucketSec = 10;   // one stored sample per 10 seconds

    // Running 10-second bucket.
    private readonly double[] _sum = new double[Col.Names.Length], _max = new double[Col.Names.Length];
    /// <summary>
    /// Count per column of values in the current raw bucket, alongside _sum and _max; a column left
    /// at zero is stored as null.
    /// </summary>
    private readonly int[] _n = new int[Col.Names.Length];
    /// <summary>
    /// Per-name totals for the current 5-minute bucket, compared case-insensitively; CpuSum is
    /// divided by _procTicks on flush.
    /// </summary>
    private readonly Dictionary<string, (double CpuSum, double CpuMax, double MemMax)> _procs = new(StringComparer.OrdinalIgnoreCase);
    private int _procTicks;
    /// <summary>
    /// Zero means no bucket or minute seen yet, so the first tick flushes nothing and is treated as
    /// the first minute.
    /// </summary>
    private long _rawBucket, _minute, _procBucket, _hour;
    private int _ticks;
    private Settings _cfg = new();
    private Db? _db;
    private Sampler? _sampler;
    public const int ProcBucketSec = 300;
    public bool Yielded { get; private set; }

    public void Run(CancellationToken ct)
    {
        try
        {
            _db = new Db();
            _sampler = new Sampler();
            _cfg = _db.LoadSettings();
            _sampler.Sample();                 // prime the rate counters
            // The wait gives the loop's first sample a full interval to measure; cancellation
            // during it ends Run.
            if (ct.WaitHandle.WaitOne(1000)) return;
            Log.Write("Recorder started (" + mode + ").");

            var sw = new System.Diagnostics.Stopwatch();
            while (!ct.IsCancellationRequested)
            {
                sw.Restart();
                try { if (!Tick()) break; }
                catch (Exception ex) { Log.Write("Tick: " + ex); }
                // Subtracting the tick's duration keeps a 2-second cadence with a 200 ms floor: a
                // 1900 ms tick waits 200 ms.
                int wait = Math.Max(200, IntervalMs - (int)sw.ElapsedMilliseconds);
                if (ct.WaitHandle.WaitOne(wait)) break;
            }
        }
        catch (Exception ex) { Log.Write("Recorder stopped: " + ex); }
        finally
        {
            _sampler?.Dispose();
            _db?.Dispose();
        }
    }

    /// <summary>One sample. Returns false when the service has taken over and this instance should retire.</summary>
    private bool Tick()
    {
        var s = _sampler!.Sample();
        s.Mode = mode;
        if (mode != "service")
        {
            var peer = _db!.GetState<Snapshot>("live");
            // Only a sample from another service process, less than 8 seconds older than ours,
            // causes a yield, so a stale live state from a stopped service is ignored.
            if (peer is not null && peer.Mode == "service" && peer.Pid != s.Pid && s.Ts - peer.Ts < 8)
            {
                Yielded = true;
                Log.Write("Service is recording; in-app recorder stopped.");
                return false;
            }
        }
        _db!.SetState("live", s);
        _ticks++;

        long bucket = s.Ts / RawBucketSec;
        // A sample at Ts 1010 falls in bucket 101, so bucket 100 is flushed under Ts 1000 before
        // this sample is added.
        if (_rawBucket != 0 && bucket != _rawBucket) FlushRaw();
        _rawBucket = bucket;

        long pb = s.Ts / ProcBucketSec;
        if (_procBucket != 0 && pb != _procBucket) FlushProcs();
        _procBucket = pb;
        Accumulate(s);

        long minute = s.Ts / 60;
        if (minute != _minute)
        {
            bool first = _minute == 0;
            _minute = minute;
            _db.Rollup(Db.Minute, 60, s.Ts);
            _db.Rollup(Db.Hour, 3600, s.Ts);
            _cfg = _db.LoadSettings();
            if (first) _db.AddBoot(s.BootTs); else Alerts(s);
            if (minute % 5 == 0) _db.SetState("health", Health.Compute(_db, s));
            long hour = s.Ts / 3600;
            if (hour != _hour) { _hour = hour; _db.Purge(_cfg.RetentionDays); }
        }
        // Computes health once early, on the third tick, so a report exists before the first
        // five-minute boundary.
        if (_ticks == 3) _db.SetState("health", Health.Compute(_db, s));
        return true;
    }

    private void Accumulate(Snapshot s)
    {
        var v = Col.FromSnapshot(s);
        for (int c = 0; c < v.Length; c++)
        {
            if (v[c] is not double d || double.IsNaN(d)) continue;
            _sum[c] += d;
            _max[c] = _n[c] == 0 ? d : Math.Max(_max[c], d);
            _n[c]++;
        }
        foreach (var p in _sampler!.LastGroups)
        {
            _procs.TryGetValue(p.Name, out var a);
            _procs[p.Name] = (a.CpuSum + p.Cpu, Math.Max(a.CpuMax, p.Cpu), Math.Max(a.MemMax, p.MemMb));
        }
        _procTicks++;
    }

    private void FlushRaw()
    {
        var row = new double?[_sum.Length];
        for (int c = 0; c < row.Length; c++)
        {
            // Because FromSnapshot feeds both columns the same readings, cpu readings 20, 40 and
            // 60 store 40 as cpu and 60 as cpu_max.
            row[c] = _n[c] == 0 ? null : (Col.IsMax(c) ? _max[c] : _sum[c] / _n[c]);
            _sum[c] = 0; _max[c] = 0; _n[c] = 0;
        }
        _db!.InsertRaw(_rawBucket * RawBucketSec, row);
    }

    private void FlushProcs()
    {
        if (_procTicks > 0)
        {
            // Keep busy processes for each category, about 30 rows per 5-minute bucket.
            var all = _procs
                .Select(p => (p.Key, Cpu: p.Value.CpuSum / _procTicks, p.Value.CpuMax, MemMax: p.Value.MemMax))
                .ToList();
            // Top 15 by average CPU plus top 15 by peak memory, deduplicated by name, gives at
            // most 30 rows.
            var keep = all.OrderByDescending(p => p.Cpu).Take(15)
                .Concat(all.OrderByDescending(p => p.MemMax).Take(15))
                .DistinctBy(p => p.Key);
            _db!.AddProcSamples(_procBucket * ProcBucketSec, keep.Select(p => (p.Key, p.Cpu, p.CpuMax, p.MemMax)));
        }
        _procs.Clear(); _procTicks = 0;
    }

    // ---- Alerts ----

    private void Alerts(Snapshot s)
    {
        if (!_cfg.AlertsEnabled) return;
        // Cooldown in seconds with a five-minute floor, so a setting of 2 gives 300.
        int cool = Math.Max(5, _cfg.AlertCooldownMinutes) * 60;

        bool Sustained(int col, int minutes, double threshold, out double avg)
        {
            minutes = Math.Max(1, minutes);
            var (a, n) = _db!.AvgRaw(col, s.Ts - minutes * 60);
            avg = a;
            // Needs 80% of the expected raw rows: a 5-minute window expects 30 rows and needs 24,
            // so a window missing more than 6 rows raises no alert.
            return n >= minutes * 60 / RawBucketSec * 0.8 && avg >= threshold;
        }

        if (Sustained(Col.Cpu, _cfg.CpuAlertMinutes, _cfg.CpuAlertPct, out double cpu))
        {
            var top = s.TopCpu.FirstOrDefault();
            _db!.AddAlert("cpu", 1, "Processor under heavy load",
                $"Averaged {cpu:0}% for the last {_cfg.CpuAlertMinutes} minutes." +
                (top is not null && top.Cpu >= 5 ? $" Biggest user: {top.Name} ({top.Cpu:0}%)." : ""), cool);
        }
        if (Sustained(Col.MemPct, _cfg.MemAlertMinutes, _cfg.MemAlertPct, out double mem))
        {
            var top = s.TopMem.FirstOrDefault();
            _db!.AddAlert("mem", 1, "Memory almost full",
                $"Averaged {mem:0}% for the last {_cfg.MemAlertMinutes} minutes." +
                (top is not null ? $" Largest: {top.Name} ({Fmt.Mb(top.MemMb)})." : ""), cool);
        }
        if (Sustained(Col.CpuTemp, _cfg.TempAlertMinutes, _cfg.CpuTempAlert, out double ct))
            _db!.AddAlert("cputemp", 2, "Processor running hot", $"Averaged {ct:0} °C for the last {_cfg.TempAlertMinutes} minutes.", cool);
        if (Sustained(Col.GpuTemp, _cfg.TempAlertMinutes, _cfg.GpuTempAlert, out double gt))
            _db!.AddAlert("gputemp", 2, "Graphics card running hot", $"Averaged {gt:0} °C for the last {_cfg.TempAlertMinutes} minutes.", cool);

        // Keys include the drive or disk name, so each gets its own cooldown; space alerts pass a
        // cooldown of at least a day.
        foreach (var d in s.Drives.Where(d => d.FreePct < _cfg.DiskFreeAlertPct))
            _db!.AddAlert("space:" + d.Name, 1, "Drive " + d.Name + " is nearly full",
                $"Only {Fmt.Gb(d.FreeGb)} free ({d.FreePct:0}%).", Math.Max(cool, 86400));

        foreach (var disk in s.Disks.Where(d => d.Health is "Warning" or "Unhealthy"))
            _db!.AddAlert("disk:" + disk.Id, 2, "Disk reports a problem",
                disk.Model + " reports its condition as " + disk.Health.ToLowerInvariant() + ". Back up its data.", 86400);
    }
}
