/*
 * The other half of AgentService: the five-minute autopilot cycle, the Technician pass both card
 * paths share, and the input a customer report is built from. A cycle reads the PC and what the
 * person is doing, lets the Technician run the fixes it may run unasked, decides the cards, raises
 * Balloon for each signal the policy lets through, runs the quiet repairs autopilot picked while
 * the background budget allows, and lets the model think when the person has turned that on.
 * The report input only reads: it plans the Technician's fixes but never applies one.
 */
using Dalrovan.Core.Activity;
using Dalrovan.Core.Agent;
using Dalrovan.Core.Backup;
using Dalrovan.Core.Models;
using Dalrovan.Core.Tech;
using Dalrovan.Platform.Windows;
using AuditEntry = Dalrovan.Core.Safety.AuditEntry;

namespace Dalrovan.App.Services;

public sealed partial class AgentService
{
    /// <summary>Set while TechAsync is running automatic fixes; only the UI thread touches it.</summary>
    private bool _fixing;

    /// <summary>
    /// One autopilot pass. Ticks that land while a pass is still running are skipped, not queued.
    /// </summary>
    private async Task CycleAsync()
    {
        if (_cycling) return;
        // Turning the agent off empties the cards, as a refresh does.
        if (!_app.Services.Settings.AgentEnabled) { Cards.Clear(); return; }
        _cycling = true;
        try
        {
            var state = await ReadAsync();
            var ctx = await Task.Run(() => AgentProbe.Attention(state.NowUtc));
            var (_, techSignals) = await TechAsync(ctx);
            // Unlike a refresh, a cycle with the window out of view may notify, plan autopilot
            // repairs and save what it decided.
            var pass = await Engine.DecideAsync(state, ctx, Config(), Modes(), Records(), Workflows(),
                LookingAtApp(), fixes: techSignals);
            Show(pass);
            foreach (var sig in pass.Notify) Balloon?.Invoke(sig.Suggestion.Title, sig.Suggestion.Detail);
            foreach (var (sig, action) in pass.Autopilot)
            {
                // Each repair is checked against the budget on its own, since the one before it counts.
                if (action != AutopilotAction.SmartScan || !await BackgroundRunAllowedAsync()) continue;
                // Recorded before it runs, so a crash mid-scan can't repeat it.
                await Engine.RecordAutopilotAsync(sig, action, "Smart Scan", DateTime.UtcNow);
                await _smartScan();
            }
            // Ideas the model keeps become cards at once, from the same readings, without a
            // second notification pass.
            if (await ThinkAsync(pass, state) is not null)
                Show(await Engine.DecideAsync(state, ctx, Config(), Modes(), Array.Empty<AuditEntry>(), Workflows(),
                    lookingAtApp: true, fixes: techSignals));
        }
        // A broken store or an unusable model address skips this pass; the next tick tries again.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or UriFormatException) { }
        finally { _cycling = false; }
    }

    /// <summary>Shows a pass's cards, at most six.</summary>
    private void Show(AgentEngine.Pass pass)
    {
        Cards.Clear();
        foreach (var c in pass.Cards.Take(6)) Cards.Add(c);
    }

    /// <summary>True while Dalrovan's window is open, active and not minimised.</summary>
    private static bool LookingAtApp() =>
        System.Windows.Application.Current?.MainWindow is { IsVisible: true, IsActive: true } w
        && w.WindowState != System.Windows.WindowState.Minimized;

    /// <summary>
    /// Lets the model think over this pass's rule signals, when the person turned it on (Pro) and a
    /// model is usable. Returns the engine's summary, or null when it stayed asleep.
    /// </summary>
    private async Task<string?> ThinkAsync(AgentEngine.Pass pass, PcState state)
    {
        if (!_app.Services.Settings.AgentUsesModel || !_app.Plan.IsPro || Complete() is not { } complete) return null;
        var st = Engine.Store.LoadState();
        // Complete only hands out a local model: the built-in server or a loopback Ollama.
        var wake = new AgentWake.Inputs(pass.RuleSignals.Select(s => s.Fingerprint).ToHashSet(), st.LastThought,
            st.LastThoughtAt, state.NowUtc, state.BatteryPercent, state.OnAC, state.Hot);
        var details = await Task.Run(() => AgentEngine.Details(pass.RuleSignals, _app.Services.Folders.Downloads));
        return await Engine.ThinkAsync(pass.RuleSignals, complete, wake, details, state.NowUtc, CancellationToken.None);
    }

