/*
 * Decides whether an app may be quit, returning a message explaining the refusal, or null when
 * quitting is allowed.
 */
namespace Dalrovan.Core.Activity;

public static class ProcessGuard
{
    /// <summary>
    /// Checks run in a fixed order, so a protected name outranks the critical flag, which outranks
    /// ownership; only the first failing check's message is returned.
    /// </summary>
    public static string? WhyNot(AppActivity app, bool anyCritical)
    {
        if (Protected.Contains(app.Name))
            return $"{app.Title} is part of Windows (or Dalrovan). Quitting it could make Windows unstable.";

        if (anyCritical)
            return $"Windows marks {app.Title} as critical.";

        if (!app.IsOwn)
            return $"{app.Title} belongs to Windows or another user. Dalrovan only quits your own apps.";

        return null;
    }

    /// <summary>
    /// Compared against the app's name ignoring case, so "EXPLORER" and "explorer" are both
    /// blocked.
    /// </summary>
    private static readonly HashSet<string> Protected = new(StringComparer.OrdinalIgnoreCase)
    {
        "System", "Idle", "Registry", "smss", "csrss", "wininit", "winlogon", "services",
        "lsass", "lsaiso", "svchost", "dwm", "fontdrvhost", "sihost", "ctfmon", "explorer",
        "taskhostw", "RuntimeBroker", "StartMenuExperienceHost", "ShellExperienceHost",
        "SearchHost", "TextInputHost", "MsMpEng", "NisSrv", "SecurityHealthService",
        "SecurityHealthSystray", "audiodg", "spoolsv", "WmiPrvSE", "conhost", "dllhost",
        "LogonUI", "userinit", "Memory Compression", "Secure System", "MemCompression",
        "Dalrovan", "dalrovan-cli",
    };
}
