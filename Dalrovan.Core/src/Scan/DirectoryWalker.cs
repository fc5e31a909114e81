/*
 * Sizes a directory tree by turning each folder into a job on a shared stack that one or more
 * worker threads drain. Each job lists its folder once, totals only the files directly inside it
 * and queues its subfolders as new jobs. After every thread finishes, the jobs are replayed
 * deepest first, adding each folder's totals into its parent. Links are skipped, cloud-only files
 * count as zero bytes, and file records are gathered in a concurrent bag when requested.
 */
using System.Collections.Concurrent;
using System.IO.Enumeration;
using System.Runtime.ExceptionServices;

namespace Dalrovan.Core.Scan;

/// <summary>Recursive sizing of one live directory (a drive or a scan root).</summary>
public static class DirectoryWalker
{
    /// <summary>
    /// Recursion is off because the walker queues subfolders itself. Skipping no attributes means
    /// hidden and system files are counted too, which the default options would leave out.
    /// </summary>
    private static readonly EnumerationOptions Enum = new()
    {
        IgnoreInaccessible = true,
        AttributesToSkip = FileAttributes.None,
        RecurseSubdirectories = false,
        ReturnSpecialDirectories = false,
        BufferSize = 64 * 1024
    };

    public static WalkResult Walk(string root, WalkOptions options, ScanProgress progress, CancellationToken ct)
    {
        var startedUtc = DateTime.UtcNow;
        var records = options.CollectRecords ? new ConcurrentBag<FileRecord>() : null;

        // The trailing separator is trimmed so a root like C:\Data\ is named Data; a drive root
        // leaves an empty name, so the full path is used instead.
        var rootNode = new StorageNode
        {
            Name = Path.GetFileName(root.TrimEnd(Path.DirectorySeparatorChar)) is { Length: > 0 } n
                ? n : root,
            Path = root,
            IsDirectory = true
        };

        var stack = new Stack<Job>();
        stack.Push(new Job(rootNode, null, 0));

        var gate = new object();
        // Counts jobs being processed right now, since a running job may still push subfolders
        // onto an empty stack.
        int active = 0;
        Exception? failure = null;
        var all = new ConcurrentBag<Job>();

        void Worker()
        {
            while (true)
            {
                Job job;
                lock (gate)
                {
                    // Example: with two threads, one may find the stack empty while the other is
                    // listing the root, so it sleeps here until that job pushes its subfolders or
                    // finishes.
                    while (stack.Count == 0 && active > 0)
                        Monitor.Wait(gate);
                    // The stack is empty and nothing is active, so the walk is done; the pulse
                    // wakes any other waiting thread so it exits too.
                    if (stack.Count == 0) { Monitor.PulseAll(gate); break; }
                    job = stack.Pop();
                    active++;
                }

                var found = new List<Job>();
                try
                {
                    // After cancellation or a first failure, the remaining jobs are popped without
                    // being listed, so every thread still reaches the exit condition.
                    if (!ct.IsCancellationRequested && failure is null)
                        Process(job, options, records, progress, found);
                }
                catch (Exception ex)
                {
                    failure ??= ex;
                }
                // Every popped job is recorded, processed or not, for the fold after the threads
                // finish.
                all.Add(job);

                lock (gate)
                {
                    // Pushed in reverse so the first subfolder found is the next one popped.
                    for (int i = found.Count - 1; i >= 0; i--) stack.Push(found[i]);
                    active--;
                    Monitor.PulseAll(gate);
                }
            }
        }

        // Parallelism below one still runs one worker, and a single worker runs on the calling
        // thread.
        int threads = Math.Max(1, options.Parallelism);
        if (threads == 1)
        {
            Worker();
        }
        else
        {
            var workers = Enumerable.Range(0, threads).Select(_ => new Thread(Worker)
            { IsBackground = true, Name = "Dalrovan walk" }).ToList();
            foreach (var w in workers) w.Start();
            foreach (var w in workers) w.Join();
        }

        // The first failure is rethrown with its original stack trace, and cancellation is thrown
        // before the fold, so a partial tree is never totalled.
        if (failure is not null) ExceptionDispatchInfo.Capture(failure).Throw();
        ct.ThrowIfCancellationRequested();

        // Sizes fold bottom-up.
        foreach (var job in all.OrderByDescending(j => j.Depth))
        {
            // Deepest jobs come first, so when a folder is reached all its subfolders have already
            // rolled into it and its children's sizes are final for the largest-first sort.
            // Example: a depth 2 folder of 5 bytes is added to its depth 1 parent before that
            // parent is added to the root.
            if (job.Node.Children.Count > 1)
                job.Node.Children.Sort((x, y) => y.Size.CompareTo(x.Size));
            // Only the root has no parent, and it ends up holding the grand total.
            if (job.Parent is { } parent)
                Roll(parent, job.Node);
        }

        return new WalkResult(rootNode, records?.ToList() ?? [], DateTime.UtcNow - startedUtc);
    }

