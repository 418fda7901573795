/*
 * Five dashboard pages (memory, disks, graphics card, network and programs) each build a fixed WPF
 * layout once in their constructor and then refresh it on every Update call from the current
 * LiveData snapshot and its Recent history. Every chart is drawn over the window from d.Now - 1800
 * to d.Now, the span the titles call the last 30 minutes. Nothing is rebuilt on refresh except the
 * disk space list, and only when its drive names change. The network and programs pages also query
 * App.Data for longer history, but at most once per 60 units of d.Now. Their Shown override zeroes
 * that timer, so a page that is opened again queries on its first Update.
 */
using System.Windows;
using System.Windows.Controls;
using Pulse.Core;
using Fmt = Pulse.Core.Fmt;

namespace Pulse.Ui;

public sealed class MemoryPage : PageBase
{
    public override string Title => "Memory";
    private readonly Stat _used     = new("In use", 24);
    private readonly Stat _free     = new("Available", 24);
    private readonly Stat _commit   = new("Committed", 24);
    private readonly Meter _meter   = new(10);
    private readonly LineChart _chart = Charts.Percent(170);
    /// <summary>
    /// Each column is given as a header, a relative width and a flag; only the numeric columns set
    /// the flag.
    /// </summary>
    private readonly Table _procs   = new(("Program", 3, false), ("Memory", 1.3, true), ("Share", 1, true));

    public MemoryPage()
    {
        // The stats and meter share one card so they read as a group; the chart, table and
        // footnote follow in that order.
        Content = Kit.Stack(14,
            Kit.Card(Kit.Stack(16, Kit.Row(_used, _free, _commit), _meter)),
            Kit.Titled("Last 30 minutes", _chart),
            Kit.Titled("Programs using the most memory", _procs),
            Kit.T("Committed memory is everything programs have reserved, including what Windows has moved to the page file on disk. When it reaches its limit, programs start failing.",
                12, Kit.Faint, wrap: true));
    }

    public override void Update(LiveData d)
    {
        // Before the first snapshot arrives the widgets keep whatever they last showed.
        var s = d.Snap; if (s == null) return;
        var r = d.Recent;
        // At 90% or more the value is drawn in the Bad colour, so 91% is red and 89% is not.
        _used.Set(Fmt.Pct(s.MemPct), $"{Fmt.Mb(s.MemUsedMb)} of {Fmt.Mb(s.MemTotalMb)}", s.MemPct >= 90 ? Kit.Bad : null);
        // Free memory is derived as total minus used, so 16384 MB total with 10240 MB used shows
        // 6144 MB.
        _free.Set(Fmt.Mb(s.MemTotalMb - s.MemUsedMb), "free for programs to use", null);
        _commit.Set(Fmt.Pct(s.CommitPct), $"{Fmt.Mb(s.CommitUsedMb)} of {Fmt.Mb(s.CommitLimitMb)} limit", s.CommitPct >= 90 ? Kit.Bad : null);
        _meter.Set(s.MemPct);
        // With no recent samples each series gets an empty array, so the chart receives no points
        // instead of reading a missing column.
        _chart.Set(r.Ts, d.Now - 1800, d.Now, Charts.S("In use", Kit.Blue, r.Count > 0 ? r[Col.MemPct] : Array.Empty<double>(), true), Charts.S("Committed", Kit.Purple, r.Count > 0 ? r[Col.CommitPct] : Array.Empty<double>()));
        // Grouped programs show their copy count, so a name with Count 3 becomes "name (3)". The
        // share is MemMb over MemTotalMb times 100, and it falls back to 0 when the total is 0 so
        // there is no division by zero.
        _procs.SetRows(s.TopMem.Select(p => new[] { p.Count > 1 ? $"{p.Name} ({p.Count})" : p.Name, Fmt.Mb(p.MemMb), (s.MemTotalMb > 0 ? p.MemMb / s.MemTotalMb * 100 : 0).ToString("0.0") + "%" }).ToArray(),
            null, "Nothing to show yet.");
    }
}

public sealed class DisksPage : PageBase
{
    public override string Title => "Disks";
    private readonly StackPanel _drives = new();
    private readonly Table _phys = new(("Disk", 3, false), ("Type", .8, false), ("Size", 1, true), ("Condition", 1.1, true),
        ("Temp", .8, true), ("Powered on", 1.2, true), ("Written", 1, true), ("Life used", 1, true));
    private readonly Stat _active = new("Busy", 24), _read = new("Reading", 24), _write = new("Writing", 24);
    private readonly LineChart _io = Charts.Bytes(150), _busy = Charts.Percent(150);
    private readonly TextBlock _note = Kit.T("", 12, Kit.Faint, wrap: true);
    /// <summary>
    /// Names of the drives the space grid was last built for, joined with "|".
    /// </summary>
    private string _driveSig = "";
    /// <summary>
    /// Kept in the same order as _drives.Children, so entry i belongs to s.Drives[i] as long as the
    /// signature matches.
    /// </summary>
    private readonly List<(Meter Bar, TextBlock Txt)> _driveRows = new();

