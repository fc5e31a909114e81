/*
 * Temperatures Windows shares: the Thermal Zone Information counters (kelvin, readable by anyone)
 * and the ACPI thermal zones in WMI (tenths of a kelvin, administrators only). RunHelper is the
 * elevated side of ElevatedThermal: it writes the ACPI readings to the app's pipe as one line of
 * JSON every two seconds until the app exits, the pipe breaks or it is cancelled.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Management;
using System.Text.Json;
using Dalrovan.Core.Activity;

namespace Dalrovan.Platform.Windows;

public static class Thermal
{
    /// <summary>The thermal-zone performance counters, in °C; empty where the PC has none.</summary>
    public static List<TemperatureReading> ReadCounters()
    {
        using var counter = PdhCounter.Open(@"\Thermal Zone Information(*)\Temperature");
        if (counter is null) return [];
        // Kelvin in whole degrees; outside 0–125 °C is a zone that isn't really reporting.
        return counter.Read()
            .Select(kv => (Name: ZoneName(kv.Key), Celsius: Math.Round(kv.Value - 273.15, 1)))
            .Where(r => r.Celsius is > 0 and < 125)
            .Select(r => new TemperatureReading(r.Name, r.Celsius))
            .ToList();
    }

    /// <summary>The ACPI thermal zones from WMI, in °C; empty without administrator rights.</summary>
    public static List<TemperatureReading> ReadAcpi()
    {
        var result = new List<TemperatureReading>();
        if (!OperatingSystem.IsWindows()) return result;
        try
        {
            using var searcher = new ManagementObjectSearcher(@"root\WMI",
                "SELECT InstanceName, CurrentTemperature FROM MSAcpi_ThermalZoneTemperature");
            using var found = searcher.Get();
            foreach (ManagementObject zone in found)
                using (zone)
                    if (zone["CurrentTemperature"] is { } t && Power.FromTenthsKelvin(Convert.ToInt64(t)) is { } celsius)
                        result.Add(new TemperatureReading(ZoneName(zone["InstanceName"]?.ToString() ?? "ACPI"), celsius));
        }
        catch (Exception ex) when (ex is ManagementException or UnauthorizedAccessException or System.Runtime.InteropServices.COMException)
        {
            // Not elevated, or no ACPI zones: nothing to report.
        }
        return result;
    }

    /// <summary>
    /// The elevated helper: connects to the app's pipe and sends the ACPI readings every two seconds
    /// while the app (parentPid) runs. 0 when it ends normally, 1 when it could not connect, 2 for a
    /// pipe name that isn't Dalrovan's or a parent that isn't running.
    /// </summary>
    public static int RunHelper(string pipe, int parentPid, CancellationToken ct)
    {
        if (!Power.IsValidPipeName(pipe)) return 2;
        Process parent;
        try { parent = Process.GetProcessById(parentPid); }
        catch (ArgumentException) { return 2; }
        using (parent)
        {
            using var client = new NamedPipeClientStream(".", pipe, PipeDirection.Out);
            try { client.Connect(10_000); }
            catch (TimeoutException) { return 1; }
            using var writer = new StreamWriter(client) { AutoFlush = true, NewLine = "\n" };
            try
            {
                while (!ct.IsCancellationRequested)
                {
                    writer.WriteLine(JsonSerializer.Serialize(ReadAcpi()));
                    // Returns early, and ends the loop, as soon as the app exits.
                    if (parent.WaitForExit(2000)) break;
                }
            }
            catch (IOException) { /* the app closed the pipe */ }
            return 0;
        }
    }

    /// <summary>"\_TZ.CPUZ" and "ACPI\ThermalZone\THM0_0" read as "CPUZ" and "THM0_0".</summary>
    private static string ZoneName(string instance)
    {
        var name = instance[(instance.LastIndexOfAny(['\\', '.']) + 1)..];
        return name.Length > 0 ? name : instance;
    }
}
