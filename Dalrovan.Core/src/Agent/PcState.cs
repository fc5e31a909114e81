/*
 * Holds one immutable snapshot of the machine's disk, battery, heat, dev-tool and workflow
 * readings, set through init-only properties. SuggestionEngine ranks suggestions from it, and
 * SignalBaseline copies its time and four size readings. A null field means that reading wasn't
 * taken, and each consumer then skips the check that depends on it.
 */
namespace Dalrovan.Core.Agent;

/// <summary>
/// What Dalrovan can see about this PC right now — the one snapshot everything
/// clever is compared against. Immutable on purpose: it's captured (cheap
/// drive/battery/workflow reads) and then fed to the pure decisions in
/// Dalrovan.Core, which never touch the machine themselves.
/// </summary>
public sealed record PcState
{
    public PcState()
    {
        // The parameterless constructor runs before any object-initializer values, so these
        // defaults hold only for properties the caller leaves unset. DueWorkflows starts empty so
        // it can be looped over without a null check.
        NowUtc = DateTime.UtcNow;
        OnAC = true; // "plugged in" until something says otherwise (desktops)
        DueWorkflows = Array.Empty<(string, string)>();
    }

    public DateTime NowUtc { get; init; }

    // Disk
    public long? Free { get; init; }
    public long? Capacity { get; init; }
    public long? SafeJunk { get; init; }
    public long? RecycleBinBytes { get; init; }
    public int Installers { get; init; }
    public long? InstallerBytes { get; init; }
    public long? DuplicatesWasted { get; init; }

    // Battery / thermal
    public int? BatteryPercent { get; init; }
    public bool OnAC { get; init; }
    public int? BatteryHealth { get; init; }
    public bool Hot { get; init; }

    // Dev state
    public int LeftRunning { get; init; }
    public long LeftRunningMemory { get; init; }

    /// <summary>Null = never run a scan — which is itself worth nudging about.</summary>
    public int? DaysSinceScan { get; init; }

    /// <summary>Non-null when the SMART health probe failed outright.</summary>
    public string? DriveWarning { get; init; }

    /// <summary>(id, name) of workflows whose schedule is due right now.</summary>
    public IReadOnlyList<(string Id, string Name)> DueWorkflows { get; init; }
}