    public DisksPage()
    {
        Content = Kit.Stack(14,
            Kit.Titled("Space", _drives),
            Kit.Titled("Physical disks", Kit.Stack(10, _phys, _note)),
            Kit.Card(Kit.Row(_active, _read, _write)),
            Kit.Titled("Read and write speed, last 30 minutes", _io),
            Kit.Titled("How busy the disks are, last 30 minutes", _busy));
    }

    public override void Update(LiveData d)
    {
        var s = d.Snap; if (s == null) return;
        var r = d.Recent;

        // Drive grid is rebuilt only when the drive list changes.
        var sig = string.Join("|", s.Drives.Select(x => x.Name));
        // The grid is rebuilt only when drive names or their order change. A drive whose label
        // changes but whose name stays the same keeps its old heading.
        if (sig != _driveSig)
        {
            _driveSig = sig; _drives.Children.Clear(); _driveRows.Clear();
            foreach (var drv in s.Drives)
            {
                var pct = Kit.T("", 12.5, Kit.Dim); pct.HorizontalAlignment = HorizontalAlignment.Right;
                var head = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
                // The right-docked percentage must be added before the name, because the
                // DockPanel's last child fills the remaining width.
                DockPanel.SetDock(pct, Dock.Right);
                head.Children.Add(pct);
                head.Children.Add(Kit.T(drv.Label == "" ? drv.Name : $"{drv.Name}  {drv.Label}", 13.5, null, bold: true));
                var m = new Meter(10);
                var row = Kit.Stack(0, head, m);
                row.Margin = new Thickness(0, 0, 0, 14);
                _drives.Children.Add(row);
                _driveRows.Add((m, pct));
            }
        }
        // Bounded by both counts, so a snapshot with fewer drives than rows never indexes past
        // s.Drives.
        for (var i = 0; i < _driveRows.Count && i < s.Drives.Count; i++)
        {
            var drv = s.Drives[i];
            _driveRows[i].Bar.Set(drv.UsedPct);
            // For example, FreeGb 120, TotalGb 500 and UsedPct 76 give a text ending "· 76% used".
            _driveRows[i].Txt.Text = $"{Fmt.Gb(drv.FreeGb)} free of {Fmt.Gb(drv.TotalGb)}  ·  {drv.UsedPct:0}% used";
        }

        // Values a disk does not report show a dash. Running hours are shown as days, so 8760
        // hours reads "365 days".
        _phys.SetRows(s.Disks.Select(p => new[] {
            p.Model, p.Media, Fmt.Gb(p.SizeGb), p.Health, Fmt.Temp(p.TempC),
            p.PowerOnHours is double h ? $"{h / 24:0} days" : "–",
            p.WrittenGb is double w ? Fmt.Gb(w) : "–",
            p.WearPct is double x ? $"{x:0}%" : "–" }).ToArray(),
            (row, c) => c == 3 ? (s.Disks[row].Health switch { "Healthy" => Kit.Good, "Warning" => Kit.Watch, "Unhealthy" => Kit.Bad, _ => Kit.Dim }) : null,
            "Disk details are read a few seconds after start.");
        // A note appears only when there is at least one disk and none of them report hours, wear
        // or bytes written. The wording depends on whether Pulse is running elevated.
        _note.Text = s.Disks.Count > 0 && !s.Disks.Any(p => p.PowerOnHours != null || p.WearPct != null || p.WrittenGb != null)
            ? s.Elevated ? "These drives do not report running hours or wear." : "Temperature, running hours and wear need administrator rights. They appear once Pulse is installed with its background service."
            : "";
        // Collapsing the empty note keeps it from leaving a gap under the table.
        _note.Visibility = _note.Text == "" ? Visibility.Collapsed : Visibility.Visible;

        // Busy time switches to the Watch colour at 90% or more.
        _active.Set(Fmt.Pct(s.DiskActivePct), "of the time", s.DiskActivePct >= 90 ? Kit.Watch : null);
        _read.Set(Fmt.Rate(s.DiskReadBps));
        _write.Set(Fmt.Rate(s.DiskWriteBps));
        _io.Set(r.Ts, d.Now - 1800, d.Now, Charts.S("Read", Kit.Blue, r.Count > 0 ? r[Col.DiskRead] : Array.Empty<double>()), Charts.S("Write", Kit.Orange, r.Count > 0 ? r[Col.DiskWrite] : Array.Empty<double>()));
        _busy.Set(r.Ts, d.Now - 1800, d.Now, Charts.S("Busy", Kit.Purple, r.Count > 0 ? r[Col.DiskActive] : Array.Empty<double>(), true));
    }
}

