/*
 * Works out what to do about each problem found in a device's readings, turns that plan into tray
 * signals and a support report, and keeps a line-per-record log of past attempts. Plan runs every
 * runbook's diagnosis against the readings and gives each finding one disposition, based on the
 * runbook's level, earlier records, the policy and whether the user is busy. Records read back
 * from TechLog feed the next Plan, so recent attempts block or escalate repeats. SupportReport
 * combines the plan, the last fortnight of records and the raw readings into plain text.
 */
using System.Text.Json;
using Dalrovan.Core.Agent;

namespace Dalrovan.Core.Tech;

/// <summary>One attempt, kept across restarts so "already tried this" is real.</summary>
public sealed record TechRecord(string Id, DateTime AtUtc, string RunbookId, bool Automatic, FixResultKind Result, string Message);

/// <summary>What Dalrovan is allowed to do on its own.</summary>
public sealed record TechPolicy(
    bool AutoAllowed = false,
    bool DryRun = false,
    int DailyAutoLimit = 3,
    bool CanElevateSilently = false)
{
    /// <summary>How soon after an attempt the same fix is blocked. Breaks thrash
    /// loops: apply, see the symptom return, apply again.</summary>
    public static readonly TimeSpan MinGap = TimeSpan.FromHours(20);

    /// <summary>How long a fix that didn't help is escalated instead of tried again.</summary>
    public static readonly TimeSpan RetryPause = TimeSpan.FromDays(7);
}

/// <summary>What Dalrovan did with one problem it found.</summary>
public sealed record TechResult(TechRecord Record, string? Advice);

/// <summary>
/// The fixer: reads this device, finds what is wrong, and works out what it is
/// both allowed to do and sensible to do right now.
/// </summary>
public static class Technician
{
    /// <summary>
    /// Decide, without doing anything, what Dalrovan would do about each finding.
    /// Pure and synchronous so the logic is testable.
    /// </summary>
    public static List<PlannedFix> Plan(
        TechReadings r, TechPolicy p,
        IReadOnlyList<TechRecord> records,
        AttentionContext ctx,
        IReadOnlyList<Runbook>? catalogue = null)
    {
        // Being busy only stops a fix from running automatically; it never changes escalations,
        // blocks or guided repairs.
        var busy = ctx.InCall || ctx.InMeeting || ctx.FullScreen;
        // Counts today's automatic attempts by comparing day keys in the user's time zone; dry
        // runs are not counted, so they never use up the daily limit.
        var usedToday = records.Count(x => x.Automatic && x.Result != FixResultKind.DryRun
            && SignalBuilder.DayKey(x.AtUtc, ctx.TimeZone) == SignalBuilder.DayKey(ctx.NowUtc, ctx.TimeZone));
        var plan = new List<PlannedFix>();

        // Catalogue order matters, because earlier runbooks take the limited automatic slots
        // first.
        foreach (var rb in catalogue ?? Runbooks.All)
        {
            var finding = rb.Diagnose(r);
            if (finding is null) continue;

            // Dry runs are left out here as well, so a dry run can never block or escalate a real
            // attempt.
            var past = records.Where(x => x.RunbookId == rb.Id && x.Result != FixResultKind.DryRun).ToList();
            // Levels Dalrovan can never fix escalate from the first find,
            // not after they have "been tried".
            if (rb.Level == FixLevel.Never)
            {
                plan.Add(new PlannedFix(rb, finding, FixDisposition.Escalate, "needs a person"));
                continue;
            }
            // This is checked before MinGap, so a fix that didn't help 10 hours ago escalates
            // rather than showing as blocked. Age is measured from r.NowUtc, not ctx.NowUtc.
            if (past.Any(x => x.Result == FixResultKind.DidntHelp && r.NowUtc - x.AtUtc < TechPolicy.RetryPause))
            {
                plan.Add(new PlannedFix(rb, finding, FixDisposition.Escalate, "tried recently and it didn't help"));
                continue;
            }
            // A fix applied or failed 10 hours ago is blocked; at 21 hours it falls through.
            // Declined records never block.
            if (past.Any(x => x.Result is FixResultKind.Applied or FixResultKind.Failed
                              && r.NowUtc - x.AtUtc < TechPolicy.MinGap))
            {
                plan.Add(new PlannedFix(rb, finding, FixDisposition.Blocked, "done recently"));
                continue;
            }
            // Guided repairs are never done unasked, even if AutoAllowed is on.
            if (rb.Level == FixLevel.Guided)
            {
                plan.Add(new PlannedFix(rb, finding, FixDisposition.Guided, "asks first, with a restore point"));
                continue;
            }
            // Every condition must hold: for example, with a limit of 3 and three automatic
            // attempts already today, a harmless fix is set to Ask.
            var canAuto = rb.Level == FixLevel.Harmless
                          && p.AutoAllowed
                          && (!rb.NeedsAdmin || p.CanElevateSilently)
                          && !busy
                          && usedToday < p.DailyAutoLimit;
            // The slot is used up inside this loop so later runbooks see it; with two already used
            // and a limit of 3, the first eligible runbook gets Auto and the next gets Ask.
            if (canAuto) usedToday++;

            // The admin reason wins over busy, and busy is only named when it could have stopped
            // an automatic fix; a disabled Autopilot or a used-up daily limit falls through to
            // "asks first".
            plan.Add(new PlannedFix(rb, finding,
                canAuto ? FixDisposition.Auto : FixDisposition.Ask,
                canAuto ? "harmless, and Autopilot is on for Fixes"
                        : rb.NeedsAdmin ? "needs administrator approval"
                        : busy && rb.Level == FixLevel.Harmless && p.AutoAllowed ? "you're busy"
                        : "asks first"));
        }
        return plan;
    }

