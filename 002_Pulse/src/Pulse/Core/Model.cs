/*
 * Data holders for a health report, a stored alert and per-process usage history; the report
 * derives its overall status as the highest item status.
 */
namespace Pulse.Core;

public sealed class HealthReport
{
    public long Ts { get; set; }
    public double HoursOfData { get; set; }
    /// <summary>
    /// Returns -1 when there are no items, so an empty report never reads as status 0.
    /// </summary>
    public int Overall => Items.Count == 0 ? -1 : Items.Max(i => i.Status);
    public List<HealthItem> Items { get; set; } = [];
}

public sealed class AlertRow
{
    public long Id { get; set; }
    public long Ts { get; set; }
    public string Key { get; set; } = "";
    public int Severity { get; set; }
    public string Title { get; set; } = "";
    public string Message { get; set; } = "";
}

public sealed class ProcHistory
{
    public string Name { get; set; } = "";
    public double AvgCpu { get; set; }
    public double MaxCpu { get; set; }
    public double MaxMemMb { get; set; }
    public double FirstMemMb { get; set; }
    public double LastMemMb { get; set; }
}
