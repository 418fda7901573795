/*
 * Describes the JSON shape of motherboard readings: a board record with its hardware and sensor
 * chip names and four required lists of voltage, temperature, fan and control sensors. Each sensor
 * entry pairs a name with a nullable float reading, and every property is init-only, so objects
 * are filled once through initializers. CpuData reuses VoltageSensor and TemperatureSensor, so
 * changing their JSON keys changes the CPU output too.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace HardwareMonitorService.Models.Motherboard;

/// <summary>
/// motherboard/hardware monitor data
/// </summary>
internal sealed class MotherboardData
{
    [JsonPropertyName("hardwareName")]
    public required string HardwareName { get; init; }

    [JsonPropertyName("sensorChipName")]
    public required string SensorChipName { get; init; }

    /// <summary>
    /// voltage sensors
    /// </summary>
    [JsonPropertyName("voltages")]
    public required List<VoltageSensor> Voltages { get; init; }

    /// <summary>
    /// temperature sensors
    /// </summary>
    [JsonPropertyName("temperatures")]
    public required List<TemperatureSensor> Temperatures { get; init; }

    /// <summary>
    /// fan sensors
    /// </summary>
    [JsonPropertyName("fans")]
    public required List<FanSensor> Fans { get; init; }

    /// <summary>
    /// control sensors
    /// </summary>
    [JsonPropertyName("controls")]
    public required List<ControlSensor> Controls { get; init; }
}

/// <summary>
/// voltage sensor
/// </summary>
internal sealed class VoltageSensor
{
    [JsonPropertyName("sensorName")]
    public required string SensorName { get; init; }

    /// <summary>
    /// Nullable so a sensor can appear with no reading.
    /// </summary>
    [JsonPropertyName("value")]
    public float? Value { get; init; }
}

/// <summary>
/// temperature sensor
/// </summary>
internal sealed class TemperatureSensor
{
    [JsonPropertyName("sensorName")]
    public required string SensorName { get; init; }
    
    [JsonPropertyName("value")]
    public float? Value { get; init; }
}

/// <summary>
/// fan sensor
/// </summary>
internal sealed class FanSensor
{
    /// <summary>
    /// The property is Name but the JSON key stays sensorName, matching the other sensor types.
    /// </summary>
    [JsonPropertyName("sensorName")]
    public required string Name { get; init; }

    /// <summary>
    /// Only fan entries carry a required type string beside name and value.
    /// </summary>
    [JsonPropertyName("type")]
    public required string Type { get; init; }

    [JsonPropertyName("value")]
    public float? Value { get; init; }
}

/// <summary>
/// control sensor
/// </summary>
internal sealed class ControlSensor
{
    [JsonPropertyName("sensorName")]
    public required string Name { get; init; }

    [JsonPropertyName("value")]
    public float? Value { get; init; }
}
