/*
 * Reads the drivers Device Manager knows (WMI: each present device with its problem code, and its
 * signed driver's maker, version, date and INF) and the driver updates Windows Update offers
 * (the Windows Update Agent's COM API, late-bound), and matches each offer to its device by
 * hardware id. Install downloads and installs chosen offers through the same API after asking
 * System Restore for a restore point; it needs administrator rights.
 */
using System.Management;
using System.Runtime.InteropServices;
using Dalrovan.Core.Activity;

namespace Dalrovan.Platform.Windows;

/// <summary>One driver offered by Windows Update, identified by its update id.</summary>
public sealed record WuDriver(string Id, string Title, string HardwareId, string Model);

/// <summary>What one driver's install ended as.</summary>
public sealed record DriverInstallResult(string Id, string Title, bool Ok, string Message);

/// <summary>Installed drivers and Windows Update's driver offers.</summary>
public static class WindowsDrivers
{
    private const string DriverSearch = "IsInstalled=0 and Type='Driver'";

    /// <summary>
    /// The drivers Windows Update offers for this PC. Slow (it asks the update service, often
    /// online); throws COMException when the service can't answer. Empty off Windows.
    /// </summary>
    public static List<WuDriver> SearchUpdates()
    {
        var found = new List<WuDriver>();
        if (!OperatingSystem.IsWindows() || Session() is not { } session) return found;
        dynamic updates = session.CreateUpdateSearcher().Search(DriverSearch).Updates;
        for (var i = 0; i < (int)updates.Count; i++)
        {
            dynamic u = updates[i];
            found.Add(new WuDriver((string)u.Identity.UpdateID, (string)u.Title,
                (string?)u.DriverHardwareID ?? "", (string?)u.DriverModel ?? ""));
        }
        return found;
    }

    /// <summary>
    /// Every present device with its driver, each matched to the offer for its hardware, for
    /// <see cref="DriverCheck.Check"/>. An offer no device claims still gets its own item.
    /// </summary>
    public static List<DriverCheck.Item> Read(IEnumerable<WuDriver> offered)
    {
        var items = new List<DriverCheck.Item>();
        var offers = offered.ToList();
        if (!OperatingSystem.IsWindows()) return items;

        var drivers = new Dictionary<string, Driver>(StringComparer.OrdinalIgnoreCase);
        using var signed = new ManagementObjectSearcher("SELECT DeviceID, DeviceName, DriverProviderName, DriverVersion, DriverDate, IsSigned, InfName FROM Win32_PnPSignedDriver");
        using var signedResults = signed.Get();
        foreach (ManagementBaseObject d in signedResults)
            using (d)
                if (d["DeviceID"] is string id)
                    drivers.TryAdd(id, new Driver(d["DeviceName"] as string, d["DriverProviderName"] as string,
                        d["DriverVersion"] as string, Date(d["DriverDate"] as string), d["IsSigned"] as bool?,
                        (d["InfName"] as string)?.StartsWith("oem", StringComparison.OrdinalIgnoreCase) == true));

        var claimed = new HashSet<string>();
        using var devices = new ManagementObjectSearcher("SELECT DeviceID, Name, Manufacturer, Status, ConfigManagerErrorCode, HardwareID, CompatibleID FROM Win32_PnPEntity");
        using var deviceResults = devices.Get();
        foreach (ManagementBaseObject e in deviceResults)
        {
            using (e)
            {
                if (e["DeviceID"] is not string id) continue;
                drivers.TryGetValue(id, out var d);
                // An offer names one hardware or compatible id of the device it is for.
                var ids = ((e["HardwareID"] as string[]) ?? []).Concat((e["CompatibleID"] as string[]) ?? []).ToList();
                var offer = offers.FirstOrDefault(o => o.HardwareId.Length > 0 && ids.Contains(o.HardwareId, StringComparer.OrdinalIgnoreCase));
                if (offer is not null) claimed.Add(offer.Id);
                items.Add(new DriverCheck.Item(
                    Key: id,
                    Name: e["Name"] as string ?? d?.Name ?? id,
                    Kind: "device",
                    Provider: d?.Provider ?? e["Manufacturer"] as string ?? "",
                    Version: d?.Version ?? "",
                    Date: d?.Date ?? "",
                    Problem: Convert.ToInt32(e["ConfigManagerErrorCode"] ?? 0),
                    // A device with no driver record has nothing unsigned to report.
                    Signed: d?.Signed ?? true,
                    ThirdParty: d?.ThirdParty ?? false,
                    State: e["Status"] as string ?? "",
                    AppPresent: true,
                    Update: offer?.Title,
                    UpdateId: offer?.Id));
            }
        }

        foreach (var o in offers.Where(o => !claimed.Contains(o.Id)))
            items.Add(new DriverCheck.Item("wu:" + o.Id, o.Model.Length > 0 ? o.Model : o.Title, "device", "", "", "",
                0, true, false, "", true, o.Title, o.Id));
        return items;
    }

