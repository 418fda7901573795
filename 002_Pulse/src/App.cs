/*
 * Runs a single-instance tray dashboard. A second launch only signals the first instance to show
 * its window and then exits. Every two seconds a timer polls the shared Db off the UI thread and
 * passes the result to MainWindow and the tray icon. If no live snapshot is arriving, it starts an
 * in-process Recorder thread. Licensing caches the licence status from the Mint client and also
 * drives the update balloon. A "--shot <folder>" launch instead renders each page to a PNG and
 * exits.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Windows.Controls;
using Forms = System.Windows.Forms;
using Drawing = System.Drawing;
using IoPath = System.IO.Path;
using Pulse.Core;
using Pulse.Ui;

namespace Pulse
{
    public partial class App : Application
    {
        private Mutex _single;
        /// <summary>
        /// Fires on the UI dispatcher; Poll's reentrancy flag keeps a slow poll from overlapping
        /// the next tick.
        /// </summary>
        private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(2) };
        private MainWindow _window;
        private Forms.NotifyIcon _tray;
        private CancellationTokenSource _recorderStop;
        private Thread _recorderThread;
        private bool _polling;
        /// <summary>
        /// Counts completed polls, so the first poll at startup can never start the recorder on its
        /// own.
        /// </summary>
        private int _polls;
        public static Db Data { get; private set; }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // Closing the window must not end the process, because the tray icon keeps running
            // until Quit calls Shutdown.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            DispatcherUnhandledException += (_, ex) => { Log.Write("UI: " + ex.Exception); ex.Handled = true; };

            var shotIndex = Array.IndexOf(e.Args, "--shot");
            // The named mutex decides the primary instance. A screenshot run skips this check so
            // it can work beside a running dashboard.
            _single = new Mutex(true, @"Local\Pulse.Dashboard", out var first);
            var show = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\Pulse.Dashboard.Show");
            if (!first && shotIndex < 0)
            {
                show.Set();
                Shutdown();
                return;
            }
            // Waits on the auto-reset event that later launches set, and marshals each signal onto
            // the dispatcher, because ShowWindow touches WPF objects.
            new Thread(() =>
            {
                while (show.WaitOne())
                    Dispatcher.BeginInvoke(ShowWindow);
            })
            { IsBackground = true }.Start();

            Data = new Db();
            Licensing.Reload();
            _window = new MainWindow();
            // "--shot" with no folder after it falls through to a normal start.
            if (shotIndex >= 0 && shotIndex + 1 < e.Args.Length)
            {
                Screenshots(e.Args[shotIndex + 1]);
                return;
            }
            SetupTray();
            SettingsPage.AutostartFirstRun();
            _timer.Tick += (_, _) => Poll();
            _timer.Start();
            Poll();
            if (!e.Args.Contains("--tray"))
                ShowWindow();
            // Not awaited, so the licence refresh never delays startup.
            _ = LicenceBackground();
        }

        private async Task LicenceBackground()
        {
            try
            {
                var result = await Licensing.Client.RefreshAsync();
                Licensing.Set(result.Status);

                // The update check runs 20 seconds after the refresh, after the window and first
                // polls are up.
                await Task.Delay(TimeSpan.FromSeconds(20));
                var c = await Licensing.Client.CheckForUpdateAsync();
                var found = c.Update;
                if (found != null)
                {
                    Licensing.PendingUpdate = found;
                    // Records which page a click on this balloon should open; Poll switches it
                    // back to Health for alert balloons.
                    _balloonPage = "Licence";
                    _tray?.ShowBalloonTip(10000, "Pulse " + found.Version + " is available",
                        "Open Pulse and go to Licence to install it.", Forms.ToolTipIcon.Info);
                }
            }
            catch (Mint.Client.MintUnreachableException) { }
            catch (Exception e) { Log.Write("Licence check: " + e.Message); }
        }

        public static void QuitForUpdate() => ((App)Current).Quit();

        private void ShowWindow()
        {
            _window.Show();
            // Show alone does not restore a minimized window, so the state is reset before
            // Activate.
            if (_window.WindowState == WindowState.Minimized) _window.WindowState = WindowState.Normal;
            _window.Activate();
        }

        private void SetupTray()
        {
            var menu = new Forms.ContextMenuStrip();
            menu.Items.Add("Open Pulse", null, (_, _) => ShowWindow());
            menu.Items.Add("Exit", null, (_, _) => Quit());
            _tray = new Forms.NotifyIcon { Text = "Pulse", Visible = true, ContextMenuStrip = menu };
            // Uses the executable's own icon, and falls back to the generic application icon if
            // extraction throws.
            try { _tray.Icon = Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath); }
            catch { _tray.Icon = Drawing.SystemIcons.Application; }
            _tray.MouseClick += (_, args) => { if (args.Button == Forms.MouseButtons.Left) ShowWindow(); };
            _tray.BalloonTipClicked += (_, _) => { ShowWindow(); _window.Go(_balloonPage); };
        }

        private string _balloonPage = "Health";

        /// <summary>
        /// The timer stops first so no new poll can restart the recorder. The recorder gets up to 3
        /// seconds to react to cancellation before the tray icon is removed and the app shuts down.
        /// </summary>
        private void Quit()
        {
            _timer.Stop();
            _recorderStop?.Cancel();
            _recorderThread?.Join(3000);
            if (_tray != null) { _tray.Visible = false; _tray.Dispose(); }
            // Set before Close so the window can read it during the close that follows.
            _window.Quitting = true;
            _window.Close();
            Shutdown();
        }

        /// <summary>
        /// Ts and Now are in seconds. Recording is true only when the "live" snapshot is less than
        /// 10 seconds old, and Recent covers the last 30 minutes of raw samples.
        /// </summary>
        private static LiveData Read()
        {
            var now = Fmt.Now;
            var snap = Data.GetState<Snapshot>("live");
            return new LiveData
            {
                Now = now,
                Snap = snap,
                Recording = snap != null && now - snap.Ts < 10,
                Recent = Data.GetSeries(Db.Raw, now - 1800, now),
                Health = Data.GetState<HealthReport>("health")
            };
        }

        private async void Poll()
        {
            if (_polling) return;
            _polling = true;
            try
            {
                // The Db reads run on the thread pool. The code after the await resumes on the UI
                // thread, where the window and tray are updated.
                var (d, alerts) = await Task.Run(() => (Read(), Data.TakeUnshownAlerts()));
                _polls++;
                // The recorder starts only when no fresh snapshot exists, at least two polls have
                // run, and no recorder thread is still alive, so one is never started twice.
                if (!d.Recording && _polls >= 2 && _recorderThread?.IsAlive != true) StartRecorder();
                _window.OnData(d);
                if (_tray != null && d.Snap is { } s)
                {
                    // For example, "Pulse  ·  CPU 37%  ·  Memory 62%  ·  55 °C"; the temperature
                    // part is dropped when CpuTemp is null.
                    var text = $"Pulse  ·  CPU {s.Cpu:0}%  ·  Memory {s.MemPct:0}%" +
                               (s.CpuTemp is double t ? $"  ·  {t:0} °C" : "");
                    // Cut to 120 characters because NotifyIcon rejects tooltip text over its
                    // length limit.
                    _tray.Text = text.Length > 120 ? text[..120] : text;
                }
                // Alerts are taken from the Db even when none are shown. Only on a full licence
                // are the two latest ones younger than an hour shown, and severity 2 or higher
                // gets the error icon.
                foreach (var a in alerts.Where(a => Licensing.Full && d.Now - a.Ts < 3600).TakeLast(2))
                {
                    _balloonPage = "Health";
                    _tray?.ShowBalloonTip(10000, a.Title, a.Message,
                        a.Severity >= 2 ? Forms.ToolTipIcon.Error : Forms.ToolTipIcon.Warning);
                }
            }
            catch (Exception e) { Log.Write("Poll: " + e.Message); }
            finally { _polling = false; }
        }

        private void StartRecorder()
        {
            _recorderStop = new CancellationTokenSource();
            var token = _recorderStop.Token;
            // Each start creates a fresh token source, so a Quit cancels only the current
            // recorder.
            _recorderThread = new Thread(() => new Recorder("app").Run(token))
            { IsBackground = true, Name = "Pulse recorder" };
            _recorderThread.Start();
        }

        // Captures every page once into the given folder and exits.
        private async void Screenshots(string folder)
        {
            try
            {
                Directory.CreateDirectory(folder);
                _window.Show();
                if (!Read().Recording)
                {
                    StartRecorder();   // give the live tiles and the graphs a full sample interval
                    // If no recorder was already writing, the capture waits 26 seconds for samples
                    // to exist.
                    await Task.Delay(26_000);
                }
                var data = Read();
                foreach (var page in _window.PageKeys.ToList())
                {
                    _window.Go(page);
                    _window.OnData(data);
                    // The pause lets the page lay out and render; History gets longer.
                    await Task.Delay(page == "History" ? 1200 : 400);
                    var p = (FrameworkElement)_window.Content;
                    var dpi = VisualTreeHelper.GetDpi(p);
                    // The bitmap is sized in device pixels, so a 1000×700 page at 150% scaling
                    // becomes 1500×1050.
                    var bmp = new RenderTargetBitmap((int)(p.ActualWidth * dpi.DpiScaleX),
                        (int)(p.ActualHeight * dpi.DpiScaleY), dpi.PixelsPerInchX, dpi.PixelsPerInchY,
                        PixelFormats.Pbgra32);
                    bmp.Render(p);
                    var png = new PngBitmapEncoder();
                    png.Frames.Add(BitmapFrame.Create(bmp));
                    using var fs = File.Create(IoPath.Combine(folder, page + ".png"));
                    png.Save(fs);
                }
            }
            catch (Exception e) { Log.Write("Screenshots: " + e); }
            // Runs even after a failed capture, so a screenshot run always exits.
            _window.Quitting = true;
            Shutdown();
        }
    }

    public static class Licensing
    {
        // The account, the store page and the public keys.
        public const string ServerUrl = "https://store.example";
        public const string Product = "pulse";
        private const string LicencePublicKey = "YOUR_LICENCE_PUBLIC_KEY";
        private const string ReleasePublicKey = "YOUR_RELEASE_PUBLIC_KEY";
        public const int TrialDays = 14;
        public static readonly DateOnly ReleasedOn = new(2026, 10, 9);

        private static Mint.Client.MintClient _client;
        /// <summary>
        /// Starts as a trial until Reload or Set replaces it.
        /// </summary>
        private static Mint.Client.LicenceStatus _status = new(Mint.Client.LicenceState.Trial, "");
        private static long _statusAt;

        public static string StoreUrl => ServerUrl + "/p/pulse";
        public static string ManageUrl => ServerUrl + "/licence";

        /// <summary>
        /// Three parts, for example "1.4.2", or empty when the assembly has no version.
        /// </summary>
        public static string Version =>
            System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "";

        /// <summary>
        /// Raised only by Set, not when Reload picks up a new status.
        /// </summary>
        public static event Action Changed;
        public static Mint.Client.UpdateInfo PendingUpdate { get; set; }

        /// <summary>
        /// Created on first use and then reused, with its data kept in a "Licence" folder under the
        /// app data directory.
        /// </summary>
        public static Mint.Client.MintClient Client => _client ??= new Mint.Client.MintClient(new Mint.Client.MintOptions
        {
            ServerUrl = ServerUrl,
            Product = Product,
            AppVersion = Version,
            ReleasedOn = ReleasedOn,
            LicencePublicKey = LicencePublicKey,
            ReleasePublicKey = ReleasePublicKey,
            TrialDays = TrialDays,
            DataDirectory = IoPath.Combine(Paths.DataDir, "Licence")
        });

        // Cached for a minute, so the UI can read it on every frame without touching the filesystem.
        public static Mint.Client.LicenceStatus Status
        {
            get
            {
                // For example, a status read at second 100 is served from the cache until second
                // 160.
                if (Fmt.Now - _statusAt >= 60) Reload();
                return _status;
            }
        }

        public static bool Full => Status.CanRun;

        public static void Reload()
        {
            // The timestamp moves before the read. If the read throws, the previous status is kept
            // and no retry happens for another minute.
            _statusAt = Fmt.Now;
            try
            {
                Paths.EnsureDataDir();
                _status = Client.GetStatus();
            }
            catch (Exception e) { Log.Write("Licence: " + e.Message); }
        }

        public static void Set(Mint.Client.LicenceStatus status)
        {
            // Replaces the cached status, restarts the one-minute cache window, and notifies
            // subscribers.
            _status = status;
            _statusAt = Fmt.Now;
            Changed?.Invoke();
        }

        /// <summary>
        /// A trial with one day left reads "Trial: 1 day left", and five days reads "Trial: 5 days
        /// left". Any other state falls back to its enum name.
        /// </summary>
        public static string ShortLabel(Mint.Client.LicenceStatus s) => s.State switch
        {
            Mint.Client.LicenceState.Licensed => "Licensed",
            Mint.Client.LicenceState.Trial => s.TrialDaysLeft == 1 ? "Trial: 1 day left" : "Trial: " + s.TrialDaysLeft + " days left",
            Mint.Client.LicenceState.TrialExpired => "Trial ended",
            Mint.Client.LicenceState.Revoked => "Licence revoked",
            Mint.Client.LicenceState.VerificationDue => "Licence needs a check",
            Mint.Client.LicenceState.UpdateNotCovered => "Version not covered",
            _ => s.State.ToString()
        };
    }
}
