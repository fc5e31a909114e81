/*
 * Runs each rule's collector in parallel against one shared context, with each collector filling
 * its own category, which is then sorted, classified and stored at its rule's index. Callers are
 * notified twice per category, at start and at finish, and the result keeps rule order.
 * EmptyCategories gives the same list without scanning.
 */
using Dalrovan.Core.Scan;

namespace Dalrovan.Core.Cleanup;

/// <summary>
/// Scans for reclaimable junk. Every category collects independently (all of them read the same
/// <see cref="CleanupContext"/>, written once up front), so they are scanned in parallel
/// and each one is reported the moment it's done.
/// </summary>
public sealed class CleanupEngine
{
    /// <summary>Display order of the groups.</summary>
    public static readonly JunkGroup[] GroupOrder = [JunkGroup.System, JunkGroup.Application, JunkGroup.Developer];

    /// <summary>
    /// Scans every category; <paramref name="onUpdate"/> fires as each one starts and completes (from a worker thread).
    /// Items come back largest-first, so there's no selection-order logic left -- trimming
    /// and "first N" simply follow list order.
    /// </summary>
    public IReadOnlyList<JunkCategory> Scan(
        CleanupContext ctx,
        ScanProgress progress,
        Action<JunkCategory>? onUpdate,
        CancellationToken ct)
    {
        IReadOnlyList<Rule> rules = Rules.All;
        JunkCategory[] results = new JunkCategory[rules.Count];

        // Cancelling ct makes Parallel.For throw OperationCanceledException, so Scan then returns
        // no partial results.
        Parallel.For(0, rules.Count, new ParallelOptions { MaxDegreeOfParallelism = Workers.IoWidth, CancellationToken = ct },
            i =>
            {
                JunkCategory c = rules[i].Category.Fresh();
                c.Status = CategoryStatus.Scanning;
                onUpdate?.Invoke(c);
                // Only file-access errors are swallowed; the category keeps whatever was collected
                // before the failure and still gets sorted and a status.
                try { rules[i].Collect(ctx, c, progress, ct); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
                c.Items.Sort((a, b) => b.Size.CompareTo(a.Size));       // biggest first
                // A category with no items but a non-null Informational counts as Scanned rather
                // than Empty.
                c.Status = c.Items.Count == 0 && c.Informational == null ? CategoryStatus.Empty : CategoryStatus.Scanned;
                // Each slot is written by one iteration only, so no lock is needed and results
                // follow rule order whatever finishes first.
                results[i] = c;
                onUpdate?.Invoke(c);
            });
        return results;
    }

    /// <summary>Blank categories for the list beside a pending scan (same order as the cards).</summary>
    public static IReadOnlyList<JunkCategory> EmptyCategories() => [.. Rules.All.Select(r => r.Category.Fresh())];
}

/// <summary>
/// A category's metadata and its collector together. The set is authored as these pairs, so the two
/// can't drift apart the way a parallel metadata list would.
/// </summary>
internal sealed record Rule(JunkCategory Category, Collector Collect);
