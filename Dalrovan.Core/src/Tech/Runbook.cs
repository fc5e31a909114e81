/*
 * Holds a fixed catalogue of faults, each pairing a Diagnose function over TechReadings with a way
 * to fix what it finds. A caller runs Diagnose to get a Finding, or null when the fault is absent,
 * then hands that Finding to FixAsync. FixAsync picks one fix path: custom Steps first, else a
 * named maintenance task on the host, else quitting processes for runaway-app, else a "can't be
 * fixed" outcome. Each Finding ends with a tag string built from a bucketed reading, so small
 * changes in a reading give the same tag.
 */
using Dalrovan.Core.Models;

namespace Dalrovan.Core.Tech;

/// <summary>One fault Dalrovan can find and (sometimes) fix. Plain data plus a few functions.</summary>
public sealed record Runbook(
    string Id,
    string Title,
    string WhatItDoes,
    FixLevel Level,
    bool NeedsAdmin,
    string? MaintenanceTask,
    Func<TechReadings, Finding?> Diagnose,
    bool VerifiesByRediagnosis = true,
    string? Advice = null,
    bool AgentShows = false)
{
    /// <summary>
    /// When this list is non-empty, FixAsync runs these steps and ignores MaintenanceTask.
    /// </summary>
    public IReadOnlyList<CustomStep> Steps { get; init; } = [];

    public bool AsksWhetherItWorked { get; init; }

    /// <summary>Run the fix.</summary>
    public Task<FixOutcome> FixAsync(ITechHost host, Finding f, CancellationToken ct)
    {
        // The order sets precedence: a runbook with both Steps and MaintenanceTask runs only the
        // steps, and the Id check is reached only when neither is set.
        if (Steps.Count > 0) return RunStepsAsync(host, ct);
        if (MaintenanceTask is not null) return host.RunMaintenanceAsync(MaintenanceTask, ct);
        // runaway-app has no maintenance task, so it is matched by Id and quits the process ids
        // that its Diagnose gathered into the Finding.
        if (Id == "runaway-app") return host.QuitAsync(f.Pids, ct);
        return Task.FromResult(new FixOutcome(false, "This one can't be fixed by Dalrovan."));
    }

    /// <summary>
    /// Runs the steps in order and stops at the first failure. A maintenance failure at step 2 of 3
    /// returns "Stopped at step 2 of 3: " followed by the host's message, and later steps never
    /// run.
    /// </summary>
    private async Task<FixOutcome> RunStepsAsync(ITechHost host, CancellationToken ct)
    {
        for (var i = 0; i < Steps.Count; i++)
        {
            var where = $"Stopped at step {i + 1} of {Steps.Count}";
            var step = Steps[i];

            // A step with a Task runs it even if Say is also set; a step with neither ends the run
            // as failed.
            if (step.Task is { } task)
            {
                var outcome = await host.RunMaintenanceAsync(task, ct);
                if (!outcome.Done) return new FixOutcome(false, where + ": " + outcome.Message);
            }
            else if (step.Say is { } say)
            {
                // The host receives the 1-based step number and the total. A false reply ends the
                // run with no further detail.
                if (!await host.InstructAsync(say, i + 1, Steps.Count, ct)) return new FixOutcome(false, where + ".");
            }
            else return new FixOutcome(false, where + ": this version of Dalrovan can't run it.");
        }

        // Only reached when every step succeeded; FixAsync calls this only with at least one step,
        // so the count here is 1 or more.
        return new FixOutcome(true, Steps.Count == 1 ? "Ran 1 step." : $"Ran {Steps.Count} steps.");
    }
}

