using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace HardwareMonitorService.Models.Disk;

/// <summary>
/// disk/storage data
/// </summary>
internal sealed class DiskData
{
    /// <summary>
    /// hardware name
    /// </summary>
    [JsonPropertyName("hardwareName")]
    public required string HardwareName { get; init; }

    /// <summary>
    /// temperature sensor
    /// </summary>
    [JsonPropertyName("temperature")]
    public float? Temperature { get; init; }

    /// <summary>
    /// load sensors
    /// </summary>
    [JsonPropertyName("load")]
    public DiskLoad? Load { get; init; }

    /// <summary>
    /// throughput sensors
    /// </summary>
    [JsonPropertyName("throughput")]
    public required List<DiskThroughputEntry> Throughput { get; init; }
}

/// <summary>
/// disk load data
/// </summary>
internal sealed class DiskLoad
{
    /// <summary>
    /// data total in GB
    /// </summary>
    [JsonPropertyName("total")]
    public float? Total { get; init; }

    /// <summary>
    /// data used in GB
    /// </summary>
    [JsonPropertyName("used")]
    public float? Used { get; init; }

    /// <summary>
    /// data free in GB
    /// </summary>
    [JsonPropertyName("free")]
    public float? Free { get; init; }
}

/// <summary>
/// throughput sensor
/// </summary>
internal sealed class DiskThroughputEntry
{
    /// <summary>
    /// sensor name
    /// </summary>
    [JsonPropertyName("sensorName")]
    public required string SensorName { get; init; }

    /// <summary>
    /// value in bytes (throughput)
    /// </summary>
    [JsonPropertyName("value")]
    public float? Value { get; init; }
}
