/*
 * Compares two size snapshots and turns the difference into a short report and a one-line
 * headline. Compare merges both snapshots' entries by path, estimates sizes for folders too deep
 * for a shallow scan to have measured, and links each path to its parent. It then walks that tree
 * once for growth and once for shrinkage, keeping the deepest entries that account for most of the
 * change. Baseline picks which earlier scan to compare against, and Headline summarises a finished
 * report.
 */
using Dalrovan.Core.Models;

namespace Dalrovan.Core.Storage;

/// <summary>Compares two snapshots, reporting the deepest folders that explain most of a change.</summary>
public static class Growth
{
    /// <summary>
    /// Paths are matched case-insensitively, so "C:\Data" and "c:\data" count as one entry.
    /// </summary>
    private static readonly StringComparer Cmp = StringComparer.OrdinalIgnoreCase;

    public static GrowthReport Compare(SizeSnapshot older, SizeSnapshot newer, long minimumChange = 100 * 1024 * 1024, int limit = 12)
    {
        // When a snapshot lists the same path twice, the first entry wins.
        var oldSizes = older.Folders.GroupBy(f => f.Path, Cmp).ToDictionary(g => g.Key, g => g.First(), Cmp);
        var newSizes = newer.Folders.GroupBy(f => f.Path, Cmp).ToDictionary(g => g.Key, g => g.First(), Cmp);

        // Paths absent from a snapshot that only held the shallow top `FullDepth` levels are *unknown*,
        // not empty: nothing in there was ever measured. Comparing those would report "a whole drive of
        // data appeared" when really the scan simply never looked that deep.
        long Missing(SizeSnapshot x, int depth, bool isFile, long other) =>
            !isFile && depth > x.FullDepth ? Math.Min(other, x.DeepMinimum) : 0L;

        // Every path, once.
        var all = new Dictionary<string, GrowthItem>(Cmp);
        foreach (var path in oldSizes.Keys.Union(newSizes.Keys, Cmp))
        {
            oldSizes.TryGetValue(path, out var o);
            newSizes.TryGetValue(path, out var n);
            // Every path comes from the union of both tables, so at least one of o and n is
            // present.
            int depth = (n ?? o)!.Depth;
            bool isFile = (n ?? o)!.IsFile;
            long before = o?.Bytes ?? Missing(older, depth, isFile, n!.Bytes);
            long after = n?.Bytes ?? Missing(newer, depth, isFile, o!.Bytes);
            // A file missing from one side is unknown at any depth, because Missing only estimates
            // sizes for folders.
            bool unknown = o == null && (depth > older.FullDepth || isFile)
                        || n == null && (depth > newer.FullDepth || isFile);
            all[path] = new GrowthItem(path, before, after, o == null && before == 0, n == null && after == 0, isFile, unknown);
        }

        // Child -> parent links, built from the path table rather than by rescanning per item.
        var children = new Dictionary<string, List<GrowthItem>>(Cmp);
        var roots = new List<GrowthItem>();
        foreach (var item in all.Values)
        {
            // Trailing separators are trimmed first so that the parent of "a\b\" is "a". Items
            // whose parent is not in the table become roots.
            string? parent = System.IO.Path.GetDirectoryName(item.Path.TrimEnd('\\', '/'));
            if (parent != null && all.ContainsKey(parent))
            {
                if (!children.TryGetValue(parent, out var list)) children[parent] = list = [];
                list.Add(item);
            }
            else roots.Add(item);
        }

        // If a folder's own growth is explained by a child we're already reporting (Docker's VHDX, a
        // package cache), replace the parent with the child rather than showing both.
        List<GrowthItem> Unroll(GrowthItem item, int sign)
        {
            var kids = children.TryGetValue(item.Path, out var k) ? k : [];
            // sign is 1 for growth and -1 for shrinkage. An item whose change is below the
            // threshold is never reported itself, but its children are still searched.
            if (item.Change * sign < minimumChange) return kids.SelectMany(c => Unroll(c, sign)).ToList();
            var big = kids.Where(c => c.Change * sign >= minimumChange).ToList();
            // The children replace the parent only if they explain at least 60% of its change. For
            // example, a parent at +1000 MB with qualifying children at +500 MB and +200 MB gives
            // 700 ≥ 600, so the search moves to the children; with only the +500 MB child it stays
            // on the parent.
            if (big.Count == 0 || big.Sum(c => c.Change * sign) < item.Change * sign * 0.6) return [item];
            return big.SelectMany(c => Unroll(c, sign)).ToList();
        }

        var grew = roots.SelectMany(r => Unroll(r, 1)).OrderByDescending(i => i.Change).Take(limit).ToList();
        var shrank = roots.SelectMany(r => Unroll(r, -1)).OrderBy(i => i.Change).Take(limit).ToList();

        // Only volumes present in both snapshots are reported, matched by root.
        var volumes = newer.Volumes.Select(v =>
        {
            var before = older.Volumes.FirstOrDefault(o => Cmp.Equals(o.Root, v.Root));
            return before == null ? null : new VolumeChange(v.Root, before.Free, v.Free, v.Total);
        }).OfType<VolumeChange>().ToList();

        // Total change only over roots both scans walked — a newly added drive isn't "growth".
        var common = newer.Roots.Intersect(older.Roots, Cmp).ToList();
        // A common root with no entry in a table counts as 0.
        long Sum(Dictionary<string, FolderSize> d) => common.Sum(r => d.TryGetValue(r, out var s) ? s.Bytes : 0);

        return new GrowthReport(older.TakenUtc, newer.TakenUtc, Sum(oldSizes), Sum(newSizes), grew, shrank, volumes);
    }

    /// <summary>
    /// The latest scan no later than a week, month or year ago, falling back to the oldest earlier scan.
    /// <c>null</c> when there is no scan before <paramref name="latest"/>.
    /// </summary>
    public static DateTime? Baseline(IReadOnlyList<DateTime> taken, DateTime latest, TimeSpan period)
    {
        var before = taken.Where(t => t < latest).OrderBy(t => t).ToList();
        if (before.Count == 0) return null;
        // For a latest scan at midnight on day 15 and a 7-day period, the cutoff is day 8 at
        // 12:00. A day-8 scan qualifies but a day-9 scan does not.
        var cutoff = latest - period + TimeSpan.FromHours(12);    // half a day's slack on a nominal week/month/year
        var chosen = before.LastOrDefault(t => t <= cutoff);
        // If no scan is that old, the oldest earlier scan is used instead.
        return chosen == default ? before[0] : chosen;
    }

    public static string Headline(GrowthReport r, string period)
    {
        // A net change under 50 MiB in either direction is reported as no change.
        if (Math.Abs(r.TotalChange) < 50L * 1024 * 1024) return $"Your files stayed about the same size {period}.";
        string direction = r.TotalChange > 0 ? "grew" : "shrank";
        string main = $"Your files {direction} {Formatting.Bytes(Math.Abs(r.TotalChange))} {period}";
        var top = r.TotalChange > 0 ? r.Grew.FirstOrDefault() : r.Shrank.FirstOrDefault();
        // Only the last path segment of the largest item is named.
        return top == null ? main + "." : $"{main}, most of it in {System.IO.Path.GetFileName(top.Path.TrimEnd('\\', '/'))}.";
    }
}
