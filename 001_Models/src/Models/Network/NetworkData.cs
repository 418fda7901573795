using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace HardwareMonitorService.Models.Network;

/// <summary>
/// network adapter data
/// </summary>
internal sealed class NetworkData
{
    /// <summary>
    /// hardware name
    /// </summary>
    [JsonPropertyName("hardwareName")]
    public required string HardwareName { get; init; }

    /// <summary>
    /// network load sensor
    /// </summary>
    [JsonPropertyName("load")]
    public NetworkLoad? Load { get; init; }

    /// <summary>
    /// network throughput sensors
    /// </summary>
    [JsonPropertyName("throughput")]
    public required List<NetworkThroughputEntry> Throughput { get; init; }
}

/// <summary>
/// network load sensor data
/// </summary>
internal sealed class NetworkLoad
{
    /// <summary>
    /// sensor name
    /// </summary>
    [JsonPropertyName("sensorName")]
    public required string SensorName { get; init; }

    /// <summary>
    /// sensor value
    /// </summary>
    [JsonPropertyName("value")]
    public float? Value { get; init; }
}

/// <summary>
/// network throughput sensor data
/// </summary>
internal sealed class NetworkThroughputEntry
{
    /// <summary>
    /// sensor name such as Network Total, Network Upload, Network Download
    /// </summary>
    [JsonPropertyName("sensorName")]
    public required string SensorName { get; init; }

    /// <summary>
    /// value in bytes (throughput)
    /// </summary>
    [JsonPropertyName("value")]
    public float? Value { get; init; }
}
