/*
 * Runs the assistant's decision pass and its bookkeeping against an AgentStore. Signals builds the
 * pass's inputs: rule readings plus caller-supplied fixes, at most one routine offer, the newest
 * open thread, and saved model ideas that are still backed by evidence. DecideAsync feeds these
 * through AgentAutopilot and AgentPolicy and, unless the user is viewing the app or it is a dry
 * run, persists the rolled baseline and logs notify and hold choices. ThinkAsync asks the model
 * for proposals and saves only the ones that pass, and these are read back by the next Signals
 * call. The remaining async methods each do one load-modify-save of state or memory under the
 * shared _gate, so their writes never interleave.
 */
using System.Text.Json.Nodes;
using Dalrovan.Core.Assistant;
using Dalrovan.Core.Models;
using Dalrovan.Core.Safety;

namespace Dalrovan.Core.Agent;

/// <summary>
/// The agent tick. Gathers signals, asks the gate, decides, writes back.
///
/// Emit signals once; decide and apply everywhere. Rule candidates are
/// rebuilt from the full reading every pass; membership is then pure policy.
/// </summary>
public sealed class AgentEngine(AgentStore store)
{
    public AgentStore Store { get; } = store;

    /// <summary>The agent's inputs. Pure.</summary>
    public List<AgentSignal> Signals(PcState s, AgentPolicyState st, AgentMemory mem,
        IReadOnlyList<Workflow> workflows, TimeZoneInfo? zone = null, IReadOnlyList<AgentSignal>? fixes = null)
    {
        // Fixes join the rule list here, so their ids also count as evidence for model ideas below
        // and are passed to AgentGate.Signal with the rule signals.
        var rule = SignalBuilder.Signals(s, st.Baseline, zone).Concat(fixes ?? []).ToList();
        var candidates = new List<AgentSignal>();

        // Take(1) keeps only the first routine offer, so a pass proposes at most one routine; its
        // fingerprint "routine|key|repeats" changes when the repeat count changes.
        foreach (var r in RoutineFinder.Offers(RoutineFinder.Find(mem.Events, s.NowUtc, zone), mem, workflows).Take(1))
            candidates.Add(new(new Suggestion("routine-" + r.Key, $"Make “{r.Title}” a routine?",
                $"You do this {r.Summary}. Dalrovan can remind you and ask before each run.", 1,
                new SuggestionAction.DraftRoutine(r.Key), "Draft", "routine"),
                $"routine|{r.Key}|{r.Repeats}", $"Seen {r.Times} times"));

        // Only the most recent thread is offered; older threads stay in memory until forgotten or
        // pruned.
        if (mem.Threads.LastOrDefault() is { } open)
            candidates.Add(new(new Suggestion("thread-" + open.Id, $"Finish “{open.Title}”?", open.Reason, 1,
                new SuggestionAction.ResumeThread(open.Id), "Resume", "thread"),
                $"thread|{open.Id}", open.Reason));

        // Model notes whose support has since disappeared expire on the next read.
        var ideas = Store.LoadIdeas()
            .Where(p => (p.ExpiresUtc ?? DateTime.MaxValue) > s.NowUtc
                && p.Evidence.All(e => rule.Any(r => r.Id == e)))
            .ToList();

        // Order is rule, then routine and thread candidates, then ideas; later steps receive the
        // list in this order.
        var all = new List<AgentSignal>();
        all.AddRange(rule);
        all.AddRange(candidates);
        all.AddRange(ideas.Select(p => AgentGate.Signal(p, rule)));
        return all;
    }

