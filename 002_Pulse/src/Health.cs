/*
 * Builds the "System health" report from the last 24 hours of minute-level history plus the
 * current snapshot, and declares the data shapes that the report and its checks read. Compute
 * reads the minute series and a process summary from Db once, then passes them to each check in a
 * fixed order; that order is the order of the report's items. Leaks and Uptime run their own Db
 * queries. Each check turns its readings into a HealthItem on the shared status scale, with a
 * one-line summary and a longer detail. The helpers count NaN-free samples against thresholds, and
 * each sample counts as one minute.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pulse.Core;

/// <summary>
/// Turns the last day of readings into a plain-words assessment: what is fine,
/// what needs a look, and exactly what it concluded from.
/// </summary>
public static class Health
{
    /// <summary>
    /// The values match HealthItem.Status. Checks escalate with Math.Max, which works because Ok
    /// &lt; Watch &lt; Problem. Unknown is -1, so Math.Max never picks it over a real status.
    /// </summary>
    private const int Ok = 0, Watch = 1, Problem = 2, Unknown = -1;

    public static HealthReport Compute(Db db, Snapshot now)
    {
        // The 24-hour window ends at Fmt.Now, not at now.Ts. Only Uptime uses the snapshot's own
        // timestamp.
        long to = Fmt.Now;
        var day = db.GetSeries(Db.Minute, to - 86400, to);
        var procs = db.ProcSummary(to - 86400);
        // Each series row is treated as one minute, so 720 rows gives HoursOfData = 12.
        var report = new HealthReport { Ts = to, HoursOfData = day.Count / 60.0 };

        // Below about 15 minutes of history any average is noise, not a verdict.
        bool thin = day.Count < 15;
        // A nearly full day (23 hours or more) is described as 24 hours. Otherwise the real span
        // is shown, floored at one minute so an empty history still reads sensibly.
        string window = report.HoursOfData >= 23 ? "the last 24 hours"
                      : "the last " + Fmt.Hours(Math.Max(report.HoursOfData, 1.0 / 60));

        report.Items.Add(CpuLoad(day, procs, thin, window));
        report.Items.Add(CpuHeat(day, now, thin, window));
        report.Items.Add(Memory(day, now, thin, window));
        report.Items.Add(Leaks(db, to));
        report.Items.Add(DiskSpace(now));
        report.Items.Add(DiskHealth(now));
        report.Items.Add(DiskActivity(day, thin, window));
        // The GPU item appears only when there is a current GPU temperature or at least one
        // non-NaN GPU temperature in the day's history. Otherwise the report has no GPU line at
        // all.
        if (now.Gpu?.Temp != null || Valid(day, Col.GpuTempMax).Length > 0)
            report.Items.Add(GpuHeat(day, now, window));
        report.Items.Add(Uptime(db, now));

        return report;
    }

    // ---- helpers -----------------------------------------------------------

    private static double[] Valid(SeriesData s, int col) =>
        s.Count == 0 ? Array.Empty<double>() : s[col].Where(v => !double.IsNaN(v)).ToArray();

    /// <summary>
    /// Converts a count of samples at or above the threshold into hours. For example, 90 samples at
    /// 85 or more gives 1.5.
    /// </summary>
    private static double Hours(double[] v, double threshold) => v.Count(x => x >= threshold) / 60.0;

    /// <summary>
    /// Gives the fraction of samples at or above the threshold, and 0 for an empty array so there
    /// is no division by zero. For example, 300 of 1000 samples gives 0.3.
    /// </summary>
    private static double Share(double[] v, double threshold) => v.Length == 0 ? 0 : (double)v.Count(x => x >= threshold) / v.Length;

    private static HealthItem Item(string key, string title, int status, string summary, string detail = "")
        => new() { Key = key, Title = title, Status = status, Summary = summary, Detail = detail };

    /// <summary>
    /// Status depends on the share of minutes at 85% load or more: above half is Problem, above a
    /// fifth is Watch. For example, 400 of 1440 minutes is about 0.28, which gives Watch.
    /// </summary>
    private static HealthItem CpuLoad(SeriesData day, List<ProcHistory> procs, bool thin, string window)
    {
        double[] v = Valid(day, Col.Cpu);
        if (thin || v.Length == 0)
            return Item("cpu", "Processor load", Unknown, "Still collecting data.",
                "Pulse needs about 15 minutes of recordings before it can judge this.");

        double hot = Share(v, 85);
        int status = hot > 0.5 ? Problem : hot > 0.2 ? Watch : Ok;

        // The peak comes from the per-minute maximum column, not from the average column.
        // DefaultIfEmpty makes it 0 when that column has no valid values.
        string summary = $"Average {v.Average():0}% over {window}, peak {Valid(day, Col.CpuMax).DefaultIfEmpty(0).Max():0}%.";
        string detail = status == Ok
            ? "The processor has plenty of headroom."
            : "The processor ran above 85% for " + Fmt.Hours(Hours(v, 85)) + ". That is sustained heavy load.";

        // Names the process with the highest average CPU, but only when that average is at least
        // 1%.
        var top = procs.OrderByDescending(p => p.AvgCpu).FirstOrDefault();
        if (top != null && top.AvgCpu >= 1)
            detail += $" Biggest user: {top.Name} (average {top.AvgCpu:0.#}% of the whole processor).";

        return Item("cpu", "Processor load", status, summary, detail);
    }

    /// <summary>
    /// Falls back to the single current reading when there is no history. When there is no reading
    /// at all, the note is chosen first by missing elevation, then by whether the sensor driver is
    /// present.
    /// </summary>
    private static HealthItem CpuHeat(SeriesData day, Snapshot now, bool thin, string window)
    {
        double[] v = Valid(day, Col.CpuTempMax);
        if (v.Length == 0)
        {
            if (now.CpuTemp == null)
            {
                string note = !now.Elevated
                    ? "Pulse is recording from the dashboard without administrator rights. Install it with the setup program so the background service can read sensors."
                    : now.SensorDriver
                        ? "The sensor driver is installed but this processor did not report a temperature."
                        : "Reading the processor temperature needs the free PawnIO driver. See Settings for how to add it.";
                return Item("cputemp", "Processor temperature", Unknown, "No temperature reading available.", note);
            }
            // A single reading counts as one minute, which can never exceed the five-minute or
            // half-hour limits below. This fallback therefore always yields Ok.
            v = new[] { now.CpuTemp.GetValueOrDefault() };
        }

        double veryHot = Hours(v, 90), hot = Hours(v, 80);
        // More than five minutes at 90 °C or above gives Problem. Otherwise, more than half an
        // hour at 80 °C or above gives Watch.
        int status = veryHot > 5.0 / 60 ? Problem : hot > 0.5 ? Watch : Ok;

        string summary = $"Average {v.Average():0} °C over {window}, peak {v.Max():0} °C.";
        string detail = status switch
        {
            Problem => "The processor spent " + Fmt.Hours(veryHot) +
                       " at 90 °C or more. At that heat it slows itself down and wears faster. Check the fan, dust and thermal paste.",
            Watch => "The processor spent " + Fmt.Hours(hot) +
                     " at 80 °C or more. That is warm for long running. Cleaning dust or improving airflow would help.",
            _ => "Temperatures are comfortably within the safe range.",
        };

        // A current performance limit below 99% is reported as a speed cap, even when the
        // temperature status is Ok.
        if (now.PerfLimit is double p && p < 99)
            detail += $" Windows is currently capping processor speed at {p:0}%.";

        return Item("cputemp", "Processor temperature", thin && status == Ok ? Ok : status, summary, detail);
    }

    /// <summary>
    /// With thin or missing history, only the current percentage is judged: 95% or more gives
    /// Problem, 90% or more gives Watch.
    /// </summary>
    private static HealthItem Memory(SeriesData day, Snapshot now, bool thin, string window)
    {
        double[] v = Valid(day, Col.MemPctMax);
        string total = Fmt.Mb(now.MemTotalMb);

        if (thin || v.Length == 0)
        {
            int s = now.MemPct >= 95 ? Problem : now.MemPct >= 90 ? Watch : Ok;
            return Item("mem", "Memory", s, $"{now.MemPct:0}% of {total} in use right now.",
                "Pulse needs about 15 minutes of recordings to judge the trend.");
        }

        // Uses the per-minute peak column. More than 40% of minutes at 90% or above gives Problem;
        // more than 10% gives Watch.
        double packed = Share(v, 90);
        int status = packed > 0.4 ? Problem : packed > 0.1 ? Watch : Ok;

        // Running out of address space is worse than running out of RAM: programs
        // start refusing to open outright.
        if (now.CommitPct >= 92) status = Problem;

        // The average uses the plain percentage column, while the peak uses the maximum column.
        string summary = $"Average {Valid(day, Col.MemPct).Average():0}% of {total} in use over {window}, peak {v.Max():0}%.";
        string detail = status == Ok
            ? "There is enough free memory."
            : "Memory was above 90% for " + Fmt.Hours(Hours(v, 90)) +
              ". When memory is this full Windows moves data to disk, which makes everything slower.";

        if (now.CommitPct >= 92)
            detail += $" Committed memory is at {now.CommitPct:0}% of the limit, so programs may start failing to open.";

        // Takes the first entry of TopMem as the largest process.
        var top = now.TopMem.FirstOrDefault();
        if (top != null) detail += $" Largest right now: {top.Name} ({Fmt.Mb(top.MemMb)}).";

        return Item("mem", "Memory", status, summary, detail);
    }

    /// <summary>
    /// Looks for processes whose memory climbs steadily over three days of samples. A process needs
    /// at least 24 samples spanning four hours or more before it is judged.
    /// </summary>
    private static HealthItem Leaks(Db db, long ts)
    {
        // Three days of per-process samples.
        var rows = db.ProcRows(ts - 3 * 86400);
        var leaks = new List<(string Name, double Growth, double PerHour, double Now)>();

        foreach (var grp in rows.GroupBy(r => r.Name))
        {
            var s = grp.ToList();
            if (s.Count < 24) continue;

            // The first and last rows of the group are taken as the ends of the time span.
            double span = (s[^1].Ts - s[0].Ts) / 3600.0;
            if (span < 4) continue;

            // Least-squares slope, checked for linearity. A memory leak climbs in a
            // straight line; a program that warms up and settles does not.
            double meanT = s.Average(r => r.Ts), meanM = s.Average(r => r.MemMb);
            double sum = 0, sx = 0, sy = 0;
            foreach (var r in s) { sum += (r.Ts - meanT) * (r.MemMb - meanM); sx += (r.Ts - meanT) * (r.Ts - meanT); sy += (r.MemMb - meanM) * (r.MemMb - meanM); }
            // A series with no spread in time or in memory has no meaningful slope, and skipping
            // it avoids dividing by zero.
            if (sx <= 0 || sy <= 0) continue;
            double slope = sum / sx * 3600;                 // MB per hour
            // This is the squared correlation coefficient, from 0 to 1, where 1 means the points
            // lie exactly on a rising or falling line.
            double fit = sum * sum / (sx * sy);             // how straight the line is

            double growth = slope * span;                   // MB gained over the window
            // All three conditions must hold. For example, 20 MB/h over a 24-hour span gives 480
            // MB of growth, which qualifies if the fit is at least 0.75.
            if (slope >= 15 && growth >= 250 && fit >= 0.75)
                leaks.Add((grp.Key, growth, slope, s[^1].MemMb));
        }

        if (leaks.Count == 0)
        {
            // No leak plus less than four hours between the first and last rows gives Unknown
            // rather than a clean bill.
            if (rows.Count == 0 || rows[^1].Ts - rows[0].Ts < 4 * 3600)
                return Item("leak", "Memory growth", Unknown, "Still collecting data.",
                    "Pulse needs a few hours of recordings to spot a program whose memory keeps climbing.");
            return Item("leak", "Memory growth", Ok, "No program shows steadily climbing memory.",
                "A program whose memory only ever goes up eventually exhausts the machine. None is doing that.");
        }

        var worst = leaks.OrderByDescending(x => x.Growth).ToList();
        string summary = string.Join("; ", worst.Take(3).Select(x =>
            $"{x.Name} grew about {Fmt.Mb(x.Growth)} ({Fmt.Mb(x.PerHour)} per hour, now {Fmt.Mb(x.Now)})"));

        // Lists up to three offenders by total growth. Only the worst one decides the status: 2048
        // MB of growth or more gives Problem, otherwise Watch.
        return Item("leak", "Memory growth", worst[0].Growth >= 2048 ? Problem : Watch, worst[0].Name + " keeps using more memory.",
            summary + ". Restarting that program frees the memory.");
    }

    /// <summary>
    /// Any drive under 5% free gives Problem, and any under 10% gives Watch. A drive reporting zero
    /// total size has FreePct 0, so it counts as under 5%.
    /// </summary>
    private static HealthItem DiskSpace(Snapshot now)
    {
        if (now.Drives.Count == 0)
            return Item("space", "Disk space", Unknown, "No drives found.", "");

        var tight = now.Drives.Where(d => d.FreePct < 10).ToList();
        int status = now.Drives.Any(d => d.FreePct < 5) ? Problem : tight.Count > 0 ? Watch : Ok;

        // First() is safe here because the empty case already returned.
        var worst = now.Drives.OrderBy(d => d.FreePct).First();
        string summary = status == Ok
            ? $"All drives have room. Tightest is {worst.Name} with {Fmt.Gb(worst.FreeGb)} free."
            : string.Join(", ", tight.Select(d => $"{d.Name} has only {Fmt.Gb(d.FreeGb)} free ({d.FreePct:0}%)")) + ".";

        string detail = status == Ok
            ? ""
            : "A nearly full drive slows Windows down and can stop updates and programs from working. The system drive matters most.";

        return Item("space", "Disk space", status, summary, detail);
    }

    /// <summary>
    /// Each disk can add several concerns. Status only escalates through Math.Max, except
    /// "Unhealthy", which sets Problem directly.
    /// </summary>
    private static HealthItem DiskHealth(Snapshot now)
    {
        if (now.Disks.Count == 0)
            return Item("diskhealth", "Disk condition", Unknown, "Disk condition could not be read on this PC.", "");

        int status = Ok;
        var concerns = new List<string>();

        foreach (var d in now.Disks)
        {
            if (d.Health == "Unhealthy") { status = Problem; concerns.Add($"{d.Model} reports it is failing. Back up its data now."); }
            else if (d.Health == "Warning") { status = Math.Max(status, Watch); concerns.Add($"{d.Model} reports a warning."); }

            // At least 80% of rated life used gives Watch; 95% or more gives Problem.
            if (d.WearPct is double wear && wear >= 80)
            {
                status = Math.Max(status, wear >= 95 ? Problem : Watch);
                concerns.Add($"{d.Model} has used {wear:0}% of its rated life.");
            }

            // Missing error counts are treated as zero, so only a known positive total raises
            // Watch.
            if ((d.ReadErrors ?? 0) + (d.WriteErrors ?? 0) > 0)
            {
                status = Math.Max(status, Watch);
                concerns.Add($"{d.Model} has logged {(d.ReadErrors ?? 0) + (d.WriteErrors ?? 0):0} uncorrected errors.");
            }

            // The temperature limit is 55 °C for media reported as "HDD" and 70 °C for anything
            // else.
            if (d.TempC is double t && t >= (d.Media == "HDD" ? 55 : 70))
            {
                status = Math.Max(status, Watch);
                concerns.Add($"{d.Model} is running hot at {t:0} °C.");
            }
        }

        // When something is wrong, the first concern becomes the summary and is skipped from the
        // detail so it is not repeated.
        string summary = status != Ok ? concerns[0]
                       : now.Disks.Count == 1 ? now.Disks[0].Model + " reports healthy."
                       : $"All {now.Disks.Count} disks report healthy.";

        // Power-on hours are divided by 24 to show days. Wear is appended when it is known.
        var extra = now.Disks.Where(d => d.PowerOnHours != null)
                             .Select(d => $"{d.Model}: powered on {(d.PowerOnHours / 24):0} days in total" +
                                          (d.WearPct is double w ? $", {w:0}% of rated life used" : ""));
        string detail = string.Join(" ", concerns.Skip(status != Ok ? 1 : 0).Concat(extra.Select(e => e + ".")));

        // Trim removes the leading space when the detail was empty before this note was added.
        if (now.Disks.All(d => d.PowerOnHours == null) && !now.Elevated)
            detail = (detail + " Wear and running-hours figures need the background service installed by the setup program.").Trim();

        return Item("diskhealth", "Disk condition", status, summary, detail);
    }

    /// <summary>
    /// Status depends on the share of minutes at 90% busy or more: above 60% is Problem, above 30%
    /// is Watch.
    /// </summary>
    private static HealthItem DiskActivity(SeriesData day, bool thin, string window)
    {
        double[] v = Valid(day, Col.DiskActive);
        if (thin || v.Length == 0)
            return Item("diskbusy", "Disk activity", Unknown, "Still collecting data.", "");

        double busy = Share(v, 90);
        int status = busy > 0.6 ? Problem : busy > 0.3 ? Watch : Ok;

        string summary = $"Disks were busy {v.Average():0}% of the time on average over {window}.";
        string detail = status == Ok
            ? "The disks are not a bottleneck."
            : "The disks were working flat out for " + Fmt.Hours(Hours(v, 90)) +
              ". Constant disk work makes the PC sluggish and adds wear, and is often caused by too little memory.";

        return Item("diskbusy", "Disk activity", status, summary, detail);
    }

    private static HealthItem GpuHeat(SeriesData day, Snapshot now, string window)
    {
        double[] v = Valid(day, Col.GpuTempMax);
        // Without history, the current temperature is used, or 0 if that is absent too. Like
        // CpuHeat's fallback, one sample can never reach the time limits, so this path yields Ok.
        if (v.Length == 0) v = new[] { now.Gpu?.Temp ?? 0 };

        double veryHot = Hours(v, 95), hot = Hours(v, 85);
        // The limits here are 95 °C (Problem, more than five minutes) and 85 °C (Watch, more than
        // half an hour), higher than the processor's.
        int status = veryHot > 5.0 / 60 ? Problem : hot > 0.5 ? Watch : Ok;

        string summary = $"Average {v.Average():0} °C over {window}, peak {v.Max():0} °C.";
        string detail = status switch
        {
            Problem => "The graphics card spent " + Fmt.Hours(veryHot) + " at 95 °C or more. Check its fan and clean out dust.",
            Watch => "The graphics card spent " + Fmt.Hours(hot) + " at 85 °C or more, which is warm for long running.",
            _ => "Graphics card temperatures are within the safe range.",
        };

        return Item("gputemp", "Graphics card temperature", status, summary, detail);
    }

    /// <summary>
    /// This check returns only Ok or Watch. More than 14 days since boot gives Watch.
    /// </summary>
    private static HealthItem Uptime(Db db, Snapshot now)
    {
        // Math.Max clamps to zero when the boot time is later than the snapshot time, so the span
        // is never negative.
        TimeSpan up = TimeSpan.FromSeconds(Math.Max(0, now.Ts - now.BootTs));
        int status = up.TotalDays > 14 ? Watch : Ok;
        string detail = status == Ok
            ? "Recent enough that a restart is not needed."
            : "Long stretches without a restart let memory fragmentation and stuck background tasks build up, and pending Windows updates stay uninstalled. A restart is worthwhile.";

        var boots = db.RecentBoots(5);
        // Up to five recent boots are requested. They are listed only when more than one comes
        // back.
        if (boots.Count > 1)
            detail += " Recent starts: " + string.Join(", ", boots.Select(b => Fmt.Local(b).ToString("d MMM HH:mm"))) + ".";

        return Item("uptime", "Time since restart", status, "Running for " + Fmt.Span(up) + " without a restart.", detail);
    }
}

/// <summary>
/// One drive's capacity, in gigabytes.
/// </summary>
public sealed class DriveStat
{
    public string Name { get; set; } = "";
    public string Label { get; set; } = "";
    public double TotalGb { get; set; }
    public double FreeGb { get; set; }
    /// <summary>
    /// Both percentages are 0 when TotalGb is not positive. For example, 500 GB total with 50 GB
    /// free gives UsedPct 90 and FreePct 10.
    /// </summary>
    public double UsedPct => TotalGb > 0 ? (TotalGb - FreeGb) / TotalGb * 100.0 : 0;
    public double FreePct => TotalGb > 0 ? FreeGb / TotalGb * 100.0 : 0;
}

/// <summary>
/// One physical disk's identity and condition. The nullable fields stay null when a figure could
/// not be read. DiskHealth skips or defaults those fields accordingly.
/// </summary>
public sealed class PhysDisk
{
    public string Id { get; set; } = "";
    public string Model { get; set; } = "";
    public string Media { get; set; } = "Unknown";
    public double SizeGb { get; set; }
    /// <summary>
    /// DiskHealth reacts only to the exact strings "Unhealthy" and "Warning". Any other value
    /// counts as healthy.
    /// </summary>
    public string Health { get; set; } = "Unknown";
    public double? TempC { get; set; }
    public double? PowerOnHours { get; set; }
    public double? WearPct { get; set; }
    public double? WrittenGb { get; set; }
    public double? ReadErrors { get; set; }
    public double? WriteErrors { get; set; }
}

public sealed class GpuStat
{
    public string Name { get; set; } = "";
    public double? Load { get; set; }
    public double? Temp { get; set; }
    public double? MemUsedMb { get; set; }
    public double? MemTotalMb { get; set; }
    public double? FanPct { get; set; }
    public double? FanRpm { get; set; }
    public double? PowerW { get; set; }

    /// <summary>
    /// Null unless both memory figures are present and the total is positive. For example, 2048 MB
    /// used of 8192 MB gives 25.
    /// </summary>
    public double? MemPct => MemUsedMb is double u && MemTotalMb is double t && t > 0 ? u / t * 100 : null;
}

/// <summary>One raw hardware sensor.</summary>
public sealed class SensorReading
{
    public string Hardware { get; set; } = "";
    public string Name { get; set; } = "";
    public string Type { get; set; } = "";
    public double Value { get; set; }
}

/// <summary>
/// One process's resource use. Name is the key that the health checks group and display by.
/// </summary>
public sealed class ProcStat
{
    public string Name { get; set; } = "";
    public int Count { get; set; }
    public double Cpu { get; set; }
    public double MemMb { get; set; }
    public double IoBps { get; set; }
}

/// <summary>
/// The state of the machine at one moment. Ts and BootTs are compared as seconds, since Uptime
/// turns their difference into a TimeSpan with FromSeconds.
/// </summary>
public sealed class Snapshot
{
    public long Ts { get; set; }
    public string Machine { get; set; } = "";
    public string Os { get; set; } = "";
    public string Mode { get; set; } = "";
    public int Pid { get; set; }
    /// <summary>
    /// When false, the health notes explain that sensor and disk-wear figures need the background
    /// service.
    /// </summary>
    public bool Elevated { get; set; }
    public bool SensorDriver { get; set; }
    public long BootTs { get; set; }

    public int Cores { get; set; }
    public int Logical { get; set; }
    public string CpuName { get; set; } = "";
    public double Cpu { get; set; }
    public double[] CoreLoads { get; set; } = Array.Empty<double>();
    public double? CpuMhz { get; set; }
    public double NominalMhz { get; set; }
    public double? CpuTemp { get; set; }
    public double? PerfLimit { get; set; }

    public double MemTotalMb { get; set; }
    public double MemUsedMb { get; set; }
    public double MemPct { get; set; }
    public double CommitUsedMb { get; set; }
    public double CommitLimitMb { get; set; }
    /// <summary>
    /// At 92% or above, Memory forces Problem regardless of the RAM trend.
    /// </summary>
    public double CommitPct { get; set; }

    public List<DriveStat> Drives { get; set; } = new();
    public List<PhysDisk> Disks { get; set; } = new();
    public double? DiskReadBps { get; set; }
    public double? DiskWriteBps { get; set; }
    public double? DiskActivePct { get; set; }

    public double NetDownBps { get; set; }
    public double NetUpBps { get; set; }

    /// <summary>
    /// Null when no graphics card was read. Compute checks it with a null-conditional before adding
    /// the GPU item.
    /// </summary>
    public GpuStat? Gpu { get; set; }
    public List<SensorReading> Sensors { get; set; } = new();

    public int ProcCount { get; set; }
    public int ThreadCount { get; set; }
    public int HandleCount { get; set; }
    public List<ProcStat> TopCpu { get; set; } = new();
    public List<ProcStat> TopMem { get; set; } = new();
}

/// <summary>
/// Alert thresholds in percent or degrees, with durations in minutes. These are the defaults used
/// until other values are set.
/// </summary>
public sealed class Settings
{
    public bool AlertsEnabled { get; set; } = true;
    public double CpuAlertPct { get; set; } = 90;
    public int CpuAlertMinutes { get; set; } = 5;
    public double MemAlertPct { get; set; } = 90;
    public int MemAlertMinutes { get; set; } = 5;
    public double DiskFreeAlertPct { get; set; } = 10;
    public double CpuTempAlert { get; set; } = 85;
    public double GpuTempAlert { get; set; } = 85;
    public int TempAlertMinutes { get; set; } = 2;
    public int AlertCooldownMinutes { get; set; } = 60;
    public int RetentionDays { get; set; } = 30;
}

/// <summary>One line of the "System health" panel.</summary>
public sealed class HealthItem
{
    /// <summary>
    /// A stable identifier for the line, such as "cpu", "mem" or "leak", separate from the display
    /// Title.
    /// </summary>
    public string Key { get; set; } = "";
    public string Title { get; set; } = "";
    /// <summary>0 normal, 1 keep an eye on it, 2 needs attention, -1 not enough data.</summary>
    public int Status { get; set; }
    public string Summary { get; set; } = "";
    public string Detail { get; set; } = "";
}
