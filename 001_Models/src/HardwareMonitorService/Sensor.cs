/*
 * Plain, serializable copy of one LibreHardwareMonitor sensor reading. Create reads the value once
 * at call time, turns the identifier into its string form, and maps the library's sensor kind onto
 * the local enum, whose members mirror the library's by name. Hardware.Create calls it for each
 * sensor of a hardware item whenever its Sensors sequence is enumerated.
 */
using LibreHardwareMonitor.Hardware;

namespace HardwareMonitorStatusWindow.Service;

/// <summary>
/// Default JSON options send these members as integers, so their order is part of what clients
/// receive; moving or inserting one changes the meaning of values already in use.
/// </summary>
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

public class Sensor
{
	public required SensorType Type { get; set; }

	public required string Identifier { get; set; }

	public required string Name { get; set; }

	/// <summary>
	/// Keeps the library's nullable reading as is; null passes to clients unchanged, and NaN or
	/// infinity survive thanks to the serializer options.
	/// </summary>
	public required float? Value { get; set; }

	/// <summary>
	/// A snapshot: later library updates do not change the returned object, so a fresh read needs a
	/// new update and a new enumeration.
	/// </summary>
	internal static Sensor Create(ISensor sensor)
	{
		return new Sensor
		{
			Type = MapSensorType(sensor.SensorType),
			Name = sensor.Name,
			Identifier = sensor.Identifier.ToString(),
			Value = sensor.Value,
		};
	}

	/// <summary>
	/// Matches each library member by name; a library value with no arm throws
	/// ArgumentOutOfRangeException, which stops building the whole hardware result.
	/// </summary>
	private static SensorType MapSensorType(LibreHardwareMonitor.Hardware.SensorType sensorType)
	{
		return sensorType switch
		{
			LibreHardwareMonitor.Hardware.SensorType.Voltage => SensorType.Voltage,
			LibreHardwareMonitor.Hardware.SensorType.Current => SensorType.Current,
			LibreHardwareMonitor.Hardware.SensorType.Power => SensorType.Power,
			LibreHardwareMonitor.Hardware.SensorType.Clock => SensorType.Clock,
			LibreHardwareMonitor.Hardware.SensorType.Temperature => SensorType.Temperature,
			LibreHardwareMonitor.Hardware.SensorType.Load => SensorType.Load,
			LibreHardwareMonitor.Hardware.SensorType.Frequency => SensorType.Frequency,
			LibreHardwareMonitor.Hardware.SensorType.Fan => SensorType.Fan,
			LibreHardwareMonitor.Hardware.SensorType.Flow => SensorType.Flow,
			LibreHardwareMonitor.Hardware.SensorType.Control => SensorType.Control,
			LibreHardwareMonitor.Hardware.SensorType.Level => SensorType.Level,
			LibreHardwareMonitor.Hardware.SensorType.Factor => SensorType.Factor,
			LibreHardwareMonitor.Hardware.SensorType.Data => SensorType.Data,
			LibreHardwareMonitor.Hardware.SensorType.SmallData => SensorType.SmallData,
			LibreHardwareMonitor.Hardware.SensorType.Throughput => SensorType.Throughput,
			LibreHardwareMonitor.Hardware.SensorType.TimeSpan => SensorType.TimeSpan,
			LibreHardwareMonitor.Hardware.SensorType.Timing => SensorType.Timing,
			LibreHardwareMonitor.Hardware.SensorType.Energy => SensorType.Energy,
			LibreHardwareMonitor.Hardware.SensorType.Noise => SensorType.Noise,
			LibreHardwareMonitor.Hardware.SensorType.Conductivity => SensorType.Conductivity,
			LibreHardwareMonitor.Hardware.SensorType.Humidity => SensorType.Humidity,
			_ => throw new ArgumentOutOfRangeException(nameof(sensorType), sensorType, null),
		};
	}
}
