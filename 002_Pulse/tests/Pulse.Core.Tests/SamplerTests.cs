/*
 * Checks how Sampler reads hardware JSON from the file named by LHM_SENSORS into a Snapshot.
 * SampleOf wraps the given hardware in a JSON array, writes it through UseSensors, and takes one
 * sample from a fresh Sampler. Temps builds one hardware entry with temperature sensors. The tests
 * cover dropping implausible board temperatures, choosing the CPU temperature, and choosing the
 * GPU.
 */
using Pulse.Core;

namespace Pulse.Core.Tests;

public sealed class SamplerTests : PulseTest
{
    private static Snapshot SampleOf(string hardwareJson)
    {
        UseSensors("[" + hardwareJson + "]");
        // A new Sampler for each sample means each JSON is read on its own, and disposing it ends
        // its use.
        using var sampler = new Sampler();
        return sampler.Sample();
    }

    private static string Temps(string type, string name, params (string Name, double Value)[] temps) =>
        $$"""{ "type": "{{type}}", "name": "{{name}}", "sensors": [ {{string.Join(", ", temps.Select(t =>
            $$"""{ "type": "Temperature", "name": "{{t.Name}}", "value": {{t.Value}} }"""))}} ] }""";

    [Fact]
    public void ImplausibleBoardTemperaturesAreDropped()
    {
        // Board and SuperIO readings of 0, -5, 120 and 127 are dropped, as is the motherboard pair
        // at 85. The SuperIO pair at 45 stays, so equal values alone don't cause a drop.
        var s = SampleOf(
            Temps("Motherboard", "Board", ("Zero", 0), ("Below", -5), ("System", 41), ("Too hot", 120), ("Stuck A", 85), ("Stuck B", 85)) + ", " +
            Temps("SuperIO", "Chip", ("Chip A", 45), ("Chip B", 45), ("Chip C", 127)) + ", " +
            Temps("Cpu", "Processor", ("CPU Package", 125), ("Core #1", 85), ("Core #2", 85)));

        Assert.Equal(["System", "Chip A", "Chip B", "CPU Package", "Core #1", "Core #2"], s.Sensors.Select(r => r.Name));
    }

    [Fact]
    public void CpuTemperaturePrefersPackageThenTctlThenCoreMaxThenCoreAverage()
    {
        var temps = new List<(string, double)> { ("Core #1", 90), ("Core Average", 61), ("Core Max", 72), ("Tctl/Tdie", 63), ("CPU Package", 64) };
        // Each round drops the last sensor: Package gives 64, then Tctl/Tdie 63, Core Max 72, Core
        // Average 61. Only Core #1 is left at the end, and its 90 is the fallback.
        foreach (var expected in new[] { 64, 63, 72, 61, 90 })
        {
            // The spread copies the list into the params array, so later removals don't change
            // sensors already sent.
            Assert.Equal(expected, SampleOf(Temps("Cpu", "Processor", [.. temps])).CpuTemp);
            temps.RemoveAt(temps.Count - 1);
        }
    }

    [Fact]
    public void NvidiaOrAmdCardIsPickedBeforeIntelWithItsNamedSensors()
    {
        const string intel = """
            { "type": "GpuIntel", "name": "Intel Graphics",
              "sensors": [ { "type": "Load", "name": "D3D 3D", "value": 30 } ] }
            """;
        // Intel is listed first, yet the GeForce must still be picked.
        var s = SampleOf(intel + """
            , { "type": "GpuNvidia", "name": "GeForce",
              "sensors": [ { "type": "Load", "name": "D3D 3D", "value": 99 },
                           { "type": "Load", "name": "GPU Core", "value": 55 },
                           { "type": "Temperature", "name": "GPU Hot Spot", "value": 75 },
                           { "type": "SmallData", "name": "GPU Memory Free", "value": 6144 },
                           { "type": "SmallData", "name": "GPU Memory Used", "value": 2048 },
                           { "type": "SmallData", "name": "GPU Memory Total", "value": 8192 } ] }
            """);

        Assert.Equal("GeForce", s.Gpu!.Name);
        // Load comes from "GPU Core", 55, not "D3D 3D", 99, and the temperature from "GPU Hot
        // Spot".
        Assert.Equal((55, 75), (s.Gpu.Load, s.Gpu.Temp));
        // 2048 used of 8192 total gives 25%.
        Assert.Equal(25, s.Gpu.MemPct);

        var alone = SampleOf(intel).Gpu!;
        // With only the Intel card, it is picked and "D3D 3D" supplies its load, 30.
        Assert.Equal(("Intel Graphics", 30), (alone.Name, alone.Load));
    }
}
