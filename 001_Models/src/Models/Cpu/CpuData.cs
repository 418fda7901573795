using System.Collections.Generic;
using System.Text.Json.Serialization;
using HardwareMonitorService.Models.Motherboard;

namespace HardwareMonitorService.Models.Cpu;

/// <summary>
/// Voltages and temperatures reuse the motherboard sensor types, so changing those types also
/// changes this JSON. The two counts are strings, so they are written as JSON strings, not numbers.
/// </summary>
internal sealed class CpuData
{
    /// <summary>
    /// Required, so every instance and every deserialized payload must supply it.
    /// </summary>
    [JsonPropertyName("name")]
    public required string Name { get; init; }

    /// <summary>
    /// voltage sensors
    /// </summary>
    [JsonPropertyName("voltages")]
    public required List<VoltageSensor> Voltages { get; init; }

    /// <summary>
    /// power sensors
    /// </summary>
    [JsonPropertyName("powers")]
    public required List<PowerSensor> Powers { get; init; }

    /// <summary>
    /// clock sensors
    /// </summary>
    [JsonPropertyName("clocks")]
    public required List<ClockSensor> Clocks { get; init; }

    /// <summary>
    /// temperature sensors
    /// </summary>
    [JsonPropertyName("temperatures")]
    public required List<TemperatureSensor> Temperatures { get; init; }

    /// <summary>
    /// logical processor sensors
    /// </summary>
    [JsonPropertyName("logicalProcessors")]
    public required List<LogicalProcessor> LogicalProcessors { get; init; }

    /// <summary>
    /// logical processor count
    /// </summary>
    [JsonPropertyName("logicalProcessorCount")]
    public required string LogicalProcessorCount { get; init; }

    /// <summary>
    /// core count
    /// </summary>
    [JsonPropertyName("coreCount")]
    public required string CoreCount { get; init; }
}

/// <summary>
/// power sensor
/// </summary>
internal sealed class PowerSensor
{
    [JsonPropertyName("sensorName")]
    public required string SensorName { get; init; }

    /// <summary>
    /// Null means the reading is absent.
    /// </summary>
    [JsonPropertyName("value")]
    public float? Value { get; init; }
}

/// <summary>
/// clock sensor
/// </summary>
internal sealed class ClockSensor
{
    [JsonPropertyName("sensorName")]
    public required string SensorName { get; init; }

    [JsonPropertyName("value")]
    public float? Value { get; init; }
}

/// <summary>
/// logical processor sensor
/// </summary>
internal sealed class LogicalProcessor
{
    /// <summary>
    /// The C# name differs from the JSON key; renaming this property keeps the key "sensorName".
    /// </summary>
    [JsonPropertyName("sensorName")]
    public required string Name { get; init; }

    [JsonPropertyName("value")]
    public float? Value { get; init; }
}