    /// <summary>
    /// Carry out one planned fix and record what it came to. Only an Auto fix the policy still allows
    /// runs without <paramref name="approved"/>; escalations, blocked fixes and Never-level runbooks
    /// never run. A dry run changes nothing. Otherwise the fix runs through the host and is checked:
    /// by asking the person, or by diagnosing fresh readings after <paramref name="settle"/>.
    /// </summary>
    public static async Task<TechResult> ApplyAsync(PlannedFix fix, ITechHost host, TechPolicy p, bool approved,
        TechLog log, TimeSpan settle, CancellationToken ct = default)
    {
        var rb = fix.Runbook;
        var unasked = fix.Disposition == FixDisposition.Auto && rb.Level == FixLevel.Harmless && p.AutoAllowed
                      && (!rb.NeedsAdmin || p.CanElevateSilently);
        // Every path ends here, so each call leaves exactly one record. Advice is for the cases
        // where the person may still have something to do.
        TechResult Done(FixResultKind kind, string message)
        {
            var record = new TechRecord(Guid.NewGuid().ToString("N"), DateTime.UtcNow, rb.Id, unasked, kind, message);
            log.Add(record);
            return new TechResult(record, kind is FixResultKind.Fixed or FixResultKind.DryRun ? null : rb.Advice);
        }

        if (rb.Level == FixLevel.Never || fix.Disposition is FixDisposition.Escalate or FixDisposition.Blocked)
            return Done(FixResultKind.Declined, $"Not run: {fix.Why}.");
        if (!unasked && !approved)
            return Done(FixResultKind.Declined, "Needs your approval first; nothing was changed.");
        if (p.DryRun)
            return Done(FixResultKind.DryRun, "Practice run, nothing was changed. It would have: " + rb.WhatItDoes);

        // A guided fix changes nothing unless the restore point exists.
        if (rb.Level == FixLevel.Guided && !await host.CreateRestorePointAsync("Dalrovan: " + rb.Title, ct))
            return Done(FixResultKind.Failed, "Couldn't create a restore point, so nothing was changed.");
        FixOutcome outcome;
        try { outcome = await rb.FixAsync(host, fix.Finding, ct); }
        catch (Exception e) when (e is not OperationCanceledException) { outcome = new FixOutcome(false, e.Message); }
        if (!outcome.Done) return Done(FixResultKind.Failed, outcome.Message);

        if (rb.AsksWhetherItWorked)
            return await host.AskWorkedAsync(rb.Title, ct)
                ? Done(FixResultKind.Fixed, outcome.Message + " You said it worked.")
                : Done(FixResultKind.DidntHelp, outcome.Message + " You said it didn't help.");
        if (!rb.VerifiesByRediagnosis)
            return Done(FixResultKind.Applied, outcome.Message);
        // Give the change time to show before reading again.
        await Task.Delay(settle, ct);
        return rb.Diagnose(host.Read()) is null
            ? Done(FixResultKind.Fixed, outcome.Message + " Checked again: the problem is gone.")
            : Done(FixResultKind.DidntHelp, outcome.Message + " Checked again: the problem is still there.");
    }

    /// <summary>Fixable findings as agent signals. Escalations say so.</summary>
    public static List<AgentSignal> Signals(IEnumerable<PlannedFix> plan) =>
        [.. plan.Where(p => !p.Runbook.AgentShows && p.Disposition is FixDisposition.Ask or FixDisposition.Escalate or FixDisposition.Guided)
           .Select(p => new AgentSignal(
            new Suggestion("fix-" + p.Runbook.Id, p.Finding.Title,
                p.Finding.Detail + (p.Disposition == FixDisposition.Escalate
                    ? (p.Runbook.Level == FixLevel.Never
                        ? " Dalrovan can't fix this; it can tell you what to do next."
                        : " Dalrovan tried a fix and it didn't help.")
                    : (p.Runbook.NeedsAdmin ? " Fixing it needs administrator approval." : "")),
                p.Disposition == FixDisposition.Escalate ? 3 : 2,
                new SuggestionAction.RunFix(p.Runbook.Id),
                p.Disposition == FixDisposition.Escalate ? "Get Help" : p.Disposition == FixDisposition.Guided ? "Fix It…" : "Fix It",
                "fix-" + p.Runbook.Id),
            "fix|" + p.Finding.Key + "|" + p.Disposition,
            p.Finding.Evidence))];

