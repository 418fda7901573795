using System.Collections.Generic;
using System.Text.Json.Serialization;
using HardwareMonitorService.Models.Common;

namespace HardwareMonitorService.Models.Gpu;

/// <summary>
/// sensor data for gpu device
/// </summary>
internal sealed class GpuData
{
    /// <summary>
    /// gpu name
    /// </summary>
    [JsonPropertyName("hardwareName")]
    public required string HardwareName { get; init; }

    /// <summary>
    /// voltage sensor
    /// </summary>
    [JsonPropertyName("voltage")]
    public SimpleSensorValue? Voltage { get; init; }

    /// <summary>
    /// power sensor
    /// </summary>
    [JsonPropertyName("power")]
    public IntegerSensorValue? Power { get; init; }

    /// <summary>
    /// clock sensors
    /// </summary>
    [JsonPropertyName("clocks")]
    public required List<GpuClockEntry> Clocks { get; init; }

    /// <summary>
    /// temperature sensor
    /// </summary>
    [JsonPropertyName("temperature")]
    public SimpleSensorValue? Temperature { get; init; }

    /// <summary>
    /// load sensors
    /// </summary>
    [JsonPropertyName("loads")]
    public required List<GpuLoadEntry> Loads { get; init; }

    /// <summary>
    /// fan sensors
    /// </summary>
    [JsonPropertyName("fans")]
    public required List<GpuFanEntry> Fans { get; init; }

    /// <summary>
    /// memory sensors
    /// </summary>
    [JsonPropertyName("memoryDetails")]
    public required List<GpuMemoryEntry> MemoryDetails { get; init; }
}

/// <summary>
/// clock sensor for gpu hardware
/// </summary>
internal sealed class GpuClockEntry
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
/// load sensor for gpu hardware
/// </summary>
internal sealed class GpuLoadEntry
{
    /// <summary>
    /// sensor name
    /// </summary>
    [JsonPropertyName("sensorName")]
    public required string Name { get; init; }

    /// <summary>
    /// sensor value in percentage
    /// </summary>
    [JsonPropertyName("value")]
    public float? Value { get; init; }
}

/// <summary>
/// fan sensor for gpu hardware
/// </summary>
internal sealed class GpuFanEntry
{
    /// <summary>
    /// sensor name
    /// </summary>
    [JsonPropertyName("sensorName")]
    public required string Name { get; init; }

    /// <summary>
    /// sensor value in RPM
    /// </summary>
    [JsonPropertyName("value")]
    public int? Value { get; init; }
}

/// <summary>
/// memory sensor for gpu hardware
/// </summary>
internal sealed class GpuMemoryEntry
{
    /// <summary>
    /// sensor name
    /// </summary>
    [JsonPropertyName("sensorName")]
    public required string Name { get; init; }

    /// <summary>
    /// sensor value
    /// </summary>
    [JsonPropertyName("value")]
    public float? Value { get; init; }
}
