/*
 * Charts holds small factories shared by the pages: preset line charts, series, and process table
 * rows. Tile is a bordered card with a headline value, a subtitle and a compact spark chart over
 * the last 30 minutes. OverviewPage arranges a clickable health banner, six tiles, a combined
 * chart and two tables, and refreshes them all from LiveData on each Update once a snapshot
 * exists. The banner text depends on the licence state and the latest health report. Clicking the
 * banner calls the navigation callback with either "Health" or "Licence".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Pulse.Core;

namespace Pulse.Ui;

internal static class Charts
{
    public static ChartSeries S(string name, Brush stroke, double[] values, bool fill = false) =>
        new() { Name = name, Stroke = stroke, Values = values, Fill = fill };

    /// <summary>
    /// Percent charts fix the top of the scale at 100. Degrees and Bytes leave YMax unset.
    /// </summary>
    public static LineChart Percent(double height = 170) => new()
    { Height = height, YMax = 100, Format = v => $"{v:0}%" };

    public static LineChart Degrees(double height = 150) => new()
    { Height = height, Format = v => $"{v:0}°" };

    public static LineChart Bytes(double height = 150) => new()
    { Height = height, Format = v => Fmt.Rate(v) };

    /// <summary>
    /// Rows are name, CPU and memory. A grouped entry shows its count, so Name "svc" with Count 3
    /// becomes "svc (3)". Unless byMemory is set, entries under 0.05% CPU are dropped.
    /// </summary>
    public static string[][] ProcRows(IEnumerable<ProcStat> procs, bool byMemory) =>
        procs.Where(p => byMemory || p.Cpu >= 0.05).Select(p => new[]
        {
            p.Count > 1 ? $"{p.Name} ({p.Count})" : p.Name,
            $"{p.Cpu:0.0}%",
            Fmt.Mb(p.MemMb),
        }).ToArray();
}

/// <summary>One headline number with its own small chart.</summary>
internal sealed class Tile : Border
{
    private readonly TextBlock _value;
    private readonly TextBlock _sub;
    public readonly LineChart Spark = new() { Compact = true, Height = 34, Margin = new(0, 10, 0, 0) };

    public Tile(string title)
    {
        Background = Kit.Panel;
        BorderBrush = Kit.Line;
        BorderThickness = new(1);
        CornerRadius = new(10);
        Padding = new(16, 14, 16, 12);

        var body = new StackPanel();
        body.Children.Add(Kit.T(title, 12, Kit.Dim));
        // Shows a dash until the first Set call.
        body.Children.Add(_value = Kit.T("–", 26, bold: true));
        body.Children.Add(_sub = Kit.T(" ", 12, Kit.Dim));
        body.Children.Add(Spark);
        Child = body;
    }

    public void Set(string value, string sub, Brush? color = null)
    {
        _value.Text = value;
        _value.Foreground = color ?? Kit.Fg;
        // An empty subtitle is stored as a single space, the same value the tile starts with.
        _sub.Text = sub == "" ? " " : sub;
    }

    /// <summary>The recent past, stretched across a fixed 30 minute window. <paramref name="values"/> is one
    /// series out of a <see cref="SeriesData"/>; the bounds keep a short window from bunching at the left.</summary>
    public void Trend(SeriesData d, long now, Brush stroke, double[] values, double? yMax = null)
    {
        // A null yMax clears any earlier cap and leaves the scale to the chart.
        Spark.YMax = yMax;
        Spark.Set(d.Ts, now - 1800, now, new[] { Charts.S("", stroke, values, fill: true) });
    }
}

public sealed class OverviewPage : PageBase
{
    public override string Title => "Overview";

    private readonly Border _banner;
    private readonly Ellipse _bannerDot = Kit.Dot(Kit.Grey, 12);
    private readonly TextBlock _bannerTitle = Kit.T("Checking this PC…", 15, bold: true);
    private readonly TextBlock _bannerSub = Kit.T("", 12.5, Kit.Dim);

    private readonly Tile _cpu = new("Processor");
    private readonly Tile _temp = new("Processor temperature");
    private readonly Tile _mem = new("Memory");
    private readonly Tile _disk = new("Disk activity");
    private readonly Tile _gpu = new("Graphics card");
    private readonly Tile _net = new("Network");

    private readonly LineChart _chart = Charts.Percent(190);
    private readonly Table _procs = new(("Program", 3, false), ("CPU", 1, true), ("Memory", 1.3, true));
    private readonly Table _info = new(("", 1.1, false), ("", 2.4, false));

    public OverviewPage(Action<string> go)
    {
        var bannerText = Kit.Stack(2, _bannerTitle, _bannerSub);
        bannerText.Margin = new(14, 0, 0, 0);
        var banner = new DockPanel();
        var hint = Kit.T("See health report  ›", 12.5, Kit.Accent);
        hint.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        // DockPanel docks children left by default, so the hint goes right, the dot goes left, and
        // the text, added last, fills the middle.
        DockPanel.SetDock(hint, System.Windows.Controls.Dock.Right);
        banner.Children.Add(hint);
        banner.Children.Add(_bannerDot);
        banner.Children.Add(bannerText);
        _banner = Kit.Card(banner, 16);
        _banner.Cursor = System.Windows.Input.Cursors.Hand;
        // The licence is checked at click time, so the target follows the current licence state.
        _banner.MouseLeftButtonUp += (_, _) => go(Licensing.Full ? "Health" : "Licence");

        Content = Kit.Stack(14,
            _banner,
            Kit.Row(_cpu, _temp, _mem),
            Kit.Row(_disk, _gpu, _net),
            Kit.Titled("Last 30 minutes", _chart),
            Kit.Row(14, new double[] { 1.2, 1 },
                Kit.Titled("Busiest programs right now", _procs),
                Kit.Titled("This PC", _info)));
    }

    public override void Update(LiveData d)
    {
        var s = d.Snap;
        if (s is null) return;
        var r = d.Recent;

        // Trials and lapsed subscriptions: the monitor carries on, only the verdict is held back.
        if (!Licensing.Full)
        {
            // Tiles and charts below still update; only the verdict is withheld.
            _bannerDot.Fill = Kit.Grey;
            _bannerTitle.Text = "Health report is part of the full version";
            _bannerSub.Text = $"{Licensing.ShortLabel(Licensing.Status)}. Live monitoring carries on, and Pulse keeps recording in the background.";
        }
        else if (d.Health is { } h)
        {
            // Only items with positive status count as needing attention, worst first.
            var shown = h.Items.Where(i => i.Status > 0).OrderByDescending(i => i.Status).ToList();
            _bannerDot.Fill = Kit.Status(h.Overall);
            // Statuses 2, 1, 0 give "2 things need attention". All zero with some -1 gives
            // "Nothing worrying so far". All zero gives "This PC is in good shape".
            _bannerTitle.Text = shown.Count == 0
                ? (h.Items.Any(i => i.Status < 0) ? "Nothing worrying so far" : "This PC is in good shape")
                : shown.Count == 1 ? "1 thing needs attention" : $"{shown.Count} things need attention";
            // When items need attention, at most the first three are summarised.
            _bannerSub.Text = shown.Count == 0
                ? (h.HoursOfData < 1
                    ? "Pulse has only just started recording. The picture gets clearer over the next day."
                    : $"Based on {Fmt.Hours(Math.Min(h.HoursOfData, 24))} of recordings.")
                : string.Join("  ·  ", shown.Take(3).Select(i => $"{i.Title}: {i.Summary}"));
        }

        _cpu.Set(Fmt.Pct(s.Cpu), s.CpuMhz is { } mhz ? $"{mhz / 1000:0.00} GHz · {s.ProcCount} programs running" : $"{s.ProcCount} programs running", s.Cpu >= 90 ? Kit.Bad : null);
        _cpu.Trend(r, d.Now, Kit.Accent, r.Count > 0 ? r[Col.Cpu] : Array.Empty<double>(), 100);

        // Here 75 to 84 reads "Warm", 85 and above "Running hot", and null points to the Sensors
        // page.
        _temp.Set(Fmt.Temp(s.CpuTemp), s.CpuTemp is >= 85 ? "Running hot" : s.CpuTemp is >= 75 ? "Warm" : s.CpuTemp is null ? "No sensor reading (see Sensors)" : "Normal",
            s.CpuTemp is >= 85 ? Kit.Bad : s.CpuTemp >= 75 ? Kit.Watch : null);
        _temp.Trend(r, d.Now, Kit.Orange, r.Count > 0 ? r[Col.CpuTemp] : Array.Empty<double>(), 100);

        _mem.Set(Fmt.Pct(s.MemPct), $"{Fmt.Mb(s.MemUsedMb)} of {Fmt.Mb(s.MemTotalMb)} in use", s.MemPct >= 90 ? Kit.Bad : null);
        _mem.Trend(r, d.Now, Kit.Blue, r.Count > 0 ? r[Col.MemPct] : Array.Empty<double>(), 100);

        _disk.Set(Fmt.Pct(s.DiskActivePct), $"Read {Fmt.Rate(s.DiskReadBps)} · Write {Fmt.Rate(s.DiskWriteBps)}");
        _disk.Trend(r, d.Now, Kit.Purple, r.Count > 0 ? r[Col.DiskActive] : Array.Empty<double>(), 100);

        if (s.Gpu is { } g)
        {
            // The value is the load when known, otherwise the temperature. The subtitle adds the
            // temperature only when both load and temperature are known, then the name; nulls are
            // filtered out before the join.
            _gpu.Set(g.Load is { } l ? Fmt.Pct(l) : Fmt.Temp(g.Temp), string.Join(" · ", new[] { g.Temp is null || g.Load is null ? null : Fmt.Temp(g.Temp), g.Name }.Where(x => x != null)));
            _gpu.Trend(r, d.Now, Kit.Good, r.Count > 0 ? r[Col.GpuLoad] : Array.Empty<double>(), 100);
        }
        else { _gpu.Set("–", "No graphics card sensors found"); }

        _net.Set($"↓ {Fmt.Rate(s.NetDownBps)}", $"↑ {Fmt.Rate(s.NetUpBps)}");
        // No cap is passed, so the network spark follows the chart's own scaling.
        _net.Trend(r, d.Now, Kit.Blue, r.Count > 0 ? r[Col.NetDown] : Array.Empty<double>());

        _chart.Set(r.Ts, d.Now - 1800, d.Now,
            Charts.S("Processor", Kit.Accent, r.Count > 0 ? r[Col.Cpu] : Array.Empty<double>(), fill: true),
            Charts.S("Memory", Kit.Blue, r.Count > 0 ? r[Col.MemPct] : Array.Empty<double>()));

        // Takes the first seven entries in the order TopCpu supplies.
        _procs.SetRows(Charts.ProcRows(s.TopCpu.Take(7), byMemory: false), empty: "Nothing is using the processor.");

        _info.SetRows(new[]
        {
            new[] { "Name", s.Machine }, new[] { "Processor", s.CpuName },
            new[] { "Cores", s.Cores == s.Logical ? $"{s.Cores}" : $"{s.Cores} cores, {s.Logical} threads" },
            new[] { "Memory", Fmt.Mb(s.MemTotalMb) }, new[] { "Windows", s.Os },
            new[] { "Running for", Fmt.Span(TimeSpan.FromSeconds(Math.Max(0, s.Ts - s.BootTs))) },
            new[] { "Started", Fmt.Local(s.BootTs).ToString("ddd d MMM, HH:mm") },
        }, color: (_, c) => c == 0 ? Kit.Dim : Kit.Fg, empty: "Nothing to show yet.");
    }

}
