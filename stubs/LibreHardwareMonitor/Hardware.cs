// Stand-in for LibreHardwareMonitorLib (namespace LibreHardwareMonitor.Hardware): the types that the callers use.
namespace LibreHardwareMonitor.Hardware;

public enum HardwareType
{
	Motherboard,
	SuperIO,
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

public enum SensorType
{
	Voltage,
	Current,
	Power,
	Clock,
	Temperature,
	Load,
	Frequency,
	Fan,
	Flow,
	Control,
	Level,
	Factor,
	Data,
	SmallData,
	Throughput,
	TimeSpan,
	Timing,
	Energy,
	Noise,
	Conductivity,
	Humidity
}

public interface IVisitor
{
	void VisitComputer(IComputer computer);

	void VisitHardware(IHardware hardware);

	void VisitSensor(ISensor sensor);

	void VisitParameter(IParameter parameter);
}

public interface IComputer
{
	void Traverse(IVisitor visitor);
}

public interface IHardware
{
	HardwareType HardwareType { get; }

	string Name { get; }

	Identifier Identifier { get; }

	ISensor[] Sensors { get; }

	IHardware[] SubHardware { get; }

	void Accept(IVisitor visitor);

	void Update();
}

public interface ISensor
{
	SensorType SensorType { get; }

	string Name { get; }

	Identifier Identifier { get; }

	float? Value { get; }
}

public interface IParameter
{
}

/// <summary>A path such as /cpu/0 or /cpu/0/temperature/0.</summary>
public class Identifier(string path)
{
	/// <summary>
	/// Only ToString is defined here, so two identifiers with the same path are not equal;
	/// LibreHardwareMonitorLib's Identifier compares by path.
	/// </summary>
	public override string ToString() => path;
}
