/*
 * Describes the result of comparing two snapshots: each item's size before and after, each drive's
 * free space at both ends, and the time between them.
 */
namespace Dalrovan.Core.Storage;

/// <summary>One folder compared between two positions.</summary>
public sealed record GrowthItem(string Path, long Before, long After, bool IsNew, bool IsGone, bool IsFile, bool Approximate)
{
    public long Change => After - Before;
}

/// <summary>One drive's free space at both ends.</summary>
public sealed record VolumeChange(string Root, long FreeBefore, long FreeAfter, long Total)
{
    public long Change => FreeAfter - FreeBefore;
}

public sealed record GrowthReport(DateTime FromUtc, DateTime ToUtc, long TotalBefore, long TotalAfter,
    IReadOnlyList<GrowthItem> Grew, IReadOnlyList<GrowthItem> Shrank, IReadOnlyList<VolumeChange> Volumes)
{
    /// <summary>Net change of everything that was measured.</summary>
    public long TotalChange => TotalAfter - TotalBefore;

    /// <summary>
    /// Clamped at zero, so a report whose ToUtc comes before FromUtc gives 0 days instead of a
    /// negative span.
    /// </summary>
    public double Days => Math.Max(0, (ToUtc - FromUtc).TotalDays);
}
