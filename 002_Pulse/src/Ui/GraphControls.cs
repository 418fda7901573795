/*
 * Draws time-series line charts: callers fill ChartSeries with values that line up by index with
 * LineChart.Times, then pass them in through Set or the public fields. OnRender picks the y scale,
 * either the fixed YMax or a rounded automatic maximum, and sizes the margins from the axis
 * labels. It then turns each series into a stroke geometry and an optional fill geometry. These
 * break wherever a value is NaN, falls outside From–To, or follows a time jump larger than GapSec.
 * Mouse events store the pointer position and force a redraw, so the hover box is painted in that
 * same render pass.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using Pulse.Core;

namespace Pulse.Ui;

/// <summary>One line on a chart. NaN marks a moment with no data.</summary>
public sealed class ChartSeries
{
	/// <summary>
	/// An empty name leaves the series out of the legend, and the hover box then shows only its
	/// value.
	/// </summary>
	public string Name = "";
	public Brush Stroke = Kit.Accent;
	public bool Fill;
	/// <summary>
	/// Indexed in step with LineChart.Times; only the first min(Values.Length, Times.Length)
	/// entries are drawn.
	/// </summary>
	public double[] Values = [];
}

/// <summary>
/// A line chart with a hover crosshair. Gaps in the time axis are left as gaps rather than joined.
/// </summary>
public sealed class LineChart : FrameworkElement
{
	private static readonly Typeface Face = new("Segoe UI");

	/// <summary>
	/// Sample times in seconds, expected in ascending order because the hover lookup
	/// binary-searches them.
	/// </summary>
	public long[] Times = [];
	public List<ChartSeries> Series = [];
	/// <summary>
	/// Visible window; when To is not after From, OnRender uses the first and last sample times
	/// instead.
	/// </summary>
	public long From, To;
	public double? YMax;
	public Func<double, string> Format = v => v.ToString("0");
	/// <summary>
	/// Largest spacing in seconds between neighbouring samples that are still joined; also the
	/// minimum hover tolerance.
	/// </summary>
	public double GapSec = 45;
	/// <summary>
	/// Drops axes, legend, placeholder text and hover, and shrinks the vertical margins to 2
	/// pixels.
	/// </summary>
	public bool Compact;
	private Point? _hover;

	public LineChart()
	{
		Height = 170;
		MouseMove += (_, e) => { _hover = e.GetPosition(this); InvalidateVisual(); };
		MouseLeave += (_, _) => { _hover = null; InvalidateVisual(); };
	}

	public void Set(long[] times, long from, long to, params ChartSeries[] series)
	{
		Times = times;
		From = from;
		To = to;
		Series = [.. series];
		InvalidateVisual();
	}

	private FormattedText Text(string s, Brush brush, double size = 11) =>
		new(s, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, Face, size, brush,
			VisualTreeHelper.GetDpi(this).PixelsPerDip);

	/// <summary>A round number at or above the maximum, so the axis reads 25, 50, 75 and not 73.4.</summary>
	private static double Nice(double max)
	{
		// Zero, negative or NaN maxima give 1, so the Y scale never divides by zero.
		if (max <= 0 || double.IsNaN(max)) return 1;
		// step is the power of ten at or below max: for 73.4 it is 10, and the loop returns the
		// first of 10, 20, 25, 50 and 100 that covers it, here 100; for 23 it returns 25.
		var step = Math.Pow(10, Math.Floor(Math.Log10(max)));
		foreach (var f in new[] { 1, 2, 2.5, 5, 10 })
			if (max <= f * step) return f * step;
		return 10 * step;
	}

	protected override void OnRender(DrawingContext dc)
	{
		double w = ActualWidth, h = ActualHeight;
		if (w < 20 || h < 12) return;
		dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, w, h)); // whole area owns the mouse

		// The automatic scale adds 10% headroom before rounding, so a peak of 68 becomes 74.8 and
		// then 100; with no real values it falls back to Nice(0) = 1.
		double yMax = YMax ?? Nice(Series.SelectMany(s => s.Values).Where(v => !double.IsNaN(v)).DefaultIfEmpty(0).Max() * 1.1);
		double left = 0, right = w, top = Compact ? 2 : 20, bottom = Compact ? h - 2 : h - 20;
		if (!Compact)
		{
			// The axis labels set the margin, so a 98% and an 11.25 GHz axis line up with each other.
			left = Math.Max(Text(Format(yMax), Kit.Dim).Width, Text(Format(yMax / 2), Kit.Dim).Width) + 10;
			right = w - 6;
		}

		double pw = right - left, ph = bottom - top;
		if (pw < 10 || ph < 10) return;

		long from = From, to = To;
		// Falls back to the span of the data and forces at least one second, so X never divides by
		// zero; with no samples the window is 0 to 1.
		if (to <= from) { from = Times.Length > 0 ? Times[0] : 0; to = Math.Max(Times.Length > 0 ? Times[^1] : 1, from + 1); }

		double X(long t) => left + ((double)(t - from) / (to - from)) * pw;
		double Y(double v) => bottom - (Math.Clamp(v / yMax, 0, 1) * ph);

		if (!Compact)
		{
			var grid = new Pen(Kit.Line, 1);
			grid.Freeze();
			for (int i = 0; i <= 4; i++)
			{
				double v = yMax * i / 4, y = Math.Round(Y(v)) + 0.5; // crisp 1px
				dc.DrawLine(grid, new Point(left, y), new Point(right, y));
				var t = Text(Format(v), Kit.Dim);
				dc.DrawText(t, new Point(left - t.Width - 8, y - t.Height / 2));
			}

			DrawTimeAxis(dc, from, to, X, bottom);
		}

		foreach (var s in Series)
		{
			int n = Math.Min(s.Values.Length, Times.Length);
			if (n == 0) continue;
			var geo = new StreamGeometry();
			var fill = new StreamGeometry();
			using (var cg = geo.Open())
			using (var fg = fill.Open())
			{
				bool open = false;
				double lastX = 0;
				for (int i = 0; i < n; i++)
				{
					double v = s.Values[i];
					long t = Times[i];
					bool good = !double.IsNaN(v) && t >= from && t <= to;
					// A figure ends on a bad point or a time jump: samples at 100 and 160 with
					// GapSec 45 differ by 60 and start a new figure. Times[i - 1] is valid here
					// because open implies an earlier iteration.
					if (open && (!good || t - Times[i - 1] > GapSec))
					{
						if (s.Fill) fg.LineTo(new Point(lastX, bottom), false, false);
						open = false;
					}
					if (!good) continue;
					var p = new Point(X(t), Y(v));
					// Each fill figure starts on the baseline under its first point and is closed
					// after dropping back to the baseline at lastX, giving the area under that
					// stretch of line.
					if (!open) { cg.BeginFigure(p, false, false); if (s.Fill) { fg.BeginFigure(new Point(p.X, bottom), true, true); fg.LineTo(p, false, false); } open = true; }
					else { cg.LineTo(p, true, true); if (s.Fill) fg.LineTo(p, false, false); }
					lastX = p.X;
				}
				if (open && s.Fill) fg.LineTo(new Point(lastX, bottom), false, false);
			}
			geo.Freeze();
			fill.Freeze();
			// Fill is drawn only for solid brushes, as a translucent copy of the stroke colour,
			// and before the line so the line stays on top.
			if (s.Fill && s.Stroke is SolidColorBrush sc) dc.DrawGeometry(Kit.Alpha(sc, 38), null, fill);
			var pen = new Pen(s.Stroke, Compact ? 1.5 : 1.8) { LineJoin = PenLineJoin.Round };
			pen.Freeze();
			dc.DrawGeometry(null, pen, geo);
		}

		if (Compact) return;

		// Legend
		double lx = left + 2;
		foreach (var s in Series.Where(s => s.Name != ""))
		{
			dc.DrawRoundedRectangle(s.Stroke, null, new Rect(lx, 6, 10, 3), 1.5, 1.5);
			var t = Text(s.Name, Kit.Dim);
			dc.DrawText(t, new Point(lx + 15, 0));
			lx += t.Width + 32;
		}

		// Returning here also keeps DrawHover, which indexes Times, from running on an empty
		// array.
		if (Times.Length == 0)
		{
			var t = Text("Waiting for data", Kit.Faint, 12);
			dc.DrawText(t, new Point(left + (pw - t.Width) / 2, top + (ph - t.Height) / 2));
			return;
		}

		if (_hover is { } hp && hp.X >= left && hp.X <= right)
			DrawHover(dc, hp, from, to, left, right, top, bottom, X, Y);
	}

	private void DrawTimeAxis(DrawingContext dc, long from, long to, Func<long, double> X, double bottom)
	{
		long span = to - from;
		long[] steps = [60, 300, 600, 1800, 3600, 10800, 21600, 43200, 86400, 172800, 604800, 2592000];
		// Picks the smallest step giving at most seven ticks: a one-hour span gives 60 and 12 for
		// the first two steps and 6 for 600, so ticks fall every ten minutes.
		long step = steps.FirstOrDefault(s => span / s <= 7, steps[^1]);
		string fmt = step >= 86400 ? "d MMM" : span > 86400 ? "ddd HH:mm" : "HH:mm";
		long off = (long)TimeZoneInfo.Local.GetUtcOffset(DateTime.Now).TotalSeconds;
		// Rounds from up to a multiple of step in local time, then converts back; with an offset
		// of 3600, a step of 1800 and from = 1000, the first tick is at 1800.
		for (long t = (from + off + step - 1) / step * step - off; t <= to; t += step)
		{
			var text = Text(Fmt.Local(t).ToString(fmt), Kit.Dim);
			double x = X(t) - text.Width / 2;
			if (x >= 0 && x + text.Width <= ActualWidth)
				dc.DrawText(text, new Point(x, bottom + 4));
		}
	}

	private void DrawHover(DrawingContext dc, Point hp, long from, long to, double left, double right,
		double top, double bottom, Func<long, double> x, Func<double, double> y)
	{
		// Maps the pointer's x back to a time with the inverse of X.
		long t = from + (long)(((hp.X - left) / (right - left)) * (to - from));
		int i = Array.BinarySearch(Times, t);
		// A miss returns the complement of the insertion point; after clamping to the last index,
		// the earlier neighbour wins if it is closer.
		if (i < 0) i = ~i;
		if (i >= Times.Length) i = Times.Length - 1;
		if (i > 0 && Math.Abs(Times[i - 1] - t) < Math.Abs(Times[i] - t)) i--;
		// The tolerance grows with the window: a one-hour span allows 72 seconds.
		if (Math.Abs(Times[i] - t) > Math.Max(GapSec, (to - from) / 50.0)) return; // no sample here

		double sx = x(Times[i]);
		var guide = new Pen(Kit.Faint, 1);
		guide.Freeze();
		dc.DrawLine(guide, new Point(sx, top), new Point(sx, bottom));

		var lines = new List<(FormattedText T, Brush? Dot)>
		{
			(Text(Fmt.Local(Times[i]).ToString(to - from > 86400 ? "ddd d MMM HH:mm" : "HH:mm:ss"), Kit.Dim), null),
		};
		foreach (var s in Series)
		{
			if (i >= s.Values.Length || double.IsNaN(s.Values[i])) continue;
			dc.DrawEllipse(s.Stroke, null, new Point(sx, y(s.Values[i])), 3.5, 3.5);
			lines.Add((Text((s.Name == "" ? "" : s.Name + "  ") + Format(s.Values[i]), Kit.Fg, 12), s.Stroke));
		}

		double w = lines.Max(l => l.T.Width) + 32, ht = lines.Sum(l => l.T.Height + 3) + 12;
		// The box sits 12 pixels right of the guide unless it would cross the right edge, in which
		// case it flips to the left side.
		double bx = sx + 12 + w > right ? sx - 12 - w : sx + 12;
		double by = Math.Max(top, Math.Min(hp.Y - ht / 2, bottom - ht));
		var border = new Pen(Kit.Line, 1);
		border.Freeze();
		dc.DrawRoundedRectangle(Kit.Panel2, border, new Rect(bx, by, w, ht), 6, 6);
		double yy = by + 6;
		foreach (var (text, dot) in lines)
		{
			if (dot is not null) dc.DrawEllipse(dot, null, new Point(bx + 12, yy + text.Height / 2), 3, 3);
			dc.DrawText(text, new Point(bx + (dot is null ? 10 : 22), yy));
			yy += text.Height + 3;
		}
	}
}
