/*
 * Builds a map of numeric health readings for the report. Each reading comes from a small reader
 * run through one guard, which drops the field when the reader returns null or throws one of the
 * expected read errors. Readings come from the machine registry hive, from Security Center and the
 * installed-update list via WMI, from the System event log, from the shell's volume properties on
 * a dedicated apartment thread, and from the hosts file. Yes-or-no readings are stored as 1 or 0.
 */
using System.Globalization;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32;

namespace Dalrovan.Platform.Windows;

/// <summary>
/// The Windows fields of the diagnostics fingerprint. Every read sits behind the Win32 boundary
/// and may fail; a field that cannot be read is left out of the map.
/// </summary>
public static class DiagnoseProbe
{
    /// <summary>
    /// Reads every field. Unreadable here is absent from the map: an unreachable WMI/CIM
    /// namespace (raised only when enumerated) or a missing event log (raised when the reader
    /// is constructed) drops the field, never the process.
    /// </summary>
    public static Dictionary<string, double> Read()
    {
        var values = new Dictionary<string, double>();
        // Stores f's result under id only when it returns a value. Null or a listed exception
        // leaves the id out, while any other exception type escapes Read.
        void Put(string id, Func<double?> f)
        {
            try
            {
                if (f() is { } v)
                {
                    values[id] = v;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
                       System.Security.SecurityException or ManagementException or
                       System.Diagnostics.Eventing.Reader.EventLogException or COMException or
                       InvalidCastException or FormatException or OverflowException or
                       PlatformNotSupportedException or
                       Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
            {
                // unreadable = absent
            }
        }

        // TickCount64 counts milliseconds since boot and a day is 86,400,000 ms, so 43,200,000 ms
        // gives 0.5.
        Put("uptime_days", () => Environment.TickCount64 / 86.4e6);
        Put("unexpected_restarts_30d", () => UnexpectedRestarts());

        Put("firewall", () =>
        {
            // Any third-party firewall that Security Center lists as enabled counts as on. If none
            // is listed, or none is enabled, the reading falls back to the built-in firewall's
            // registry settings.
            if (Products("FirewallProduct") is > 0)
            {
                return 1;
            }
            return WindowsFirewall();
        });
        // Products listed but none enabled gives 0, while nothing listed leaves the field out.
        Put("antivirus", () =>
            Products("AntiVirusProduct") is { } n ? (n > 0 ? 1.0 : 0.0) : null);
        Put("encryption", Encrypted);
        Put("secure_boot", () =>
            Number(@"SYSTEM\CurrentControlSet\Control\SecureBoot\State", "UEFISecureBootEnabled") is { } n
                ? n == 1 ? 1.0 : 0.0 : null);
        Put("remote_access", () =>
            Number(@"SYSTEM\CurrentControlSet\Control\Terminal Server", "fDenyTSConnections") is { } n
                ? n == 0 ? 1.0 : 0.0 : null);
        Put("auto_updates", () =>
        {
            // A missing key or value yields null, which never equals 1 or 4, so only an explicit
            // setting marks updates disabled and the field is otherwise 1.
            var disabled = Number(@"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU",
                                  "NoAutoUpdate") == 1
                || Number(@"SYSTEM\CurrentControlSet\Services\wuauserv", "Start") == 4;
            return disabled ? 0 : 1;
        });
        Put("patch_days", PatchDays);
        // Redirected drops text after '#', splits the rest on whitespace and skips the address, so
        // a line naming only localhost counts 0, and blank or address-only lines count 0.
        Put("hosts_changed", () => Redirected(File.ReadLines(
            Path.Combine(Environment.SystemDirectory, "drivers", "etc", "hosts"))));

        return values;
    }

    private static int? Number(string key, string name)
    {
        using var k = Registry.LocalMachine.OpenSubKey(key);
        // Only an int value passes; a value of another type, or a missing key or value, gives
        // null.
        return k?.GetValue(name) as int?;
    }

    // The built-in firewall's StandardProfile and PublicProfile settings: switched off in either
    // counts as off, neither recorded is unknown.
    private static double? WindowsFirewall()
    {
        var standard = Number(@"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\StandardProfile",
                              "EnableFirewall");
        var publicProfile = Number(@"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\PublicProfile",
                          "EnableFirewall");
        if (standard is null && publicProfile is null)
        {
            return null;
        }
        // Traced: standard 1 with public unset gives 1, because null == 0 is false, and either one
        // set to 0 gives 0.
        return standard == 0 || publicProfile == 0 ? 0 : 1;
    }

    // Counts the products Security Center lists as enabled in productState; null when it lists
    // none at all.
    private static int? Products(string kind)
    {
        using var s = new ManagementObjectSearcher(@"root\SecurityCenter2",
            "SELECT productState FROM " + kind);
        var seen = false;
        var on = 0;
        foreach (ManagementObject product in s.Get())
        {
            using (product)
            {
                seen = true;
                // Bits 12 to 15 of productState must equal 1 for the product to count. For
                // example, 0x41000 shifts to 0x41 and masks to 1, while 0x40000 masks to 0.
                if ((Convert.ToInt64(product["productState"], CultureInfo.InvariantCulture) >> 12 & 0xF)
                    == 1)
                {
                    on++;
                }
            }
        }
        return seen ? on : null;
    }

    private static double UnexpectedRestarts()
    {
        // The timediff bound is 30 days in milliseconds: 30 × 86,400,000 = 2,592,000,000.
        using var reader = new System.Diagnostics.Eventing.Reader.EventLogReader(
            new System.Diagnostics.Eventing.Reader.EventLogQuery("System",
                System.Diagnostics.Eventing.Reader.PathType.LogName,
                "*[System[Provider[@Name='Microsoft-Windows-Kernel-Power'] and EventID=41 " +
                "and TimeCreated[timediff(@SystemTime) <= 2592000000]]]"));

        var count = 0;
        // Counting stops at 100, so the reading never exceeds 100, and each event is disposed as
        // soon as it is counted.
        while (count < 100 && reader.ReadEvent() is { } entry)
        {
            entry.Dispose();
            count++;
        }
        return count;
    }

    // The BitLocker protection of the system volume as the shell reports it: 1 and 3 count as
    // encrypted, 2 as not encrypted, anything else is unknown.
    //
    // Shell.Application apartment-initializes the calling thread, so the read runs on its own
    // single-threaded apartment thread rather than wherever the caller happens to sit.
    private static double? Encrypted() =>
        Sta.Run(() =>
        {
            if (Type.GetTypeFromProgID("Shell.Application") is not Type t)
            {
                return null;
            }
            dynamic shell = Activator.CreateInstance(t)!;
            // The property is boxed to object so the switch matches boxed ints; a value of another
            // type, or null, falls through to unknown.
            return (object?)shell.NameSpace(Path.GetPathRoot(Environment.SystemDirectory))
                .Self.ExtendedProperty("System.Volume.BitLockerProtection") switch
            {
                1 or 3 => (double?)1,
                2 => 0,
                _ => null
            };
        });

    // Days since the newest update Windows lists as installed, ignoring dates more than a day
    // in the future.
    private static double? PatchDays()
    {
        DateTime? latest = null;
        using var installed = new ManagementObjectSearcher(
            "SELECT InstalledOn FROM Win32_QuickFixEngineering");
        foreach (ManagementObject o in installed.Get())
        {
            using (o)
            {
                // An InstalledOn that is missing, not a string, or unparsable under invariant
                // culture is skipped rather than failing the read.
                if (DateTime.TryParse(o["InstalledOn"] as string, CultureInfo.InvariantCulture,
                        DateTimeStyles.None, out var when) && when <= DateTime.Now.AddDays(1)
                    && (latest is null || when > latest))
                {
                    latest = when;
                }
            }
        }
        // Math.Max clamps a date up to one day ahead, which the filter allows, to 0, and no
        // parsable date leaves the field out.
        return latest is { } l ? Math.Max(0, (DateTime.Now - l).TotalDays) : null;
    }

    // Counts the active lines that map an address to any name other than localhost or a
    // Docker internal host.
    public static int Redirected(IEnumerable<string> lines) =>
        lines.Count(line =>
            line.Split('#')[0].Split(default(char[]?), StringSplitOptions.RemoveEmptyEntries)
                .Skip(1).Any(w => !w.Equals("localhost", StringComparison.OrdinalIgnoreCase) &&
                                  !w.EndsWith(".docker.internal", StringComparison.OrdinalIgnoreCase)));
}
