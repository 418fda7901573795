/*
 * Three pages of a WPF dashboard: recorded history charts with a peaks table, a live sensor table,
 * and settings with installation details. HistoryPage reads a time series from App.Data off the UI
 * thread and feeds it into five line charts and a summary table, reloading as Update calls come in
 * and hiding everything behind a lock panel for ranges over 24 hours without a full licence.
 * SensorsPage rebuilds its table from the latest snapshot on each Update. SettingsPage fills its
 * boxes from stored settings in Shown, validates and writes them back on Save, and keeps
 * start-at-sign-in in the current user's Run registry key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Pulse.Core;

namespace Pulse.Ui;

// =====================================================================
// History
// =====================================================================

public sealed class HistoryPage : PageBase
{
    public override string Title => "History";

    /// <summary>
    /// Tier is passed to GetSeries to choose the stored table, Seconds is the window length ending
    /// now, Bucket is passed to GetSeries unchanged, and Gap is copied into each chart's GapSec.
    /// </summary>
    private record Range(string Label, int Tier, long Seconds, int Bucket, double Gap);

    private static readonly Range[] Ranges =
    {
        new("1 hour",   Db.Raw,    3_600,      0,   45),
        new("24 hours", Db.Minute, 86_400,     0,   200),
        new("7 days",   Db.Minute, 604_800,    600, 1900),
        new("30 days",  Db.Minute, 2_592_000,  3600, 7500),
        new("1 year",   Db.Hour,   31_536_000, 21600, 45000),
    };

    /// <summary>
    /// Starts on "24 hours"; the constructor checks the matching button by comparing against this
    /// value.
    /// </summary>
    private Range _range = Ranges[1];
    /// <summary>
    /// Fmt.Now at the last completed load; Update compares it with d.Now, and resetting it to 0
    /// makes the next Update reload at once.
    /// </summary>
    private long _loadedAt;
    /// <summary>
    /// Load is async void and can be started by range buttons, licence changes, Shown and Update,
    /// so this flag keeps only one read in flight.
    /// </summary>
    private bool _loading;

    private readonly LineChart _cpu = Charts.Percent(170);
    private readonly LineChart _temp = Charts.Degrees(150);
    private readonly LineChart _mem = Charts.Percent(170);
    private readonly LineChart _disk = Charts.Percent(150);
    private readonly LineChart _net = Charts.Bytes(150);
    private readonly Border _tempCard;
    private readonly Table _peaks = new(("Measure", 2, false), ("Average", 1, true), ("Highest", 1, true), ("When", 1.6, true));
    private readonly Border _locked = Kit.Locked("History beyond 24 hours");
    private readonly StackPanel _charts;

    public HistoryPage()
    {
        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        foreach (var r in Ranges)
        {
            // Record equality makes r == _range true only for the "24 hours" entry; IsChecked is
            // set before the Checked handler is attached, so no load fires during construction.
            var b = new RadioButton { Content = r.Label, Style = (Style)Application.Current.FindResource("Pill"), IsChecked = r == _range, GroupName = "HistoryRange" };
            b.Checked += (_, _) => { _range = r; _loadedAt = 0; Load(); };
            row.Children.Add(b);
        }

        _tempCard = Kit.Titled("Temperature", _temp);
        _charts = Kit.Stack(14,
            Kit.Titled("Peaks in this period", _peaks),
            Kit.Titled("Processor load", _cpu),
            _tempCard,
            Kit.Titled("Memory", _mem),
            Kit.Titled("Disk activity", _disk),
            Kit.Titled("Network", _net));

        Content = Kit.Stack(14, row, _locked, _charts);
        // A licence change can lock or unlock the longer ranges, so the gate and data are rerun.
        Licensing.Changed += () => { _loadedAt = 0; Load(); };
    }

    /// <summary>
    /// Shows the lock panel instead of the charts and returns true when the range exceeds 86,400
    /// seconds without a full licence: "7 days" (604,800) is locked, "24 hours" is not.
    /// </summary>
    private bool Gate()
    {
        bool locked = _range.Seconds > 86_400 && !Licensing.Full;
        _locked.Visibility = locked ? Visibility.Visible : Visibility.Collapsed;
        _charts.Visibility = locked ? Visibility.Collapsed : Visibility.Visible;
        return locked;
    }

    public override void Shown() { _loadedAt = 0; Load(); }

    public override void Update(LiveData d)
    {
        // Re-read when the recorder has had time to write new points.
        long interval = _range.Seconds <= 3600 ? 10 : 60;
        // With the "1 hour" range, loaded at 1000 and d.Now 1009 nothing happens; at 1010 it
        // reloads. While locked, Load stops at Gate.
        if (d.Now - _loadedAt >= interval) Load();
    }

    private async void Load()
    {
        // Gate runs before the busy check so the lock panel follows the selected range even when a
        // read is still running.
        if (Gate()) return;
        if (_loading) return;
        _loading = true;
        try
        {
            // Captured so a range change made during the await can be detected afterwards.
            var range = _range;
            long now = Fmt.Now;
            long from = now - range.Seconds;
            // The database read runs on a worker thread; the await resumes on the UI thread, where
            // the charts are updated.
            SeriesData s = await Task.Run(() => App.Data.GetSeries(range.Tier, from, now, range.Bucket));
            // Results for a range that is no longer selected are dropped without touching the
            // charts or _loadedAt, so a later Update reloads.
            if (range != _range) return;
            _loadedAt = now;

            foreach (var chart in new[] { _cpu, _temp, _mem, _disk, _net }) chart.GapSec = range.Gap;

            // An empty series yields empty arrays for every column instead of indexing into it.
            double[] Column(int col) => s.Count > 0 ? s[col] : Array.Empty<double>();
            _cpu.Set(s.Ts, from, now, new[] { Charts.S("Average", Kit.Accent, Column(Col.Cpu), true), Charts.S("Peak", Kit.Watch, Column(Col.CpuMax)) });

            // The temperature card is hidden when both temperature maximum columns are empty or
            // all NaN.
            bool anyTemp = Column(Col.CpuTempMax).Any(v => !double.IsNaN(v)) || Column(Col.GpuTempMax).Any(v => !double.IsNaN(v));
            _tempCard.Visibility = anyTemp ? Visibility.Visible : Visibility.Collapsed;
            _temp.Set(s.Ts, from, now, new[]
            {
                Charts.S("Processor", Kit.Orange, Column(Col.CpuTempMax)),
                Charts.S("Graphics card", Kit.Good, Column(Col.GpuTempMax)),
            });

            _mem.Set(s.Ts, from, now, new[]
            {
                Charts.S("In use", Kit.Blue, Column(Col.MemPct), true),
                Charts.S("Peak", Kit.Watch, Column(Col.MemPctMax)),
                Charts.S("Committed", Kit.Purple, Column(Col.CommitPct)),
            });

            _disk.Set(s.Ts, from, now, new[]
            {
                Charts.S("Busy", Kit.Purple, Column(Col.DiskActive), true),
                Charts.S("Peak", Kit.Watch, Column(Col.DiskActiveMax)),
            });

            _net.Set(s.Ts, from, now, new[]
            {
                Charts.S("Download", Kit.Blue, Column(Col.NetDown), true),
                Charts.S("Upload", Kit.Orange, Column(Col.NetUp)),
            });

            // Peaks table from the raw series.
            var rows = new List<string[]>();
            // Averages the non-NaN values of avgCol and picks the largest non-NaN value of maxCol,
            // keeping the first on ties: maxes [NaN, 40, 55, 55] gives best = 2. The row is
            // skipped when either column has no usable value; the time shown is the timestamp of
            // that peak, with weekday and date for ranges over a day.
            void Add(string label, int avgCol, int maxCol, Func<double, string> fmt)
            {
                var avgs = Column(avgCol).Where(v => !double.IsNaN(v)).ToArray();
                var maxes = Column(maxCol);
                int best = -1;
                for (int i = 0; i < maxes.Length; i++)
                    if (!double.IsNaN(maxes[i]) && (best < 0 || maxes[i] > maxes[best])) best = i;
                if (avgs.Length == 0 || best < 0) return;
                rows.Add(new[]
                {
                    label,
                    fmt(avgs.Average()),
                    fmt(maxes[best]),
                    Fmt.Local(s.Ts[best]).ToString(range.Seconds > 86_400 ? "ddd d MMM HH:mm" : "HH:mm"),
                });
            }
            Add("Processor load", Col.Cpu, Col.CpuMax, v => Fmt.Pct(v));
            Add("Processor temperature", Col.CpuTemp, Col.CpuTempMax, v => Fmt.Temp(v));
            Add("Memory in use", Col.MemPct, Col.MemPctMax, v => Fmt.Pct(v));
            Add("Disk activity", Col.DiskActive, Col.DiskActiveMax, v => Fmt.Pct(v));
            Add("Graphics card load", Col.GpuLoad, Col.GpuLoadMax, v => Fmt.Pct(v));
            Add("Graphics card temperature", Col.GpuTemp, Col.GpuTempMax, v => Fmt.Temp(v));
            // Network has no separate maximum column, so "Highest" is the largest single sample of
            // the same column that is averaged.
            Add("Download speed", Col.NetDown, Col.NetDown, v => Fmt.Rate(v));
            Add("Upload speed", Col.NetUp, Col.NetUp, v => Fmt.Rate(v));
            // Only the "Highest" column gets an explicit colour; the message shows when no measure
            // had data.
            _peaks.SetRows(rows, (_, c) => c == 2 ? Kit.Fg : null, "No recordings in this period yet.");
        }
        catch (Exception ex) { Log.Write("History: " + ex.Message); }
        finally { _loading = false; }
    }
}

// =====================================================================
// Sensors
// =====================================================================

public sealed class SensorsPage : PageBase
{
    public override string Title => "Sensors";

    private readonly Table _table = new(("Component", 2.4, false), ("Sensor", 2.2, false), ("Kind", 1, false), ("Reading", 1, true));
    private readonly TextBlock _note = Kit.T("", 13, Kit.Dim, italic: true);
    private readonly Border _noteCard;

    public SensorsPage()
    {
        _noteCard = Kit.Card(_note, 16);
        Content = Kit.Stack(14, _noteCard, Kit.Titled("Everything this PC reports", _table));
    }

    /// <summary>
    /// Sort key for sensor types; a type missing here gets IndexOf -1 and sorts ahead of
    /// Temperature.
    /// </summary>
    private static readonly string[] Order = { "Temperature", "Fan", "Control", "Power", "Voltage", "Level", "Data", "TimeSpan" };

    public override void Update(LiveData d)
    {
        // Nothing changes until a snapshot exists; after that the whole table is rebuilt on each
        // call.
        var s = d.Snap;
        if (s is null) return;
        var rows = s.Sensors
            .OrderBy(x => Array.IndexOf(Order, x.Type))
            .ThenBy(x => x.Hardware)
            .ToList();
        _table.SetRows(rows.Select(x => new[]
        {
            x.Hardware, x.Name,
            x.Type switch { "Control" => "Fan speed", "Level" => "Level", "Data" => "Data", "TimeSpan" => "Time", _ => x.Type },
            Reading(x),
        }).ToArray(), (_, c) => c == 3 ? Kit.Fg : null, "This PC is not reporting any sensors to Pulse yet.");

        // Checked in order: a processor temperature hides the note, then missing administrator
        // rights, then a missing sensor driver, and otherwise the processor simply reports no
        // temperature.
        _note.Text = s.CpuTemp is not null ? ""
            : !s.Elevated
                ? "Pulse is recording from the dashboard without administrator rights, so hardware sensors are limited. " +
                  "Installing Pulse with its setup program adds a background service that can read them."
            : !s.SensorDriver
                ? "Processor temperature is not available because the PawnIO driver is not installed. PawnIO is a free, signed driver " +
                  "that lets monitoring tools read processor sensors safely. Install it from pawnio.eu, then restart the Pulse service " +
                  "or the PC. Graphics card and disk temperatures do not need it."
                : "The sensor driver is installed, but this processor is not reporting a temperature.";
        // An empty note collapses the whole card rather than showing a blank box.
        _noteCard.Visibility = _note.Text == "" ? Visibility.Collapsed : Visibility.Visible;
    }
    /// <summary>
    /// Formats a value by sensor type, for example Temperature 45.67 becomes "45.7 °C"; TimeSpan
    /// values are read as seconds, and unknown types fall back to two decimals.
    /// </summary>
    internal static string Reading(SensorReading x) => x.Type switch
    {
        "Temperature" => $"{x.Value:0.#} °C",
        "Fan" => $"{x.Value:0} rpm",
        "Control" => $"{x.Value:0}%",
        "Power" => $"{x.Value:0.#} W",
        "Voltage" => $"{x.Value:0.###} V",
        "Level" => $"{x.Value:0.#}%",
        "Data" => Fmt.Gb(x.Value),
        "TimeSpan" => Fmt.Span(TimeSpan.FromSeconds(x.Value)),
        _ => x.Value.ToString("0.##"),
    };
}

// =====================================================================
// Settings
// =====================================================================

public sealed class SettingsPage : PageBase
{
    public override string Title => "Settings";

    /// <summary>
    /// Stays false until Shown has filled the boxes, so Save does nothing before then.
    /// </summary>
    private bool _loaded;

    private static CheckBox Check(string text) => new CheckBox
    {
        Content = text,
        Foreground = Kit.Fg,
        FontSize = 13,
        Margin = new Thickness(0, 0, 0, 10),
    };

    private static TextBox Box() => new TextBox { Width = 64 };

    /// <summary>
    /// Strings become 13-point text blocks and elements are used as they are; each part is
    /// vertically centred with an 8-unit gap after it.
    /// </summary>
    private static FrameworkElement Line(params object[] parts)
    {
        var panel = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Margin = new Thickness(0, 0, 0, 10),
        };
        foreach (var part in parts)
        {
            var e = part as FrameworkElement ?? Kit.T((string)part, 13, null);
            e.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            e.Margin = new Thickness(0, 0, 8, 0);
            panel.Children.Add(e);
        }
        return panel;
    }

    private readonly CheckBox _alerts = Check("Show a Windows notification when something needs attention");
    private readonly CheckBox _autostart = Check("Start Pulse in the notification area when I sign in");
    private readonly TextBox _cpuPct = Box(), _cpuMin = Box(), _memPct = Box(), _memMin = Box();
    private readonly TextBox _disk = Box();
    private readonly TextBox _cpuTemp = Box(), _gpuTemp = Box(), _tempMin = Box();
    private readonly TextBox _cooldown = Box();
    private readonly TextBox _retention = Box();
    private readonly TextBlock _saved = Kit.T("", 12.5, Kit.Good);
    private readonly Table _about = new(("", 1, false), ("", 3, false));

    public SettingsPage()
    {
        var save = new Button
        {
            Content = "Save",
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            MinWidth = 96,
        };
        save.Click += (_, _) => Save();
        // Start-up is written to the registry as soon as the box is clicked and is not part of
        // Save.
        _autostart.Click += (_, _) => SetAutostart(_autostart.IsChecked == true);

        Content = Kit.Stack(14,
            Kit.Titled("Alerts", Kit.Stack(0,
                _alerts,
                Line("Processor load averages above", _cpuPct, "% for", _cpuMin, "minutes"),
                Line("Memory use averages above", _memPct, "% for", _memMin, "minutes"),
                Line("Processor temperature stays above", _cpuTemp, "°C, or graphics card above", _gpuTemp, "°C, for", _tempMin, "minutes"),
                Line("A drive has less than", _disk, "% free space"),
                Line("Wait at least", _cooldown, "minutes before repeating the same alert"))),
            Kit.Titled("Recording", Kit.Stack(0,
                Line("Keep minute-by-minute history for", _retention, "days"),
                Kit.T("Second-by-second detail is kept for 24 hours and hourly averages for a year.", 12, Kit.Faint, italic: true))),
            Kit.Row(14, new[] { 0.3, 2 }, save, _saved),
            Kit.Titled("Start-up", _autostart),
            Kit.Titled("About this installation", _about));
        _saved.VerticalAlignment = System.Windows.VerticalAlignment.Center;
    }

    public override void Shown()
    {
        // Percentages and temperatures are shown rounded to whole numbers; the autostart box
        // reflects the registry, not the stored settings.
        var s = App.Data.LoadSettings();
        _alerts.IsChecked = s.AlertsEnabled;
        _cpuPct.Text = s.CpuAlertPct.ToString("0");
        _cpuMin.Text = s.CpuAlertMinutes.ToString();
        _memPct.Text = s.MemAlertPct.ToString("0");
        _memMin.Text = s.MemAlertMinutes.ToString();
        _disk.Text = s.DiskFreeAlertPct.ToString("0");
        _cpuTemp.Text = s.CpuTempAlert.ToString("0");
        _gpuTemp.Text = s.GpuTempAlert.ToString("0");
        _tempMin.Text = s.TempAlertMinutes.ToString();
        _cooldown.Text = s.AlertCooldownMinutes.ToString();
        _retention.Text = s.RetentionDays.ToString();
        _autostart.IsChecked = AutostartOn();
        _saved.Text = "";
        _loaded = true;
    }

    /// <summary>
    /// Fields are checked in order and the first bad one stops the save, shows the allowed range
    /// and takes focus: "5" for processor load fails its minimum of 10. Parsing uses the current
    /// culture.
    /// </summary>
    private void Save()
    {
        if (!_loaded) return;
        (TextBox box, double min, double max)[] fields =
        {
            (_cpuPct, 10, 100), (_cpuMin, 1, 120), (_memPct, 10, 100), (_memMin, 1, 120),
            (_disk, 1, 50), (_cpuTemp, 40, 110), (_gpuTemp, 40, 110), (_tempMin, 1, 60),
            (_cooldown, 5, 1440), (_retention, 1, 365),
        };
        var values = new double[fields.Length];
        for (int i = 0; i < fields.Length; i++)
        {
            if (!double.TryParse(fields[i].box.Text.Trim(), out double v) || v < fields[i].min || v > fields[i].max)
            {
                _saved.Foreground = Kit.Bad;
                _saved.Text = $"\"{fields[i].box.Text}\" is not valid. Enter a number from {fields[i].min:0} to {fields[i].max:0}.";
                fields[i].box.Focus();
                return;
            }
            values[i] = v;
        }
        // The values indices follow the fields array order above; minute and day counts are
        // truncated by the int cast, so "2.9" minutes becomes 2.
        App.Data.SaveSettings(new Settings
        {
            AlertsEnabled = _alerts.IsChecked == true,
            CpuAlertPct = values[0], CpuAlertMinutes = (int)values[1],
            MemAlertPct = values[2], MemAlertMinutes = (int)values[3],
            DiskFreeAlertPct = values[4],
            CpuTempAlert = values[5], GpuTempAlert = values[6], TempAlertMinutes = (int)values[7],
            AlertCooldownMinutes = (int)values[8],
            RetentionDays = (int)values[9],
        });
        _saved.Foreground = Kit.Good;
        _saved.Text = "Saved. The recorder picks the new values up within a minute.";
    }

    public override void Update(LiveData d)
    {
        var snap = d.Snap;
        // "Not recording" covers both a stopped recorder and no snapshot yet; any mode other than
        // "service" is described as recording only while the window is open.
        string recording = !d.Recording || snap is null
            ? "Not recording"
            : snap.Mode == "service"
                ? "Background service: records all the time, even when nobody is signed in"
                : "This window only: recording stops when Pulse is closed. Install with the setup program for round-the-clock recording.";

        // The label column is dimmed and the value column uses the normal foreground.
        _about.SetRows(new[]
        {
            new[] { "Version", Licensing.Version },
            new[] { "Licence", Licensing.ShortLabel(Licensing.Status) },
            new[] { "Recording", recording },
            new[] { "Sensor access", snap is null ? "–"
                : snap.Elevated ? (snap.SensorDriver ? "Full" : "Administrator, without the PawnIO driver (no processor temperature)")
                : "Limited (not running as administrator)" },
            new[] { "Data file", Paths.DbFile },
            new[] { "Data size", Fmt.Size(Db.FileSize()) },
            new[] { "Built with", "LibreHardwareMonitor (MPL 2.0, source at github.com/LibreHardwareMonitor), SQLite, Bouncy Castle" },
        }, (_, c) => c == 0 ? Kit.Dim : Kit.Fg, "Nothing to show yet.");
    }

    // ---- Start-up ---------------------------------------------------

    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>
    /// True when a "Pulse" value exists under the current user's Run key; a missing key gives null
    /// through ?. and so false.
    /// </summary>
    public static bool AutostartOn()
    {
        using var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey);
        return k?.GetValue("Pulse") != null;
    }

    /// <summary>
    /// CreateSubKey opens or creates the Run key; the command is the quoted path of the running
    /// executable plus --tray. Failures are logged, never thrown.
    /// </summary>
    public static void SetAutostart(bool on)
    {
        try
        {
            using var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RunKey);
            // Removing a value that is not there is not an error.
            if (on) k.SetValue("Pulse", "\"" + Environment.ProcessPath + "\" --tray");
            else k.DeleteValue("Pulse", throwOnMissingValue: false);
        }
        catch (Exception ex) { Log.Write("Autostart: " + ex.Message); }
    }

    /// <summary>On the first run of an installed copy, turn start at sign-in on once.</summary>
    public static void AutostartFirstRun()
    {
        try
        {
            // An uninstaller next to the executable marks an installed copy; without it nothing is
            // changed.
            string uninstaller = System.IO.Path.Combine(AppContext.BaseDirectory, "unins000.exe");
            if (!System.IO.File.Exists(uninstaller)) return; // portable copy: the user can change this in Settings
            // The AutostartSet marker makes this happen only once, so a user who later turns
            // start-up off keeps that choice.
            using var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Pulse");
            if (k.GetValue("AutostartSet") != null) return;
            // The marker is written before SetAutostart, which swallows its own errors, so a
            // failed attempt is not retried on later runs.
            k.SetValue("AutostartSet", 1);
            SetAutostart(true);
        }
        catch { }
    }
}
