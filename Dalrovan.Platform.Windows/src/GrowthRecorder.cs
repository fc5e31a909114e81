/*
 * Records the day's growth snapshot: walks every scan root the way a scan does, flattens the trees
 * with Core's SizeSnapshot and adds each fixed drive's size and free space, the Windows drive first
 * because the growth timeline keeps the first drive's free space. Portable: it runs on any OS.
 */
using Dalrovan.Core.Scan;
using Dalrovan.Core.Storage;

namespace Dalrovan.Platform.Windows;

/// <summary>Takes and saves the folder-size snapshots the Growth page compares.</summary>
public static class GrowthRecorder
{
    /// <summary>Walks the scan roots, saves the snapshot to <see cref="DalrovanServices.Growth"/> and returns it.</summary>
    public static SizeSnapshot Record(DalrovanServices services, ScanProgress progress, CancellationToken ct)
    {
        var options = new WalkOptions
        {
            ShouldEnter = services.Validator.ShouldScan,
            AppDataRoot = Path.Combine(services.Folders.Home, "AppData"),
            CollectRecords = false,
        };
        var roots = services.ScanRoots.Select(r => DirectoryWalker.Walk(r, options, progress, ct).Root).ToList();
        var snapshot = Snapshot(roots, DateTime.UtcNow);
        services.Growth.Save(snapshot);
        return snapshot;
    }

    /// <summary>A snapshot of already-walked trees plus every fixed drive's space now; nothing is saved.</summary>
    public static SizeSnapshot Snapshot(IEnumerable<StorageNode> roots, DateTime nowUtc)
    {
        var system = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
        var volumes = WindowsSystem.FixedDrives()
            .OrderBy(d => string.Equals(d.Root, system, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .Select(d => new VolumeSpace(d.Root, d.Total, d.Free));
        return SizeSnapshot.From(roots, nowUtc, volumes);
    }
}
