/*
 * Runs the Recorder on a background thread against sensor JSON and the test database to check what
 * it writes and when. WithRecorder starts the thread, runs a test body, then cancels the token and
 * joins. The tests poll the database with WaitFor, since the recorder writes the "live" state and
 * its rows on its own schedule.
 */
using Pulse.Core;

namespace Pulse.Core.Tests;

public sealed class RecorderTests : PulseTest
{
    /// <summary>
    /// One CPU with Core Max at 90, a chosen package temperature and a load sensor, so the tests
    /// can tell which temperature the recorder reports.
    /// </summary>
    private static string Cpu(double package) => $$"""
        [ { "type": "Cpu", "name": "Test CPU",
            "sensors": [ { "type": "Temperature", "name": "Core Max", "value": 90 },
                         { "type": "Temperature", "name": "CPU Package", "value": {{package}} },
                         { "type": "Load", "name": "CPU Total", "value": 12 } ] } ]
        """;

    /// <summary>Runs the recorder as App.StartRecorder does, and stops it at the end.</summary>
    private static void WithRecorder(Action<Recorder, Thread> test)
    {
        var recorder = new Recorder("app");
        using var stop = new CancellationTokenSource();
        // A background thread cannot keep the test process alive if the recorder fails to stop
        // within the join's ten seconds.
        var thread = new Thread(() => recorder.Run(stop.Token)) { IsBackground = true };
        thread.Start();
        try { test(recorder, thread); }
        finally { stop.Cancel(); thread.Join(10_000); }
    }

    [Fact]
    public void RecordsLiveSnapshotsAndRawRowsAndYieldsToTheService()
    {
        UseSensors(Cpu(71.5));
        WithRecorder((recorder, thread) =>
        {
            WaitFor(() => Db.GetState<Snapshot>("live") is not null, 15, "the live snapshot");
            var live = Db.GetState<Snapshot>("live")!;
            Assert.Equal("app", live.Mode);
            // CpuTemp takes the package reading, 71.5, over Core Max's 90, and the sensor list
            // keeps temperatures only, leaving out the load sensor.
            Assert.Equal(71.5, live.CpuTemp);
            Assert.Equal(["Core Max", "CPU Package"], live.Sensors.Select(s => s.Name));

            WaitFor(() => Db.GetSeries(Db.Raw, 0, long.MaxValue).Count > 0, 20, "a raw row");
            Assert.Equal(71.5, Db.GetSeries(Db.Raw, 0, long.MaxValue)[Col.CpuTemp][0]);

            // A "service" snapshot under a process id other than this one.
            var service = new Snapshot { Mode = "service", Pid = Environment.ProcessId + 1 };
            WaitFor(() =>
            {
                // The recorder keeps writing its own "live" state, so each attempt stamps the
                // current time and writes the service snapshot again.
                service.Ts = Fmt.Now;
                Db.SetState("live", service);
                // Join returns true only once Run has returned, meaning the recorder stopped while
                // its token was still uncancelled.
                return thread.Join(500);
            }, 20, "the recorder to yield");
            Assert.True(recorder.Yielded);
        });
    }

    [Fact]
    public void RaisesHotProcessorAlertAtTheNextMinuteOnceWithinTheCooldown()
    {
        UseSensors(Cpu(95));
        // Rounding to RawBucketSec puts the filled rows on bucket boundaries. They cover the last
        // five minutes at 95 °C, so the history already runs hot before the first sample.
        long now = Fmt.Now / Recorder.RawBucketSec * Recorder.RawBucketSec;
        for (long ts = now - 300; ts <= now; ts += Recorder.RawBucketSec)
            Db.InsertRaw(ts, Row((Col.CpuTemp, 95), (Col.CpuTempMax, 95)));
        // RecentAlerts(20) is filtered to the "cputemp" key, so other alerts don't change the
        // counts.
        List<AlertRow> Hot() => Db.RecentAlerts(20).Where(a => a.Key == "cputemp").ToList();

        WithRecorder((_, _) =>
        {
            WaitFor(() => Db.GetState<Snapshot>("live") is not null, 15, "the first sample");
            // The first sample alone raises nothing, because the check runs at the next minute.
            Assert.Empty(Hot());

            WaitFor(() => Hot().Count > 0, 75, "the alert");
            long raisedAt = Fmt.Now;
            var alert = Assert.Single(Hot());
            Assert.Equal("Processor running hot", alert.Title);
            Assert.Equal(2, alert.Severity);

            Assert.Contains(Db.TakeUnshownAlerts(), a => a.Id == alert.Id);
            // TakeUnshownAlerts hands an alert out once; a second call no longer returns it.
            Assert.DoesNotContain(Db.TakeUnshownAlerts(), a => a.Id == alert.Id);

            // The next minute still runs hot, but the cooldown holds the alert back.
            Thread.Sleep(TimeSpan.FromSeconds(raisedAt / 60 * 60 + 65 - Fmt.Now));
            Assert.Single(Hot());
        });
    }
}
