/*
 * Applies change events to a copy of an earlier scan. Patch clones the tree and uses Deepest to
 * map each changed folder either to a re-list, when the folder is an expanded node within the
 * depth limit, or to a re-walk from its deepest existing node. Events already covered by a re-walk
 * are dropped, and the rest run through Replace and Relist. Both record in two shared sets which
 * old file records are stale: touched for whole subtrees, removed for direct files only. Recompute
 * then rolls sizes up, and the record list is rebuilt from the surviving old records plus the
 * fresh ones.
 */
using System.IO;

namespace Dalrovan.Core.Scan;

/// <summary>
/// Updates one earlier <see cref="WalkResult"/> from a set of folder events, so
/// the user does not have to wait for a full re-walk after every save.
///
/// <para>Folders that were listed within the allowed tree depth are re-listed in
/// place, other changed folders are walked again from their nearest existing node
/// with the depth budget left at that node, and counts and sizes are rolled up
/// again.</para>
/// </summary>
public static class WalkPatcher
{
    /// <summary>
    /// Every path comparison here is ordinal and ignores case, matching the comparers of the sets
    /// and dictionaries below.
    /// </summary>
    private static readonly StringComparison Cmp = StringComparison.OrdinalIgnoreCase;

    /// <summary>Incremental update of <paramref name="old"/> for the folders
    /// <paramref name="changedFolders"/> (absolute paths, in any order, possibly
    /// outside the scanned tree).</summary>
    public static WalkResult Patch(WalkResult old, IEnumerable<string> changedFolders,
        WalkOptions options, ScanProgress progress, CancellationToken ct)
    {
        var started = DateTime.UtcNow;
        // All later edits go to this copy: Deepest, Relist and Replace only ever receive nodes
        // taken from it.
        var root = Clone(old.Root);

        var touched = new HashSet<string>(StringComparer.OrdinalIgnoreCase);   // subtrees whose old records are all dropped
        var removed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);   // folders whose direct files were re-listed
        var added = new List<FileRecord>();

        var sep = Path.DirectorySeparatorChar;

        // Tests for a strict descendant. The appended separator stops C:\data from matching
        // C:\database, and trimming first keeps a root path that ends in a separator from doubling
        // it. A folder never counts as containing itself.
        bool ContainsPath(string path, string dir) => path.StartsWith(dir.TrimEnd(sep) + sep, Cmp);

        // Keyed by path so two events for one folder cost one re-list. The value is
        // how many levels below the scanned root this node sits, because that is the
        // depth its own enumeration is then allowed to go.
        var relist = new Dictionary<string, (StorageNode Node, int Depth)>(StringComparer.OrdinalIgnoreCase);

        // Changed folders that are not themselves an expanded node are walked again
        // from the deepest node above them, within the depth budget left there.
        var rewalk = new Dictionary<string, (StorageNode Node, int Depth)>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in changedFolders.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // Trimmed so it compares equal to node paths, which Deepest also trims.
            var folder = raw.TrimEnd(sep);
            if (!string.Equals(folder, root.Path.TrimEnd(sep), Cmp)
                && !ContainsPath(folder, root.Path)) continue;   // outside the scanned tree

