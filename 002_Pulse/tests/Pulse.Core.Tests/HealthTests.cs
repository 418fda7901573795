/*
 * Tests that Health.Compute turns stored history and a current snapshot into keyed items and an
 * overall status. Status -1 means too little data, 1 a point to watch, and 2 a problem, and
 * Overall takes the worst item. The second test builds twenty hours of minute rows and six hours
 * of process samples, then checks each verdict.
 */
using Pulse.Core;

namespace Pulse.Core.Tests;

public sealed class HealthTests : PulseTest
{
    /// <summary>
    /// Single fails the test if the key is missing or appears more than once.
    /// </summary>
    private static HealthItem Find(HealthReport report, string key) => report.Items.Single(i => i.Key == key);

    [Fact]
    public void TooLittleDataGivesStillCollectingVerdicts()
    {
        // An empty database and an hour of uptime give the history-based checks too little to
        // judge.
        var report = Health.Compute(Db, new Snapshot { Ts = Fmt.Now, BootTs = Fmt.Now - 3600 });

        foreach (var key in new[] { "cpu", "leak", "diskbusy" })
        {
            Assert.Equal(-1, Find(report, key).Status);
            Assert.Equal("Still collecting data.", Find(report, key).Summary);
        }
    }

    [Fact]
    public void HeavyLoadFullDriveFailingDiskLongUptimeAndClimbingMemoryAreFlagged()
    {
        long now = Fmt.Now;
        // Minute-spaced raw rows at 90% CPU cover twenty hours; the rollup turns them into the
        // minute rows that the CPU check reads.
        for (long ts = now - 20 * 3600; ts < now - 60; ts += 60)
            Db.InsertRaw(ts, Row((Col.Cpu, 90), (Col.CpuMax, 97)));
        Db.Rollup(Db.Minute, 60, now);
        for (int i = 0; i <= 72; i++)   // six hours of five-minute process samples
        {
            // Twelve samples an hour, so i/12 is hours since the first sample, and Leaky grows
            // from 500 to 1100 MB, 600 MB in six hours.
            double hours = i / 12.0;
            Db.AddProcSamples(now - 6 * 3600 + i * Recorder.ProcBucketSec,
                [("Render", 60, 80, 400), ("Leaky", 1, 2, 500 + 100 * hours)]);
        }
        var snap = new Snapshot
        {
            Ts = now, BootTs = now - 15 * 86400,
            Drives = [new DriveStat { Name = "C:", TotalGb = 100, FreeGb = 4 }],
            Disks = [new PhysDisk { Model = "Disk A", Health = "Unhealthy" }],
        };

        // 4 GB free of 100 flags the drive, an "Unhealthy" disk flags its health, and fifteen days
        // since boot is a point to watch.
        var report = Health.Compute(Db, snap);

        var cpu = Find(report, "cpu");
        Assert.Equal(2, cpu.Status);
        Assert.Contains("Biggest user: Render", cpu.Detail);
        var leak = Find(report, "leak");
        Assert.Equal(1, leak.Status);
        Assert.Equal("Leaky keeps using more memory.", leak.Summary);
        Assert.Equal(2, Find(report, "space").Status);
        Assert.Equal(2, Find(report, "diskhealth").Status);
        Assert.Equal(1, Find(report, "uptime").Status);
        Assert.Equal(2, report.Overall);

        // Growth of 2 GB or more is a problem, not just one to watch.
        for (int i = 0; i <= 72; i++)
            Db.AddProcSamples(now - 6 * 3600 + i * Recorder.ProcBucketSec, [("Hog", 1, 2, 500 + 600 * i / 12.0)]);
        // Hog grows 50 MB a sample, 3,600 MB in six hours. That passes the 2 GB line, and the
        // summary now names Hog over Leaky.
        leak = Find(Health.Compute(Db, snap), "leak");
        Assert.Equal(2, leak.Status);
        Assert.Equal("Hog keeps using more memory.", leak.Summary);
    }
}
