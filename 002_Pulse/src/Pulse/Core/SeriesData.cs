namespace Pulse.Core;

/// <summary>Column layout shared by the database, tray and UI.</summary>
public static class Col
{
    /// <summary>
    /// These indexes must match the positions in Names and in FromSnapshot, so a new column means
    /// changing all three together.
    /// </summary>
    public const int Cpu = 0, CpuMax = 1, CpuTemp = 2, CpuTempMax = 3, CpuMhz = 4,
        MemPct = 5, MemPctMax = 6, MemUsedMb = 7, CommitPct = 8,
        GpuLoad = 9, GpuLoadMax = 10, GpuTemp = 11, GpuTempMax = 12, GpuMemPct = 13,
        DiskRead = 14, DiskWrite = 15, DiskActive = 16, DiskActiveMax = 17,
        NetDown = 18, NetUp = 19, Procs = 20;

    public static readonly string[] Names =
    [
        "cpu", "cpu_max", "cpu_temp", "cpu_temp_max", "cpu_mhz",
        "mem_pct", "mem_pct_max", "mem_used_mb", "commit_pct",
        "gpu_load", "gpu_load_max", "gpu_temp", "gpu_temp_max", "gpu_mem_pct",
        "disk_read", "disk_write", "disk_active", "disk_active_max",
        "net_down", "net_up", "procs"
    ];

    /// <summary>
    /// Columns whose name ends in "_max" are stored as the bucket's peak, and all others as the
    /// mean.
    /// </summary>
    public static bool IsMax(int c) => Names[c].EndsWith("_max", StringComparison.Ordinal);

    /// <summary>Convert one live sample to the stored column layout – avg columns get the value, max columns the same value.</summary>
    public static double?[] FromSnapshot(Snapshot s) =>
    [
        s.Cpu, s.Cpu, s.CpuTemp, s.CpuTemp, s.CpuMhz,
        s.MemPct, s.MemPct, s.MemUsedMb, s.CommitPct,
        s.Gpu?.Load, s.Gpu?.Load, s.Gpu?.Temp, s.Gpu?.Temp, s.Gpu?.MemPct,
        s.DiskReadBps, s.DiskWriteBps, s.DiskActivePct, s.DiskActivePct,
        s.NetDownBps, s.NetUpBps, s.ProcCount
    ];
}

public sealed class SeriesData
{
    public long[] Ts = [];
    public double[][] Cols = [];   // indexed by Col.*
    public int Count => Ts.Length;
    /// <summary>
    /// This returns the stored array itself, so writes through it change this SeriesData.
    /// </summary>
    public double[] this[int col] => Cols[col];
}
