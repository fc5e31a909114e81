/*
 * Turns each tick's detected signals into per-signal decisions and keeps a small, immutable memory
 * record between ticks. Decide prunes old memory, orders and de-duplicates the signals, then
 * checks each kind's mute and cooldown state before choosing channel bits and possibly spending
 * the daily notification budget. RecordDismissal, RecordAcceptance and Unmute return a new state
 * with a rewritten per-kind record, and that record is what Decide reads on the next tick. Every
 * method copies the dictionaries it changes instead of editing them, so callers must keep the
 * returned state. AgentCategories maps kind strings to settings groups, sending an "autopilot-"
 * kind to the category of the kind after that prefix.
 */
namespace Dalrovan.Core.Agent;

/// <summary>The assistant's memory between ticks - restart-safe and tiny.</summary>
public sealed record AgentPolicyState
{
    /// <summary>Fingerprints already notified about -> when (so a condition notifies once).</summary>
    public Dictionary<string, DateTime> Notified { get; init; } = new();
    /// <summary>Notification timestamps - the daily budget counts these.</summary>
    public List<DateTime> Interruptions { get; init; } = new();
    /// <summary>
    /// Per-kind dismissal, acceptance and mute history, keyed by AgentSignal.Kind rather than by
    /// fingerprint. Decide reads it and the Record and Unmute methods replace it. Pruned never
    /// trims it.
    /// </summary>
    public Dictionary<string, KindRecord> Kinds { get; init; } = new();
    /// <summary>The learned normal, refreshed weekly by the engine.</summary>
    public SignalBaseline? Baseline { get; init; }
    /// <summary>Context handed back by the last Plans-tab thought - for follow-up asks.</summary>
    public List<string> LastThought { get; init; } = new();
    public DateTime? LastThoughtAt { get; init; }
    /// <summary>Append-only run history (capped on prune).</summary>
    public List<AutopilotRun> Runs { get; init; } = new();

    /// <summary>Drops memory that aged out, keeping the file small.</summary>
    public AgentPolicyState Pruned(DateTime now) => this with
    {
        Notified = Notified.Where(kv => now - kv.Value < TimeSpan.FromDays(7)).ToDictionary(kv => kv.Key, kv => kv.Value),
        Interruptions = Interruptions.Where(t => now - t < TimeSpan.FromDays(2)).ToList(),
        Runs = Runs.Where(r => now - r.AtUtc < TimeSpan.FromDays(14)).ToList(),
    };
}

/// <summary>What the policy did with one signal - also the "thinking log" rows.</summary>
public sealed record AgentDecision(AgentSignal Signal, int Channels, string? Note)
{
    public string Id => Signal.Id;
    /// <summary>
    /// True when any bit of c is set. Decide sets 1 for every signal that is neither muted nor
    /// cooling, 4 when its priority is 1 or lower, and 2 only when a notification was actually
    /// allowed.
    /// </summary>
    public bool Has(int c) => (Channels & c) != 0;
}

/// <summary>The assistant's judgement: which signals become plans or a notification, and which
/// simply go quiet. Pure - given a list and the wall clock it says exactly what to do and why.</summary>
public static class AgentPolicy
{
    /// <summary>The configured cooldown, doubled with each further dismissal (up to the tenth) - a dismissal gets rarer and rarer.</summary>
    public static TimeSpan Cooldown(int n, AgentConfig c)
        => n <= 0 ? TimeSpan.Zero
            : c.Cooldown * Math.Pow(2, Math.Min(n, 10) - 1);

    /// <summary>
    /// Null when the kind was never dismissed or has no dismissal time, and then it never cools.
    /// With a configured cooldown of one day and three dismissals, this returns the last dismissal
    /// plus four days.
    /// </summary>
    public static DateTime? CooldownUntil(KindRecord r, AgentConfig c)
        => r.Dismissals <= 0 || r.LastDismissed is not { } d ? null
            : d + Cooldown(r.Dismissals, c);

    /// <summary>How many notifications already went out today - the daily budget counts these.</summary>
    public static int InterruptionsToday(AgentPolicyState st, AttentionContext ctx)
        => st.Interruptions.Count(t =>
            SignalBuilder.DayKey(t, ctx.TimeZone) == SignalBuilder.DayKey(ctx.NowUtc, ctx.TimeZone));

