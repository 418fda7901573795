/*
 * Checks that the hardware monitor service, reached through a named pipe, turns the JSON sensor
 * file named by LHM_SENSORS into typed hardware and sensors and re-reads it on a later call. The
 * test writes a temporary sensor file and points the environment variable at it. It then connects
 * a pipe server and client on a unique pipe name, calls GetHardware twice with a file rewrite in
 * between, and closes the client so the server's serving task can end.
 */
using System.IO.Pipes;
using PipeMethodCalls;

namespace HardwareMonitorStatusWindow.Service.Tests;

public class ServingHardwareTests
{
	private const string Sensors = """
		[
		  { "type": "Cpu", "name": "Test CPU",
		    "sensors": [ { "type": "Temperature", "name": "CPU Package", "value": 71.5 },
		                 { "type": "Load", "name": "CPU Total", "value": "NaN" } ] },
		  { "type": "SuperIO", "name": "Test Chip",
		    "sensors": [ { "type": "Fan", "name": "Fan #1", "value": 900 } ] },
		  { "type": "GpuNvidia", "name": "Test GPU",
		    "sensors": [ { "type": "Power", "name": "GPU Package", "value": null } ] }
		]
		""";

	[Fact]
	public async Task GetHardwareServesEachHardwareOverThePipeAndReadsChangedValues()
	{
		string file = Path.Combine(Path.GetTempPath(), $"lhm-{Guid.NewGuid():N}.json");
		File.WriteAllText(file, Sensors);
		// The variable is process-wide, so every service created in this process reads this file.
		Environment.SetEnvironmentVariable("LHM_SENSORS", file);
		string pipeName = $"hms-test-{Guid.NewGuid():N}";

		using var serverStream = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
		// The factory runs for each call the server answers, so each GetHardware gets a fresh
		// service.
		using var server = new PipeServer<IHardwareMonitorService>(new HardwarePipeSerializer(), serverStream, () => new HardwareMonitorService());
		// Started before the client connects and awaited only after it, because the server side
		// waits for that connection; awaiting first would never finish.
		var connected = server.WaitForConnectionAsync();
		var clientStream = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
		await clientStream.ConnectAsync(10_000);
		await connected;
		var client = new PipeClient<IHardwareMonitorService>(new HardwarePipeSerializer(), clientStream);

		var hardware = (await client.InvokeAsync(s => s.GetHardware())).ToList();

		// The JSON type "SuperIO" comes back as HardwareType.SuperIo.
		Assert.Equal([HardwareType.Cpu, HardwareType.SuperIo, HardwareType.GpuNvidia], hardware.Select(h => h.Type));
		Assert.Equal(["Test CPU", "Test Chip", "Test GPU"], hardware.Select(h => h.Name));
		// Identifiers are the lowercased type and the item's index, and a sensor's extends its
		// hardware's: "/cpu/0" gives "/cpu/0/temperature/0".
		Assert.Equal(["/cpu/0", "/superio/0", "/gpunvidia/0"], hardware.Select(h => h.Identifier));
		var cpu = hardware[0].Sensors.ToList();
		Assert.Equal([SensorType.Temperature, SensorType.Load], cpu.Select(s => s.Type));
		Assert.Equal(["CPU Package", "CPU Total"], cpu.Select(s => s.Name));
		Assert.Equal("/cpu/0/temperature/0", cpu[0].Identifier);
		Assert.Equal(71.5f, cpu[0].Value);
		// The string "NaN" becomes a NaN float, while a JSON null stays null.
		Assert.True(float.IsNaN(cpu[1].Value!.Value));
		Assert.Equal(900f, hardware[1].Sensors.Single().Value);
		Assert.Null(hardware[2].Sensors.Single().Value);

		// Only the CPU package value changes, from 71.5 to 88, so the second call must read the
		// file again to pass.
		File.WriteAllText(file, Sensors.Replace("71.5", "88"));
		var updated = (await client.InvokeAsync(s => s.GetHardware())).ToList();
		Assert.Equal(88f, updated[0].Sensors.First().Value);

		clientStream.Dispose();
		// Closing the client ends the server's read loop, which completes this task; the
		// ten-second bound keeps a hung server from stalling the test.
		await server.WaitForRemotePipeCloseAsync().WaitAsync(TimeSpan.FromSeconds(10));
		File.Delete(file);
	}
}
