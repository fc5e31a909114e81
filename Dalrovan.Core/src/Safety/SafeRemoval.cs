/*
 * Records describing a removal's input, each refused item with its reason, and the outcome, with
 * the total freed derived from the removed items.
 */
namespace Dalrovan.Core.Safety;

/// <summary>
///     One item Dalrovan is about to remove — the path the user sees, and the size it had when it was measured.
/// </summary>
public sealed record RemovalRequest(string Path, long Size);

/// <summary>
///     An item Dalrovan could not remove, carrying the reason it was refused.
/// </summary>
public sealed record RemovalFailure(string Path, string Reason);

/// <summary>
///     What a removal actually did: what is gone, and what remains.
/// </summary>
public sealed record RemovalResult(IReadOnlyList<RemovedItem> Removed, IReadOnlyList<RemovalFailure> Failures)
{
    /// <summary>
    /// Totals Size across Removed only, so failures add nothing, and an empty list gives 0.
    /// </summary>
    public long Bytes => Removed.Sum(r => r.Size);
}
