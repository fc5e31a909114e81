/*
 * Filters and ranks a scan's file records for the Large Files view, and totals local bytes per
 * category. Find applies each LargeFileQuery filter in turn, then sorts by size and cuts the list
 * to the limit; Breakdown adds up every record that is not cloud-only.
 */
using Dalrovan.Core.Models;

namespace Dalrovan.Core.Scan;

/// <summary>The filters behind the Large Files view.</summary>
public sealed record LargeFileQuery
{
    /// <summary>Files below this size are left out: the default asks for distinctly large files only.</summary>
    public long MinimumSize { get; init; } = 500L << 20;

    /// <summary>Zero keeps every age.</summary>
    public int OlderThanDays { get; init; }

    /// <summary>An empty set means every type.</summary>
    public IReadOnlySet<FileCategory> Categories { get; init; } = new HashSet<FileCategory>();

    /// <summary>Limit the search to files under this folder; null searches the whole scanned tree.</summary>
    public string? Under { get; init; }

    public bool IncludeAppData { get; init; }

    public int Limit { get; init; } = 2000;
}

/// <summary>Searches a finished scan's records; nothing here touches the disk.</summary>
public static class LargeFiles
{
    /// <summary>Biggest first, at most Limit rows.</summary>
    public static List<FileRecord> Find(IEnumerable<FileRecord> records, LargeFileQuery q,
        DateTime nowUtc)
    {
        // Trailing separators are trimmed and one is put back, so "D:\Media" and "D:\Media\" give
        // the same prefix and "D:\Media2" is not matched.
        string? prefix = q.Under == null ? null
            : q.Under.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // Cloud-only files are dropped whatever the query says. Files of equal size keep the order
        // the records came in.
        return records.Where(r => r.Size >= q.MinimumSize && !r.IsCloudOnly)
            .Where(r => q.IncludeAppData || !r.InsideAppData)
            // At least N days old.
            .Where(r => q.OlderThanDays <= 0 || !(Formatting.DaysAgo(r.ModifiedUtc, nowUtc) < q.OlderThanDays))
            .Where(r => q.Categories.Count == 0 || q.Categories.Contains(r.Category))
            .Where(r => prefix == null || r.Path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(r => r.Size).Take(q.Limit).ToList();
    }

    /// <summary>Local bytes per category, every type present whether empty or not.</summary>
    public static Dictionary<FileCategory, long> Breakdown(IEnumerable<FileRecord> records)
    {
        // Every category starts at zero, so indexing below never misses a key and empty types
        // still appear.
        var bytes = Enum.GetValues<FileCategory>().ToDictionary(c => c, _ => 0L);
        foreach (var r in records)
            if (!r.IsCloudOnly)
                bytes[r.Category] += r.Size;
        return bytes;
    }
}
