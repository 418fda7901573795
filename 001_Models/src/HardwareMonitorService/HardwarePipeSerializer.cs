/*
 * Converts pipe call arguments and results to and from JSON for PipeMethodCalls. The shared
 * options let NaN and infinity floats, which sensor values can hold, be written and read as named
 * literals instead of failing.
 */
using PipeMethodCalls;
using System.Text.Json;

namespace HardwareMonitorStatusWindow.Service;

public class HardwarePipeSerializer : IPipeSerializer
{
	private static readonly JsonSerializerOptions JsonSerializerOptions = new()
	{
		NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals
	};

	public object Deserialize(byte[] data, Type type)
	{
		return JsonSerializer.Deserialize(data, type, JsonSerializerOptions)!;
	}

	public byte[] Serialize(object o)
	{
		using var memoryStream = new MemoryStream();
		using var utf8JsonWriter = new Utf8JsonWriter(memoryStream);
		JsonSerializer.Serialize(utf8JsonWriter, o, JsonSerializerOptions);
		return memoryStream.ToArray();
	}
}
