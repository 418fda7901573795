/*
 * Static helpers that build the app's WPF elements from a shared palette of frozen brushes. Small
 * builders such as T, Caption, Card and Dot produce single styled elements. Stack, Row and Titled
 * place elements given to them into panels, and they change those elements' margins. Status,
 * StatusWord and Level turn status codes or percentages into a brush or word, so one code always
 * gets the same colour and label. Locked combines these into a notice card, and its button reports
 * a page name through the Navigate callback.
 */
using System;
using System.Collections.Generic;
using Pulse.Core;

namespace Pulse.Ui;

public static class Kit
{
    /// <summary>
    /// Callback that Locked's button invokes with the page name "Licence". It is invoked with ?.,
    /// so while it is null the button does nothing.
    /// </summary>
    public static Action<string> Navigate;

    // Palette
    public static readonly System.Windows.Media.SolidColorBrush Bg = B("#0D1417");
    public static readonly System.Windows.Media.SolidColorBrush Side = B("#101A1E");
    public static readonly System.Windows.Media.SolidColorBrush Panel = B("#152126");
    public static readonly System.Windows.Media.SolidColorBrush Panel2 = B("#1D2C32");
    public static readonly System.Windows.Media.SolidColorBrush Line = B("#243840");
    public static readonly System.Windows.Media.SolidColorBrush Fg = B("#E7EFF1");
    public static readonly System.Windows.Media.SolidColorBrush Dim = B("#8AA0A8");
    public static readonly System.Windows.Media.SolidColorBrush Faint = B("#5D737B");
    public static readonly System.Windows.Media.SolidColorBrush Accent = B("#2CB5A5");
    public static readonly System.Windows.Media.SolidColorBrush Good = B("#3CCB7F");
    public static readonly System.Windows.Media.SolidColorBrush Watch = B("#F0B429");
    public static readonly System.Windows.Media.SolidColorBrush Bad = B("#EF5B5B");
    public static readonly System.Windows.Media.SolidColorBrush Blue = B("#4DA3FF");
    public static readonly System.Windows.Media.SolidColorBrush Purple = B("#A78BFA");
    public static readonly System.Windows.Media.SolidColorBrush Orange = B("#FF9F5A");
    public static readonly System.Windows.Media.SolidColorBrush Grey = B("#6B8088");