    /// <summary>The tray's one-line answer to "what did Dalrovan just do".</summary>
    public static List<AgentSignal> ResultSignals(IEnumerable<TechRecord> records, DateTime now,
        IReadOnlyList<Runbook>? catalogue = null) =>
        [.. records.Where(r => r.Automatic && r.Result == FixResultKind.Applied && now - r.AtUtc < TimeSpan.FromDays(1))
           .Select(r => new AgentSignal(
            new Suggestion("fixed-" + r.Id, "Fixed: " + Runbooks.TitleOf(r.RunbookId, catalogue), r.Message, 1, new SuggestionAction.ShowFixLog(), "Details", "fixed-" + r.RunbookId),
            "fixed|" + r.Id,
            "Fixed automatically, because Autopilot is on for Fixes."))];

    /// <summary>A plain-language report a support desk can email.</summary>
    public static string SupportReport(TechReadings r, IEnumerable<PlannedFix> plan, IEnumerable<TechRecord> records, string device,
        IReadOnlyList<Runbook>? catalogue = null)
    {
        var sb = new System.Text.StringBuilder();
        // The time uses this machine's local zone, not the attention context's time zone.
        sb.AppendLine($"Dalrovan support report · {device} · {r.NowUtc.ToLocalTime():g}");
        sb.AppendLine();
        sb.AppendLine("Open problems:");
        var any = false;
        foreach (var f in plan)
        {
            any = true;
            // Every planned fix is listed, including ones marked Auto or Blocked; only escalations
            // are flagged for a person.
            sb.AppendLine("- " + f.Finding.Title + ": " + f.Finding.Evidence + (f.Disposition == FixDisposition.Escalate ? " (needs a person)" : ""));
            if (f.Runbook.Advice is { } adv) sb.AppendLine("  Next step: " + adv);
        }
        if (!any) { sb.AppendLine("- None found."); }

        sb.AppendLine();
        sb.AppendLine("What Dalrovan tried (last 14 days):");
        // Keeps 14 days of records, drops declined ones, puts the newest first and stops at 20.
        var recent = records.Where(x => r.NowUtc - x.AtUtc < TimeSpan.FromDays(14) && x.Result != FixResultKind.Declined)
                            .OrderByDescending(x => x.AtUtc).Take(20).ToList();
        foreach (var x in recent)
            sb.AppendLine($"- {x.AtUtc.ToLocalTime():g} {Runbooks.TitleOf(x.RunbookId, catalogue)}: {x.Result}{(x.Automatic ? " (automatic)" : "")}. {x.Message}");
        if (recent.Count == 0) sb.AppendLine("- Nothing.");

        sb.AppendLine();
        sb.AppendLine("Readings:");
        // A null value writes nothing, so a reading that wasn't taken leaves no line rather than
        // an empty one.
        void KV(string k, object? v) { if (v is not null) sb.AppendLine($"- {k}: {v}"); }
        KV("Network connected", r.NetworkConnected);
        KV("Internet reachable", r.InternetReachable);
        // Partial days are cut off, not rounded: 2.9 days since the last sync shows as 2.
        KV("Days since clock sync", r.LastTimeSyncUtc is { } t ? (int)(r.NowUtc - t).TotalDays : null);
        KV("Defender definitions age (days)", r.DefenderSignatureAgeDays);
        KV("Print Spooler running", r.SpoolerRunning);
        KV("Failed updates (7 days)", r.UpdateFailures7d);
        KV("App crashes (7 days)", r.AppCrashes7d);
        KV("Battery health (%)", r.BatteryHealth);
        KV("Drive", r.DriveWarning);
        return sb.ToString();
    }
}

/// <summary>Append-only; keeps the last 500 lines once it grows past 600.</summary>
public sealed class TechLog(string directory)
{
    /// <summary>
    /// The log lives in the given directory as one JSON object per line.
    /// </summary>
    private string File_ => Path.Combine(directory, "tech-log.jsonl");
    /// <summary>
    /// Enums are stored by name, so the file stays readable and records are matched by name when
    /// read back.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() } };
    /// <summary>
    /// The lock belongs to this instance, so two TechLog objects pointing at the same directory do
    /// not wait for each other.
    /// </summary>
    private readonly object _lock = new();

    public void Add(TechRecord r)
    {
        lock (_lock)
        {
            // The directory is created on every add, so the first write works even if it was never
            // made.
            Directory.CreateDirectory(directory);
            File.AppendAllText(File_, JsonSerializer.Serialize(r, Json) + "\n");
            // The whole file is read after each append; once it passes 600 lines it is rewritten
            // with the newest 500, so its length stays between 500 and 600.
            var lines = File.ReadAllLines(File_);
            if (lines.Length > 600) File.WriteAllLines(File_, lines[^500..]);
        }
    }

    public List<TechRecord> All()
    {
        lock (_lock)
        {
            // A missing file means no history yet, so the result is an empty list.
            if (!File.Exists(File_)) return [];
            var list = new List<TechRecord>();
            foreach (var line in File.ReadAllLines(File_))
                try { var r = JsonSerializer.Deserialize<TechRecord>(line, Json); if (r is not null) list.Add(r); }
                catch (JsonException) { } // a bad line never hides the rest
            return list;
        }
    }
}
