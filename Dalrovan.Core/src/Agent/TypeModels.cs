/*
 * Holds the run-limit rule and the proposal record. Remaining checks blockers in a fixed order:
 * attention first, then quiet hours, then power. Only after those does it count today's runs
 * against the cap.
 */
namespace Dalrovan.Core.Agent;

/// Caps on what the agent starts, enforced in the core so no caller has to remember to apply them.
/// PluggedInOnly is off by default; MinimumBattery is the guard that holds without it.
public sealed record AgentRunLimits(
    int Daily = 5,
    int MinimumBattery = 20,
    bool PluggedInOnly = false,
    bool PauseDuringQuietHours = true)
{
    /// How many runs the day still allows. A call, a meeting or a full-screen app gives nothing, and so
    /// does a quiet-hours window when pausing is on. Off the charger, a battery below the floor gives nothing,
    /// and an unknown reading is not read as empty.
    public int Remaining(
        IEnumerable<DateTime> runs,
        int? battery,
        bool pluggedIn,
        AttentionContext context,
        AgentConfig config)
    {
        if (context.InCall || context.InMeeting || context.FullScreen) return 0;
        if (PauseDuringQuietHours && context.QuietReason(config) is not null) return 0;
        // Because battery is int?, a null reading makes the lifted comparison false, so only
        // PluggedInOnly can block. The floor is clamped to 0–100, so 150 acts as 100.
        if (!pluggedIn && (PluggedInOnly || battery < Math.Clamp(MinimumBattery, 0, 100))) return 0;

        // The current time and each run time are converted from UTC into the context's zone, so
        // "today" means the local calendar day.
        var today = TimeZoneInfo.ConvertTimeFromUtc(context.NowUtc, context.TimeZone).Date;
        var done = runs.Count(at => TimeZoneInfo.ConvertTimeFromUtc(at, context.TimeZone).Date == today);
        // Daily 5 with 3 runs today leaves 2. A Daily of 20 is capped at 10, and 12 runs today
        // gives 0, never a negative.
        return Math.Max(0, Math.Clamp(Daily, 0, 10) - done);
    }
}

/// A considered plan put to the user: why, what changes, when it lapses, and the evidence that earned it.
public sealed record AgentProposal(
    string Id,
    string Kind,
    string Title,
    string Why,
    ProposalTier Tier,
    IReadOnlyList<string> Steps,
    double Confidence,
    DateTime? ExpiresUtc,
    IReadOnlyList<string> Evidence)
{
    /// <summary>
    /// Returns the enum member's name lowercased with invariant culture.
    /// </summary>
    public static string Wire(ProposalTier t) => t.ToString().ToLowerInvariant();
}