    /// <summary>
    /// Parses a hex colour string through ColorConverter and freezes the brush. A frozen brush
    /// cannot be modified, so the shared static palette fields cannot be changed by any element
    /// that uses them. Freezing also lets the brushes be used from any thread.
    /// </summary>
    public static System.Windows.Media.SolidColorBrush B(string hex)
    {
        var b = new System.Windows.Media.SolidColorBrush(
            (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
        b.Freeze();
        return b;
    }

    /// <summary>
    /// Returns a new frozen brush with the same RGB and the given alpha, leaving the source brush
    /// unchanged; for example, Alpha(Accent, 64) gives Accent at about 25% opacity (64/255).
    /// </summary>
    public static System.Windows.Media.SolidColorBrush Alpha(System.Windows.Media.SolidColorBrush b, byte a)
    {
        var c = b.Color;
        var n = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromArgb(a, c.R, c.G, c.B));
        n.Freeze();
        return n;
    }

    /// <summary>
    /// Codes 0, 1 and 2 map to Good, Watch and Bad; any other int, including negatives, gets Grey,
    /// matching the "No data" word from StatusWord.
    /// </summary>
    public static System.Windows.Media.Brush Status(int status) => status switch
    {
        0 => Good,
        1 => Watch,
        2 => Bad,
        _ => Grey
    };

    public static string StatusWord(int status) => status switch
    {
        0 => "Good",
        1 => "Watch",
        2 => "Problem",
        _ => "No data"
    };

    /// <summary>
    /// Thresholds run from the top down: 95 gives Bad, 80 gives Watch and 40 gives Accent. A NaN
    /// fails both comparisons and gets Accent.
    /// </summary>
    public static System.Windows.Media.Brush Level(double pct)
        => pct >= 90 ? Bad : pct >= 75 ? Watch : Accent;

    // Widgets
    public static System.Windows.Controls.TextBlock T(string text, double size = 13,
        System.Windows.Media.Brush fg = null, bool bold = false, bool wrap = false, bool italic = false)
        => new()
        {
            Text = text,
            FontSize = size,
            Foreground = fg ?? Fg,
            FontWeight = bold ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal,
            FontStyle = italic ? System.Windows.FontStyles.Italic : System.Windows.FontStyles.Normal,
            TextTrimming = wrap ? System.Windows.TextTrimming.None : System.Windows.TextTrimming.CharacterEllipsis,
            TextWrapping = wrap ? System.Windows.TextWrapping.Wrap : System.Windows.TextWrapping.NoWrap
        };

    /// <summary>
    /// Upper-cases with the invariant culture, so the result does not depend on the user's locale;
    /// a null text throws. The 10-unit bottom margin separates the caption from the body that
    /// Titled puts below it.
    /// </summary>
    public static System.Windows.Controls.TextBlock Caption(string text)
        => new()
        {
            Text = text.ToUpperInvariant(),
            FontSize = 11,
            Foreground = Dim,
            FontWeight = System.Windows.FontWeights.SemiBold,
            Margin = new System.Windows.Thickness(0, 0, 0, 10)
        };

    /// <summary>
    /// Panel-coloured box with a one-unit Line border and 10-unit corners; pad sets equal padding
    /// on all four sides.
    /// </summary>
    public static System.Windows.Controls.Border Card(System.Windows.UIElement child, double pad = 16)
        => new()
        {
            Background = Panel,
            BorderBrush = Line,
            BorderThickness = new System.Windows.Thickness(1),
            CornerRadius = new System.Windows.CornerRadius(10),
            Padding = new System.Windows.Thickness(pad),
            Child = child
        };

    /// <summary>
    /// Caption above body, stacked and wrapped in a Card with the default 16 padding.
    /// </summary>
    public static System.Windows.Controls.Border Titled(string title, System.Windows.UIElement body)
    {
        var s = new System.Windows.Controls.StackPanel();
        s.Children.Add(Caption(title));
        s.Children.Add(body);
        return Card(s);
    }

    /// <summary>
    /// Adds gap to the existing top margin of every child after the first, so gap 6 puts 6 units
    /// between adjacent children. Children that are not FrameworkElements get no spacing. The
    /// margins are changed on the passed elements, so stacking the same element twice adds the gap
    /// twice.
    /// </summary>
    public static System.Windows.Controls.StackPanel Stack(double gap,
        params System.Windows.UIElement[] kids)
    {
        var s = new System.Windows.Controls.StackPanel();
        for (int i = 0; i < kids.Length; i++)
        {
            if (i > 0 && kids[i] is System.Windows.FrameworkElement f)
                f.Margin = new System.Windows.Thickness(f.Margin.Left, f.Margin.Top + gap,
                    f.Margin.Right, f.Margin.Bottom);
            s.Children.Add(kids[i]);
        }
        return s;
    }

    /// <summary>
    /// Each kid gets its own star-sized column. When weights is null, every column has weight 1.
    /// Otherwise weights needs at least one entry per kid, or indexing throws. Each kid's whole
    /// margin is replaced with half the gap on each inner side, so gap 14 puts 7 + 7 between
    /// neighbours and 0 at the outer edges. Any top or bottom margin set earlier, for example by
    /// Stack, is lost.
    /// </summary>
    public static System.Windows.Controls.Grid Row(double gap, double[] weights,
        params System.Windows.UIElement[] kids)
    {
        var g = new System.Windows.Controls.Grid();
        for (int i = 0; i < kids.Length; i++)
        {
            g.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition
            {
                Width = new System.Windows.GridLength(weights != null ? weights[i] : 1,
                    System.Windows.GridUnitType.Star)
            });
            if (kids[i] is System.Windows.FrameworkElement f)
                f.Margin = new System.Windows.Thickness(i == 0 ? 0 : gap / 2, 0,
                    i == kids.Length - 1 ? 0 : gap / 2, 0);
            System.Windows.Controls.Grid.SetColumn(kids[i], i);
            g.Children.Add(kids[i]);
        }
        return g;
    }

    /// <summary>
    /// Shorthand for a 14-unit gap with equal column widths.
    /// </summary>
    public static System.Windows.Controls.Grid Row(params System.Windows.UIElement[] kids)
        => Row(14, null, kids);

    /// <summary>
    /// Notice card: a glyph from the Segoe MDL2 Assets font in Watch colour, beside a heading built
    /// from what, an explanation and a button.
    /// </summary>
    public static System.Windows.Controls.Border Locked(string what)
    {
        var icon = new System.Windows.Controls.TextBlock
        {
            Text = "\uE72E",
            FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
            FontSize = 22,
            Foreground = Watch,
            Margin = new System.Windows.Thickness(0, 2, 16, 0)
        };
        var btn = new System.Windows.Controls.Button
        {
            Content = "See licence options",
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            Margin = new System.Windows.Thickness(0, 6, 0, 0)
        };
        // The discards ignore the click's sender and arguments; the page change is left to
        // whatever Navigate is set to.
        btn.Click += (_, _) => Navigate?.Invoke("Licence");
        var text = Stack(6,
            T(what + " is part of the full version", 15, null, true),
            T("The free trial has ended, or this PC's licence needs attention. Live monitoring carries on, and Pulse keeps recording in the background, so everything will be here as soon as a licence is active.",
                13, Dim, wrap: true),
            btn);
        // The icon is docked left and added first, so the text, as the DockPanel's last child,
        // fills the remaining width.
        var row = new System.Windows.Controls.DockPanel();
        System.Windows.Controls.DockPanel.SetDock(icon, System.Windows.Controls.Dock.Left);
        row.Children.Add(icon);
        row.Children.Add(text);
        return Card(row, 20);
    }

    /// <summary>A dot of colour.</summary>
    public static System.Windows.Shapes.Ellipse Dot(System.Windows.Media.Brush fill, double size = 10)
        => new()
        {
            Width = size,
            Height = size,
            Fill = fill,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
}
