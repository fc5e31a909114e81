/*
 * Describes a maintenance task as plain data: its display text, whether it needs admin rights and
 * the commands it runs. MaintenanceResult reports one task's outcome. The Is… flags compare
 * against fixed Id strings, so renaming an Id in the catalogue quietly turns its flag off.
 */
namespace Dalrovan.Core.Maintenance;

/// <summary>One command to run: the executable and its arguments.</summary>
public sealed record MaintenanceStep(string Executable, IReadOnlyList<string> Arguments);

/// <summary>
/// A maintenance task: one tune-up Windows already knows how to do, with the steps that run it.
/// Tasks with no steps are carried out by dedicated code identified through the <c>Is…</c> properties.
/// </summary>
public sealed record MaintenanceTask(
    string Id,
    string Title,
    string Summary,
    string When,
    string? Caution,
    string Glyph,
    bool NeedsAdmin,
    IReadOnlyList<MaintenanceStep> Steps,
    string TypicalDuration)
{
    /// <summary>Stops Windows Update, empties its download folder and starts it again.</summary>
    public bool IsUpdateCacheClear => Id == "updateCache";

    /// <summary>
    /// Matches the restartSpooler catalogue entry, which has an empty step list.
    /// </summary>
    public bool IsSpoolerRestart => Id == "restartSpooler";

    /// <summary>Asks System Restore to save a restore point.</summary>
    public bool IsRestorePoint => Id == "restorePoint";
}

public sealed record MaintenanceResult(string TaskId, bool Succeeded, string Message);
