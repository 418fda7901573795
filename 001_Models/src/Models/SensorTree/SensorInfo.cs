using System.Collections.Generic;

namespace HardwareMonitorService.Models.SensorTree;

/// <summary>
/// These carry no JsonPropertyName attributes, so any JSON key comes from the property name and
/// serializer policy.
/// </summary>
internal sealed class HardwareGroup
{
    /// <summary>
    /// display name of hardware group
    /// </summary>
    public required string HardwareType { get; init; }

    /// <summary>
    /// specific name of hardware
    /// </summary>
    public required string HardwareName { get; init; }

    /// <summary>
    /// list of sensors
    /// </summary>
    public required List<SensorInfo> Sensors { get; init; }
}

/// <summary>
/// Holds only a sensor's type and name, never a reading.
/// </summary>
internal sealed class SensorInfo
{
    /// <summary>
    /// sensor type
    /// </summary>
    public required string SensorType { get; init; }

    /// <summary>
    /// sensor name
    /// </summary>
    public required string SensorName { get; init; }
}
