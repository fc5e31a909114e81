/*
 * Reads live machine signals for the agent. MicrophoneInUse scans the per-user microphone consent
 * store for an app whose last use has a start time but no stop time. Attention bundles that result
 * with the full-screen reading into an AttentionContext. Read combines the DailyFacts readings
 * with the battery, heat, junk and workflow inputs the caller supplies into one PcState. Registry
 * access failures are swallowed, so an unreadable store reads as not in use.
 */
using System.Runtime.InteropServices;
using System.Security;
using Dalrovan.Core.Activity;
using Dalrovan.Core.Agent;
using Dalrovan.Core.Assistant;
using Dalrovan.Core.Backup;
using Microsoft.Win32;

namespace Dalrovan.Platform.Windows;

/// <summary>
/// Turns the machine into PC state the brain can reason over. Every axis is optional: one locked folder
/// or one restricted registry key leaves that field null and the rule that needs it stays silent.
/// </summary>
public static partial class AgentProbe
{
    // QUERY_USER_NOTIFICATION_STATE. No admin, no drivers: the kernel's own account of whether something is presenting.
    [DllImport("shell32.dll", EntryPoint = "SHQueryUserNotificationState")] private static extern int SHQueryUserNotificationState(out int state);

    public static bool MicrophoneInUse()
    {
        // An app counts as using the microphone only while its stop stamp is exactly zero and its
        // start stamp is positive. A missing value, or one that is not a QWORD, gives false.
        static bool InUse(RegistryKey p)
        {
            if (p.GetValue("LastUsedTimeStop") is long stopAt)
            {
                // Any non-zero stop stamp means the last session ended, whatever the start stamp
                // says.
                if (stopAt != 0) return false;
                if (p.GetValue("LastUsedTimeStart") is long startAt) return startAt > 0;
            }
            return false;
        }

        try
        {
            using var root = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\microphone");
            if (root == null) return false;
            foreach (var name in root.GetSubKeyNames())
            {
                using var sk = root.OpenSubKey(name);
                if (sk == null) continue;
                // Packaged apps are direct children of the microphone key. Desktop apps sit one
                // level deeper, one sub-key per executable under NonPackaged.
                if (name == "NonPackaged")
                {
                    foreach (var app in sk.GetSubKeyNames())
                    {
                        using var ak = sk.OpenSubKey(app);
                        if (ak != null && InUse(ak)) return true;
                    }
                }
                else if (InUse(sk)) return true;
            }
        }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException) { }
        return false;
    }

    // What the machine is doing right now. The agent asks this before every automatic clean, so a 3am run
    // yields to a call or a game rather than to the clock. A day it cannot read is "available", never blocked.
    public static AttentionContext Attention(DateTime nowUtc) =>
        new(nowUtc, null, MicrophoneInUse(), false, FullScreen());

    // The snapshot the rules read. Every field is null-tolerant: what this machine refuses to say becomes
    // null, and the standing offer about it simply does not fire.
    public static PcState Read(DalrovanServices services, BatterySample? battery, bool hot, long? safeJunk,
        IReadOnlyList<Workflow> workflows, CancellationToken ct = default)
    {
        var (f, left) = DailyFacts.Read(services, battery, ct);
        // One UtcNow is shared by NowUtc, the scan age and every IsDue check, so they all agree on
        // the same instant.
        var now = DateTime.UtcNow;
        // DaysSinceScan truncates, so a scan 2.9 days ago reads as 2, and no recorded scan gives
        // null. DueWorkflows keeps only workflows that both ask before running and are due now.
        // With no apps left running, LeftRunning is 0 and the memory sum is 0.
        return new PcState
        {
            NowUtc = now,
            Free = f.FreeNow,
            Capacity = f.Capacity,
            SafeJunk = safeJunk,
            RecycleBinBytes = f.RecycleBinBytes,
            Installers = f.FinishedInstallers,
            InstallerBytes = f.FinishedInstallerBytes,
            BatteryPercent = f.BatteryPercent,
            OnAC = f.OnAC,
            BatteryHealth = f.BatteryHealth,
            Hot = hot,
            LeftRunning = left.Count,
            LeftRunningMemory = left.Sum(i => i.Memory),
            DriveWarning = f.DriveWarning,
            DaysSinceScan = services.Settings.LastSmartScanUtc is { } last ? (int)(now - last).TotalDays : null,
            DueWorkflows = [.. workflows
                .Where(w => w.AskBeforeRunning && w.IsDue(now))
                .Select(w => (w.Id, w.Title))],
        };
    }
}
