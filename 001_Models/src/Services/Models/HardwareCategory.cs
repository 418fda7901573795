/*
 * Lists hardware categories, Motherboard through Network, plus Other.
 */
using System;

namespace HardwareMonitorService.Models;

/// <summary>
/// hardware category
/// </summary>
internal enum HardwareCategory
{
    Motherboard,
    Cpu,
    Memory,
    Gpu,
    Disk,
    Network,
    Other
}
