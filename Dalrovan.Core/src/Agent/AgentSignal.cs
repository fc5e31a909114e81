/*
 * Wraps one Suggestion with a fingerprint and a reason. Id, Kind and Priority pass straight
 * through from the wrapped Suggestion, so callers can sort or match signals without unwrapping
 * them.
 */
namespace Dalrovan.Core.Agent;

/// <summary>
/// One thing Dalrovan might mention: what it found, what it suggests you tap,
/// and a stable <see cref="Fingerprint"/> so Dalrovan raises a concern once —
/// not every afternoon until you make it go away.
/// </summary>
public sealed record AgentSignal(
    Suggestion Suggestion,       // what's offered, and the tappable action
    string Fingerprint,          // stable identity, for "have I told you this?"
    string Why)                  // the plain-English reason, shown too
{
    public string Id => Suggestion.Id;
    public string Kind => Suggestion.Kind;
    public int Priority => Suggestion.Priority;
}
