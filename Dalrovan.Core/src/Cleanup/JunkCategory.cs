/*
 * Describes cleanup findings and the settings one cleanup pass reads. A JunkCategory gathers
 * JunkItem findings under one heading and derives its totals and highest risk from them.
 * CleanupContext holds user folders, running process names, age limits and project roots. It also
 * offers path helpers and a Measure call that reuses an earlier size tree when it can.
 */
using Dalrovan.Core.Models;
namespace Dalrovan.Core.Cleanup;

public static class JunkGroupExtensions
{
    /// <summary>
    /// Any group other than System or Application maps to "Developer Junk".
    /// </summary>
    public static string Title(this JunkGroup g) => g switch
    {
        JunkGroup.System => "System Junk",
        JunkGroup.Application => "Application Junk",
        _ => "Developer Junk",
    };
}

public sealed record JunkItem(
    IReadOnlyList<string> Paths,
    string Title,
    long Size,
    int FileCount,
    DateTime? ModifiedUtc,
    RiskLevel Risk,
    string Reason)
{
    /// <summary>
    /// Assumes at least one path. Two items whose first path matches get the same Id.
    /// </summary>
    public string Id => Paths[0];
    /// <summary>The folder the entry belongs to (or the file itself when there is exactly one path).</summary>
    public string Location => Paths.Count == 1 ? Paths[0] : Path.GetDirectoryName(Paths[0]) ?? Paths[0];
}

/// <summary>A cleanup category: a set of findings under one heading.</summary>
public sealed class JunkCategory
{
    public required string Id { get; init; }
    public required JunkGroup Group { get; init; }
    public required string Title { get; init; }
    /// <summary>What it is, in plain language.</summary>
    public required string Summary { get; init; }
    /// <summary>Safety level for everything under it.</summary>
    public required RiskLevel BaseRisk { get; init; }
    /// <summary>
    /// Status and the Informational fields are settable, and Fresh does not carry them over.
    /// </summary>
    public CategoryStatus Status { get; set; }
    public string? Informational { get; set; }
    public long InformationalSize { get; set; }
    /// <summary>
    /// These totals are recomputed by summing Items on every read, so they always follow the
    /// current list.
    /// </summary>
    public long TotalSize => Items.Sum(i => i.Size);
    public int FileCount => Items.Sum(i => i.FileCount);
    /// <summary>
    /// With no items this falls back to BaseRisk. Otherwise it takes the largest RiskLevel by enum
    /// order.
    /// </summary>
    public RiskLevel HighestRisk => Items.Count != 0 ? Items.Max(i => i.Risk) : BaseRisk;
    /// <summary>
    /// Copies only the identity fields, so the copy starts with empty Items, a default Status and
    /// no Informational text.
    /// </summary>
    public JunkCategory Fresh() =>
        new() { Id = Id, Group = Group, Title = Title, Summary = Summary, BaseRisk = BaseRisk };
    public List<JunkItem> Items { get; } = [];
}

/// <summary>Everything the cleanup pass *needs* (paths + probe results).</summary>
public sealed record CleanupContext
{
    public required Dalrovan.Core.Safety.UserFolders Folders { get; init; }
    /// <summary>Live process names, lower-cased (<see cref="SystemProbe.RunningProcesses"/>); an empty set offline.</summary>
    public IReadOnlySet<string> RunningProcesses { get; init; } = new HashSet<string>();
    /// <summary>Is this path on removable media? (<see cref="SystemProbe.IsRemovable"/>); defaults to "yes" offline.</summary>
    public Func<string, bool> IsRemovable { get; init; } = _ => true;
    /// <summary>
    /// Captured once when the context is built, so every age check in a pass compares against the
    /// same instant.
    /// </summary>
    public DateTime NowUtc { get; init; } = DateTime.UtcNow;
    /// <summary>Loose files (not folders) under the temp folders are only junk once they're this quiet – the folders are full of live things otherwise.</summary>
    public int TempFileAgeDays { get; init; } = 3;
    public int LogAgeDays { get; init; } = 14;
    /// <summary>A project must have been untouched this long before its build output counts as stale.</summary>
    public int StaleProjectDays { get; init; } = 90;
    /// <summary>Where project folders live, searched for build output.</summary>
    public IReadOnlyList<string> ProjectRoots { get; init; } = [];
    /// <summary>
    /// The size tree, when the storage pass has one – `null` otherwise, where <see cref="Measure"/> walks what it must instead. Lets cleanup measure a folder it already knows.
    /// </summary>
    public Dalrovan.Core.Scan.StorageNode? KnownSizes { get; init; }

    /// <summary>
    /// H, L and R join parts under Home, LocalAppData and RoamingAppData. Path.Combine discards
    /// earlier parts if a later part is rooted.
    /// </summary>
    public string H(params string[] parts) => Path.Combine([Folders.Home, .. parts]);
    public string L(params string[] parts) => Path.Combine([Folders.LocalAppData, .. parts]);
    public string R(params string[] parts) => Path.Combine([Folders.RoamingAppData, .. parts]);

    /// <summary>
    /// Candidates are lower-cased to match the lower-cased set. Returns true if any name matches,
    /// and always false when the set is empty.
    /// </summary>
    public bool IsRunning(params string[] processNames) =>
        processNames.Any(p => RunningProcesses.Contains(p.ToLowerInvariant()));

    /// <summary>One measure that reads the file system once. Consults <see cref="KnownSizes"/> before re‑walking what the Storage pass already knows.</summary>
    public Dalrovan.Core.Scan.DiskUsage.Totals Measure(string path, Dalrovan.Core.Scan.ScanProgress progress,
        CancellationToken ct)
    {
        var known = KnownSizes?.Find(path);
        // The stored node is reused only for a readable directory with at least one file. Any
        // other case falls through to a fresh walk.
        if (known is { IsDirectory: true, Unreadable: false, FileCount: > 0 })
        {
            // Progress is still reported for reused sizes, so the pass totals match what a real
            // walk would add.
            progress.Add(known.FileCount, known.Size, path);
            return new Dalrovan.Core.Scan.DiskUsage.Totals(known.Size, known.FileCount, known.NewestModifiedUtc, false);
        }
        return Dalrovan.Core.Scan.DiskUsage.Measure(path, progress, ct);
    }
    /// <summary>
    /// Both "Projects" and "projects" are listed. Where names are case-insensitive, they resolve to
    /// the same folder.
    /// </summary>
    public static IReadOnlyList<string> DefaultProjectRoots(Dalrovan.Core.Safety.UserFolders f) =>
    [
        Path.Combine(f.Home, "source", "repos"), Path.Combine(f.Documents, "GitHub"),
        Path.Combine(f.Home, "Projects"), Path.Combine(f.Home, "projects"),
        Path.Combine(f.Home, "Code"), Path.Combine(f.Home, "dev"), Path.Combine(f.Home, "src"),
        Path.Combine(f.Home, "repos"), Path.Combine(f.Documents, "Projects"), Path.Combine(f.Home, "workspace"),
    ];
}
