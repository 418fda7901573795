using System.Text.Json.Serialization;

namespace HardwareMonitorService.Models.Common;

/// <summary>
/// Reading is a float; null is written as a JSON null unless serializer options skip nulls.
/// </summary>
internal sealed class SimpleSensorValue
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
/// Same JSON shape as SimpleSensorValue, but the reading is a whole number.
/// </summary>
internal sealed class IntegerSensorValue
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
    public int? Value { get; init; }
}
