/*
 * Builds the Storage page's summary from a finished scan in one pass, keeping only local,
 * non-empty files under the scan root. Each kept file adds to its category's totals and is offered
 * to a hundred-slot heap; afterwards the heap is sorted biggest first and each category gets its
 * share of all kept bytes.
 */
using Dalrovan.Core.Models;

namespace Dalrovan.Core.Scan;

/// <summary>A category roll-up for the main Storage page: local files only, never cloud-only
/// files (there are no bytes there to show) and never empty files.</summary>
public sealed record StorageTypeTotal(FileCategory Category, long Bytes, int Files, double Fraction)
{
    public string Title => FileCategories.Title(Category);
    public string SizeText => Formatting.Bytes(Bytes);
}

/// <summary>Totals for the Storage page, built from a finished scan.</summary>
public sealed record StorageSummary(
    IReadOnlyList<FileRecord> LargestFiles,
    IReadOnlyList<StorageTypeTotal> FileTypes)
{
    public bool HasFiles => LargestFiles.Count > 0;

    public static StorageSummary From(WalkResult scan)
    {
        // The separator stops a sibling such as "C:\Data2" from matching the root "C:\Data".
        var prefix = Path.EndsInDirectorySeparator(scan.Root.Path)
            ? scan.Root.Path
            : scan.Root.Path + Path.DirectorySeparatorChar;
        var totals = new Dictionary<FileCategory, (long Bytes, int Files)>();
        // A bounded min-heap: the head is always the smallest file kept, so once a hundred are held
        // each new file pushes out whichever of them is smallest.
        var top = new PriorityQueue<FileRecord, (long Size, string Path)>(
            Comparer<(long Size, string Path)>.Create((a, b) =>
                a.Size == b.Size ? StringComparer.OrdinalIgnoreCase.Compare(b.Path, a.Path) : a.Size.CompareTo(b.Size)));
        foreach (var file in scan.Records)
        {
            if (file.IsCloudOnly || file.Size <= 0 || !file.Path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                continue;
            // The category comes from Classify on the path, not from the record's own Category.
            var category = FileCategories.Classify(file.Path);
            var current = totals.GetValueOrDefault(category);
            totals[category] = (current.Bytes + file.Size, current.Files + 1);

            // On equal sizes the comparer ranks the alphabetically later path as smaller, so it is
            // evicted first, which matches the final order by path.
            var candidate = (file.Size, file.Path);
            // Once the heap is full, a file that does not outrank the head comes straight back out
            // of EnqueueDequeue.
            if (top.Count < 100)
                top.Enqueue(file, candidate);
            else
                top.EnqueueDequeue(file, candidate);
        }

        // Max keeps the divisor at least 1. A 3 GB video total against 12 GB kept gives a Fraction
        // of 0.25. Only categories with a kept file appear.
        var totalBytes = Math.Max(1, totals.Values.Sum(total => total.Bytes));
        return new(
            top.UnorderedItems.Select(item => item.Element)
                .OrderByDescending(file => file.Size)
                .ThenBy(file => file.Path, StringComparer.OrdinalIgnoreCase)
                .ToArray(),
            totals.Select(pair => new StorageTypeTotal(
                    pair.Key, pair.Value.Bytes, pair.Value.Files,
                    (double)pair.Value.Bytes / totalBytes))
                .OrderByDescending(type => type.Bytes)
                .ThenBy(type => type.Title)
                .ToArray());

    }
}