public sealed class GpuPage : PageBase
{
    public override string Title => "Graphics card";
    private readonly StackPanel _body;
    private readonly TextBlock _name = Kit.T("", 15, bold: true);
    private readonly Stat _load = new("Load", 24), _temp = new("Temperature", 24), _mem = new("Video memory", 24), _fan = new("Fan", 24);
    private readonly LineChart _chart = Charts.Percent(170), _tempChart = Charts.Degrees(150);
    private readonly TextBlock _none = Kit.T("Pulse could not find a graphics card that reports sensors on this PC. Basic display adapters and some older cards do not expose load or temperature.", 13, Kit.Dim, wrap: true);

    public GpuPage()
    {
        _body = Kit.Stack(14,
            Kit.Card(Kit.Stack(14, _name, Kit.Row(_load, _temp, _mem, _fan))),
            Kit.Titled("Load and video memory, last 30 minutes", _chart),
            Kit.Titled("Temperature, last 30 minutes", _tempChart));
        Content = Kit.Stack(14, Kit.Card(_none), _body);
    }

    public override void Update(LiveData d)
    {
        // A missing snapshot and a snapshot without a GPU are treated alike: only the explanation
        // card is shown.
        var g = d.Snap?.Gpu;
        ((StackPanel)Content!).Children[0].Visibility = g == null ? Visibility.Visible : Visibility.Collapsed;
        _body.Visibility = g == null ? Visibility.Collapsed : Visibility.Visible;
        if (g == null) return;
        var r = d.Recent;

        _name.Text = g.Name;
        // Power draw, when reported, appears as the load stat's second line.
        _load.Set(Fmt.Pct(g.Load), g.PowerW is { } w ? $"{w:0} W" : null);
        // At 85 degrees or more the reading is marked hot and red. A missing reading counts as 0,
        // so it is never red.
        _temp.Set(Fmt.Temp(g.Temp), g.Temp is { } t ? (t >= 85 ? "Running hot" : "Normal") : "No sensor reading", (g.Temp ?? 0) >= 85 ? Kit.Bad : null);
        _mem.Set(Fmt.Pct(g.MemPct), g.MemUsedMb is double ? $"{Fmt.Mb(g.MemUsedMb)} of {Fmt.Mb(g.MemTotalMb)}" : null);
        // The main fan value prefers percent, then rpm, then a dash. Rpm moves to the second line
        // only when percent is also present, so it never shows twice.
        _fan.Set(g.FanPct is double ? Fmt.Pct(g.FanPct) : g.FanRpm is double fr ? $"{fr:0} rpm" : "–",
            g.FanPct is { } && g.FanRpm is double rr ? $"{rr:0} rpm" : null);
        _chart.Set(r.Ts, d.Now - 1800, d.Now, Charts.S("Load", Kit.Good, r.Count > 0 ? r[Col.GpuLoad] : Array.Empty<double>(), true), Charts.S("Video memory", Kit.Purple, r.Count > 0 ? r[Col.GpuMemPct] : Array.Empty<double>()));
        _tempChart.Set(r.Ts, d.Now - 1800, d.Now, Charts.S("Graphics card", Kit.Orange, r.Count > 0 ? r[Col.GpuTemp] : Array.Empty<double>(), true));
    }
}

public sealed class NetworkPage : PageBase
{
    public override string Title => "Network";
    private readonly Stat _down = new("Download", 24), _up = new("Upload", 24), _today = new("Today", 24);
    private readonly LineChart _chart = Charts.Bytes(190);
    private readonly Table _daily = new(("Day", 2, false), ("Downloaded", 1, true), ("Uploaded", 1, true));
    /// <summary>
    /// The value of d.Now when the daily totals were last queried; 0 forces a query.
    /// </summary>
    private long _dailyAt;

    public NetworkPage()
    {
        Content = Kit.Stack(14,
            Kit.Card(Kit.Row(_down, _up, _today)),
            Kit.Titled("Speed, last 30 minutes", _chart),
            Kit.Titled("Daily totals", _daily),
            Kit.T("Totals count traffic on this PC's physical network adapters while Pulse was recording.", 12, Kit.Faint, wrap: true));
    }