            var deepest = Deepest(root, folder);
            // A re-list needs the folder itself to be an expanded node. A folder that is missing
            // from the tree, sits at or past TreeDepth, or is Truncated goes to rewalk, keyed by
            // the node that does exist. For example, an event for root\a\new where only root\a
            // exists gives a re-walk of root\a.
            if (deepest.Exact && deepest.Depth < options.TreeDepth && !deepest.Node.Truncated)
                relist[deepest.Node.Path] = (deepest.Node, deepest.Depth);
            else
                rewalk[deepest.Node.Path] = (deepest.Node, deepest.Depth);
        }

        // An ancestor that will be re-derived in full walks its whole subtree again,
        // so any event nested inside that subtree would work on a node that is about
        // to be thrown away.
        foreach (var key in relist.Keys.Where(k => rewalk.Keys.Any(r =>
                     string.Equals(k, r, Cmp) || ContainsPath(k, r))).ToList())
            relist.Remove(key);
        // A re-walk nested inside another re-walk is dropped because the outer walk covers it.
        // Equal keys cannot meet here, since dictionary keys are unique.
        foreach (var key in rewalk.Keys.Where(k =>
                     rewalk.Keys.Any(r => ContainsPath(k, r))).ToList())
            rewalk.Remove(key);

        // A folder whose own contents are unknown below its own level needs a full
        // walk from there; that also covers every added file and folder underneath it.
        foreach (var (node, walkedDepth) in rewalk.Values)
        {
            // Cancellation is checked between walks. A partly patched clone is simply abandoned
            // when the exception leaves Patch.
            ct.ThrowIfCancellationRequested();
            // Passes on the budget left at this node. TreeDepth 3 with a node at depth 1 gives a
            // walk of depth 2, so the new subtree stops at the same absolute level as a full scan
            // would. Math.Max keeps the budget from going negative past the limit.
            var sub = DirectoryWalker.Walk(node.Path,
                options with { TreeDepth = Math.Max(0, options.TreeDepth - walkedDepth) }, progress, ct);
            // Every old record under this node is superseded by sub.Records.
            touched.Add(Path.TrimEndingDirectorySeparator(node.Path));
            added.AddRange(sub.Records);
            // The fresh contents are copied into the existing node rather than swapping the node
            // out, so the parent's child list is left as it is.
            Replace(target: node, fresh: sub.Root);
        }

        // Re-list what is under each changed folder that was already displayed.
        foreach (var (node, depth) in relist.Values)
        {
            ct.ThrowIfCancellationRequested();
            Relist(node, depth, options, added, touched, removed, progress, ct);
        }

        // Runs once after all edits, because Relist only rolls up its own node and the ancestors
        // still hold the old totals.
        Recompute(root);

        // Keep the old records except those inside re-walked or vanished subtrees and
        // those directly in re-listed folders; their fresh copies are added instead.
        var records = new List<FileRecord>(old.Records.Count + added.Count);
        foreach (var r in old.Records)
        {
            var parent = Path.GetDirectoryName(r.Path);
            // A path with no directory part cannot lie inside any changed folder.
            if (parent is null) { records.Add(r); continue; }
            // Direct files of a re-listed folder were listed again. Files deeper in its kept
            // subfolders do not match here and are kept.
            if (removed.Contains(parent)) continue;
            var under = false;
            // Checks starting from the parent itself, so a file directly in a touched folder is
            // dropped as well as the deeper ones.
            for (var p = parent; p is not null && !under; p = Path.GetDirectoryName(p))
                under = touched.Contains(p);
            if (!under) records.Add(r);
        }
        records.AddRange(added);

        // Duration accumulates: the old scan time plus the time this patch took.
        return new WalkResult(root, records, old.Duration + (DateTime.UtcNow - started));
    }

    /// <summary>Deep copy with fresh list objects, so the patch never writes to the
    /// node graph a live tree adapter may be reading from another thread.</summary>
    private static StorageNode Clone(StorageNode n)
    {
        // Children is filled by the recursion below, so the copy never shares a list with the old
        // tree.
        var copy = new StorageNode
        {
            Name = n.Name,
            Path = n.Path,
            IsDirectory = n.IsDirectory,
            Size = n.Size,
            FileCount = n.FileCount,
            NewestModifiedUtc = n.NewestModifiedUtc,
            Unreadable = n.Unreadable,
            SmallFilesSize = n.SmallFilesSize,
            SmallFileCount = n.SmallFileCount
        };
        // Recurses through the whole subtree, so the cost grows with the number of nodes.
        foreach (var c in n.Children)
            copy.Children.Add(Clone(c));
        return copy;
    }

    /// <summary>The deepest existing node on the chain to <paramref name="path"/>.
    /// Paths are normalised by the watcher and snapshots, so a segment-exact prefix
    /// walk against the real separator is sufficient here.</summary>
    /// <remarks><c>Exact</c> is false when the path is not itself a node; the
    /// returned node is then its deepest existing ancestor.</remarks>
    private static (StorageNode Node, int Depth, bool Exact) Deepest(StorageNode root, string path)
    {
        var node = root;
        var depth = 0;
        while (true)
        {
            // The node itself is checked first, so a path equal to the root returns depth 0 with
            // Exact true.
            if (string.Equals(node.Path.TrimEnd(Path.DirectorySeparatorChar), path, Cmp))
                return (node, depth, true);

            // Only directory children can lead further, and the separator suffix keeps the prefix
            // match segment-exact. For root\a\b where only root\a exists, the walk reaches root\a
            // at depth 1, finds no matching child, and returns (root\a, 1, false).
            var child = node.Children.FirstOrDefault(c => c.IsDirectory && (
                string.Equals(c.Path, path, Cmp)
                || path.StartsWith(c.Path + Path.DirectorySeparatorChar, Cmp)));
            if (child is null) return (node, depth, false);
            node = child;
            depth++;
        }
    }

    /// <summary>Re-lists the direct files of <paramref name="node"/> without
    /// descending, drops subfolders that are gone and walks subfolders that are new,
    /// then rolls its size and count up again.</summary>
    private static void Relist(StorageNode node, int depth, WalkOptions options,
        List<FileRecord> records, HashSet<string> removeUnder, HashSet<string> removeDirect,
        ScanProgress progress, CancellationToken ct)
    {
        // If the folder has vanished, it stays as an empty node, and adding it to removeUnder
        // drops every old record beneath it.
        if (!Directory.Exists(node.Path))
        {
            removeUnder.Add(Path.TrimEndingDirectorySeparator(node.Path));
            node.Children.Clear();
            node.SmallFilesSize = 0;
            node.SmallFileCount = 0;
            node.Size = 0;
            node.FileCount = 0;
            return;
        }

        // Never entering a subfolder makes the walk list only the files directly in node.
        // TreeDepth is 1 whenever node lies inside the limit, which Patch ensures for every
        // re-list.
        var sub = DirectoryWalker.Walk(node.Path, options with
        {
            ShouldEnter = (string _) => false,
            TreeDepth = depth < options.TreeDepth ? 1 : 0
        }, progress, ct);

        // Marks only node's own files as stale; its subfolders keep their records unless they are
        // removed below.
        removeDirect.Add(Path.TrimEndingDirectorySeparator(node.Path));
        records.AddRange(sub.Records);
        // File children are swapped out wholesale while directory children stay, so unchanged
        // subfolders keep their subtrees.
        node.Children.RemoveAll(c => !c.IsDirectory);
        node.Children.AddRange(sub.Root.Children.Where(c => !c.IsDirectory));
        node.SmallFilesSize = sub.Root.SmallFilesSize;
        node.SmallFileCount = sub.Root.SmallFileCount;
        node.Unreadable = sub.Root.Unreadable;
        // This value only moves forward, because the old value can come from a subfolder that this
        // re-list did not look at.
        if (sub.Root.NewestModifiedUtc > node.NewestModifiedUtc)
            node.NewestModifiedUtc = sub.Root.NewestModifiedUtc;

        // What is walkable here now: the same enumeration the walker did, including
        // the rule that links and unentered directories are not part of the tree.
        var now = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // AttributesToSkip of None keeps hidden and system folders. The link check and
            // ShouldEnter filter use the caller's options rather than the never-enter rule above,
            // so the set matches what a full walk would enter.
            foreach (var d in new DirectoryInfo(node.Path).EnumerateDirectories("*",
                         new EnumerationOptions { IgnoreInaccessible = true, AttributesToSkip = FileAttributes.None }))
                if (!DirectoryWalker.IsLink(d) && options.ShouldEnter(d.FullName)) now.Add(d.FullName);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // now keeps whatever was added before the error.
            node.Unreadable = true;
        }

        // Subfolders that are no longer there go, together with their records.
        foreach (var child in node.Children.Where(c => c.IsDirectory && !now.Contains(c.Path)).ToList())
        {
            // Removed from the cloned tree, and listed so that its old records are dropped.
            node.Children.Remove(child);
            removeUnder.Add(child.Path.TrimEnd(Path.DirectorySeparatorChar));
        }

        var existing = node.Children.Where(c => c.IsDirectory).Select(c => c.Path)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var path in now.Where(p => !existing.Contains(p)))
        {
            // A new child sits one level below node, hence the extra minus one: TreeDepth 3 with
            // node at depth 1 gives a budget of 1.
            var walked = DirectoryWalker.Walk(path,
                options with { TreeDepth = Math.Max(0, options.TreeDepth - depth - 1) }, progress, ct);
            records.AddRange(walked.Records);
            node.Children.Add(walked.Root);
        }

        // A local rollup so that node is consistent right away; Recompute later redoes this for
        // the whole tree.
        node.Size = node.SmallFilesSize + node.Children.Sum(c => c.Size);
        node.FileCount = node.SmallFileCount + node.Children.Sum(c => c.FileCount);
    }

    /// <summary>Takes the entire subtree of <paramref name="fresh"/> on the target
    /// node, so its boundary bookkeeping and everything underneath come across
    /// together.</summary>
    private static void Replace(StorageNode target, StorageNode fresh)
    {
        // Clearing first ensures no child of the old subtree survives.
        target.Children.Clear();
        target.Children.AddRange(fresh.Children);
        target.Size = fresh.Size;
        target.FileCount = fresh.FileCount;
        target.SmallFilesSize = fresh.SmallFilesSize;
        target.SmallFileCount = fresh.SmallFileCount;
        target.Unreadable = fresh.Unreadable;
        target.NewestModifiedUtc = fresh.NewestModifiedUtc;
    }

    /// <summary>Rolls child sizes up into every expanded folder. Boundary folders
    /// keep the rollup they were walked with — their contents are no longer
    /// available to re-roll — which is the same input a scan with the same limits
    /// would produce.</summary>
    private static void Recompute(StorageNode node)
    {
        // Files have no children. Truncated folders keep their stored totals because their
        // contents were never listed.
        if (!node.IsDirectory || node.Truncated) return;
        long size = node.SmallFilesSize;
        var count = node.SmallFileCount;
        foreach (var c in node.Children)
        {
            Recompute(c);
            size += c.Size;
            count += c.FileCount;
            // The newest time only moves forward, so the latest time across all descendants
            // reaches the top.
            if (c.NewestModifiedUtc > node.NewestModifiedUtc) node.NewestModifiedUtc = c.NewestModifiedUtc;
        }
        node.Size = size;
        node.FileCount = count;
        // Children end up ordered by size, largest first.
        if (node.Children.Count > 1)
            node.Children.Sort((a, b) => b.Size.CompareTo(a.Size));
    }
}
