/*
 * Tests how Db stores raw rows, folds them into minute buckets, and answers series, daily network,
 * process and purge queries. Each test starts from an empty database and inserts rows at known
 * timestamps. The rows are mostly relative to Start, so the expected bucket keys and averages can
 * be worked out by hand.
 */
using Pulse.Core;

namespace Pulse.Core.Tests;

public sealed class DbTests : PulseTest
{
    /// <summary>
    /// Rounding to the hour keeps Start on a minute boundary, so rows at Start plus 0 to 59 share
    /// one minute bucket.
    /// </summary>
    private static readonly long Start = Fmt.Now / 3600 * 3600 - 7200;   // a whole hour, two hours back

    [Fact]
    public void GetSeriesWithABucketAveragesAndTakesTheMaximumOfMaxColumns()
    {
        Db.InsertRaw(Start, Row((Col.Cpu, 10), (Col.CpuMax, 15)));
        Db.InsertRaw(Start + 10, Row((Col.Cpu, 20), (Col.CpuMax, 50)));
        Db.InsertRaw(Start + 20, Row((Col.Cpu, 30), (Col.CpuMax, 35)));

        // The three rows at Start, +10 and +20 fall into one 60-second bucket keyed Start. Cpu
        // averages to (10+20+30)/3 = 20, CpuMax keeps the largest value, 50, and a column no row
        // set reads as NaN, not 0.
        var s = Db.GetSeries(Db.Raw, Start, Start + 59, 60);

        Assert.Equal([Start], s.Ts);
        Assert.Equal(20, s[Col.Cpu][0]);
        Assert.Equal(50, s[Col.CpuMax][0]);
        Assert.True(double.IsNaN(s[Col.MemPct][0]));
    }

    [Fact]
    public void RollupWritesOnlyCompleteBucketsAndNotTwice()
    {
        Db.InsertRaw(Start, Row((Col.Cpu, 10)));
        Db.InsertRaw(Start + 30, Row((Col.Cpu, 30)));
        Db.InsertRaw(Start + 60, Row((Col.Cpu, 50)));   // the minute still running

        // At Start+90 only the minute [Start, Start+60) is over, so it is written as (10+30)/2 =
        // 20, and the row at Start+60 waits.
        Db.Rollup(Db.Minute, 60, Start + 90);
        Db.InsertRaw(Start + 50, Row((Col.Cpu, 90)));   // late, after its minute was written
        // A rewrite would give (10+30+90)/3 ≈ 43.3; the expected 20 shows a written minute is left
        // alone.
        Db.Rollup(Db.Minute, 60, Start + 90);

        var s = Db.GetSeries(Db.Minute, 0, long.MaxValue);
        Assert.Equal([Start], s.Ts);
        Assert.Equal(20, s[Col.Cpu][0]);
    }

    [Fact]
    public void NetDailyTotalsDownloadAndUploadPerLocalDay()
    {
        // Noon keeps the sample and the minute after it inside the same local day.
        long today = new DateTimeOffset(DateTime.Today.AddHours(12)).ToUnixTimeSeconds();
        long yesterday = today - 86400;
        Db.InsertRaw(today, Row((Col.NetDown, 1000), (Col.NetUp, 10)));
        Db.InsertRaw(today + 60, Row((Col.NetDown, 3000), (Col.NetUp, 30)));
        Db.InsertRaw(yesterday, Row((Col.NetDown, 500), (Col.NetUp, 5)));
        Db.Rollup(Db.Minute, 60, today + 120);

        var days = Db.NetDaily(2);

        Assert.Equal([DateTime.Today, DateTime.Today.AddDays(-1)], days.Select(d => d.Day.Date));
        // Each minute row counts as its value times 60: (1000+3000)×60 = 240,000 down and
        // (10+30)×60 = 2,400 up; the list runs newest day first.
        Assert.Equal((240_000, 2400), (days[0].Down, days[0].Up));
        Assert.Equal((30_000, 300), (days[1].Down, days[1].Up));
    }

    [Fact]
    public void ProcSummaryAveragesCpuOverTheSamplePeriods()
    {
        Db.AddProcSamples(Start, [("Editor", 10, 20, 100), ("Build", 40, 90, 800)]);
        Db.AddProcSamples(Start + Recorder.ProcBucketSec, [("Editor", 30, 35, 150)]);

        var procs = Db.ProcSummary(Start).ToDictionary(p => p.Name);

        // Editor averages (10+30)/2 = 20, and MaxCpu is the larger first value, 30, not the 35
        // given second.
        Assert.Equal(20, procs["Editor"].AvgCpu);
        Assert.Equal(30, procs["Editor"].MaxCpu);
        Assert.Equal((100, 150), (procs["Editor"].FirstMemMb, procs["Editor"].LastMemMb));
        // Build's 40 and an idle 0 for the second period give (40+0)/2 = 20.
        Assert.Equal(20, procs["Build"].AvgCpu);   // no row in the second period counts as idle
    }

    [Fact]
    public void PurgeKeepsMinuteRowsForTheRetentionDays()
    {
        long now = Fmt.Now / 60 * 60;
        Db.InsertRaw(now - 60 * 3600, Row((Col.Cpu, 1)));
        Db.InsertRaw(now - 36 * 3600, Row((Col.Cpu, 2)));
        Db.Rollup(Db.Minute, 60, now);

        // Two days is 48 hours, so the minute row 60 hours back goes and the one 36 hours back
        // stays.
        Db.Purge(2);

        Assert.Equal([now - 36 * 3600], Db.GetSeries(Db.Minute, 0, long.MaxValue).Ts);
        Assert.Equal(0, Db.GetSeries(Db.Raw, 0, long.MaxValue).Count);   // raw rows live for a day
    }
}