    /// <summary>Turns this tick's signals into plan/notify decisions, returning the new memory.</summary>
    public static (List<AgentDecision> Decisions, AgentPolicyState State) Decide(
        IEnumerable<AgentSignal> signals, AttentionContext ctx, AgentPolicyState state, AgentConfig c)
    {
        // Pruning first means the notified set forgets fingerprints after 7 days, so a condition
        // that persists can notify again. Interruptions older than 2 days are dropped, which still
        // covers every time that falls in today's local day.
        var st = state.Pruned(ctx.NowUtc);
        // Computed once, so every signal in this tick sees the same quiet reason.
        var quiet = ctx.QuietReason(c);
        var seen = new HashSet<string>();
        // The index tie-break keeps equal priorities in input order. Because de-duplication runs
        // after sorting, the highest-priority copy of a fingerprint survives and later copies are
        // dropped.
        var ordered = signals
            .Select((s, i) => (s, i))
            .OrderByDescending(x => x.s.Priority)
            .ThenBy(x => x.i)
            .Select(x => x.s)
            .Where(s => seen.Add(s.Fingerprint))   // same issue reported by two producers -> one signal
            .ToList();
        var decisions = new List<AgentDecision>();
        foreach (var sig in ordered)
        {
            // An unseen kind behaves as a fresh record, but the record is not added to the state
            // here.
            var rec = st.Kinds.GetValueOrDefault(sig.Kind) ?? new KindRecord();
            if (rec.Muted) { decisions.Add(new(sig, AgentChannels.None, "muted")); continue; }
            // Cooling applies unless the signal has priority 3 or more and a fingerprint that
            // differs from the dismissed one. The same critical condition, or any lower-priority
            // signal, stays quiet until the time passes.
            var until = CooldownUntil(rec, c);
            // A new critical of a recently dismissed kind may return right away - else cool it.
            if (until is { } u && u > ctx.NowUtc
                && !(sig.Priority >= 3 && rec.DismissedFingerprint is not null && rec.DismissedFingerprint != sig.Fingerprint))
            { decisions.Add(new(sig, AgentChannels.None, "cooling down")); continue; }

            // Bit 1 is set for every signal that reaches this point.
            var want = 1;
            if (sig.Priority <= 1) want |= 4;
            string? why = null;
            // Only priority 3 or higher can notify. For every other signal, and whenever
            // notifications are off, the note stays null.
            if (sig.Priority >= 3 && c.NotificationsEnabled)
            {
                // The checks run in order, so a fingerprint that already notified reports that
                // even during quiet time or once the budget is spent.
                if (st.Notified.ContainsKey(sig.Fingerprint)) why = "already notified";
                else if (quiet is not null) why = "not notified: " + quiet;
                else if (InterruptionsToday(st, ctx) >= c.DailyBudget)
                    why = $"not notified: daily limit of {c.DailyBudget} reached";
                else
                {
                    want |= AgentChannels.Notify;
                    // The state is updated inside the loop, so later signals in the same tick
                    // count this interruption toward the budget. Because signals are sorted by
                    // priority, higher-priority ones claim the budget first.
                    st = st with { Notified = new Dictionary<string, DateTime>(st.Notified) { [sig.Fingerprint] = ctx.NowUtc }, Interruptions = [.. st.Interruptions, ctx.NowUtc] };
                }
            }
            decisions.Add(new(sig, want, why));
        }
        // The returned state holds the pruning and any new notifications, and the input state is
        // left unchanged.
        return (decisions, st);
    }

    /// <summary>Dismissed: double its cooldown and, after enough of them, mute the kind entirely.</summary>
    public static (AgentPolicyState State, bool NowMuted) RecordDismissal(AgentSignal sig, AgentPolicyState st, AgentConfig c, DateTime now)
    {
        var kinds = st.Kinds;
        var rec = kinds.GetValueOrDefault(sig.Kind) ?? new KindRecord();
        // Counting the dismissal before the mute check means that with MuteAfter of 3, the third
        // dismissal mutes the kind.
        rec = rec with { Dismissals = rec.Dismissals + 1, LastDismissed = now, DismissedFingerprint = sig.Fingerprint };
        // Mute is sticky here, and only Unmute clears it.
        rec = rec with { Muted = rec.Muted || rec.Dismissals >= c.MuteAfter };
        kinds = new Dictionary<string, KindRecord>(kinds) { [sig.Kind] = rec };
        return (st with { Kinds = kinds }, rec.Muted);
    }

