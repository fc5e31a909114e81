/*
 * Enumerates the per-user capability consent store and reports every app that holds each listed
 * capability, and can deny one capability to one packaged app. Read walks each capability key and
 * treats packaged families differently from the NonPackaged branch of desktop executables. It
 * names each grant with PackageName or DesktopName and adds a last-used time from LastUsed. Deny
 * and OpenSettings find their store key or Settings page through the same Capabilities table,
 * looked up by permission name. Only HKEY_CURRENT_USER is touched.
 */
using System.Diagnostics;
using System.Security;
using Dalrovan.Core.Permissions;
using Microsoft.Win32;

namespace Dalrovan.Platform.Windows;

/// <summary>
/// View of the Privacy &amp; security consent store, where Windows records, for every app, whether it
/// may use the camera, microphone, location or other capabilities, plus when the grant was last exercised.
///
/// Dalrovan writes here only to deny one packaged app one capability. Reading HKEY_CURRENT_USER is the same
/// standard-user read <see cref="StartupManager"/> performs and needs no elevation.
/// </summary>
public static class AppPermissions
{
    /// <summary>
    /// Each capability key lives directly below this path, and each app's grant is a sub-key of
    /// that capability key.
    /// </summary>
    const string Root = @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore";

    // Capability key, the permission name it is reported under, and the Settings page that manages it.
    static readonly (string Key, string Permission, string? Page)[] Capabilities =
    [
        ("webcam", "camera", "privacy-webcam"),
        ("microphone", "microphone", "privacy-microphone"),
        ("location", "location", "privacy-location"),
        ("graphicsCaptureProgrammatic", "screen", "privacy-graphicscaptureprogrammatic"),
        ("broadFileSystemAccess", "files", "privacy-broadfilesystemaccess"),
        ("contacts", "contacts", "privacy-contacts"),
        ("chat", "sms", "privacy-messaging"),
        ("userNotificationListener", "notifications", "privacy-notifications"),
    ];

    /// <summary>Desktop apps carry a family name containing the executable path separators.</summary>
    public static bool IsDesktop(string key) => key.Contains('\\');

