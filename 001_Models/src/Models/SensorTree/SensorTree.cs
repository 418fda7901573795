using System.Collections.Generic;

namespace HardwareMonitorService.Models.SensorTree;

/// <summary>
/// Root of the sensor listing: names only, no readings.
/// </summary>
internal sealed class SensorTree
{
    /// <summary>
    /// list of all hardware group
    /// </summary>
    public required List<HardwareGroup> HardwareGroups { get; init; }
}
