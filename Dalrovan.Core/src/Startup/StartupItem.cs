/*
 * Holds one startup entry as a scanner reports it, whatever its source. The init-only properties
 * are set once when the item is built. CanChange, SourceTitle and Id are computed from them on
 * each read, so an item's switchability, label and identity always follow its Source,
 * IsWindowsComponent, SystemId and Name.
 */
namespace Dalrovan.Core.Startup;

/// <summary>
/// Everything that starts with Windows, in one flat list. What's awkward is that "startup" isn't one
/// place: it's the Run keys, the Startup folders, scheduled tasks and services, and disabling is
/// recorded in <i>another</i> key (StartupApproved) rather than in the thing itself.
/// </summary>
public sealed record StartupItem
{
    /// <summary>What the item is called: the value name under a Run key, the shortcut's filename,
    /// the task's path, the service's display name.</summary>
    public required string Name { get; init; }

    /// <summary>
    /// The full command as the source gives it; for a scheduled task it is the task's path rather
    /// than a command line.
    /// </summary>
    public required string Command { get; init; }
    public required StartupSource Source { get; init; }
    /// <summary>
    /// Defaults to on, so an item from a source with no on/off record reads as running.
    /// </summary>
    public bool Enabled { get; init; } = true;

    /// <summary>When it was switched off, where we can tell.</summary>
    public DateTime? DisabledSinceUtc { get; init; }

    /// <summary>The program on disk, split from <see cref="Command"/>'s arguments. Null when there
    /// isn't one - a Run value holding a URL or something exotic.</summary>
    public string? Executable { get; init; }

    /// <summary>Who signed it, or null if Windows won't say.</summary>
    public string? Publisher { get; init; }

    /// <summary>Windows' own bookkeeping rather than something worth yours. Shown, but never
    /// switchable.</summary>
    public bool IsWindowsComponent { get; init; }

    /// <summary>What Windows calls this, for messages: a task's path, where the Name may be a
    /// different label.</summary>
    public string? SystemId { get; init; }

    /// <summary>Whether switching it off is possible from here: a value under your own Run key or a
    /// shortcut in your own Startup folder. Everything else is listed rather than controlled.</summary>
    public bool CanChange => !IsWindowsComponent && Source
        is StartupSource.UserRun or StartupSource.UserStartupFolder;

    /// <summary>
    /// The discard arm catches every source not listed above, so a new StartupSource value would be
    /// labelled as the all-users Startup folder until it gets its own arm.
    /// </summary>
    public string SourceTitle => Source switch
    {
        StartupSource.UserRun => "Your startup (registry)",
        StartupSource.MachineRun => "All users (registry)",
        StartupSource.MachineRun32 => "All users, 32-bit (registry)",
        StartupSource.UserStartupFolder => "Your Startup folder",
        StartupSource.ScheduledTask => "Task Scheduler",
        StartupSource.WindowsService => "Automatic service",
        _ => "All users' Startup folder",
    };

    /// <summary>Unique across a scan, for remembering a selection. The name alone isn't enough:
    /// two folders can both hold "OneDrive.lnk".</summary>
    public string Id => $"{Source}:{SystemId ?? Name}";
}