    /// <summary>
    /// Downloads and installs the chosen offers, after asking for a restore point. One result per
    /// id, in the order given; an id Windows Update no longer offers fails with a reason.
    /// </summary>
    public static List<DriverInstallResult> Install(IEnumerable<string> ids)
    {
        var wanted = ids.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var results = new List<DriverInstallResult>();
        try
        {
            if (!OperatingSystem.IsWindows() || Session() is not { } session)
                return wanted.Select(id => new DriverInstallResult(id, id, false, "Windows Update isn't available.")).ToList();
            dynamic offered = session.CreateUpdateSearcher().Search(DriverSearch).Updates;
            var chosen = new List<(string Id, string Title, dynamic Update)>();
            for (var i = 0; i < (int)offered.Count; i++)
            {
                dynamic u = offered[i];
                var id = (string)u.Identity.UpdateID;
                if (wanted.Contains(id, StringComparer.OrdinalIgnoreCase)) chosen.Add((id, (string)u.Title, u));
            }
            results.AddRange(wanted.Where(id => !chosen.Any(c => c.Id.Equals(id, StringComparison.OrdinalIgnoreCase)))
                .Select(id => new DriverInstallResult(id, id, false, "Windows Update no longer offers it.")));
            if (chosen.Count == 0) return results;

            CreateRestorePoint();
            dynamic batch = Activator.CreateInstance(Type.GetTypeFromProgID("Microsoft.Update.UpdateColl", true)!)!;
            foreach (var c in chosen)
            {
                if (!(bool)c.Update.EulaAccepted) c.Update.AcceptEula();
                batch.Add(c.Update);
            }
            dynamic downloader = session.CreateUpdateDownloader();
            downloader.Updates = batch;
            downloader.Download();
            dynamic installer = session.CreateUpdateInstaller();
            installer.Updates = batch;
            dynamic outcome = installer.Install();
            for (var i = 0; i < chosen.Count; i++)
            {
                dynamic r = outcome.GetUpdateResult(i);
                var code = (int)r.ResultCode;   // OperationResultCode: 2 succeeded, 3 with errors, 4 failed, 5 aborted
                var ok = code is 2 or 3;
                var message = !ok ? $"Didn't install (error 0x{(int)r.HResult:X8})."
                    : (bool)r.RebootRequired ? "Installed; restart the PC to finish."
                    : "Installed.";
                results.Add(new DriverInstallResult(chosen[i].Id, chosen[i].Title, ok, message));
            }
        }
        catch (COMException e)
        {
            var done = results.Select(r => r.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
            results.AddRange(wanted.Where(id => !done.Contains(id))
                .Select(id => new DriverInstallResult(id, id, false, $"Windows Update failed: {e.Message}")));
        }
        return wanted.Select(id => results.First(r => r.Id.Equals(id, StringComparison.OrdinalIgnoreCase))).ToList();
    }

    /// <summary>A device's signed driver; ThirdParty when it came as oem&lt;N&gt;.inf, i.e. not shipped with Windows.</summary>
    private sealed record Driver(string? Name, string? Provider, string? Version, string Date, bool? Signed, bool ThirdParty);

    /// <summary>A Windows Update session, or null where the agent isn't registered.</summary>
    private static dynamic? Session()
        => Type.GetTypeFromProgID("Microsoft.Update.Session") is { } type ? Activator.CreateInstance(type) : null;

    /// <summary>
    /// Asks System Restore for a "device driver install" point. Windows skips it when one was made in
    /// the last day or restore is off; the installs go ahead either way.
    /// </summary>
    private static void CreateRestorePoint()
    {
        try
        {
            using var restore = new ManagementClass(@"\\.\root\default", "SystemRestore", null);
            // RestorePointType 10 = DEVICE_DRIVER_INSTALL, EventType 100 = BEGIN_SYSTEM_CHANGE.
            restore.InvokeMethod("CreateRestorePoint", ["Dalrovan: driver updates", 10u, 100u]);
        }
        catch (Exception e) when (e is ManagementException or COMException or UnauthorizedAccessException) { }
    }

    /// <summary>A WMI date (<c>20230115000000.000000-000</c>) as yyyy-MM-dd, or empty.</summary>
    private static string Date(string? wmi)
        => wmi is { Length: >= 8 } && wmi[..8].All(char.IsAsciiDigit) ? $"{wmi[..4]}-{wmi[4..6]}-{wmi[6..8]}" : "";
}
