/*
 * Serves hardware readings through an interface that Program exposes over a named pipe. One static
 * Computer, opened once with every listed sensor group enabled, is shared by all service
 * instances. GetHardware refreshes it through the update visitor, then returns a lazy projection
 * of its hardware list.
 */
using LibreHardwareMonitor.Hardware;
using Serilog;

namespace HardwareMonitorStatusWindow.Service;

public interface IHardwareMonitorService
{
	IEnumerable<Hardware> GetHardware();
}

public class HardwareMonitorService : IHardwareMonitorService
{
	public const string ScheduledTaskName = "HardwareMonitorService";

	public const string PipeName = "HardwareMonitorService";

	private static readonly Computer Computer;
	private static readonly HardwareUpdateVisitor HardwareUpdateVisitor;

	/// <summary>
	/// A static constructor runs once per process, so Open is called once even when a new service
	/// is created for each connection.
	/// </summary>
	static HardwareMonitorService()
	{
		Log.Information("Creating computer");
		Computer = new Computer
		{
			IsCpuEnabled = true,
			IsGpuEnabled = true,
			IsMemoryEnabled = true,
			IsMotherboardEnabled = true,
			IsControllerEnabled = true,
			IsNetworkEnabled = true,
			IsStorageEnabled = true,
			IsBatteryEnabled = true,
			IsPsuEnabled = true,
		};
		Log.Information("Opening computer");
		Computer.Open();
		HardwareUpdateVisitor = new HardwareUpdateVisitor();
	}

	public IEnumerable<Hardware> GetHardware()
	{
		Log.Information("Updating computer");
		Computer.Accept(HardwareUpdateVisitor);

		Log.Information("Creating hardware entries");
		// Deferred: records are built only when the caller enumerates the result.
		return Computer.Hardware.Select(Hardware.Create);
	}
}
