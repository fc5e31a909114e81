/*
 * Records the time and four size readings from a PcState as the reference for the next
 * notification. Rolled decides whether to keep that reference or replace it with a fresh one.
 */
namespace Dalrovan.Core.Agent;

/// <summary>
/// What things looked like at the last notification, so the next one can say
/// what has <i>changed</i> instead of repeating what's been sitting at "low"
/// for a month.
///
/// Only fields that are actually GOOD to alert on belong here — sizes that
/// grow and shrink. Percentages and durations are out on purpose: "CPU is
/// 60%" isn't a fact worth stating.
/// </summary>
public sealed record SignalBaseline(
    DateTime AtUtc,
    long? Free = null, long? SafeJunk = null,
    long? RecycleBinBytes = null, long? InstallerBytes = null)
{
    public static SignalBaseline Of(PcState s) => new(
        s.NowUtc, s.Free, s.SafeJunk, s.RecycleBinBytes, s.InstallerBytes);

    /// <summary>
    /// Starts fresh when the old sample is too old to compare honestly (a
    /// reason from two weeks ago is worse than none); otherwise keeps the old
    /// readings and fills in any field the old sample was missing.
    /// </summary>
    public static SignalBaseline Rolled(
        SignalBaseline? old, PcState s, TimeSpan? maxAge = null)
    {
        // Starts over when there is no baseline, or when it is at least 20 hours old by default.
        // For example, a sample taken at 08:00 and checked at 04:00 the next day is exactly 20
        // hours old, so Of replaces it.
        if (old is null || s.NowUtc - old.AtUtc >= (maxAge ?? TimeSpan.FromHours(20))) return Of(s);
        // AtUtc and any existing readings are kept, so changes are measured from the older sample.
        // Only null fields are filled from the current state.
        return old with
        {
            Free = old.Free ?? s.Free,
            SafeJunk = old.SafeJunk ?? s.SafeJunk,
            RecycleBinBytes = old.RecycleBinBytes ?? s.RecycleBinBytes,
            InstallerBytes = old.InstallerBytes ?? s.InstallerBytes,
        };
    }
}