    /// <summary>
    /// Every app currently granted each capability. A denied package is omitted, not reported as a grant.
    /// Works against any names the store contains; Dalrovan itself appears if it holds one.
    /// </summary>
    public static List<PermissionAudit.Grant> Read()
    {
        var granted = new List<PermissionAudit.Grant>();
        // Each capability is tried on its own, so an access error skips only the remaining apps of
        // that one capability.
        foreach (var (key, permission, _) in Capabilities)
        {
            try
            {
                using var root = Registry.CurrentUser.OpenSubKey($@"{Root}\{key}");
                if (root is null) continue;
                foreach (var family in root.GetSubKeyNames())
                {
                    using var sub = root.OpenSubKey(family);
                    if (sub is null) continue;

                    if (family == "NonPackaged")
                    {
                        // A Deny on the NonPackaged key itself drops every desktop app for this
                        // capability.
                        if (string.Equals(sub.GetValue("Value") as string, "Deny", StringComparison.OrdinalIgnoreCase)) continue;
                        foreach (var app in sub.GetSubKeyNames())
                        {
                            using var appKey = sub.OpenSubKey(app);
                            // The sub-key name is the executable path with '\' escaped to '#'.
                            var desktop = app.Replace('#', '\\');
                            // appKey is null when its sub-key cannot be opened. LastUsed then yields
                            // null, but the entry is still listed.
                            granted.Add(new(desktop, DesktopName(desktop), permission, LastUsed(appKey), IsWindowsPath(desktop)));
                        }
                        continue;
                    }

                    // A packaged family counts only when its Value is Allow, compared without
                    // case. Deny, a missing value or anything else is skipped.
                    if (!string.Equals(sub.GetValue("Value") as string, "Allow", StringComparison.OrdinalIgnoreCase)) continue;
                    granted.Add(new(family, PackageName(family), permission, LastUsed(sub), IsWindowsPackage(family)));
                }
            }
            catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException) { }
        }
        return granted;
    }

    /// <summary>
    /// Both stamps are FILETIMEs, and the later of the two is taken, so an app still in use reports
    /// its start and a finished one reports its stop. If both are missing or zero the result is
    /// null, and a value outside the DateTime range also gives null instead of throwing.
    /// </summary>
    static DateTime? LastUsed(RegistryKey? k)
    {
        if (k is null) return null;
        long Get(string n) => k.GetValue(n) is long v ? v : 0;
        var ft = Math.Max(Get("LastUsedTimeStart"), Get("LastUsedTimeStop"));
        if (ft <= 0) return null;
        try { return DateTime.FromFileTimeUtc(ft); }
        catch (ArgumentOutOfRangeException) { return null; }
    }

    /// <summary>
    /// For C:\Tools\notes.exe the name is notes. A path with no file-name part falls back to the
    /// whole path.
    /// </summary>
    internal static string DesktopName(string path)
    {
        var exe = Path.GetFileNameWithoutExtension(path);
        return exe is { Length: > 0 } ? exe : path;
    }

    internal static string PackageName(string family)
    {
        // The readable name is the part before the first '_', less its publisher prefix up to the first '.'.
        var name = family.Split('_')[0];
        var dot = name.IndexOf('.');
        // For Pub.Notes_xyz the split gives Pub.Notes and the result is Notes. With no dot, or
        // with a dot as the last character, the text before the first underscore is returned as
        // is.
        return dot >= 0 && dot < name.Length - 1 ? name[(dot + 1)..] : name;
    }

    /// <summary>
    /// A family is classed as a Windows component purely by these prefixes, compared without case.
    /// </summary>
    static bool IsWindowsPackage(string family) =>
        family.StartsWith("Microsoft.Windows", StringComparison.OrdinalIgnoreCase)
        || family.StartsWith("MicrosoftWindows.", StringComparison.OrdinalIgnoreCase)
        || family.StartsWith("windows.", StringComparison.OrdinalIgnoreCase)
        || family.StartsWith("Microsoft.Win32WebViewHost", StringComparison.OrdinalIgnoreCase);

    static bool IsWindowsPath(string path) =>
        path.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.Windows), StringComparison.OrdinalIgnoreCase)
        || path.StartsWith(@"C:\Windows\", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Points one store value of a packaged app at "Deny". This is the ordinary per-user write Settings
    /// performs when its page toggles the app off. Desktop apps and names that could leave the store are
    /// refused, and the value is read back, so "Deny" is reported only when the store holds it.
    /// </summary>
    public static bool Deny(string packageFamily, string permission)
    {
        if (IsDesktop(packageFamily) || packageFamily.Contains('/') || packageFamily.Contains("..")) return false;
        // When no entry has this permission, FirstOrDefault over value tuples returns a default
        // tuple whose Key is null, and the next check catches that.
        var key = Capabilities.FirstOrDefault(c => c.Permission == permission).Key;
        if (key is null) return false;
        try
        {
            // Never create the key: it exists because the grant does.
            using var v = Registry.CurrentUser.OpenSubKey($@"{Root}\{key}\{packageFamily}", true);
            // A missing family key means there is no grant to revoke, so false is returned without
            // writing anything.
            if (v is null) return false;
            v.SetValue("Value", "Deny", RegistryValueKind.String);

            return string.Equals(v.GetValue("Value") as string, "Deny", StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException) { return false; }
    }

    /// <summary>Opens the Settings page where the user can revoke by hand.</summary>
    public static void OpenSettings(string permission)
    {
        // An unknown permission gets a default tuple with a null Page and falls back to the
        // general privacy page. UseShellExecute hands the ms-settings URI to its registered
        // handler.
        var page = Capabilities.FirstOrDefault(c => c.Permission == permission).Page ?? "privacy";
        try { Process.Start(new ProcessStartInfo($"ms-settings:{page}") { UseShellExecute = true }); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) { }
    }
}
