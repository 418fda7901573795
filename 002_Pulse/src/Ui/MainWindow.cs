/*
 * Builds the app's main window: a side bar holding a name label and one button per page, docked
 * left of a scrolling host that shows one page at a time. Go is the one path for changing pages:
 * the buttons call it, and it is also handed to OverviewPage and to Kit.Navigate. It swaps the
 * host's content, highlights the matching button, calls Shown and, once any data has arrived,
 * Update. OnData stores the newest LiveData but updates only the visible page, so a page opened
 * later is filled from the stored copy.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Pulse.Ui;

/// <summary>The app's window: a side bar with one button per page, and the page being shown beside it.</summary>
public sealed class MainWindow : Window
{
    private readonly List<PageBase> _pages;
    private readonly Dictionary<string, Button> _buttons = new();
    private readonly ScrollViewer _host = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(24) };
    private PageBase? _current;
    private LiveData? _data;

    /// <summary>Until the app quits, closing the window only hides it: Pulse lives on in the tray.</summary>
    public bool Quitting { get; set; }

    /// <summary>
    /// Titles double as keys: each value here is one that Go accepts.
    /// </summary>
    public IEnumerable<string> PageKeys => _pages.Select(p => p.Title);

    public MainWindow()
    {
        Title = "Pulse";
        Width = 1200;
        Height = 820;
        MinWidth = 900;
        MinHeight = 560;
        Background = Kit.Bg;
        Kit.Navigate = Go;

        _pages =
        [
            new OverviewPage(Go), new HealthPage(), new CpuPage(), new MemoryPage(), new DisksPage(), new GpuPage(),
            new NetworkPage(), new ProgramsPage(), new HistoryPage(), new SensorsPage(), new SettingsPage(), new LicencePage(),
        ];

        var name = Kit.T("Pulse", 18, Kit.Accent, bold: true);
        name.Margin = new Thickness(12, 0, 0, 18);
        var side = new StackPanel { Margin = new Thickness(10, 18, 10, 18) };
        side.Children.Add(name);
        foreach (var page in _pages)
        {
            var button = new Button
            {
                Content = page.Title,
                FontSize = 13.5,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(12, 8, 12, 8),
                Margin = new Thickness(0, 0, 0, 2),
            };
            // The foreach variable is new on each pass, so every button's handler goes to its own
            // page.
            button.Click += (_, _) => Go(page.Title);
            _buttons[page.Title] = button;
            side.Children.Add(button);
        }

        var bar = new Border { Width = 200, Background = Kit.Side, BorderBrush = Kit.Line, BorderThickness = new Thickness(0, 0, 1, 0), Child = side };
        var layout = new DockPanel();
        DockPanel.SetDock(bar, Dock.Left);
        layout.Children.Add(bar);
        layout.Children.Add(_host);
        Content = layout;

        Closing += (_, e) =>
        {
            if (Quitting) return;
            // Cancelling keeps the window object alive, so Show can bring it back with its current
            // page.
            e.Cancel = true;
            Hide();
        };
        // This runs before any data has come, so the first page gets Shown but no Update.
        Go(_pages[0].Title);
    }

    /// <summary>Shows the page with this title, brought up to date with the latest data.</summary>
    public void Go(string key)
    {
        // First throws InvalidOperationException for a title that no page has.
        var page = _pages.First(p => p.Title == key);
        _current = page;
        _host.Content = page;
        _host.ScrollToTop();
        foreach (var (title, button) in _buttons)
        {
            button.Background = title == key ? Kit.Panel2 : Brushes.Transparent;
            button.Foreground = title == key ? Kit.Fg : Kit.Dim;
        }
        page.Shown();
        if (_data is not null) page.Update(_data);
    }

    public void OnData(LiveData d)
    {
        _data = d;
        _current?.Update(d);
    }
}
