/*
 * Sets an explicit AppUserModelID for the current process so the shell attributes its windows and
 * notifications to Dalrovan.
 */
namespace Dalrovan.Platform.Windows;

/// <summary>
/// Gives Dalrovan its own identity to the Windows shell.
///
/// Unpackaged, the process inherits the host's AUMID (powershell.exe / Terminal), so notifications
/// and Task Manager read "Windows PowerShell" and Settings → Notifications has no Dalrovan row. An explicit
/// process AUMID names the running process as Dalrovan.
/// </summary>
public static class AppIdentity
{
    /// <summary>Process-level AUMID. Returns false where the call is unavailable (non-Windows, old shell).</summary>
    public static bool Apply()
    {
        // Non-Windows returns false before the native call is touched. On Windows a zero result
        // counts as success and any other value gives false.
        if (!OperatingSystem.IsWindows()) return false;
        try { return Native.SetCurrentProcessExplicitAppUserModelID("com.dallelin.torneria.dalrovan") == 0; }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { return false; }
    }
}