    /// <summary>One pass. Returns what to show, what to act on, and why.</summary>
    public async Task<Pass> DecideAsync(PcState s, AttentionContext ctx, AgentConfig config,
        AgentModes modes, IEnumerable<AuditEntry> audit, IReadOnlyList<Workflow> workflows,
        bool lookingAtApp, bool dryRun = false, IReadOnlyList<AgentSignal>? fixes = null)
    {
        // Every mutating method takes this single-slot semaphore, so the load-modify-save of state
        // and memory in one call cannot overlap another's.
        await _gate.WaitAsync();
        try
        {
            var st = Store.LoadState();

            // Audit entries are folded into memory and stale items are pruned at the pass's time
            // before anything reads memory.
            var mem = Store.LoadMemory().Ingest(audit).Pruned(s.NowUtc);

            // Memory is written only on a real pass with the window out of view, matching when
            // state is written below.
            if (!dryRun && !lookingAtApp) Store.SaveMemory(mem);

            // Modes filter signals before policy sees them, so hidden signals never reach a
            // decision or a log.
            var all = AgentAutopilot.Visible(Signals(s, st, mem, workflows, ctx.TimeZone, fixes), modes);

            // While the user is looking at our window, notifications are paused.
            var view = lookingAtApp ? config with { NotificationsEnabled = false } : config;
            // Policy returns new state alongside the decisions; st2 carries any counters it
            // changed plus the Runs used for autopilot planning.
            var (decisions, st2) = AgentPolicy.Decide(all, ctx, st, view);

            var notify = decisions.Where(d => d.Has(AgentChannels.Notify)).Select(d => d.Signal).ToList();
            // Held entries are matched by the policy's note prefix, giving lines such as "Disk
            // low: not notified …" for the surface.
            var held = decisions.Where(d => d.Note?.StartsWith("not notified", StringComparison.Ordinal) == true)
                .Select(d => $"{d.Signal.Suggestion.Title}: {d.Note}").ToList();
            // No autopilot actions are planned while the user is looking at the app or on a dry
            // run, so those passes can only show.
            var auto = lookingAtApp || dryRun ? [] : AgentAutopilot.Plan(decisions, modes, st2.Runs, ctx);
            // Keeps only shown signals whose fingerprint has none of the four prefixes, so routine
            // offers, threads, model ideas and any signal fingerprinted with "fixed|" are left out
            // of RuleSignals.
            var rule = decisions.Where(d => d.Channels != AgentChannels.None
                && !d.Signal.Fingerprint.StartsWith("agent|", StringComparison.Ordinal)
                && !d.Signal.Fingerprint.StartsWith("routine|", StringComparison.Ordinal)
                && !d.Signal.Fingerprint.StartsWith("thread|", StringComparison.Ordinal)
                && !d.Signal.Fingerprint.StartsWith("fixed|", StringComparison.Ordinal))
                .Select(d => d.Signal).ToList();

            // A pass taken while the app is in view neither rolls the baseline nor saves, so the
            // next unobserved pass still compares against the older reading.
            if (!lookingAtApp)
            {
                // The new comparison baseline. Persist now so a crash before the next save cannot re-report.
                st2 = st2 with { Baseline = SignalBaseline.Rolled(st2.Baseline, s) };

                // On a dry run the baseline is rolled into st2 but never saved, and st2 is not
                // returned, so nothing persists.
                if (!dryRun)
                {
                    Store.SaveState(st2);
                    foreach (var sig in notify) Store.Log("notified", sig.Kind, sig.Suggestion.Title, sig.Why);
                    foreach (var d in decisions.Where(d => d.Note?.StartsWith("not notified", StringComparison.Ordinal) == true))
                        Store.Log("held", d.Signal.Kind, d.Signal.Suggestion.Title, d.Note);
                }
            }

            // Any decision with at least one channel becomes a card; Wake is always null from this
            // method.
            return new Pass(
                decisions.Where(d => d.Channels != AgentChannels.None).Select(d => new Card(d.Signal)).ToList(),
                notify, held, auto, null, rule);
        }
        finally { _gate.Release(); }
    }

    /// <summary>Propose what to think about, run the checks in C#, and save only what survives.</summary>
    public async Task<string?> ThinkAsync(List<AgentSignal> rule, Func<string, string, CancellationToken, Task<string>> complete,
        AgentWake.Inputs wake, IReadOnlyList<(string Name, string Data)> details, DateTime now, CancellationToken ct, bool dryRun = false)
    {
        // With no wake reason, nothing is loaded, saved or sent to the model.
        if (AgentWake.Reason(wake) is null) return null;

        // Muted kinds are passed to the runner so it can take them into account when checking
        // proposals.
        var muted = Store.LoadState().Kinds.Where(k => k.Value.Muted).Select(k => k.Key).ToHashSet();

        if (!dryRun)
        {
            var st = Store.LoadState();
            // The wake fingerprints and time are saved before the model call, so a failed or
            // cancelled call still leaves this record.
            Store.SaveState(st with { LastThought = [.. wake.Fingerprints], LastThoughtAt = now });
        }

        try
        {
            var r = await AgentRunner.RunAsync(complete, rule, details, muted, now, null, ct);
            if (!dryRun)
            {
                // Only passed proposals are saved as ideas; Signals later drops any whose evidence
                // ids no longer match a current signal or whose expiry has passed.
                Store.SaveIdeas(r.Passed);
                foreach (var v in r.Verdicts)
                    Store.Log("proposed", "agent-" + v.Proposal.Kind, v.Proposal.Title,
                        v.Rejected is null ? null : "rejected: " + v.Rejected);
            }
            // Yields a summary such as "3 passed of 5 in 1200 ms".
            return $"{r.Passed.Count} passed of {r.Verdicts.Count} in {r.Ms} ms";
        }
        catch (Exception ex) when (ex is System.Net.Http.HttpRequestException or InvalidOperationException or TaskCanceledException)
        {
            // Only these three exception types become a message; any other exception propagates to
            // the caller.
            return $"model failed: {ex.Message}";
        }
    }

    public async Task DismissAsync(AgentSignal sig, AgentConfig config, DateTime now)
    {
        await _gate.WaitAsync();
        try
        {
            // Policy decides whether this dismissal mutes the kind, and the log entry records
            // which one happened.
            var (st, muted) = AgentPolicy.RecordDismissal(sig, Store.LoadState(), config, now);
            Store.SaveState(st);
            Store.Log(muted ? "muted" : "dismissed", sig.Kind, sig.Suggestion.Title);
        }
        finally { _gate.Release(); }
    }

