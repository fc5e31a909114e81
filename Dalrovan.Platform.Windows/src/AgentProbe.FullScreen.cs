/*
 * The full-screen half of AgentProbe: asks the shell's notification state whether a full-screen
 * app, a Direct3D game or presentation mode has the screen.
 */
namespace Dalrovan.Platform.Windows;

public static partial class AgentProbe
{
    /// <summary>
    /// True while the shell would hold back notifications for a full-screen app (QUNS_BUSY), a Direct3D
    /// full-screen game (QUNS_RUNNING_D3D_FULL_SCREEN) or presentation mode (QUNS_PRESENTATION_MODE).
    /// A state that can't be read is false.
    /// </summary>
    public static bool FullScreen()
    {
        if (!OperatingSystem.IsWindows()) return false;
        try { return SHQueryUserNotificationState(out var state) == 0 && state is 2 or 3 or 4; }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { return false; }
    }
}
