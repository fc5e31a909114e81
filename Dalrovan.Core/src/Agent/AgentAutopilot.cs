/*
 * Decides which quiet repairs may run now. ForKind maps a signal kind to an action, and Blocker
 * checks one action against past runs. Plan walks the decisions through both, counting its own
 * picks as runs.
 */
namespace Dalrovan.Core.Agent;

/// <summary>
/// The autopilot rules, pure: quiet repairs are limited, and only a smart scan can run quietly.
/// The limits are stated plainly and enforced in one place.
/// </summary>
public static class AgentAutopilot
{
    public static readonly TimeSpan MinGap = TimeSpan.FromHours(20);
    public const int DailyLimit = 3;
    public static readonly TimeSpan UndoPause = TimeSpan.FromDays(7);

    /// <summary>
    /// Only the "scan" kind has an action, so Plan skips every other kind even when its area is set
    /// to Autopilot.
    /// </summary>
    public static AutopilotAction? ForKind(string kind) => kind switch
    {
        "scan" => AutopilotAction.SmartScan,
        _ => null,
    };

    /// <summary>
    /// The signals actually shown to the user: everything except areas that are switched off.
    /// </summary>
    public static List<AgentSignal> Visible(IEnumerable<AgentSignal> signals, AgentModes modes) =>
        signals.Where(s => modes.ModeForKind(s.Kind) != AgentMode.Off).ToList();

    /// <summary>Why <paramref name="a"/> can't run quietly right now, or null when it can.</summary>
    public static string? Blocker(AutopilotAction a, IReadOnlyList<AutopilotRun> runs, AttentionContext ctx)
    {
        // Checked first so its reason wins. A scan undone 25 hours ago passes the 20-hour gap but
        // stays blocked until 7 days have passed.
        if (runs.Any(r => r.Action == a && r.Undone && ctx.NowUtc - r.AtUtc < UndoPause))
            return "the user undid it recently";
        if (runs.Any(r => r.Action == a && ctx.NowUtc - r.AtUtc < MinGap))
            return "done recently";
        var day = SignalBuilder.DayKey(ctx.NowUtc, ctx.TimeZone);
        // Counts runs of every action, undone ones included, that fall on today's day key in the
        // context's time zone.
        if (runs.Count(r => SignalBuilder.DayKey(r.AtUtc, ctx.TimeZone) == day) >= DailyLimit)
            return "daily limit reached";
        return null;
    }

    /// <summary>
    /// From the current wishes, the autopilot repairs that may run now — at most one per type,
    /// and the returned list counts as ran so a second decision buys nothing in the same moment.
    /// </summary>
    public static List<(AgentSignal Signal, AutopilotAction Action)> Plan(
        IEnumerable<AgentDecision> decisions, AgentModes modes,
        IReadOnlyList<AutopilotRun> runs, AttentionContext ctx)
    {
        var plan = new List<(AgentSignal, AutopilotAction)>();
        // Each picked action is added to this copy with the current time, so later decisions see
        // it in the gap and daily-limit checks. With two runs today, the first pick makes three
        // and blocks the rest.
        var counted = runs.ToList();
        foreach (var d in decisions)
        {
            if (d.Channels == AgentChannels.None) continue;
            if (modes.ModeForKind(d.Signal.Kind) != AgentMode.Autopilot) continue;
            if (ForKind(d.Signal.Kind) is not { } action) continue;
            if (plan.Any(x => x.Item2 == action) || Blocker(action, counted, ctx) is not null) continue;
            plan.Add((d.Signal, action));
            counted.Add(new AutopilotRun("", ctx.NowUtc, action, d.Signal.Kind, ""));
        }
        return plan;
    }
}