    public async Task AcceptedAsync(AgentSignal sig, DateTime now)
    {
        await _gate.WaitAsync();
        try { Store.SaveState(AgentPolicy.RecordAcceptance(sig, Store.LoadState(), now)); Store.Log("accepted", sig.Kind, sig.Suggestion.Title); }
        finally { _gate.Release(); }
    }

    /// <summary>Record an autopilot action before it happens, so a crash mid-action cannot repeat it.</summary>
    /// <remarks>Marked Acknowledged straight away: a confirmed autopilot action has already been confirmed,
    /// and the audit log holds what actually happened.</remarks>
    public async Task RecordAutopilotAsync(AgentSignal sig, AutopilotAction a, string summary, DateTime now)
    {
        await _gate.WaitAsync();
        try
        {
            var st = Store.LoadState();
            // The id is the first 12 characters of a 32-character "N" format Guid; Undone is false
            // and Acknowledged is true at the time of recording.
            Store.SaveState(st with { Runs = [.. st.Runs, new(Guid.NewGuid().ToString("N")[..12], now, a, sig.Kind, summary, Undone: false, Acknowledged: true)] });
            Store.Log("acted", sig.Kind, "Autopilot: " + summary);
        }
        finally { _gate.Release(); }
    }

    public async Task UnmuteAsync(string kind)
    {
        await _gate.WaitAsync();
        try { Store.SaveState(AgentPolicy.Unmute(kind, Store.LoadState())); Store.Log("unmuted", kind, kind); }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Sorted by name so callers get a stable order.
    /// </summary>
    public List<string> Muted() =>
        Store.LoadState().Kinds.Where(k => k.Value.Muted).Select(k => k.Key).Order().ToList();

    /// <summary>A finished macro becomes open work to come back to.</summary>
    public async Task PlanFinishedAsync(PlanRun run, DateTime now)
    {
        await _gate.WaitAsync();
        try
        {
            // Memory changes only when OpenThread.Of yields a thread, but the finish is logged
            // either way.
            if (OpenThread.Of(run, now) is { } t)
                Store.SaveMemory(Store.LoadMemory().WithThread(t));
            Store.Log("planFinished", "plan", run.Title, run.Summary);
        }
        finally { _gate.Release(); }
    }

    public async Task ForgetThreadAsync(string id)
    {
        await _gate.WaitAsync();
        // Removes every thread with this id; an unknown id saves memory unchanged.
        try { var mem = Store.LoadMemory(); Store.SaveMemory(mem with { Threads = [.. mem.Threads.Where(t => t.Id != id)] }); }
        finally { _gate.Release(); }
    }

    public async Task DeclineRoutineAsync(string key)
    {
        await _gate.WaitAsync();
        try
        {
            var mem = Store.LoadMemory();
            // The key is appended as given, with no check for an existing entry.
            Store.SaveMemory(mem with { DeclinedRoutines = [.. mem.DeclinedRoutines, key] });
        }
        finally { _gate.Release(); }
    }

    // ---------- values a surface may use

    /// <summary>What the agent puts on screen or reads aloud.</summary>
    public sealed record Card(AgentSignal Signal)
    {
        /// <summary>
        /// Each property reads through to the wrapped signal, so a card always matches its signal.
        /// </summary>
        public string Id => Signal.Id;
        public string Title => Signal.Suggestion.Title;
        public string Detail => Signal.Suggestion.Detail;
        public string Why => Signal.Why;
        public string ActionTitle => Signal.Suggestion.ActionTitle;
        public int Priority => Signal.Priority;
    }

    /// <summary>One pass's output, in the three buckets a surface sees and the one it acts on.</summary>
    public sealed record Pass(List<Card> Cards, List<AgentSignal> Notify, List<string> Held,
        List<(AgentSignal Sig, AutopilotAction Action)> Autopilot, string? Wake,
        List<AgentSignal> RuleSignals);

    // ---------- read-only inputs the caller already holds

    /// <summary>Top-level files with size, bounded, for the model to weigh junk.</summary>
    public static List<(string Name, string Data)> Details(IReadOnlyList<AgentSignal> rule, string downloads)
    {
        // No file listing is gathered unless a disk-low, junk, installers or dups signal is
        // present.
        var d = new List<(string, string)>();
        if (!rule.Any(s => s.Kind is "disk-low" or "junk" or "installers" or "dups")) return d;
        try
        {
            // Only the directory's own files are listed, largest first, capped at 15.
            var top = new DirectoryInfo(downloads).EnumerateFiles().OrderByDescending(f => f.Length).Take(15).ToList();
            // An empty directory adds no entry; otherwise the data is one JSON object with a
            // "files" array of name and formatted size pairs.
            if (top.Count > 0)
                d.Add(("downloads", new JsonObject { ["files"] = new JsonArray(top.Select(f => (JsonNode)new JsonObject
                    { ["name"] = f.Name, ["size"] = Formatting.Bytes(f.Length) }).ToArray()) }.ToJsonString()));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException) { }
        // Access and IO failures are swallowed, so a missing or unreadable folder gives an empty
        // or partial list rather than an error.
        return d;
    }

    /// <summary>
    /// Count one with maximum one, so at most one holder at a time.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
}
