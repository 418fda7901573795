/*
 * Reusable display controls built from Kit's text and brush helpers. Stat shows a label, a value
 * and an optional subtitle. Meter draws a fill bar sized from a percentage and the bar's current
 * width. Table arranges text in a Grid, with an optional header row and a placeholder when there
 * are no rows.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Pulse.Core;

namespace Pulse.Ui;

/// <summary>A headline figure with a caption.</summary>
public sealed class Stat : StackPanel
{
    private readonly TextBlock _value, _sub;

    /// <summary>
    /// The value shows a dash until Set is called, and the empty subtitle starts collapsed.
    /// </summary>
    public Stat(string label, double size = 24)
    {
        Children.Add(Kit.T(label, 12, Kit.Dim));
        Children.Add(_value = Kit.T("–", size, bold: true));
        Children.Add(_sub = Kit.T("", 12, Kit.Dim));
        _sub.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// A null color resets the value to the default foreground; a null or empty sub collapses the
    /// subtitle line.
    /// </summary>
    public void Set(string value, string sub = null, Brush color = null)
    {
        _value.Text = value;
        _value.Foreground = color ?? Kit.Fg;
        _sub.Text = sub ?? "";
        _sub.Visibility = string.IsNullOrEmpty(sub) ? Visibility.Collapsed : Visibility.Visible;
    }
}

/// <summary>A rounded meter.</summary>
public sealed class Meter : Border
{
    private double _pct;
    private readonly Border _fill = new()
    {
        HorizontalAlignment = HorizontalAlignment.Left,
        CornerRadius = new CornerRadius(4)
    };

    public Meter(double height = 8)
    {
        Height = height;
        Background = Kit.Panel2;
        CornerRadius = new CornerRadius(4);
        Child = _fill;
        _fill.Background = Kit.Accent;
        // ActualWidth is 0 before layout, so without this handler a Set made before the first
        // layout would leave the fill at zero width, and resizing would not rescale it.
        SizeChanged += (_, _) => Apply();
    }

    public void Set(double pct, Brush color = null)
    {
        // NaN becomes 0 and other values are clamped to 0–100, so 130 is stored as 100 and, with
        // no color given, Level(100) paints it Bad.
        _pct = double.IsNaN(pct) ? 0 : Math.Clamp(pct, 0, 100);
        _fill.Background = color ?? Kit.Level(_pct);
        Apply();
    }

    /// <summary>
    /// Fill width is a share of the current width; for example, 200 pixels at 37.5% gives 75
    /// pixels.
    /// </summary>
    private void Apply() => _fill.Width = Math.Max(0, ActualWidth * _pct / 100.0);
}

/// <summary>A table laid out in a grid rather than squeezed from separate panels.</summary>
public sealed class Table : Grid
{
    private readonly (string Name, double Weight, bool Right)[] _cols;

    /// <summary>
    /// One star-width column per tuple; calling SetRows with no rows shows the empty placeholder
    /// from the start.
    /// </summary>
    public Table(params (string Name, double Weight, bool Right)[] cols)
    {
        _cols = cols;
        foreach (var c in cols)
            ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(c.Weight, GridUnitType.Star)
            });
        SetRows(Array.Empty<string[]>());
    }

    /// <summary>
    /// Rebuilds every child and row on each call. Row 0 is the header row, and data row r is placed
    /// in grid row r + 1.
    /// </summary>
    public void SetRows(IReadOnlyList<string[]> rows, Func<int, int, Brush> color = null,
        string empty = "Nothing to show yet.")
    {
        Children.Clear();
        RowDefinitions.Clear();
        RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // Headers and the rule are added only if at least one column name is not empty. The rule
        // shares row 0 with the headers and is aligned to its bottom edge, under the header text.
        if (Array.Exists(_cols, c => c.Name != ""))
        {
            for (int i = 0; i < _cols.Length; i++)
                Add(Kit.T(_cols[i].Name, 11.5, Kit.Dim, true), 0, i, top: 0, bottom: 8);
            var rule = new Border { Height = 1, Background = Kit.Line, VerticalAlignment = VerticalAlignment.Bottom };
            Grid.SetColumnSpan(rule, _cols.Length);
            Children.Add(rule);
        }

        // A single placeholder spans every column in grid row 1.
        if (rows.Count == 0)
        {
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var none = Kit.T(empty, 12.5, Kit.Faint);
            none.Margin = new Thickness(0, 10, 0, 4);
            Grid.SetRow(none, 1);
            Grid.SetColumnSpan(none, _cols.Length);
            Children.Add(none);
            return;
        }

        for (int r = 0; r < rows.Count; r++)
        {
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // Cells past the column count are dropped, and a short row leaves its last columns
            // blank.
            for (int c = 0; c < _cols.Length && c < rows[r].Length; c++)
            {
                var t = rows[r][c];
                double fs = 12.5;
                // When the color callback is missing or returns null, the first column uses Fg and
                // the others use Dim.
                var fg = color?.Invoke(r, c) ?? (c == 0 ? Kit.Fg : Kit.Dim);
                Add(Kit.T(t, fs, fg, bold: false), r + 1, c, top: 7, bottom: 0);
            }
        }
    }

    private void Add(TextBlock t, int row, int col, double top, double bottom)
    {
        // Every column except the first gets an 8-unit left gap; each column's Right flag sets
        // right or left alignment for both its header and its cells.
        t.Margin = new Thickness(col == 0 ? 0 : 8, top, 0, bottom);
        t.HorizontalAlignment = _cols[col].Right ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        Grid.SetRow(t, row);
        Grid.SetColumn(t, col);
        Children.Add(t);
    }
}
