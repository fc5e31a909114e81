/*
 * Returns byte, file and newest-date totals for a single path. A file is read directly, while a
 * folder goes through the directory walker on one thread with no tree entries and no file records.
 */
namespace Dalrovan.Core.Scan;

/// <summary>Measures the size of one file or directory.</summary>
public static class DiskUsage
{
    public readonly record struct Totals(long Bytes, int Files, DateTime NewestModifiedUtc, bool HadErrors);

    public static Totals Measure(string path, ScanProgress? progress = null,
        CancellationToken ct = default)
    {
        // Some roots are a single file (a tool's user data file): count that.
        if (File.Exists(path))
        {
            try
            {
                var fi = new FileInfo(path);
                progress?.Add(1, fi.Length, path);
                return new Totals(fi.Length, 1, fi.LastWriteTimeUtc, false);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A file that exists but cannot be read reports zero with the error flag set.
                return new Totals(0, 0, default, true);
            }
        }

        // A path that is neither a file nor a folder yields all-zero totals without the error
        // flag.
        if (!Directory.Exists(path)) return default;

        // A fresh progress object is supplied when the caller passes none, because the walker
        // always reports to one.
        var res = DirectoryWalker.Walk(path,
            new WalkOptions { CollectRecords = false, TreeDepth = 0, Parallelism = 1 },
            progress ?? new ScanProgress(), ct);
        return new Totals(res.Root.Size, res.Root.FileCount, res.Root.NewestModifiedUtc,
            res.Root.Unreadable);
    }
}
