using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace HardwareMonitorService.Models.Memory;

/// <summary>
/// memory data
/// </summary>
internal sealed class MemoryData
{
    /// <summary>
    /// load sensors
    /// </summary>
    [JsonPropertyName("load")]
    public required List<MemoryLoadEntry> Load { get; set; }

    /// <summary>
    /// memory modules
    /// </summary>
    [JsonPropertyName("modules")]
    public required List<MemoryModule> Modules { get; set; }

    /// <summary>
    /// memory total slots in module
    /// </summary>
    [JsonPropertyName("totalSlots")]
    public int? TotalSlots { get; set; }

    /// <summary>
    /// memory used slots in module
    /// </summary>
    [JsonPropertyName("usedSlots")]
    public int? UsedSlots { get; set; }
}

/// <summary>
/// load entry sensor
/// </summary>
internal sealed class MemoryLoadEntry
{
    /// <summary>
    /// sensor name
    /// </summary>
    [JsonPropertyName("sensorName")]
    public required string Name { get; set; }

    /// <summary>
    /// data total in GB
    /// </summary>
    [JsonPropertyName("total")]
    public float? Total { get; set; }

    /// <summary>
    /// data used in GB
    /// </summary>
    [JsonPropertyName("used")]
    public float? Used { get; set; }

    /// <summary>
    /// data free in GB
    /// </summary>
    [JsonPropertyName("free")]
    public float? Free { get; set; }
}

/// <summary>
/// memory module data
/// </summary>
internal sealed class MemoryModule
{
    /// <summary>
    /// module hardware name/identifier
    /// </summary>
    [JsonPropertyName("hardwareName")]
    public required string HardwareName { get; set; }
}