    public override void Shown() => _dailyAt = 0;

    public override void Update(LiveData d)
    {
        var s = d.Snap; if (s == null) return;
        var r = d.Recent;
        _down.Set(Fmt.Rate(s.NetDownBps));
        _up.Set(Fmt.Rate(s.NetUpBps));
        _chart.Set(r.Ts, d.Now - 1800, d.Now, Charts.S("Download", Kit.Blue, r.Count > 0 ? r[Col.NetDown] : Array.Empty<double>(), true), Charts.S("Upload", Kit.Orange, r.Count > 0 ? r[Col.NetUp] : Array.Empty<double>()));

        // The live speeds above still refresh on every call; only the daily query is held to one
        // per 60 units.
        if (d.Now - _dailyAt < 60) return;
        _dailyAt = d.Now;
        var days = App.Data.NetDaily(14);
        // The entry for today is matched by calendar date against DateTime.Today.
        var today = days.FirstOrDefault(x => x.Day.Date == DateTime.Today);
        _today.Set(Fmt.Size(today.Down), $"downloaded · {Fmt.Size(today.Up)} uploaded");
        // Today's row is labelled "Today"; other rows show the weekday, day number and short
        // month.
        _daily.SetRows(days.Select(x => new[] { x.Day.Date == DateTime.Today ? "Today" : x.Day.ToString("dddd d MMM"), Fmt.Size(x.Down), Fmt.Size(x.Up) }).ToArray(),
            null, "Daily totals appear after the first few minutes of recording.");
    }
}

public sealed class ProgramsPage : PageBase
{
    public override string Title => "Programs";
    private readonly Table _cpu = new(("Program", 3, false), ("CPU", 1, true), ("Memory", 1.3, true));
    private readonly Table _mem = new(("Program", 3, false), ("CPU", 1, true), ("Memory", 1.3, true));
    private readonly Table _day = new(("Program", 2.6, false), ("Average CPU", 1, true), ("Peak CPU", 1, true), ("Peak memory", 1.1, true), ("Memory change", 1.2, true));
    /// <summary>
    /// Time of the last 24-hour summary query; Shown resets it to 0.
    /// </summary>
    private long _dayAt;

    public ProgramsPage()
    {
        Content = Kit.Stack(14,
            Kit.Row(Kit.Titled("Using the processor now", _cpu), Kit.Titled("Using the most memory now", _mem)),
            Kit.Titled("Heaviest over the last 24 hours", _day),
            Kit.T("Programs with several copies running, such as browser tabs, are added together. CPU is a share of the whole processor. Memory change compares the first and latest recordings in the period.",
                12, Kit.Faint, wrap: true));
    }

    public override void Shown() => _dayAt = 0;

    public override void Update(LiveData d)
    {
        var s = d.Snap; if (s == null) return;
        // Memory is formatted in the second table only, per the flag passed to ProcRows.
        _cpu.SetRows(Charts.ProcRows(s.TopCpu, false), null, "Nothing is using the processor.");
        _mem.SetRows(Charts.ProcRows(s.TopMem, true), null, "Nothing to show yet.");

        if (d.Now - _dayAt < 60) return;
        _dayAt = d.Now;
        // The window starts 86400 units before now, the last 24 hours. Programs are ranked by
        // average CPU, ties go to peak memory, and only 20 are kept. The list is materialised so
        // the colour callback can index it by row.
        var rows = App.Data.ProcSummary(d.Now - 86400).OrderByDescending(p => p.AvgCpu).ThenByDescending(p => p.MaxMemMb).Take(20).ToList();
        _day.SetRows(rows.Select(p =>
        {
            var change = p.LastMemMb - p.FirstMemMb;
            // For example, first 800 MB and latest 1500 MB show "+700 MB". A change under 1 MB
            // shows a dash, and a drop uses the minus sign with the absolute size.
            return new[] { p.Name, p.AvgCpu.ToString("0.0") + "%", p.MaxCpu.ToString("0") + "%", Fmt.Mb(p.MaxMemMb), Math.Abs(change) < 1 ? "–" : (change > 0 ? "+" : "−") + Fmt.Mb(Math.Abs(change)) };
        }).ToArray(), (r, c) => c == 4 && rows[r].LastMemMb - rows[r].FirstMemMb > 500 ? Kit.Watch : null,
            "This fills in after Pulse has been recording for five minutes.");
    }
}
