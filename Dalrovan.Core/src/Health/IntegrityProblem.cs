namespace Dalrovan.Core.Health;

/// <summary>One thing a backup (or a copy) of this file can't be trusted not to have lost.</summary>
/// <param name="Kind">
/// What the file is, at the level a person reads it: "Word document", "photo". These
/// are coarse on purpose rather than the type the fault came from, because the
/// question someone has is what they mean by it, not what produced it.
/// </param>
/// <param name="Problem">What's wrong, in their terms.</param>
/// <param name="Advice">
/// What to do about it. Always something someone can do today, never an aspiration.
/// </param>
public sealed record IntegrityProblem(
    string Path,
    string Kind,
    string Problem,
    string Advice,
    IntegritySeverity Severity,
    long Size,
    DateTime ModifiedUtc);
