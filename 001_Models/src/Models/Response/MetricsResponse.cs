using System.Text.Json.Serialization;

namespace HardwareMonitorService.Models.Response;

/// <summary>
/// metrics response model
/// </summary>
internal sealed class MetricsResponse
{
    /// <summary>
    /// data object
    /// </summary>
    [JsonPropertyName("data")]
    public required HardwareData Data { get; init; }

    /// <summary>
    /// timestamp
    /// </summary>
    [JsonPropertyName("timestamp")]
    public required long Timestamp { get; init; }

    /// <summary>
    /// response status
    /// </summary>
    [JsonPropertyName("status")]
    public required int Status { get; init; }

    /// <summary>
    /// response message
    /// </summary>
    [JsonPropertyName("msg")]
    public required string Msg { get; init; }
}
