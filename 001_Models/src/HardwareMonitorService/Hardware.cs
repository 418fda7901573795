/*
 * Converts LibreHardwareMonitor hardware objects into plain records that can be serialized and
 * sent to pipe clients. Create copies the name and the identifier's string form, maps the
 * library's hardware kind onto the local enum, and wraps the sensors in a lazy projection through
 * Sensor.Create.
 */
namespace HardwareMonitorStatusWindow.Service;

/// <summary>
/// Default JSON options write this enum as its integer value, so reordering or inserting members
/// changes what clients read.
/// </summary>
public enum HardwareType
{
	Motherboard,
	SuperIo,
	Cpu,
	Memory,
	GpuNvidia,
	GpuAmd,
	GpuIntel,
	Storage,
	Network,
	Cooler,
	EmbeddedController,
	Psu,
	Battery
}

public class Hardware
{
	public required HardwareType Type { get; set; }

	public required string Identifier { get; set; }

	public required string Name { get; set; }

	/// <summary>
	/// A deferred Select over the library's sensors: each enumeration calls Sensor.Create again and
	/// reads the values the sensors hold at that moment.
	/// </summary>
	public required IEnumerable<Sensor> Sensors { get; set; }

	internal static Hardware Create(LibreHardwareMonitor.Hardware.IHardware hardware)
	{
		return new Hardware
		{
			Type = MapHardwareType(hardware.HardwareType),
			Name = hardware.Name,
			Identifier = hardware.Identifier.ToString(),
			Sensors = hardware.Sensors.Select(Sensor.Create)
		};
	}

	/// <summary>
	/// Matches each library member by name; a library value with no arm throws
	/// ArgumentOutOfRangeException when Create runs.
	/// </summary>
	private static HardwareType MapHardwareType(LibreHardwareMonitor.Hardware.HardwareType hardwareType)
	{
		return hardwareType switch
		{
			LibreHardwareMonitor.Hardware.HardwareType.Motherboard => HardwareType.Motherboard,
			LibreHardwareMonitor.Hardware.HardwareType.SuperIO => HardwareType.SuperIo,
			LibreHardwareMonitor.Hardware.HardwareType.Cpu => HardwareType.Cpu,
			LibreHardwareMonitor.Hardware.HardwareType.Memory => HardwareType.Memory,
			LibreHardwareMonitor.Hardware.HardwareType.GpuNvidia => HardwareType.GpuNvidia,
			LibreHardwareMonitor.Hardware.HardwareType.GpuAmd => HardwareType.GpuAmd,
			LibreHardwareMonitor.Hardware.HardwareType.GpuIntel => HardwareType.GpuIntel,
			LibreHardwareMonitor.Hardware.HardwareType.Storage => HardwareType.Storage,
			LibreHardwareMonitor.Hardware.HardwareType.Network => HardwareType.Network,
			LibreHardwareMonitor.Hardware.HardwareType.Cooler => HardwareType.Cooler,
			LibreHardwareMonitor.Hardware.HardwareType.EmbeddedController => HardwareType.EmbeddedController,
			LibreHardwareMonitor.Hardware.HardwareType.Psu => HardwareType.Psu,
			LibreHardwareMonitor.Hardware.HardwareType.Battery => HardwareType.Battery,
			_ => throw new ArgumentOutOfRangeException(nameof(hardwareType), hardwareType, null)
		};
	}
}