public static class Runbooks
{
    /// <summary>
    /// Built-in catalogue; Find and TitleOf search it by Id and take the first match.
    /// </summary>
    public static readonly IReadOnlyList<Runbook> All =
    [
        new(
            Id: "no-internet",
            Title: "Internet stopped working",
            WhatItDoes: "Flushes Windows' DNS cache (ipconfig /flushdns), then checks the connection again.",
            Level: FixLevel.Auto,
            NeedsAdmin: false,
            MaintenanceTask: "flushDns",
            Advice: "If it's still offline: restart the router, or try another network to see whether it's the PC or the connection.",
            Diagnose: r =>
            {
                // Fires only when the PC is on a network yet the internet is unreachable; a fully
                // disconnected PC yields no finding.
                if (r is not { NetworkConnected: true, InternetReachable: false }) return null;

                return new Finding("no-internet", "Connected, but no internet",
                    "Windows is on a network but can't reach the internet.",
                    "Windows reports no internet access on a connected network.",
                    "offline");
            }),

        new(
            Id: "clock-sync",
            Title: "The clock hasn't synced",
            WhatItDoes: "Asks Windows Time to sync now (w32tm /resync).",
            Level: FixLevel.Auto,
            NeedsAdmin: true,
            MaintenanceTask: "timeSync",
            Diagnose: r =>
            {
                // With no recorded sync time there is nothing to judge, so no finding.
                if (r.LastTimeSyncUtc is not { } last) return null;
                // Exactly 7 days since the last sync still counts as fine.
                if (r.NowUtc - last <= TimeSpan.FromDays(7)) return null;

                // The tag buckets by whole weeks: 10 days gives "clock|1" and 15 days gives
                // "clock|2".
                return new Finding("clock-sync", "The clock hasn't synced for a while",
                    $"Last synced {(int)(r.NowUtc - last).TotalDays} days ago. A wrong clock breaks sign-ins and secure websites.",
                    $"Last time sync {(int)(r.NowUtc - last).TotalDays} days ago.",
                    "clock|" + (int)((r.NowUtc - last).TotalDays / 7));
            }),

        new(
            Id: "defender-signatures",
            Title: "Virus definitions are out of date",
            WhatItDoes: "Asks Microsoft Defender to download new definitions (MpCmdRun -SignatureUpdate).",
            Level: FixLevel.Auto,
            NeedsAdmin: true,
            MaintenanceTask: "defenderUpdate",
            Advice: "If they still don't update: open Windows Security › Virus & threat protection › Protection updates.",
            Diagnose: r =>
            {
                // Needs Defender active and definitions at least 3 days old. The tag buckets by 3
                // days, so 7 days gives "defender|2".
                if (r is not { DefenderActive: true, DefenderSignatureAgeDays: >= 3 }) return null;

                return new Finding("defender-signatures", "Virus definitions are out of date",
                    $"Microsoft Defender's definitions are {r.DefenderSignatureAgeDays} days old.",
                    $"Definitions {r.DefenderSignatureAgeDays} days old.",
                    "defender|" + (r.DefenderSignatureAgeDays / 3));
            }),

        new(
            Id: "print-spooler",
            Title: "Printing is stuck",
            WhatItDoes: "Restarts the Print Spooler service (net stop/start spooler).",
            Level: FixLevel.AskUser,
            NeedsAdmin: true,
            MaintenanceTask: "restartSpooler",
            Advice: "If it's still stuck: turn the printer off and on, then remove and re-add it in Settings › Printers.",
            Diagnose: r =>
            {
                // A disabled spooler yields no finding, even when jobs are stuck.
                if (r.SpoolerDisabled) return null;
                // Compared with false, so an unknown running state falls through to the stuck-job
                // check; a stopped service is reported ahead of stuck jobs.
                if (r.SpoolerRunning == false)
                    return new Finding("print-spooler", "Printing is stopped",
                        "The Print Spooler service isn't running, so nothing can print.",
                        "Print Spooler service is stopped.", "spooler|stopped");

                // Zero or negative stuck jobs mean nothing to report.
                if (r.StuckPrintJobs <= 0) return null;

                return new Finding("print-spooler", "A print job is stuck",
                    $"{Formatting.Count(r.StuckPrintJobs, "print job")} in an error state.",
                    $"{r.StuckPrintJobs} print job(s) in error.",
                    "spooler|stuck");
            }),

        new(
            Id: "update-failures",
            Title: "Windows updates keep failing",
            WhatItDoes: "Creates a restore point, then clears Windows Update's download folder so it downloads again.",
            Level: FixLevel.Guided,
            NeedsAdmin: true,
            MaintenanceTask: "updateCache",
            VerifiesByRediagnosis: false,
            Advice: "If updates still fail: Settings › System › Troubleshoot › Other troubleshooters › Windows Update.",
            Diagnose: r =>
            {
                // Two or more failures in 7 days trigger it. The tag caps the count at 10 before
                // dividing by 3: 2 gives "wu|0", 5 gives "wu|1", 12 gives "wu|3".
                if (r.UpdateFailures7d < 2) return null;

                return new Finding("update-failures", "Windows updates keep failing",
                    $"{Formatting.Count(r.UpdateFailures7d, "update")} failed to install this week.",
                    $"{r.UpdateFailures7d} update installs failed in 7 days.",
                    "wu|" + (Math.Min(r.UpdateFailures7d, 10) / 3));
            }),

        new(
            Id: "app-crashes",
            Title: "Apps keep crashing",
            WhatItDoes: "Runs System File Checker in check-only mode (sfc /verifyonly). Nothing is changed.",
            Level: FixLevel.AskUser,
            NeedsAdmin: true,
            MaintenanceTask: "sfcVerify",
            VerifiesByRediagnosis: false,
            Advice: "If problems were found or crashes continue, a person should look: it may need repairs (DISM /RestoreHealth) or a driver update.",
            Diagnose: r =>
            {
                // Ten or more crashes in 7 days trigger it. The tag caps the count at 100 before
                // dividing by 20: 10 gives "crash|0", 45 gives "crash|2", 250 gives "crash|5".
                if (r.AppCrashes7d < 10) return null;

                return new Finding("app-crashes", "Apps keep crashing",
                    $"{Formatting.Count(r.AppCrashes7d, "app crash", "app crashes")} this week. Checking Windows' system files is a safe first step.",
                    $"{r.AppCrashes7d} app crashes in 7 days.",
                    "crash|" + (Math.Min(r.AppCrashes7d, 100) / 20));
            }),

        new(
            Id: "runaway-app",
            Title: "An app is using the processor flat out",
            WhatItDoes: "Asks the app to quit, the same as closing it. Unsaved work in it may be lost.",
            Level: FixLevel.AskUser,
            NeedsAdmin: false,
            MaintenanceTask: null,                      // handled by FixAsync: per-process close
            VerifiesByRediagnosis: true,
            Diagnose: r =>
            {
                // Only entries that have stayed high for at least 10 minutes count.
                var runaway = r.Runaway.Where(p => r.NowUtc - p.HighSinceUtc >= TimeSpan.FromMinutes(10)).ToList();
                // No qualifying entries means no finding.
                if (runaway is not { Count: > 0 }) return null;

                // The title and minutes come from the first qualifying entry. The tag sorts the
                // Pid values, so the order of entries doesn't change it: Pids 42 and 7 give
                // "runaway|7,42". The final list merges every entry's Pids without duplicates and
                // is what FixAsync later quits.
                return new Finding("runaway-app",
                    $"{runaway[0].Name} is using {runaway[0].Cpu:P0} of the processor",
                    $"For {(int)(r.NowUtc - runaway[0].HighSinceUtc).TotalMinutes} minutes"
                        + (runaway.Count > 1 ? $", and {runaway.Count - 1} more" : "")
                        + ". It makes everything slower and drains the battery.",
                    $"High CPU for {(int)(r.NowUtc - runaway[0].HighSinceUtc).TotalMinutes} minutes.",
                    "runaway|" + string.Join(",", runaway.Select(p => p.Pid).Order()),
                    runaway.SelectMany(p => p.Pids).Distinct().ToList());
            }),

        new(
            Id: "drive-health",
            Title: "The drive reports a problem",
            WhatItDoes: "Nothing Dalrovan can repair: back up now, and have the drive checked.",
            Level: FixLevel.Never,
            NeedsAdmin: false,
            MaintenanceTask: null,
            VerifiesByRediagnosis: true,
            AgentShows: true,
            Advice: "Back up your files today (an external drive or OneDrive), then have the drive replaced. Don't wait for it to fail.",
            Diagnose: r =>
            {
                // The drive's warning text is passed through verbatim as the plain-words
                // explanation.
                var warning = r.DriveWarning;
                if (warning is null) return null;

                return new Finding("drive-health", "The drive reports a problem",
                    warning,
                    "The drive's own health report.",
                    "drive");
            }),

        new(
            Id: "battery-wear",
            Title: "The battery is worn",
            WhatItDoes: "Nothing software can repair.",
            Level: FixLevel.Never,
            NeedsAdmin: false,
            MaintenanceTask: null,
            AgentShows: true,
            Advice: "A battery replacement will bring the runtime back. Keeping it between 20 and 80% slows further wear.",
            Diagnose: r =>
            {
                // Missing health or 70% and above means no finding. The tag buckets by tens, so
                // 65% gives "battery|6".
                if (r.BatteryHealth is not { } health || health >= 70) return null;
                return new Finding("battery-wear", "The battery is worn",
                    $"It holds {r.BatteryHealth}% of its original charge.",
                    $"Battery health {r.BatteryHealth}%.",
                    "battery|" + (r.BatteryHealth / 10));
            }),
    ];

    /// <summary>
    /// Returns null for an Id that is not in the built-in catalogue.
    /// </summary>
    public static Runbook? Find(string id) => All.FirstOrDefault(r => r.Id == id);

    /// <summary>The title a person should read: the finding can fall back to an opaque id.</summary>
    public static string TitleOf(string id, IReadOnlyList<Runbook>? catalogue = null)
    {
        // Searches the given catalogue, or the built-in one when none is passed. An unknown id
        // starting with "custom-" gets a generic title; any other unknown id is returned as is, so
        // "custom-7" reads "A custom runbook" and "foo" reads "foo".
        return (catalogue ?? All).FirstOrDefault(r => r.Id == id)?.Title
            ?? (id.StartsWith("custom-", StringComparison.Ordinal) ? "A custom runbook" : id);
    }
}

/// <summary>
/// Fixes a person previously chose to allow. The collection stores the decision; this turns
/// it into something runnable and says what happens.
/// </summary>
public sealed record PlannedFix(
    Runbook Runbook,
    Finding Finding,
    FixDisposition Disposition,
    string Why);
