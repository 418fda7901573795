/*
 * Collects one Windows system-health snapshot per call to Sample: CPU load and clock, memory,
 * fixed drives, network throughput, per-process CPU, memory and I/O grouped by image name,
 * hardware sensor readings, and physical disk health. Counters such as CPU ticks, network bytes
 * and process times are cumulative, so the class keeps the previous reading in fields and turns
 * the difference into a rate using the time elapsed since the last call. Disk health is queried on
 * a background task at most once every 300 Fmt.Now units, and each snapshot gets the latest
 * finished result. Call Dispose to close the sensor library, the performance counters and the
 * unmanaged process buffer.
 */
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace Pulse.Core;

/// <summary>
/// Holds cross-call state for rate calculations, so one instance should be sampled repeatedly
/// rather than recreated.
/// </summary>
public sealed class Sampler : IDisposable
{
    private readonly double _nominalMhz;
    /// <summary>
    /// _cores starts as a copy of the logical count and is replaced by the physical core count when
    /// the WMI query in the constructor succeeds.
    /// </summary>
    private readonly int _cores, _logical = Environment.ProcessorCount;
    private readonly string _cpuName = "CPU";
    private readonly bool _elevated;
    private readonly string _os;

    /// <summary>
    /// Per-core idle and total tick counts from the previous ReadCpu; an array length that differs
    /// from the current core count means no usable baseline.
    /// </summary>
    private long[] _prevIdle = [], _prevTotal = [];
    /// <summary>
    /// Stopwatch timestamp of the previous Sample; zero means no earlier call, so the first elapsed
    /// time is 0.
    /// </summary>
    private long _prevStamp;
    private long _prevRx, _prevTx;
    /// <summary>
    /// False until the first network reading has been stored, so the first call reports no rates
    /// instead of the lifetime byte totals.
    /// </summary>
    private bool _netPrimed;

    /// <summary>
    /// Each counter becomes null when it cannot be created or when a read fails, and after that it
    /// is skipped.
    /// </summary>
    private PerformanceCounter? _pcPerf, _pcLimit, _pcRead, _pcWrite, _pcIdle;
    private LibreHardwareMonitor.Hardware.Computer? _lhm;

    /// <summary>
    /// Unmanaged buffer reused by every process query; ReadProcesses grows it and Dispose frees it.
    /// </summary>
    private nint _procBuf;
    private int _procBufSize = 1 << 20;
    /// <summary>
    /// Cumulative CPU time and I/O bytes from the previous process walk, keyed by process id;
    /// entries for processes that have exited are removed after each walk.
    /// </summary>
    private readonly Dictionary<long, (long Cpu, long Io)> _prevProc = [];

    private long _disksAt;
    private Task? _diskTask;
    /// <summary>
    /// Replaced as a whole by the background disk query, so a snapshot may hold the list from an
    /// earlier refresh, and it is empty until the first query finishes.
    /// </summary>
    private List<PhysDisk> _disks = [];
    /// <summary>
    /// Storage sensor values keyed by hardware name, case-insensitive; rebuilt on each ReadSensors
    /// and used afterwards by AttachDiskSensors.
    /// </summary>
    private readonly Dictionary<string, StorageInfo> _storage = new(StringComparer.OrdinalIgnoreCase);

    public List<ProcStat> LastGroups { get; private set; } = [];

    private const int ProcessorPerformanceInformation = 8;
    private const int ProcessInformation = 5;
    /// <summary>
    /// Size in bytes of one per-processor entry: idle, kernel and user times are 64-bit values at
    /// offsets 0, 8 and 16.
    /// </summary>
    private const int CoreStride = 48;

