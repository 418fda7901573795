/*
 * Two pages redraw themselves from LiveData on each Update. HealthPage shows its content only when
 * Licensing.Full is true. It rebuilds the health cards only when the report's timestamp or item
 * count changes, and reloads recent alerts at most once every 30 seconds; Shown forces that reload
 * on the next Update. CpuPage fills headline stats, per-core meters, two 30-minute charts and a
 * process table from the latest snapshot (d.Snap) and recent series (d.Recent), doing nothing
 * until a snapshot exists. The per-core meters are created once and rebuilt only when the core
 * count changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Pulse.Core;

namespace Pulse.Ui;

/// <summary>Why things need looking at, and the alert history behind it.</summary>
public sealed class HealthPage : PageBase
{
    public override string Title => "Health";

    private readonly StackPanel _items = new();
    private readonly Table _alerts = new(("When", 1.1, false), ("Alert", 1.6, false), ("Details", 3.6, false));
    private readonly TextBlock _basis = Kit.T("", 12.5, Kit.Dim, wrap: true);
    /// <summary>
    /// Timestamp and item count of the report last drawn. It starts empty, so the first report
    /// always draws.
    /// </summary>
    private string _signature = "";
    /// <summary>
    /// d.Now at the last alert load; zero makes the next Update reload.
    /// </summary>
    private long _alertsAt;

    private readonly Border _locked = Kit.Locked("The health report");
    private readonly StackPanel _body;

    public HealthPage()
    {
        _body = Kit.Stack(14, _basis, _items, Kit.Titled("Recent alerts", _alerts));
        Content = Kit.Stack(0, _locked, _body);
    }

    public override void Shown() => _alertsAt = 0;

    public override void Update(LiveData d)
    {
        // Trial expired or subscription lapsed: the report stays locked.
        bool full = Licensing.Full;
        // The lock card and the body share one stack, so exactly one of them is visible at a time.
        _locked.Visibility = full ? Visibility.Collapsed : Visibility.Visible;
        _body.Visibility = full ? Visibility.Visible : Visibility.Collapsed;
        if (!full) return;

        var r = d.Health;
        if (r is not null)
        {
            // A report with Ts 1000 and 5 items gives "1000:5". The cards are rebuilt only when
            // either part differs from the last one drawn.
            string sig = r.Ts + ":" + r.Items.Count;
            if (sig != _signature)
            {
                _signature = sig;
                // The hours shown are capped at 24 to match the look-back, so 30 hours of data
                // reads as 24 hours.
                _basis.Text = r.HoursOfData < 1
                    ? "Pulse has been recording for less than an hour, so these verdicts are provisional. They are re-checked every five minutes and look back over the last 24 hours."
                    : $"Based on {Fmt.Hours(Math.Min(r.HoursOfData, 24))} of recordings. Re-checked every five minutes, last at {Fmt.Local(r.Ts):HH:mm}.";

                _items.Children.Clear();
                // Status -1 sorts as 0.5, so with statuses 2, 0, -1, 1 the cards come out 2, 1,
                // -1, 0.
                foreach (var item in r.Items.OrderByDescending(i => i.Status == -1 ? 0.5 : i.Status))
                    _items.Children.Add(Row(item));
            }
        }
        else _basis.Text = "The first health check runs a few seconds after recording starts.";

        // Throttles the database query, since Update runs far more often than alerts change.
        if (d.Now - _alertsAt >= 30)
        {
            _alertsAt = d.Now;
            var rows = App.Data.RecentAlerts(12);
            // Column 1 takes its colour from that row's severity, column 0 is dim, and the rest
            // use the normal foreground; rows[r] relies on the table keeping the order of the rows
            // passed in.
            _alerts.SetRows(rows.Select(a => new[] { Fmt.Local(a.Ts).ToString("d MMM HH:mm"), a.Title, a.Message }).ToArray(),
                color: (r, c) => c == 1 ? Kit.Status(rows[r].Severity) : c == 0 ? Kit.Dim : Kit.Fg,
                empty: "No alerts have been raised.");
        }
    }

    /// <summary>
    /// Builds one card for a health item: a coloured bar on the left, then the title with a status
    /// chip, the summary, and an optional detail line.
    /// </summary>
    private static Border Row(HealthItem item)
    {
        var color = Kit.Status(item.Status);
        var chip = new Border { Background = Kit.Alpha((SolidColorBrush)color, 40), CornerRadius = new(10), Padding = new(10, 3, 10, 3), VerticalAlignment = VerticalAlignment.Top };
        chip.Child = Kit.T(Kit.StatusWord(item.Status), 11.5, color, bold: true);

        var head = new DockPanel();
        // A DockPanel's last child fills the remaining space, so the chip is added first and
        // docked right, and the title fills the rest.
        DockPanel.SetDock(chip, Dock.Right);
        head.Children.Add(chip);
        head.Children.Add(Kit.T(item.Title, 14.5, bold: true));

        var inner = Kit.Stack(4, head, Kit.T(item.Summary, 13, Kit.Fg, wrap: true));
        // The detail line is added only when there is text, so items without detail get no empty
        // gap.
        if (item.Detail != "") inner.Children.Add(new TextBlock { Text = item.Detail, FontSize = 12.5, Foreground = Kit.Dim, TextWrapping = TextWrapping.Wrap, Margin = new(0, 4, 0, 0) });
        inner.Margin = new(14, 0, 0, 0);

        var bar = new Border { Width = 4, CornerRadius = new(2), Background = color };
        var stripe = new DockPanel();
        DockPanel.SetDock(bar, Dock.Left);
        stripe.Children.Add(bar);
        stripe.Children.Add(inner);

        var card = Kit.Card(stripe, 14);
        card.Margin = new(0, 0, 0, 10);
        return card;
    }
}

/// <summary>Processor detail: per core load, temperature, and what is on it.</summary>
public sealed class CpuPage : PageBase
{
    public override string Title => "Processor";

    private readonly TextBlock _name = Kit.T("", 15, bold: true);
    private readonly Stat _load = new("Load", 24), _speed = new("Speed", 24), _temp = new("Temperature", 24), _work = new("Running", 24);
    private readonly WrapPanel _cores = new();
    /// <summary>
    /// Kept parallel to _cores' children, one meter and label per CoreLoads entry.
    /// </summary>
    private readonly List<(Meter Meter, TextBlock Pct)> _coreRows = new();
    private readonly LineChart _chart = Charts.Percent(170), _tempChart = Charts.Degrees(150);
    private readonly Table _procs = new(("Program", 3, false), ("CPU", 1, true), ("Memory", 1.3, true));
    private readonly Border _tempCard;

    public CpuPage()
    {
        _tempCard = Kit.Titled("Temperature, last 30 minutes", _tempChart);
        Content = Kit.Stack(14,
            Kit.Card(Kit.Stack(14, _name, Kit.Row(_load, _speed, _temp, _work)), 16),
            Kit.Titled("Each core", _cores),
            Kit.Titled("Load, last 30 minutes", _chart),
            _tempCard,
            Kit.Titled("Programs using the processor", _procs));
    }

    public override void Update(LiveData d)
    {
        var s = d.Snap;
        // Without a snapshot the page keeps whatever it last showed.
        if (s is null) return;
        var r = d.Recent;

        _name.Text = s.CpuName;
        // Threads are shown only when the logical count differs: 8 cores with 16 logical gives "8
        // cores, 16 threads". The load turns red at 90% or more.
        _load.Set(Fmt.Pct(s.Cpu), s.Cores == s.Logical ? $"{s.Cores} cores" : $"{s.Cores} cores, {s.Logical} threads", s.Cpu >= 90 ? Kit.Bad : null);
        // 3450 MHz shows as "3.45 GHz". A PerfLimit below 99 replaces the rated-speed line with
        // the cap and takes the Watch colour.
        _speed.Set(s.CpuMhz is { } mhz ? $"{mhz / 1000:0.00} GHz" : "–",
            s.PerfLimit is { } p && p < 99 ? $"Capped at {p:0}% by Windows" : $"Rated {s.NominalMhz / 1000:0.00} GHz",
            s.PerfLimit is { } q && q < 99 ? Kit.Watch : null);
        // Colour is Bad from 85 and Watch from 75, while the text stays "Normal" below 85. A null
        // reading gets no colour.
        _temp.Set(Fmt.Temp(s.CpuTemp), s.CpuTemp is { } tc ? (tc >= 85 ? "Running hot" : "Normal") : "No sensor reading", s.CpuTemp is >= 85 ? Kit.Bad : s.CpuTemp >= 75 ? Kit.Watch : null);
        _work.Set($"{s.ProcCount}", $"programs · {s.ThreadCount:N0} threads");

        // Controls are recreated only when the core count changes; on other updates the existing
        // meters are just given new values.
        if (_coreRows.Count != s.CoreLoads.Length)
        {
            _cores.Children.Clear();
            _coreRows.Clear();
            for (int i = 0; i < s.CoreLoads.Length; i++)
            {
                var meter = new Meter(8);
                var pct = Kit.T("", 12, Kit.Dim);
                pct.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
                var head = new DockPanel { Margin = new(0, 0, 0, 5) };
                DockPanel.SetDock(pct, Dock.Right);
                head.Children.Add(pct);
                head.Children.Add(Kit.T($"Core {i + 1}", 12, Kit.Fg));
                var cell = Kit.Stack(0, head, meter);
                cell.Width = 190;
                cell.Margin = new(0, 0, 22, 12);
                _cores.Children.Add(cell);
                _coreRows.Add((meter, pct));
            }
        }
        for (int i = 0; i < _coreRows.Count; i++)
        {
            _coreRows[i].Meter.Set(s.CoreLoads[i]);
            _coreRows[i].Pct.Text = Fmt.Pct(s.CoreLoads[i]);
        }

        // The window is fixed to the last 1800 seconds, so a short history sits at the right
        // instead of stretching. With no rows, an empty series is drawn.
        _chart.Set(r.Ts, d.Now - 1800, d.Now, Charts.S("Load", Kit.Accent, r.Count > 0 ? r[Col.Cpu] : Array.Empty<double>(), fill: true));

        // NaN marks a missing reading; the card hides when there are no rows or every value is
        // NaN.
        bool hasTemp = r.Count > 0 && r[Col.CpuTemp].Any(v => !double.IsNaN(v));
        _tempCard.Visibility = hasTemp ? Visibility.Visible : Visibility.Collapsed;
        if (hasTemp) _tempChart.Set(r.Ts, d.Now - 1800, d.Now, Charts.S("Processor", Kit.Orange, r[Col.CpuTemp], fill: true));

        // With byMemory false, programs under 0.05% CPU are left out.
        _procs.SetRows(Charts.ProcRows(s.TopCpu, byMemory: false), empty: "Nothing is using the processor.");
    }
}
