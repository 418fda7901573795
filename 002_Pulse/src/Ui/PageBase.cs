/*
 * Abstract page with a Title and Update and Shown hooks, which do nothing unless overridden;
 * Update receives LiveData, a plain holder of public fields.
 */
using System.Windows.Controls;
using Pulse.Core;

namespace Pulse.Ui;

/// <summary>A page of the app.</summary>
public abstract class PageBase : UserControl
{
    public abstract string Title { get; }
    public virtual void Update(LiveData d) { }
    public virtual void Shown() { }
}

public sealed class LiveData
{
    public Snapshot Snap;
    public HealthReport Health;
    public SeriesData Recent = new();
    public bool Recording;
    public long Now;
}