    [DllImport("ntdll.dll")]
    private static extern int NtQuerySystemInformation(int infoClass, nint buffer, int length, out int returnLength);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx buffer);

    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatusEx
    {
        public uint Length, MemoryLoad;
        public ulong TotalPhys, AvailPhys, TotalPageFile, AvailPageFile, TotalVirtual, AvailVirtual, AvailExtended;
    }

    /// <summary>
    /// Each probe has its own try block, so a missing registry key, WMI failure or unavailable
    /// sensor library leaves only that field at its default.
    /// </summary>
    public Sampler()
    {
        try
        {
            // Only processor 0 is read, so the name and nominal MHz are taken as the same for all
            // processors.
            using var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
            _cpuName = (k?.GetValue("ProcessorNameString") as string)?.Trim() ?? "CPU";
            _nominalMhz = Convert.ToDouble(k?.GetValue("~MHz") ?? 0);
        }
        catch { }

        _cores = _logical;
        try
        {
            using var s = new System.Management.ManagementObjectSearcher("SELECT NumberOfCores FROM Win32_Processor");
            int c = 0;
            // Adds up cores across all Win32_Processor instances, so a two-socket machine with 8
            // cores each gives 16.
            foreach (var o in s.Get()) c += Convert.ToInt32(o["NumberOfCores"]);
            if (c > 0) _cores = c;
        }
        catch { }

        // If the identity check throws, _elevated stays false.
        try { _elevated = new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); } catch { }
        _os = RuntimeInformation.OSDescription.Replace("Microsoft ", "");

        _pcPerf = Counter("Processor Information", "% Processor Performance", "_Total");
        _pcLimit = Counter("Processor Information", "% Performance Limit", "_Total");
        _pcRead = Counter("PhysicalDisk", "Disk Read Bytes/sec", "_Total");
        _pcWrite = Counter("PhysicalDisk", "Disk Write Bytes/sec", "_Total");
        _pcIdle = Counter("PhysicalDisk", "% Idle Time", "_Total");

        try
        {
            _lhm = new LibreHardwareMonitor.Hardware.Computer
            {
                IsCpuEnabled = true, IsGpuEnabled = true, IsMotherboardEnabled = true, IsStorageEnabled = true,
            };
            // On failure _lhm is set to null, and ReadSensors then only reports whether the driver
            // key exists.
            _lhm.Open();
        }
        catch (Exception e) { Log.Write("Sensors unavailable: " + e.Message); _lhm = null; }

        // Starts at 1 MiB (1 << 20) and is enlarged by ReadProcesses when the process list does
        // not fit.
        _procBuf = Marshal.AllocHGlobal(_procBufSize);
    }

    public void Dispose()
    {
        try { _lhm?.Close(); } catch { }
        _pcPerf?.Dispose(); _pcLimit?.Dispose(); _pcRead?.Dispose(); _pcWrite?.Dispose(); _pcIdle?.Dispose();
        // The pointer is set to zero after freeing, so a second Dispose does not free it again.
        if (_procBuf != nint.Zero) Marshal.FreeHGlobal(_procBuf);
        _procBuf = nint.Zero;
    }

    /// <summary>
    /// Returns null instead of throwing, so a missing category or instance just leaves that metric
    /// unset.
    /// </summary>
    private static PerformanceCounter? Counter(string category, string name, string instance)
    {
        try
        {
            var pc = new PerformanceCounter(category, name, instance, readOnly: true);
            pc.NextValue();                                // first read primes delta counters
            return pc;
        }
        catch { return null; }
    }

    /// <summary>
    /// Takes the field by ref so a counter that fails once is disposed and nulled for all later
    /// calls.
    /// </summary>
    private static double? Next(ref PerformanceCounter? pc)
    {
        if (pc is null) return null;
        try { return pc.NextValue(); }
        catch { pc.Dispose(); pc = null; return null; }
    }

    /// <summary>
    /// Every reader is wrapped in Try, so one failing source is logged while the rest of the
    /// snapshot is still filled.
    /// </summary>
    public Snapshot Sample()
    {
        long stamp = Stopwatch.GetTimestamp();
        // Seconds since the previous call, or 0 on the first call, which the network and process
        // readers treat as "no rate yet".
        double dt = _prevStamp == 0 ? 0 : (stamp - _prevStamp) / (double)Stopwatch.Frequency;
        _prevStamp = stamp;

        var s = new Snapshot
        {
            Ts = Fmt.Now, Machine = Environment.MachineName, Os = _os, Pid = Environment.ProcessId,
            Elevated = _elevated, CpuName = _cpuName, Cores = _cores, Logical = _logical,
            NominalMhz = _nominalMhz, BootTs = Fmt.Now - Environment.TickCount64 / 1000,
        };

        Try(() => ReadCpu(s));
        Try(() => ReadMemory(s));
        Try(() => ReadDrives(s));
        Try(() => ReadNetwork(s, dt));
        Try(() => ReadProcesses(s, dt));
        // ReadSensors must run before AttachDiskSensors below, because it refills _storage.
        Try(() => ReadSensors(s));

        // Scales nominal MHz by the performance percentage: 3000 MHz at 110% gives 3300 MHz; a
        // zero reading or an unknown nominal speed leaves CpuMhz unset.
        if (Next(ref _pcPerf) is double perf && perf > 0 && _nominalMhz > 0) s.CpuMhz = _nominalMhz * perf / 100.0;
        if (Next(ref _pcLimit) is double limit && limit > 0) s.PerfLimit = limit;
        s.DiskReadBps = Next(ref _pcRead);
        s.DiskWriteBps = Next(ref _pcWrite);
        // Busy time is 100 minus idle, clamped because the idle counter can go past 100; 97.5%
        // idle gives 2.5.
        if (Next(ref _pcIdle) is double idle) s.DiskActivePct = Math.Clamp(100 - idle, 0, 100);

        // Only starts a background refresh when one is due; the snapshot below gets whatever list
        // is current.
        RefreshDisks();
        // The snapshot shares the PhysDisk objects held in _disks, so sensor values written by
        // AttachDiskSensors stay on them until the next refresh replaces the list.
        s.Disks = _disks;
        AttachDiskSensors(s);
        return s;
    }

    private static void Try(Action a)
    {
        try { a(); } catch (Exception e) { Log.Write("Sample: " + e.Message); }
    }

    /// <summary>
    /// Per-core load is the share of non-idle ticks since the previous call; the first call and any
    /// change in core count give all-zero loads.
    /// </summary>
    private void ReadCpu(Snapshot s)
    {
        int size = CoreStride * _logical;
        nint buf = Marshal.AllocHGlobal(size);
        try
        {
            if (NtQuerySystemInformation(ProcessorPerformanceInformation, buf, size, out int returned) != 0) return;
            // Never reads past the bytes the call returned, nor past the logical core count the
            // buffer was sized for.
            int n = Math.Min(_logical, returned / CoreStride);
            var idle = new long[n]; var total = new long[n];
            for (int i = 0; i < n; i++)
            {
                idle[i] = Marshal.ReadInt64(buf, i * CoreStride);
                // Kernel time includes idle time, so total is kernel plus user, and busy is total
                // minus idle.
                total[i] = Marshal.ReadInt64(buf, i * CoreStride + 8) + Marshal.ReadInt64(buf, i * CoreStride + 16);
            }
            var loads = new double[n];
            if (_prevIdle.Length == n)
                for (int i = 0; i < n; i++)
                {
                    long dt = total[i] - _prevTotal[i], di = idle[i] - _prevIdle[i];
                    // Example: total ticks up by 1000 and idle up by 250 gives 100 * 750 / 1000 =
                    // 75%; if total did not grow, the core reads 0.
                    loads[i] = dt > 0 ? Math.Clamp(100.0 * (dt - di) / dt, 0, 100) : 0;
                }
            // The new counts are stored even when no loads were computed, so the next call has a
            // baseline.
            _prevIdle = idle; _prevTotal = total;
            s.CoreLoads = loads;
            s.Cpu = n > 0 ? loads.Average() : 0;
        }
        finally { Marshal.FreeHGlobal(buf); }
    }

    private static void ReadMemory(Snapshot s)
    {
        // The structure's own size must be set in Length before the call.
        var mem = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
        if (!GlobalMemoryStatusEx(ref mem)) return;
        s.MemTotalMb = mem.TotalPhys / 1048576.0;
        s.MemUsedMb = (mem.TotalPhys - mem.AvailPhys) / 1048576.0;
        s.MemPct = s.MemTotalMb > 0 ? s.MemUsedMb / s.MemTotalMb * 100 : 0;
        // The page-file fields are used as the commit limit and the available commit, so CommitPct
        // is used commit over the limit.
        s.CommitLimitMb = mem.TotalPageFile / 1048576.0;
        s.CommitUsedMb = (mem.TotalPageFile - mem.AvailPageFile) / 1048576.0;
        s.CommitPct = s.CommitLimitMb > 0 ? s.CommitUsedMb / s.CommitLimitMb * 100 : 0;
    }

    private static void ReadDrives(Snapshot s)
    {
        foreach (var d in DriveInfo.GetDrives())
        {
            try
            {
                // Only ready fixed drives are listed; removable, network and optical drives are
                // skipped, and one drive throwing does not stop the loop.
                if (d.DriveType != DriveType.Fixed || !d.IsReady) continue;
                s.Drives.Add(new DriveStat
                {
                    Name = d.Name.TrimEnd('\\'), Label = d.VolumeLabel,
                    TotalGb = d.TotalSize / 1073741824.0, FreeGb = d.TotalFreeSpace / 1073741824.0,
                });
            }
            catch { }
        }
    }

    /// <summary>
    /// Throttles the WMI disk query: it starts nothing while a previous query is running or within
    /// 300 Fmt.Now units of the last start.
    /// </summary>
    private void RefreshDisks()
    {
        long now = Fmt.Now;
        if ((_diskTask is { IsCompleted: false }) || now - _disksAt < 300) return;
        _disksAt = now;
        // The task assigns _disks only when the query succeeds, so on failure the previous list
        // stays.
        _diskTask = Task.Run(() => { try { _disks = QueryDisks(); } catch (Exception e) { Log.Write("Disk health: " + e.Message); } });
    }

    /// <summary>
    /// Reads physical disks from the Windows Storage WMI namespace, then adds reliability counters
    /// matched by DeviceId, and returns the list sorted by Id.
    /// </summary>
    private static List<PhysDisk> QueryDisks()
    {
        const string scope = @"\\.\root\Microsoft\Windows\Storage";
        var disks = new List<PhysDisk>();
        var ms = new System.Management.ManagementScope(scope);
        ms.Connect();

        using (var q = new System.Management.ManagementObjectSearcher(ms,
            new System.Management.ObjectQuery("SELECT DeviceId, FriendlyName, MediaType, HealthStatus, Size FROM MSFT_PhysicalDisk")))
            foreach (System.Management.ManagementBaseObject d in q.Get())
                disks.Add(new PhysDisk
                {
                    Id = Convert.ToString(d["DeviceId"]) ?? "",
                    Model = (Convert.ToString(d["FriendlyName"]) ?? "Disk").Trim(),
                    Media = Convert.ToInt32(d["MediaType"] ?? 0) switch { 3 => "HDD", 4 => "SSD", 5 => "SCM", _ => "Unknown" },
                    Health = Convert.ToInt32(d["HealthStatus"] ?? 5) switch { 0 => "Healthy", 1 => "Warning", 2 => "Unhealthy", _ => "Unknown" },
                    SizeGb = Convert.ToDouble(d["Size"] ?? 0) / 1073741824.0,
                });

        // Reliability counters are optional: if this query fails, the disks are still returned
        // without them.
        try
        {
            using var q = new System.Management.ManagementObjectSearcher(ms, new System.Management.ObjectQuery("SELECT * FROM MSFT_StorageReliabilityCounter"));
            foreach (System.Management.ManagementBaseObject c in q.Get())
            {
                var d = disks.FirstOrDefault(x => x.Id == Convert.ToString(c["DeviceId"]));
                if (d is null) continue;
                // A temperature of zero or less, or a missing one, is stored as null.
                d.TempC = Num(c, "Temperature") is > 0 and var t ? t : null;
                d.PowerOnHours = Num(c, "PowerOnHours");
                d.WearPct = Num(c, "Wear");
                d.ReadErrors = Num(c, "ReadErrorsUncorrected");
                d.WriteErrors = Num(c, "WriteErrorsUncorrected");
            }
        }
        catch { }
        return [.. disks.OrderBy(d => d.Id)];
    }

    /// <summary>
    /// Returns null for a missing property or a value that cannot be converted to double.
    /// </summary>
    private static double? Num(System.Management.ManagementBaseObject o, string name)
    {
        try { var v = o[name]; return v is null ? null : Convert.ToDouble(v); } catch { return null; }
    }

    private sealed class StorageInfo
    {
        public double? Temp, Wear, Hours, WrittenGb;
    }

    /// <summary>
    /// Copies storage sensor values onto a disk when either name contains the other,
    /// case-insensitive; a non-null sensor value replaces the WMI value, and a null one keeps it.
    /// </summary>
    private void AttachDiskSensors(Snapshot s)
    {
        foreach (var disk in s.Disks)
            foreach (var (model, info) in _storage)
            {
                string m = model.Trim();
                // A blank hardware name is skipped, because an empty string is contained in every
                // disk model and would match them all.
                if (m == "") continue;
                if (m.Contains(disk.Model, StringComparison.OrdinalIgnoreCase) || disk.Model.Contains(m, StringComparison.OrdinalIgnoreCase))
                {
                    disk.TempC = info.Temp ?? disk.TempC;
                    disk.WearPct = info.Wear ?? disk.WearPct;
                    disk.PowerOnHours = info.Hours ?? disk.PowerOnHours;
                    disk.WrittenGb = info.WrittenGb ?? disk.WrittenGb;
                }
            }
    }

    private static bool Has(string text, string part) =>
        text.Contains(part, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Sensors whose names mark alarm limits rather than live readings; Walk drops them.
    /// </summary>
    private static bool IsLimit(string name) =>
        Has(name, "Warning") || Has(name, "Critical") || Has(name, "Threshold");

    /// <summary>
    /// Keeps the first positive temperature and the first written-data value for each storage
    /// device.
    /// </summary>
    private void ReadStorageSensor(string hardware, LibreHardwareMonitor.Hardware.ISensor sensor, double v)
    {
        if (!_storage.TryGetValue(hardware, out var info)) _storage[hardware] = info = new StorageInfo();
        switch (sensor.Name, sensor.SensorType)
        {
            case (_, LibreHardwareMonitor.Hardware.SensorType.Temperature) when v > 0:
                info.Temp ??= v; break;
            // A "Used" level (but not used space) always overwrites Wear, so it takes priority
            // over the remaining-life value below whichever comes first.
            case (_, LibreHardwareMonitor.Hardware.SensorType.Level) when Has(sensor.Name, "Used") && !Has(sensor.Name, "Space"):
                info.Wear = v; break;
            case (_, LibreHardwareMonitor.Hardware.SensorType.Level) when Has(sensor.Name, "Life"):
                // Remaining life is turned into wear: 85 life gives 15 wear, and only when no
                // "Used" reading has set Wear yet.
                info.Wear ??= 100 - v; break;
            case (_, LibreHardwareMonitor.Hardware.SensorType.Data) when Has(sensor.Name, "Written"):
                info.WrittenGb ??= v; break;
            case (_, LibreHardwareMonitor.Hardware.SensorType.TimeSpan) when Has(sensor.Name, "Power"):
                // A power time span is taken as seconds and turned into hours: 7200 gives 2.
                info.Hours ??= v / 3600;
                break;
            default:
                // Any other sensor named with both "Power" and "Hour" is taken as hours as it is.
                if (Has(sensor.Name, "Power") && Has(sensor.Name, "Hour")) info.Hours ??= v;
                break;
        }
    }

    /// <summary>
    /// Sums the byte counters of physical adapters that are up and turns the change since the last
    /// call into bytes per second.
    /// </summary>
    private void ReadNetwork(Snapshot s, double dt)
    {
        long rx = 0, tx = 0;
        foreach (var ni in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
        {
            if (ni.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
            if (ni.NetworkInterfaceType is System.Net.NetworkInformation.NetworkInterfaceType.Loopback
                or System.Net.NetworkInformation.NetworkInterfaceType.Tunnel) continue;
            string desc = ni.Description;
            // Adapters whose descriptions mark them as virtual, hypervisor, VPN, tap or loopback
            // are left out of the sum.
            if (desc.Contains("Virtual", StringComparison.OrdinalIgnoreCase) || desc.Contains("Hyper-V", StringComparison.OrdinalIgnoreCase)
                || desc.Contains("Tailscale", StringComparison.OrdinalIgnoreCase) || desc.Contains("WireGuard", StringComparison.OrdinalIgnoreCase)
                || desc.Contains("TAP-", StringComparison.OrdinalIgnoreCase) || desc.Contains("Loopback", StringComparison.OrdinalIgnoreCase)) continue;
            var st = ni.GetIPStatistics();
            rx += st.BytesReceived; tx += st.BytesSent;
        }
        // A total that went down, for example when an adapter disappears, gives no rate for this
        // call; 5,000,000 new bytes over 2 seconds gives 2,500,000 B/s.
        if (_netPrimed && dt > 0 && rx >= _prevRx && tx >= _prevTx)
        {
            s.NetDownBps = (rx - _prevRx) / dt;
            s.NetUpBps = (tx - _prevTx) / dt;
        }
        // The baseline is stored even when no rate was computed, so the next call can produce one.
        _prevRx = rx; _prevTx = tx; _netPrimed = true;
    }

    /// <summary>
    /// Walks the native process list, groups processes by image name, and computes each group's CPU
    /// share and I/O rate from deltas against _prevProc.
    /// </summary>
    private void ReadProcesses(Snapshot s, double dt)
    {
        int status;
        // Retries at most six times while the buffer is too small, growing it each time.
        for (int attempt = 0;; attempt++)
        {
            status = NtQuerySystemInformation(ProcessInformation, _procBuf, _procBufSize, out int needed);
            if (status != unchecked((int)0xC0000004) || attempt > 4) break;   // STATUS_INFO_LENGTH_MISMATCH
            // Grows to the reported size plus 256 KiB of slack: a need of 1,572,864 bytes with a 1
            // MiB buffer gives 1,835,008.
            _procBufSize = Math.Max(needed, _procBufSize) + (256 << 10);
            _procBuf = Marshal.ReAllocHGlobal(_procBuf, _procBufSize);
        }
        // Any other failure leaves the process fields unset for this snapshot.
        if (status != 0) return;

        var groups = new Dictionary<string, ProcStat>(StringComparer.OrdinalIgnoreCase);
        var seen = new HashSet<long>();
        int threads = 0, handles = 0, count = 0;
        // Total CPU time across all logical cores in 100 ns ticks: 2 seconds on 8 cores gives
        // 160,000,000.
        double budget = dt * 1e7 * _logical;                               // FILETIME ticks available per CPU all-core
        nint ptr = _procBuf;
        while (true)
        {
            // Offset 0 is the byte distance to the next entry; zero marks the last one.
            int next = Marshal.ReadInt32(ptr, 0);
            long pid = Marshal.ReadIntPtr(ptr, 80).ToInt64();
            // Process id 0 is skipped, so it is left out of the counts and groups.
            if (pid != 0)
            {
                count++; threads += Marshal.ReadInt32(ptr, 4); handles += Marshal.ReadInt32(ptr, 96);
                // CPU time is the sum of the two 64-bit times at offsets 40 and 48, in the same
                // ticks as the budget.
                long cpu = Marshal.ReadInt64(ptr, 40) + Marshal.ReadInt64(ptr, 48);
                long io = Marshal.ReadInt64(ptr, 232) + Marshal.ReadInt64(ptr, 240);
                double mem = Marshal.ReadInt64(ptr, 8) / 1048576.0;
                // The name length is a byte count read as unsigned 16-bit and halved to get UTF-16
                // characters.
                int nameBytes = Marshal.ReadInt16(ptr, 56) & 0xFFFF;
                nint namePtr = Marshal.ReadIntPtr(ptr, 64);
                // A null name pointer is reported as "System".
                string name = namePtr == nint.Zero ? "System" : Marshal.PtrToStringUni(namePtr, nameBytes / 2)!;
                if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) name = name[..^4];

                if (!groups.TryGetValue(name, out var g)) groups[name] = g = new ProcStat { Name = name };
                g.Count++; g.MemMb += mem;
                // A rate needs a previous entry for the same pid, a non-zero elapsed time and a
                // counter that did not go back; new processes add memory but no CPU or I/O this
                // time.
                if (_prevProc.TryGetValue(pid, out var prev) && budget > 0 && cpu >= prev.Cpu)
                {
                    // Example: 80,000,000 ticks used over a 160,000,000 budget adds 50% of total
                    // machine capacity to the group.
                    g.Cpu += (cpu - prev.Cpu) / budget * 100;
                    if (io >= prev.Io) g.IoBps += (io - prev.Io) / dt;
                }
                _prevProc[pid] = (cpu, io);
                seen.Add(pid);
            }
            if (next == 0) break;
            ptr += next;
        }
        // Drops baselines for pids missing from this walk, so a reused pid does not compare
        // against an old process.
        foreach (long k in _prevProc.Keys.Where(k => !seen.Contains(k)).ToList()) _prevProc.Remove(k);

        s.ProcCount = count; s.ThreadCount = threads; s.HandleCount = handles;
        LastGroups = [.. groups.Values];
        // Both top lists hold at most 12 groups, taken from LastGroups, which keeps every group.
        s.TopCpu = [.. LastGroups.OrderByDescending(g => g.Cpu).Take(12)];
        s.TopMem = [.. LastGroups.OrderByDescending(g => g.MemMb).Take(12)];
    }

    /// <summary>
    /// Caches the registry lookup in static fields shared by all instances and repeats it only
    /// after 60 Fmt.Now units have passed.
    /// </summary>
    private static bool SensorDriverPresent()
    {
        long now = Fmt.Now;
        if (_driver is bool d && now - _driverAt < 60) return d;
        _driverAt = now;
        try { using var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\PawnIO"); _driver = k is not null; }
        catch { _driver = false; }
        return _driver.Value;
    }
    private static bool? _driver;
    private static long _driverAt;

    /// <summary>
    /// Updates all sensor hardware recursively, keeps chosen readings, drops implausible board
    /// temperatures, then chooses the CPU temperature and fills the GPU summary.
    /// </summary>
    private void ReadSensors(Snapshot s)
    {
        s.SensorDriver = SensorDriverPresent();
        if (_lhm is null) return;
        LibreHardwareMonitor.Hardware.IHardware? gpuHw = null;
        var cpuTemps = new List<(string Name, double Value)>();
        // Cleared each call, so storage values from hardware that has disappeared do not carry
        // over.
        _storage.Clear();
        var boards = new HashSet<string>();
        foreach (var hw in _lhm.Hardware) Walk(hw);
        // Board temperatures are rejected if they are 0 or less, 120 or more, or 80 or more and
        // also read with the same value by another sensor on the same board.
        var rejects = s.Sensors.Where(r => r.Type == "Temperature" && boards.Contains(r.Hardware)
            && (r.Value <= 0 || r.Value >= 120 || (r.Value >= 80 && s.Sensors.Any(o => !ReferenceEquals(o, r)
                && o.Type == "Temperature" && o.Hardware == r.Hardware && o.Value == r.Value)))).ToList();
        s.Sensors.RemoveAll(rejects.Contains);
        // Uses the first matching name in this order of preference: package, Tctl, core max, core
        // average; only if none match does it take the highest value.
        if (cpuTemps.Count > 0)
            s.CpuTemp = Hottest("CPU Package") ?? Hottest("Tctl") ?? Hottest("Core Max") ?? Hottest("Core Average") ?? cpuTemps.Max(t => t.Value);

        // An Nvidia or AMD GPU found during the walk wins; an Intel GPU is used only when neither
        // is present.
        if (gpuHw is null)
            gpuHw = _lhm.Hardware.FirstOrDefault(h => h.HardwareType == LibreHardwareMonitor.Hardware.HardwareType.GpuIntel);
        if (gpuHw is not null)
            s.Gpu = new GpuStat
            {
                Name = gpuHw.Name,
                Load = GpuValue(LibreHardwareMonitor.Hardware.SensorType.Load, "GPU Core", "D3D 3D"),
                Temp = GpuValue(LibreHardwareMonitor.Hardware.SensorType.Temperature, "GPU Core", "*"),
                MemUsedMb = GpuValue(LibreHardwareMonitor.Hardware.SensorType.SmallData, "GPU Memory Used", "D3D Dedicated Memory Used"),
                MemTotalMb = GpuValue(LibreHardwareMonitor.Hardware.SensorType.SmallData, "GPU Memory Total"),
                FanPct = GpuValue(LibreHardwareMonitor.Hardware.SensorType.Control, "GPU Fan", "*"),
                FanRpm = GpuValue(LibreHardwareMonitor.Hardware.SensorType.Fan, "GPU Fan", "*"),
                PowerW = GpuValue(LibreHardwareMonitor.Hardware.SensorType.Power, "GPU Package", "GPU Power"),
            };

        void Walk(LibreHardwareMonitor.Hardware.IHardware hw)
        {
            // Hardware whose update throws is skipped with all its sub-hardware.
            try { hw.Update(); } catch { return; }
            if (hw.HardwareType is LibreHardwareMonitor.Hardware.HardwareType.GpuNvidia or LibreHardwareMonitor.Hardware.HardwareType.GpuAmd)
                gpuHw ??= hw;
            foreach (var sensor in hw.Sensors)
            {
                // Sensors with no value or a NaN value are ignored.
                if (sensor.Value is not float fv || float.IsNaN(fv)) continue;
                double v = fv;
                bool limit = IsLimit(sensor.Name);
                // Limit and "Distance" sensors are neither stored nor counted as CPU temperatures.
                if (!limit && !Has(sensor.Name, "Distance"))
                {
                    if (hw.HardwareType is LibreHardwareMonitor.Hardware.HardwareType.Motherboard or LibreHardwareMonitor.Hardware.HardwareType.SuperIO
                        or LibreHardwareMonitor.Hardware.HardwareType.EmbeddedController)
                        boards.Add(hw.Name);
                    bool storage = hw.HardwareType == LibreHardwareMonitor.Hardware.HardwareType.Storage;
                    if (storage) ReadStorageSensor(hw.Name, sensor, v);
                    bool keep = sensor.SensorType is LibreHardwareMonitor.Hardware.SensorType.Temperature
                        or LibreHardwareMonitor.Hardware.SensorType.Fan
                        or LibreHardwareMonitor.Hardware.SensorType.Control;
                    // Voltage and power readings are kept only when non-zero.
                    if (!keep && sensor.SensorType is LibreHardwareMonitor.Hardware.SensorType.Voltage or LibreHardwareMonitor.Hardware.SensorType.Power
                        && v != 0) keep = true;
                    // Storage devices also keep level, data and time-span readings such as wear,
                    // data written and power-on time.
                    if (!keep && storage)
                        keep = sensor.SensorType is LibreHardwareMonitor.Hardware.SensorType.Level
                            or LibreHardwareMonitor.Hardware.SensorType.Data
                            or LibreHardwareMonitor.Hardware.SensorType.TimeSpan;
                    if (keep)
                        s.Sensors.Add(new SensorReading { Hardware = hw.Name, Name = sensor.Name, Type = sensor.SensorType.ToString(), Value = Math.Round(v, 2) });
                    // CPU temperatures named with "Distance" or "TjMax" (case-sensitive here) are
                    // left out of the CPU temperature choice.
                    if (sensor.SensorType == LibreHardwareMonitor.Hardware.SensorType.Temperature
                        && v > 0 && hw.HardwareType == LibreHardwareMonitor.Hardware.HardwareType.Cpu
                        && !sensor.Name.Contains("Distance") && !sensor.Name.Contains("TjMax")) cpuTemps.Add((sensor.Name, v));
                }
            }
            // Sub-hardware is updated after its parent, depth first.
            foreach (var sub in hw.SubHardware) Walk(sub);
        }
        // Returns the first CPU temperature whose name contains part, or null when none does.
        double? Hottest(string part) => cpuTemps.Where(t => t.Name.Contains(part, StringComparison.OrdinalIgnoreCase)).Select(t => (double?)t.Value).FirstOrDefault();
        // Only called after gpuHw has been set, and reads only sensors of the given type that have
        // a real number.
        double? GpuValue(LibreHardwareMonitor.Hardware.SensorType type, params string[] names)
        {
            var sensors = gpuHw.Sensors.Where(x => x.SensorType == type && x.Value is float f && !float.IsNaN(f)).ToList();
            foreach (string n in names)
                if (sensors.FirstOrDefault(x => x.Name.Equals(n, StringComparison.OrdinalIgnoreCase)) is { } sensor)
                    return sensor.Value;
            // Names are tried in order; when the last name is "*", or no names are given, the
            // first sensor of that type is the fallback, otherwise a miss gives null.
            if (names.Length != 0 && names[^1] != "*") return null;
            return sensors.FirstOrDefault()?.Value;
        }
    }
}
