/*
 * Flattens scanned storage trees into a size snapshot. From walks each root depth-first through
 * Flatten, keeping every item down to fullDepth and only large items below it. When the flat list
 * grows past MaxEntries, it is trimmed so the roots survive first and the biggest entries fill the
 * rest. Each drive's size and free space is copied in beside the folder list, and RootTotal sums
 * only the depth-zero entries.
 */
using Dalrovan.Core.Scan;

namespace Dalrovan.Core.Storage;

/// <summary>One remembered folder size — cheap because every child is totalled already.</summary>
public sealed record FolderSize(string Path, long Bytes, int Depth, bool IsFile);

/// <summary>One drive's size and free space at the moment of a snapshot.</summary>
public sealed record VolumeSpace(string Root, long Total, long Free);

/// <summary>
/// A frozen picture of the drive: folder sizes down to a depth, plus each drive's free space.
/// </summary>
public sealed record SizeSnapshot
{
    /// <summary>Beyond this many entries only the roots and the biggest entries are kept.</summary>
    public const int MaxEntries = 5000;

    /// <summary>
    /// Set from the nowUtc the caller passes to From; it is not read from a clock here.
    /// </summary>
    public DateTime TakenUtc { get; init; }

    /// <summary>Full detail down to here…</summary>
    public int FullDepth { get; init; } = 3;

    /// <summary>…and only folders at least this big recorded below it.</summary>
    public long DeepMinimum { get; init; } = 64L * 1024 * 1024;

    public List<string> Roots { get; init; } = [];

    /// <summary>The whole tree, flattened; when it must be cut off, roots and the biggest entries stay.</summary>
    public List<FolderSize> Folders { get; init; } = [];

    public List<VolumeSpace> Volumes { get; init; } = [];

    /// <summary>The summed size of all roots.</summary>
    public long RootTotal => Folders.Where(f => f.Depth == 0).Sum(f => f.Bytes);

    public static SizeSnapshot From(IEnumerable<StorageNode> roots, DateTime nowUtc,
        IEnumerable<VolumeSpace>? volumes = null, int fullDepth = 3, long deepMinimum = 64L * 1024 * 1024)
    {
        var folders = new List<FolderSize>();
        var rootPaths = new List<string>();

        foreach (var root in roots)
        {
            rootPaths.Add(root.Path);
            Flatten(root, 0, folders, fullDepth, deepMinimum);
        }

        // The 0/1 sort key puts depth-zero roots ahead of everything else, then larger entries
        // first. With 6000 entries, the 5000 kept are all the roots plus the largest of the rest,
        // and the depth-first order is lost.
        if (folders.Count > MaxEntries)
            folders = folders.OrderBy(f => f.Depth != 0 ? 1 : 0).ThenByDescending(f => f.Bytes)
                .Take(MaxEntries).ToList();

        return new SizeSnapshot
        {
            TakenUtc = nowUtc,
            FullDepth = fullDepth,
            DeepMinimum = deepMinimum,
            Roots = rootPaths,
            Folders = folders,
            Volumes = volumes is null ? [] : [.. volumes],
        };
    }

    private static void Flatten(StorageNode node, int depth, List<FolderSize> list, int fullDepth, long deepMinimum)
    {
        // Files, and folders below full detail, are only remembered when they are big enough.
        if (depth > 0 && (!node.IsDirectory || depth > fullDepth) && node.Size < deepMinimum)
            return;

        list.Add(new FolderSize(node.Path, node.Size, depth, !node.IsDirectory));

        if (!node.IsDirectory) return;
        foreach (var child in node.Children)
            Flatten(child, depth + 1, list, fullDepth, deepMinimum);
    }
}
