/*
 * Holds the fixed list of maintenance tasks the tool offers, each with its display text, admin
 * requirement and the commands that carry it out. Callers look a task up by Id with Find.
 * FailureBit turns an Id into a single bit taken from the task's position in the list, so the
 * outcomes of several tasks can be packed into one integer mask. Because the bits come from list
 * order, reordering or inserting entries changes the bit of every later task.
 */
namespace Dalrovan.Core.Maintenance;

/// <summary>
/// The catalogue of maintenance tasks.
/// </summary>
public static class MaintenanceTasks
{
    /// <summary>
    /// Shorthand for building a step. Because of params, a command with no arguments can be written
    /// as S("wsreset.exe"), which gives an empty argument list.
    /// </summary>
    private static MaintenanceStep S(string exe, params string[] args) => new(exe, args);

    /// <summary>
    /// Order matters here, because each task's index decides its FailureBit. Entries with an empty
    /// step list (updateCache, restartSpooler, restorePoint, systemTemp) are carried out by
    /// dedicated code. Of these, only the first three have a matching Is… flag on MaintenanceTask.
    /// Steps that contain %SystemDrive% or %ProgramFiles% hold those tokens as written.
    /// </summary>
    public static readonly IReadOnlyList<MaintenanceTask> All =
    [
        new(
            "flushDns", "Flush the DNS cache",
            "Forgets remembered website addresses so they're looked up again.",
            "A site won't load after it moved, or after changing networks or VPN.",
            null, "\uE774", false,
            [S("ipconfig.exe", "/flushdns")], "a second"),

        new(
            "storeCache", "Reset the Microsoft Store cache",
            "Clears the Store's cache with Windows' own wsreset tool.",
            "Store downloads or updates are stuck.", "The Store opens when it's done.",
            "\uE719", false,
            [S("wsreset.exe")], "under a minute"),

        new(
            "iconCache", "Refresh icons",
            "Asks Explorer to refresh its icon cache.",
            "Icons are blank or show the wrong picture.",
            null, "\uE8B9", false,
            [S("ie4uinit.exe", "-show")], "a second"),

        new(
            "componentCleanup", "Clean up Windows components",
            "Removes superseded Windows update components with DISM (/StartComponentCleanup).",
            "WinSxS is large after many updates.",
            "Installed updates can no longer be uninstalled afterwards.",
            "\uE74D", true,
            [S("dism.exe", "/Online", "/Cleanup-Image", "/StartComponentCleanup")], "5–15 minutes"),

        new(
            "updateCache", "Clear downloaded Windows Update files",
            "Stops Windows Update, empties its download folder, and starts it again.",
            "Updates fail to install or are stuck downloading.", "Windows downloads pending updates again.",
            "\uE895", true, [], "under a minute"),

        new(
            "sfcVerify", "Check system files",
            "Runs System File Checker in check-only mode (/verifyonly). Nothing is changed.",
            "Windows features misbehave after a crash or a failed update.",
            null, "\uE9D5", true,
            [S("sfc.exe", "/verifyonly")], "5–20 minutes"),

        new(
            "retrim", "Re-trim the system SSD",
            "Tells the SSD which blocks are free (Windows' Optimize Drives, /L), which keeps it fast.",
            "Weekly optimization was turned off, or the PC feels slow writing files.",
            null, "\uEDA2", true,
            [S("defrag.exe", "%SystemDrive%", "/L")], "under a minute"),

        new(
            "timeSync", "Sync the clock",
            "Asks Windows Time to sync with its time server now (w32tm /resync).",
            "The clock is wrong, or sign-ins and secure websites complain about the date.",
            null, "\xE121", true,
            [S("w32tm.exe", "/resync")], "a few seconds"),

        new(
            "defenderUpdate", "Update virus definitions",
            "Asks Microsoft Defender to download its latest definitions.",
            "Windows Security says protection is out of date.",
            null, "\xE72E", true,
            [S("%ProgramFiles%\\Windows Defender\\MpCmdRun.exe", "-SignatureUpdate")], "under a minute"),

        new(
            "restartSpooler", "Restart printing",
            "Stops and starts the Print Spooler service.",
            "Print jobs are stuck, or nothing prints.", "Jobs in the queue may need to be sent again.",
            "\xE749", true, [], "a few seconds"),

        new(
            "restorePoint", "Create a restore point",
            "Asks System Restore to save a restore point, so Windows' settings can be put back.",
            "Before changing something in Windows.", "Windows saves at most one a day; if System Restore is off, this fails.",
            "\uE81C", true, [], "under a minute"),

        new(
            "systemTemp", "Clear old system temporary files",
            "Removes regular files in the top level of Windows Temp that haven't changed in at least seven days.",
            "Windows Temp has accumulated old installer and service files.", "Files are removed permanently. Active files and folders are left alone.",
            "\uE74D", true, [], "under a minute"),

        new(
            "imageHealth", "Check the Windows image",
            "Asks DISM to scan the Windows component store for corruption (/ScanHealth).",
            "System File Checker reports corruption or updates repeatedly fail.", null,
            "\uE9D5", true,
            [S("dism.exe", "/Online", "/Cleanup-Image", "/ScanHealth")], "5–20 minutes"),
    ];

    /// <summary>
    /// Matches Id exactly, with case-sensitive ordinal comparison. Returns null for an unknown id,
    /// and returns the first entry if an id were ever repeated.
    /// </summary>
    public static MaintenanceTask? Find(string id) => All.FirstOrDefault(t => t.Id == id);

    /// <summary>0 for a task that isn't in the catalogue.</summary>
    public static int FailureBit(string id)
    {
        // Finds the task's position in the catalogue, or -1 if the id isn't there. With 13 tasks
        // the highest index is 12, so every bit fits easily in an int. From index 31 upward the
        // bits would no longer be distinct positive values, because C# masks an int shift count to
        // five bits.
        var idx = All.ToList().FindIndex(t => t.Id == id);
        // For example, flushDns at index 0 gives 1 and retrim at index 6 gives 64. An unknown id
        // gives 0, which sets no bit when OR-ed into a mask.
        return idx < 0 ? 0 : 1 << idx;
    }
}
