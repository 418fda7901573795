// Stand-in for LibreHardwareMonitorLib's Computer. It reads no devices: the hardware that it reports, and the
// sensor values that Update() reads again, come from the JSON file named by the environment variable LHM_SENSORS
// (no variable or no file: no hardware).
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LibreHardwareMonitor.Hardware;

public class Computer : IComputer
{
	/// <summary>
	/// The flags are read only in Open(), so changing one afterwards changes nothing until Open()
	/// runs again; in LibreHardwareMonitorLib, setting a flag on an open computer adds or removes
	/// that group of hardware at once.
	/// </summary>
	public bool IsCpuEnabled { get; set; }

	public bool IsGpuEnabled { get; set; }

	public bool IsMemoryEnabled { get; set; }

	public bool IsMotherboardEnabled { get; set; }

	public bool IsControllerEnabled { get; set; }

	public bool IsNetworkEnabled { get; set; }

	public bool IsStorageEnabled { get; set; }

	public bool IsBatteryEnabled { get; set; }

	public bool IsPsuEnabled { get; set; }

	public IList<IHardware> Hardware { get; private set; } = [];

	public void Open()
	{
		var nodes = SensorFile.Read();
		Hardware = [.. Enumerable.Range(0, nodes.Count)
			.Where(i => IsEnabled(nodes[i].Type))
			.Select(i => new FileHardware(nodes, [i], ""))];
	}

	public void Close() => Hardware = [];

	public void Accept(IVisitor visitor) => visitor.VisitComputer(this);

	public void Traverse(IVisitor visitor)
	{
		foreach (var hardware in Hardware)
		{
			hardware.Accept(visitor);
		}
	}

	private bool IsEnabled(HardwareType type) => type switch
	{
		HardwareType.Cpu => IsCpuEnabled,
		HardwareType.GpuNvidia or HardwareType.GpuAmd or HardwareType.GpuIntel => IsGpuEnabled,
		HardwareType.Memory => IsMemoryEnabled,
		HardwareType.Motherboard or HardwareType.SuperIO => IsMotherboardEnabled,
		HardwareType.Cooler or HardwareType.EmbeddedController => IsControllerEnabled,
		HardwareType.Network => IsNetworkEnabled,
		HardwareType.Storage => IsStorageEnabled,
		HardwareType.Battery => IsBatteryEnabled,
		HardwareType.Psu => IsPsuEnabled,
		_ => false
	};
}

/// <summary>One hardware entry of the file, found again by its positions in the file's lists.</summary>
internal sealed class FileHardware : IHardware
{
	private readonly int[] _path;

	public FileHardware(List<SensorFile.HardwareNode> siblings, int[] path, string parent)
	{
		_path = path;
		var node = siblings[path[^1]];
		HardwareType = node.Type;
		Name = node.Name;
		Identifier = new Identifier($"{parent}/{Path(node.Type)}/{siblings.Take(path[^1]).Count(s => s.Type == node.Type)}");
		Sensors = [.. node.Sensors.Select((s, i) => new FileSensor
		{
			SensorType = s.Type,
			Name = s.Name,
			Value = s.Value,
			Identifier = new Identifier($"{Identifier}/{Path(s.Type)}/{node.Sensors.Take(i).Count(o => o.Type == s.Type)}")
		})];
		SubHardware = [.. node.SubHardware.Select((_, i) => new FileHardware(node.SubHardware, [.. path, i], Identifier.ToString()))];
	}

	public HardwareType HardwareType { get; }

	public string Name { get; }

	public Identifier Identifier { get; }

	public ISensor[] Sensors { get; }

	public IHardware[] SubHardware { get; }

	public void Accept(IVisitor visitor) => visitor.VisitHardware(this);

	/// <summary>Reads this hardware's sensor values from the file again.</summary>
	public void Update()
	{
		var nodes = SensorFile.Read();
		SensorFile.HardwareNode? node = null;
		foreach (int i in _path)
		{
			if (i >= nodes.Count)
			{
				return;
			}
			node = nodes[i];
			nodes = node.SubHardware;
		}
		for (int i = 0; i < Sensors.Length && i < node!.Sensors.Count; i++)
		{
			((FileSensor)Sensors[i]).Value = node.Sensors[i].Value;
		}
	}

	private static string Path<T>(T type) where T : Enum => type.ToString().ToLowerInvariant();
}

internal sealed class FileSensor : ISensor
{
	public required SensorType SensorType { get; init; }

	public required string Name { get; init; }

	public required Identifier Identifier { get; init; }

	public float? Value { get; set; }
}

internal static class SensorFile
{
	private static readonly JsonSerializerOptions Options = new()
	{
		PropertyNameCaseInsensitive = true,
		NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
		Converters = { new JsonStringEnumConverter() }
	};

	public static List<HardwareNode> Read()
	{
		string? file = Environment.GetEnvironmentVariable("LHM_SENSORS");
		return string.IsNullOrEmpty(file) || !File.Exists(file)
			? []
			: JsonSerializer.Deserialize<List<HardwareNode>>(File.ReadAllText(file), Options) ?? [];
	}

	internal sealed class HardwareNode
	{
		public HardwareType Type { get; set; }

		public string Name { get; set; } = "";

		public List<SensorNode> Sensors { get; set; } = [];

		public List<HardwareNode> SubHardware { get; set; } = [];
	}

	internal sealed class SensorNode
	{
		public SensorType Type { get; set; }

		public string Name { get; set; } = "";

		public float? Value { get; set; }
	}
}