    /// <summary>
    /// Reads the device, plans the Technician's fixes and runs the Auto ones while the background
    /// budget allows. Returns the plan, which also becomes _plan, and the signals it adds to the
    /// cards: the findings to offer, and what was fixed automatically in the last day.
    /// </summary>
    private async Task<(List<PlannedFix> Plan, List<AgentSignal> Signals)> TechAsync(AttentionContext ctx)
    {
        var catalogue = Catalogue();
        var policy = Policy();
        // The slow readings (WMI, the event log, w32tm) and the log are read on the thread pool.
        async Task<List<PlannedFix>> PlanAsync()
        {
            var (readings, records) = await Task.Run(() => (_techHost.Read(), TechLog.All()));
            return Technician.Plan(readings, policy, records, ctx, catalogue);
        }

        var plan = await PlanAsync();
        var ran = false;
        // A refresh landing while a cycle's fix is still settling plans without running, so the
        // same fix never runs twice before its record is written.
        if (!_fixing)
        {
            _fixing = true;
            try
            {
                foreach (var pf in plan.Where(p => p.Disposition == FixDisposition.Auto))
                {
                    if (!await BackgroundRunAllowedAsync()) break;
                    await ApplyAsync(pf, approved: false);
                    ran = true;
                }
            }
            finally { _fixing = false; }
        }
        // A fix that ran changed the readings and the log, so the plan is made again from both.
        if (ran) plan = await PlanAsync();
        _plan = plan;
        var log = await Task.Run(TechLog.All);
        return (plan, [.. Technician.Signals(plan), .. Technician.ResultSignals(log, ctx.NowUtc, catalogue)]);
    }

    /// <summary>
    /// What a customer report is built from: this PC's readings, its open problems, its slowdown
    /// causes and what Dalrovan did in the last 14 days, signed with the report details in settings.
    /// Nothing is fixed while gathering it.
    /// </summary>
    /// <param name="customer">Who the report is for; blank leaves the name out.</param>
    public async Task<CustomerReport.Input> CustomerReportInputAsync(string customer = "")
    {
        var s = _app.Services.Settings;
        var services = _app.Services;
        var state = await ReadAsync();
        var cycles = _activity.Monitor.Latest?.Battery?.CycleCount;
        var slowdown = Slowdown(state);
        var catalogue = Catalogue();
        var policy = Policy();
        return await Task.Run(() =>
        {
            var readings = _techHost.Read();
            var records = TechLog.All();
            var plan = Technician.Plan(readings, policy, records, new AttentionContext(readings.NowUtc), catalogue);
            var backup = FileHistoryCheck.Read(services.Folders);
            return new CustomerReport.Input("pc", Environment.MachineName, WindowsSystem.ModelName() ?? "Windows PC",
                WindowsSystem.OsName(), Trimmed(s.ReportTechnician) ?? "", Trimmed(s.ReportBusiness) ?? "",
                Trimmed(s.ReportContact), Trimmed(customer),
                state.Free ?? 0, state.Capacity ?? 0, state.BatteryHealth, cycles, state.DriveWarning,
                readings.AppCrashes7d,
                StartupManager.Read(services.Folders).Count(i => i.Enabled && !i.IsWindowsComponent),
                backup.Configured,
                backup.LastBackupUtc is { } last ? Math.Max(0, (readings.NowUtc - last).TotalDays) : null,
                slowdown,
                [.. plan.Select(p => new CustomerReport.Problem(p.Runbook.Id, p.Finding.Title, p.Runbook.Advice))],
                // Declined attempts changed nothing, so they aren't listed as done.
                [.. records.Where(r => readings.NowUtc - r.AtUtc < TimeSpan.FromDays(14) && r.Result != FixResultKind.Declined)
                    .OrderBy(r => r.AtUtc)
                    .Select(r => new CustomerReport.Done(Runbooks.TitleOf(r.RunbookId, catalogue), ResultCode(r.Result)))]);
        });
    }

    /// <summary>
    /// Slowdown causes from the latest activity sample, with severities as CustomerReport grades
    /// them ("high", "medium", "low"). Empty before the first sample.
    /// </summary>
    private List<CustomerReport.Cause> Slowdown(PcState state)
    {
        var monitor = _activity.Monitor;
        if (monitor.Current is not { } point) return [];
        // Uptime in days from TickCount64, 86,400,000 ms a day.
        var input = SlowdownDiagnosis.FromWindows(
            [new SlowdownDiagnosis.WindowSample(point, monitor.Apps, monitor.Latest?.CommitTotal ?? 0L)],
            Environment.ProcessorCount, state.Free ?? 0, state.Capacity ?? 0,
            ActivitySampler.BatterySaverOn(), Environment.TickCount64 / 8.64e7);
        return [.. SlowdownDiagnosis.Diagnose(input, Formatting.Bytes).Causes
            .Select(c => new CustomerReport.Cause(c.Title, c.Severity.ToString().ToLowerInvariant(), c.Rule))];
    }

    /// <summary>The result codes CustomerReport words; any other result is shown by its name.</summary>
    private static string ResultCode(FixResultKind k) => k switch
    {
        FixResultKind.Fixed => "fixed",
        FixResultKind.Failed => "failed",
        FixResultKind.DidntHelp => "didnt_help",
        FixResultKind.DryRun => "dry_run",
        _ => k.ToString().ToLowerInvariant(),
    };
}