    private static void Process(Job job, WalkOptions options, ConcurrentBag<FileRecord>? records,
        ScanProgress progress, List<Job> found)
    {
        var node = job.Node;
        // Only folders above TreeDepth keep child nodes; deeper folders are still walked and
        // rolled up but list no entries. Example: with TreeDepth 1 the root lists its subfolders
        // and large files, while those subfolders keep none.
        bool tree = job.Depth < options.TreeDepth;
        long filesHere = 0, bytesHere = 0;

        foreach (var e in SafeList(node.Path, node))
        {
            var full = Path.Combine(node.Path, e.Name);
            if (e.IsDirectory)
            {
                // Reparse points that are links (symlinks, junctions) can loop or double count.
                if (e.Attributes.HasFlag(FileAttributes.ReparsePoint) &&
                    IsLink(new DirectoryInfo(full))) continue;

                if (!options.ShouldEnter(full)) continue;

                // The folder's own write time seeds its newest date, so an empty folder still
                // carries a date.
                var child = new StorageNode
                {
                    Name = e.Name,
                    Path = full,
                    IsDirectory = true,
                    NewestModifiedUtc = e.ModifiedUtc
                };
                if (tree) node.Children.Add(child);
                // The subfolder is queued whether or not it is kept in the tree, so its totals
                // always reach this folder.
                found.Add(new Job(child, node, job.Depth + 1));
            }
            else
            {
                // A file link adds zero bytes but still adds one to the file count.
                bool isLink = e.Attributes.HasFlag(FileAttributes.ReparsePoint) &&
                              IsLink(new FileInfo(full));

                // The separator is appended so a sibling folder whose name merely starts with the
                // same text does not match; the comparison ignores case.
                var rec = new FileRecord(full, e.Length, e.ModifiedUtc, e.Attributes)
                {
                    InsideAppData = options.AppDataRoot is { } ad &&
                                    full.StartsWith(ad + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                };

                // A placeholder's Length is the real file size. Counting it would invent hundreds
                // of gigabytes of local data, so it carries its true size as metadata and counts
                // zero toward the disk total. Read-only reads never hydrate a file.
                long counted = (rec.IsCloudOnly || isLink) ? 0 : e.Length;

                node.Size += counted;
                node.FileCount++;
                if (e.ModifiedUtc > node.NewestModifiedUtc) node.NewestModifiedUtc = e.ModifiedUtc;
                filesHere++; bytesHere += counted;

                // Links stay out of the records too: they are the same physical data as their
                // target, so keeping one would list it twice.
                if (records is not null && !isLink) records.Add(rec);

                // Example: with KeepFilesOver at 100 MB, a 200 MB file becomes its own child node,
                // while a 1 MB file only adds to this folder's small-file totals. Folders below
                // TreeDepth put every file there.
                if (tree && counted >= options.KeepFilesOver)
                    node.Children.Add(new StorageNode
                    {
                        Name = e.Name, Path = full, Size = counted, FileCount = 1,
                        NewestModifiedUtc = e.ModifiedUtc
                    });
                else
                {
                    node.SmallFilesSize += counted;
                    node.SmallFileCount++;
                }
            }
        }

        // Progress gets one update per folder, covering only the files directly inside it.
        progress.Add(filesHere, bytesHere, node.Path);
    }

    /// <summary>
    /// An unreadable subfolder marks every ancestor unreadable as the totals climb.
    /// </summary>
    private static void Roll(StorageNode parent, StorageNode child)
    {
        parent.Size += child.Size;
        parent.FileCount += child.FileCount;
        parent.Unreadable |= child.Unreadable;
        if (child.NewestModifiedUtc > parent.NewestModifiedUtc)
            parent.NewestModifiedUtc = child.NewestModifiedUtc;
    }

    private static List<Entry> SafeList(string path, StorageNode node)
    {
        try
        {
            // Each entry is copied into an Entry inside the callback because the underlying entry
            // cannot outlive it, and the whole listing is read before any processing. Folders
            // report a length of zero.
            return new FileSystemEnumerable<Entry>(path,
                (ref FileSystemEntry e) => new Entry(
                    e.FileName.ToString(),
                    e.IsDirectory,
                    e.IsDirectory ? 0 : e.Length,
                    e.LastWriteTimeUtc.UtcDateTime,
                    e.Attributes), Enum).ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            // A folder that cannot be listed at all is flagged and treated as empty, so the walk
            // carries on.
            node.Unreadable = true;
            return [];
        }
    }

    /// <summary>
    /// A reparse point counts as a link only when it has a link target. If the check itself fails,
    /// it is treated as a link so the caller skips it.
    /// </summary>
    public static bool IsLink(FileSystemInfo info)
    {
        try
        {
            return info.Attributes.HasFlag(FileAttributes.ReparsePoint) && info.LinkTarget is not null;
        }
        catch (IOException) { return true; }
        catch (UnauthorizedAccessException) { return true; }
    }

    /// <summary>
    /// Depth is 0 at the root, the only job whose Parent is null.
    /// </summary>
    private sealed record Job(StorageNode Node, StorageNode? Parent, int Depth);

    private readonly record struct Entry(
        string Name, bool IsDirectory, long Length, DateTime ModifiedUtc, FileAttributes Attributes);
}
