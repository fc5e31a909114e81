/*
 * Proposes which copies in each duplicate group to remove under a keep strategy, always leaving
 * one chosen file per group unselected, and checks whether a selection would take every copy of
 * some group.
 */
using Dalrovan.Core.Scan;

namespace Dalrovan.Core.Duplicates;

public enum KeepStrategy { ShortestPath, KeepNewest, KeepOldest }

/// Suggested copies to remove, per the chosen keep strategy.
public static class DuplicateSelection
{
    public static string Title(this KeepStrategy s) => s switch
    {
        KeepStrategy.KeepNewest => "Select all except the newest",
        KeepStrategy.KeepOldest => "Select all except the oldest",
        _ => "Keep the copy with the shortest path"
    };

    public static HashSet<string> Select(IEnumerable<DuplicateGroup> groups, KeepStrategy strategy)
    {
        var selected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var group in groups)
        {
            // Groups with fewer than two files yield no selection.
            if (group.Files.Count < 2) continue;
            // MaxBy and MinBy return the first file among ties, so equal timestamps or path
            // lengths keep the earliest-listed copy.
            FileRecord keep = strategy switch
            {
                KeepStrategy.KeepNewest => group.Files.MaxBy(f => f.ModifiedUtc)!,
                KeepStrategy.KeepOldest => group.Files.MinBy(f => f.ModifiedUtc)!,
                _ => group.Files.MinBy(f => f.Path.Length)!
            };
            // Reference comparison excludes exactly the chosen record, and the set removes
            // repeated paths case-insensitively.
            foreach (var f in group.Files)
                if (!ReferenceEquals(f, keep)) selected.Add(f.Path);
        }
        return selected;
    }

    /// Safety invariant: every selection leaves at least one copy in each group.
    public static bool RemovesAllCopies(IEnumerable<DuplicateGroup> groups,
        IReadOnlySet<string> selection)
        => groups.Any(g => g.Files.All(f => selection.Contains(f.Path)));
}
