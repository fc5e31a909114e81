/*
 * Holds the user's tunable limits, each with a default that works on its own. It decides from an
 * AttentionContext whether now is too busy to interrupt and returns the first rule that matched.
 * KindRecord keeps per-kind dismissal, mute and acceptance history.
 */
namespace Dalrovan.Core.Agent;

/// The knobs the user can turn.
///
/// Every value has a default that leaves the agent useful, so the settings
/// screen is a bonus and not a prerequisite.
public sealed record AgentConfig(
    int DailyBudget = 3,
    TimeSpan? CooldownBase = null,
    int MuteAfter = 3,
    int QuietStartHour = 22,
    int QuietEndHour = 8,
    bool NotificationsEnabled = true)
{
    /// <summary>
    /// A null base means a cooldown of one day.
    /// </summary>
    public TimeSpan Cooldown => CooldownBase ?? TimeSpan.FromDays(1);
}

/// What is going on around the user's attention right now.
///
/// Kept separate from <see cref="PcState"/> because none of it is about the
/// machine: in a meeting, with the microphone live, with an app full screen.
public sealed record AttentionContext(
    DateTime NowUtc,
    TimeZoneInfo? Zone = null,
    bool InCall = false,
    bool InMeeting = false,
    bool FullScreen = false)
{
    /// Falls back to the machine's zone rather than UTC.
    public TimeZoneInfo TimeZone => Zone ?? TimeZoneInfo.Local;

    /// Why this context is too busy to interrupt, or null when it is not.
    ///
    /// A reason rather than a bool so the caller can say which rule held.
    /// Quiet hours is judged on the user's clock, which is the whole point of
    /// carrying one.
    public string? QuietReason(AgentConfig c)
    {
        // Checks run in order, so a meeting reported together with a live microphone is named as
        // the meeting.
        if (InMeeting) return "you're in a meeting";
        if (InCall) return "the microphone is in use";
        if (FullScreen) return "an app is full screen";

        // Equal start and end hours switch quiet hours off entirely.
        if (c.QuietStartHour != c.QuietEndHour)
        {
            var h = SignalBuilder.Local(NowUtc, TimeZone).Hour;
            // When start is below end, the window lies within one day; otherwise it wraps
            // midnight, e.g. 22 to 8 covers 23:00 and 07:59 but not 08:00, because the end hour is
            // exclusive.
            var quiet = c.QuietStartHour < c.QuietEndHour
                ? h >= c.QuietStartHour && h < c.QuietEndHour
                : h >= c.QuietStartHour || h < c.QuietEndHour;
            if (quiet) return "it's within quiet hours";
        }
        return null;
    }

}

/// Everything the user has already told us about one signal kind.
public sealed record KindRecord(
    int Dismissals = 0,
    DateTime? LastDismissed = null,
    string? DismissedFingerprint = null,
    bool Muted = false,
    // Following the suggestion is as much feedback as switching the kind off.
    int Accepted = 0,
    DateTime? LastAccepted = null);