    /// <summary>Applied: shorter cooldowns from now on, and the dismissal count starts over.</summary>
    public static AgentPolicyState RecordAcceptance(AgentSignal sig, AgentPolicyState st, DateTime now)
    {
        var kinds = st.Kinds;
        var rec = kinds.GetValueOrDefault(sig.Kind) ?? new KindRecord();
        // Clearing the dismissal fields makes CooldownUntil return null, so the kind can surface
        // again at once. Muted is left as it was.
        kinds = new Dictionary<string, KindRecord>(kinds)
        {
            [sig.Kind] = rec with { Accepted = rec.Accepted + 1, LastAccepted = now, Dismissals = 0, LastDismissed = null, DismissedFingerprint = null }
        };
        return st with { Kinds = kinds };
    }

    public static AgentPolicyState Unmute(string kind, AgentPolicyState st)
    {
        // An unknown kind has nothing to unmute, so the same state object comes back.
        if (!st.Kinds.TryGetValue(kind, out var rec)) return st;
        // Dismissal history is reset along with the mute, so the kind does not start out cooling
        // down.
        var kinds = new Dictionary<string, KindRecord>(st.Kinds) { [kind] = rec with { Muted = false, Dismissals = 0, LastDismissed = null, DismissedFingerprint = null } };
        return st with { Kinds = kinds };
    }
}

/// <summary>The Settings page's table of contents: which checks produce which kinds, and who judges them.</summary>
public static class AgentCategories
{
    /// <summary>
    /// The default arm covers Plans and any other unlisted category.
    /// </summary>
    public static string Title(AgentCategory c) => c switch
    {
        AgentCategory.Space => "Disk space",
        AgentCategory.Maintenance => "Scans",
        AgentCategory.Performance => "Speed, heat and left-running tools",
        AgentCategory.Workflows => "Scheduled workflows",
        AgentCategory.Safety => "Drive and battery warnings",
        AgentCategory.Fixes => "Fixes (Dalrovan as technician)",
        _ => "Plans from the local model",
    };

    /// <summary>What Autopilot does for a category at Decides level - shown in the group header.</summary>
    public static string? AutopilotSummary(AgentCategory c) => c switch
    {
        AgentCategory.Maintenance => "Runs a Smart Scan when one is due. Scanning never removes anything.",
        AgentCategory.Fixes => "Runs harmless fixes that need no administrator approval (such as flushing "
            + "DNS when the internet stops working), then checks they worked. Everything else asks first.",
        _ => null,
    };

    /// <summary>Safety has no off switch - a failing drive is always worth knowing about.</summary>
    public static bool CanTurnOff(AgentCategory c) => c != AgentCategory.Safety;

    /// <summary>Which category a signal kind belongs to (unknown producers land in Maintenance).</summary>
    public static AgentCategory Of(string kind) => kind switch
    {
        "disk-low" or "junk" or "dups" or "bin" or "installers" => AgentCategory.Space,
        "scan" => AgentCategory.Maintenance,
        "hot" or "running" => AgentCategory.Performance,
        "battery-low" or "battery-health" or "drive" => AgentCategory.Safety,
        "routine" => AgentCategory.Workflows,
        "thread" => AgentCategory.Plans,
        _ when kind.StartsWith("workflow-", StringComparison.Ordinal) => AgentCategory.Workflows,
        _ when kind.StartsWith("agent-", StringComparison.Ordinal) => AgentCategory.Plans,
        _ when kind.StartsWith("autopilot-", StringComparison.Ordinal) => Of(kind["autopilot-".Length..]),
        _ when kind.StartsWith("fix-", StringComparison.Ordinal)
            || kind.StartsWith("fixed-", StringComparison.Ordinal) => AgentCategory.Fixes,
        _ => AgentCategory.Maintenance,
    };
}
