/*
 * Keeps the suggestion cards and the Technician's fixes in step with the PC. A five-minute
 * dispatcher timer and change events from the app and from custom runbooks trigger card rebuilds.
 * Each rebuild reads a fresh PcState, adds the Technician's signals, and lets the engine pick the
 * cards. Acting on a card switches on its suggestion action: it may navigate, prompt the
 * assistant, follow a plan, draft a workflow or run a fix. Fixes go through RunAsync, which asks
 * for confirmation, applies the fix with the current policy, shows the result and refreshes the
 * cards. Findings that can't be fixed here instead offer to copy a support report. _lastState and
 * _plan are shared between the card pass, the TechHost callbacks and the fix methods.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using Dalrovan.App.ViewModels;
using Dalrovan.Core.Activity;
using Dalrovan.Core.Agent;
using Dalrovan.Core.Assistant;
using Dalrovan.Core.Plans;
using Dalrovan.Core.Safety;
using Dalrovan.Core.Settings;
using Dalrovan.Core.Startup;
using Dalrovan.Core.Tech;
using Dalrovan.Platform.Windows;
using WpfClipboard = System.Windows.Clipboard;
using TechRecord = Dalrovan.Core.Tech.TechRecord;
using AuditEntry = Dalrovan.Core.Safety.AuditEntry;

namespace Dalrovan.App.Services;

/// <summary>
/// Runs the agent on a background cadence and owns the shared Technician: its host, its log and the
/// current fix plan.
/// </summary>
public sealed partial class AgentService : ObservableObject
{
    /// <summary>
    /// Static so every instance shares one client. The five-minute timeout covers slow local-model
    /// completions made through Complete.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(5) };
    /// <summary>How long a fix is given to settle before its result is checked.</summary>
    private static readonly TimeSpan Settle = TimeSpan.FromSeconds(10);
    public AgentEngine Engine { get; }
    public TechLog TechLog { get; }
    /// <summary>
    /// Fed on every activity sample in the constructor and read by the TechHost's runaway-app
    /// callback.
    /// </summary>
    private readonly RunawayTracker _runaway = new(0.3);
    private readonly AppModel _app;
    private readonly ActivityService _activity;
    private readonly Func<long?> _safeJunk;
    private readonly Func<Task> _smartScan;
    private readonly Action<string> _navigate;
    private readonly AssistantViewModel _assistant;
    private readonly WorkflowsViewModel _workflows;
    private readonly DispatcherTimer _timer;
    private bool _cycling;
    private readonly TechHost _techHost;
    /// <summary>
    /// Set by each ReadAsync. Until the first read it is null, so the TechHost's drive and battery
    /// callback returns two nulls.
    /// </summary>
    private PcState? _lastState;
    /// <summary>
    /// The planned fixes consulted by HasFix, RunFixAsync and the support report; a runbook id is
    /// matched to its first entry here.
    /// </summary>
    private List<PlannedFix> _plan = new();

    /// <summary>The cards currently shown.</summary>
    public ObservableCollection<AgentEngine.Card> Cards { get; } = new();
    /// <summary>Something happened that someone might want said aloud.</summary>
    public event Action<string, string>? Balloon;
    public bool HasCards => Cards.Count > 0;
    public AsyncCommand ActCommand { get; }
    public AsyncCommand DismissCommand { get; }

    private List<AuditEntry> Records() => _app.Services.Log.Entries();

    /// <summary>
    /// Collapses null, empty and whitespace-only input to null and trims anything else, so "  a "
    /// becomes "a".
    /// </summary>
    internal static string? Trimmed(string? x) => string.IsNullOrWhiteSpace(x) ? null : x.Trim();

    public AgentService(AppModel app, ActivityService activity, Func<long?> safeJunk, Func<Task> smartScan,
                        Action<string> navigate, AssistantViewModel assistant, WorkflowsViewModel workflows)
    {
        _app = app; _activity = activity; _safeJunk = safeJunk; _smartScan = smartScan; _navigate = navigate;
        _assistant = assistant; _workflows = workflows;
        // The engine's store and the Technician log both live under the app's data directory.
        Engine = new AgentEngine(new AgentStore(app.Services.DataDirectory));
        TechLog = new TechLog(app.Services.DataDirectory);
        // Each sample updates the tracker with the current app list and the UTC time, so runaway
        // detection follows the activity monitor's own cadence.
        _activity.Sampled += () => _runaway.Update(_activity.Monitor.Apps, DateTime.UtcNow);
        // The host gets three callbacks: the apps currently flagged as runaway, a quit action
        // keyed by process id, and the drive warning and battery health from the last state read.
        _techHost = new TechHost(
            () => _runaway.Current(_activity.Monitor.Apps),
            async (pids, ct) => await QuitByPidsAsync(pids, ct),
            () => (_lastState?.DriveWarning, _lastState?.BatteryHealth));
        // Step prompts block the routine until answered; Yes continues to the next step and No
        // stops the run.
        _techHost.Instruct = (text, step, of) =>
            AskAsync($"Step {step} of {of}", text + "\n\nChoose Yes when it's done, or No to stop here.");
        _techHost.AskWorked = title =>
            AskAsync("Did that fix it?", "“" + title + "” has finished. Check whether the problem is gone.");
        // Editing custom runbooks changes what can be planned, so the cards are rebuilt at once
        // rather than waiting for the timer.
        app.CustomRunbooks.Changed += async () => await RefreshCardsAsync();
        ActCommand = new AsyncCommand(p => ActAsync(p as AgentEngine.Card));
        DismissCommand = new AsyncCommand(p => DismissAsync(p as AgentEngine.Card));
        // HasCards is computed, so bindings only see it change because every collection change
        // raises it here.
        Cards.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasCards));
        // Bound to the dispatcher of the constructing thread, so the service must be created on
        // the UI thread for ticks to land there. The first cycle comes five minutes after
        // construction.
        _timer = new DispatcherTimer(TimeSpan.FromMinutes(5), DispatcherPriority.Background,
            async (_, _) => await CycleAsync(), Dispatcher.CurrentDispatcher);
        _timer.Start();
        app.Changed += async () => await RefreshCardsAsync();
    }

    private AgentConfig Config()
    {
        var s = _app.Services.Settings;
        // Settings are read afresh on every call, so a changed budget, quiet hours or toggle
        // applies at the next decision.
        return new AgentConfig(s.AgentBudget, null, 3, s.AgentQuietStart, s.AgentQuietEnd, s.AgentEnabled);
    }

    /// <summary>
    /// Without a subscription, autopilot is stripped from the decoded modes, so Policy never allows
    /// automatic fixes for non-subscribers.
    /// </summary>
    private AgentModes Modes() =>
        _app.Plan.IsPro ? AgentModes.Decode(_app.Services.Settings.AgentModes) : AgentModes.Decode(_app.Services.Settings.AgentModes).WithoutAutopilot();

    /// <summary>Whether an unprompted run may happen now, with the attention context and the log read off the UI thread.</summary>
    private async Task<bool> BackgroundRunAllowedAsync()
    {
        // Busy, and the toggle: nothing runs unprompted when the feature is off or another operation is going.
        if (_app.IsBusy || !_app.Services.Settings.AgentEnabled) return false;
        // The attention probe and the log read run on the thread pool to keep the UI thread free;
        // their results come back here for the synchronous check.
        var context = await Task.Run(() => AgentProbe.Attention(DateTime.UtcNow));
        var records = await Task.Run(TechLog.All);
        return BackgroundRunAllowed(context, records);
    }

    /// <summary>
    /// Counts the engine's recorded runs together with the Technician's automatic, non-practice
    /// runs against one budget. A run is allowed only when the limits report more than zero
    /// remaining.
    /// </summary>
    private bool BackgroundRunAllowed(AttentionContext context, IReadOnlyList<TechRecord> records)
    {
        var current = _app.Services.Settings;
        var limits = new AgentRunLimits(
            current.AgentRunLimit,
            current.AgentMinimumBattery,
            current.AgentPluggedInOnly,
            current.AgentPauseDuringQuietHours);
        // With no battery reading, the percent stays null and the PC counts as on AC power, so a
        // missing battery never blocks a run.
        var battery = _activity.Monitor.Latest?.Battery;
        var ledgerRuns = Engine.Store.LoadState().Runs.Select(r => r.AtUtc);
        var technicianRuns = records.Where(r => r.Automatic && r.Result != FixResultKind.DryRun)
            .Select(r => r.AtUtc);
        var runTimes = ledgerRuns.Concat(technicianRuns);
        // Busy and enabled are checked again because the awaits in the async wrapper may have let
        // either change.
        return !_app.IsBusy && current.AgentEnabled &&
               limits.Remaining(runTimes, battery?.Percent, battery?.OnAC ?? true, context, Config()) > 0;
    }

    private List<Workflow> Workflows() => new WorkflowStore(_app.Services.DataDirectory).All();

    /// <summary>
    /// False when there is no current sample; true at 85% CPU or more.
    /// </summary>
    private bool Hot() => _activity.Monitor.Current is { } point && point.Cpu >= 0.85;

    private async Task<PcState> ReadAsync()
    {
        // Battery, heat, junk size and workflows are gathered on the calling thread first; only
        // the probe itself moves to the thread pool.
        var battery = _activity.Monitor.Latest?.Battery;
        var hot = Hot();
        var junk = _safeJunk();
        var wf = Workflows();
        var state = await Task.Run(() => AgentProbe.Read(_app.Services, battery, hot, junk, wf));
        return _lastState = state;
    }

    /// <summary>The fix policy this subscription and settings allow.</summary>
    private TechPolicy Policy() => new(
        AutoAllowed: Modes().Mode(AgentCategory.Fixes) == AgentMode.Autopilot,
        DryRun: _app.Services.Settings.TechDryRun
    );

    /// <summary>Quits whichever of the given processes are still running.</summary>
    private async Task<FixOutcome> QuitByPidsAsync(IReadOnlyList<int> pids, CancellationToken ct)
    {
        // Matched against the latest app list, so a process that has already exited simply drops
        // out; if none remain, the quit counts as a success.
        var matching = _activity.Monitor.Apps.Where(a => a.Pids.Any(pids.Contains)).ToList();
        if (matching.Count == 0) return new FixOutcome(true, "It had already closed.");
        var msgs = new List<string>();
        foreach (var a in matching) msgs.Add(await _activity.QuitAsync(a, force: false));
        // Counts as a success when any quit message starts with "Quit " or "Asked "; all messages
        // are joined into the outcome text.
        return new FixOutcome(msgs.Any(m => m.StartsWith("Quit ", StringComparison.Ordinal) ||
                                            m.StartsWith("Asked ", StringComparison.Ordinal)),
                              string.Join(" ", msgs));
    }

    /// <summary>
    /// The runbooks a support report may name: the built-in ones plus, for a subscriber, this person's own.
    /// </summary>
    private List<Runbook> Catalogue()
    {
        // Built-in runbooks come first; the person's own are appended only for a subscriber.
        var runbooks = new List<Runbook>(Runbooks.All);
        runbooks.AddRange(_app.Plan.IsPro
            ? CustomRunbookStore.Catalogue(_app.CustomRunbooks.All)
            : Array.Empty<Runbook>());
        return runbooks;
    }

    /// <summary>
    /// A yes/no question, asked while everything else keeps running. It has to run on the UI thread, and
    /// these calls mostly arrive from the Technician's worker threads.
    /// </summary>
    private static async Task<bool> AskAsync(string title, string text) =>
        await System.Windows.Application.Current.Dispatcher.InvokeAsync(() => Dialogs.YesNo(title, text));

    /// <summary>Runs one custom routine right now, after checking it may run.</summary>
    public async Task RunCustomAsync(StoredRunbook s)
    {
        if (!_app.Plan.Allow(ProFeature.CustomRunbooks)) return;
        // Only the first problem is explained to the person, and nothing runs while any problem
        // remains.
        var problems = s.Runbook.Problems(s.Source);
        if (problems is { Count: > 0 })
        {
            Dialogs.Info($"“{s.Runbook.Title}” can't run", CustomRunbook.Explain(problems[0]));
            return;
        }
        await RunAsync(s.Runbook.StartedByHand(s.Source));
    }

    /// <summary>
    /// Performance routines always run under the Own source, as Dalrovan ships them.
    /// </summary>
    public Task RunPerformanceAsync(CustomRunbook r) => RunAsync(r.StartedByHand(RunbookSource.Own));

    /// <summary>Runs one fix through the Technician and records a maintenance task that ran.</summary>
    /// <param name="approved">Whether the person agreed to this fix.</param>
    private async Task<TechResult> ApplyAsync(PlannedFix pf, bool approved)
    {
        // The approved flag is passed through even when the person declined, so a declined fix
        // still goes through the Technician.
        var result = await Technician.ApplyAsync(pf, _techHost, Policy(), approved, TechLog, Settle);
        // Invalidated after every attempt so the host's next reading reflects what the fix
        // changed.
        _techHost.Invalidate();
        var taskId = pf.Runbook.MaintenanceTask;
        // A maintenance task counts as ran only when the fix was Fixed or DidntHelp; failures
        // and practice runs leave it due.
        if (taskId != null && result.Record.Result is FixResultKind.Fixed or FixResultKind.DidntHelp)
            _app.CustomRunbooks.Ran(taskId);
        return result;
    }

    /// <summary>The support report: current readings, the plan, the log and the runbooks it may name.</summary>
    private string Report() => Technician.SupportReport(_techHost.Read(), _plan,
        TechLog.All(), "Windows PC", Catalogue());

    /// <summary>Rebuilds the cards from the PC's current state.</summary>
    public async Task RefreshCardsAsync()
    {
        // Turning the agent off empties the cards rather than leaving stale ones on screen.
        if (!_app.Services.Settings.AgentEnabled) { Cards.Clear(); return; }
        try
        {
            var state = await ReadAsync();
            var ctx = new AttentionContext(state.NowUtc, null);
            var (_, techSignals) = await TechAsync(ctx);
            // A refresh counts as the person looking at the app (no notifications, no autopilot,
            // nothing saved) and is not a dry run, with no audit entries; at most six cards are kept.
            var pass = await Engine.DecideAsync(state, ctx, Config(), Modes(), Array.Empty<AuditEntry>(),
                Workflows(), lookingAtApp: true, dryRun: false, fixes: techSignals);
            // Cleared only after the pass succeeds; an IO or access failure keeps the current
            // cards, and other exceptions propagate.
            Cards.Clear();
            foreach (var c in pass.Cards.Take(6)) Cards.Add(c);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* keep what's shown */ }
    }

    /// <summary>A completion function for the configured assistant engine, or null when none is usable.</summary>
    private Func<string, string, CancellationToken, Task<string>>? Complete()
    {
        var s = _app.Services.Settings;
        // The built-in engine uses the local model server's URL and key, and returns null when
        // that server has no URL.
        if (s.AssistantEngine == "builtIn")
        {
            var server = _assistant.LocalModels.Server.Url;
            return server is null ? null : AgentRunner.Ollama(new OllamaClient(Http, server, false, true, _assistant.LocalModels.Server.Key), "local");
        }
        // Any other engine must point at a loopback Ollama address; a remote address yields null.
        // A malformed URL throws here.
        var url = new Uri(s.OllamaUrl);
        return OllamaClient.IsLoopback(url) ? AgentRunner.Ollama(new OllamaClient(Http, url), s.OllamaModel) : null;
    }

    private async Task ActAsync(AgentEngine.Card? c)
    {
        if (c is null) return;
        // Acceptance is recorded before the action runs, so it counts even if the action then does
        // nothing.
        await Engine.AcceptedAsync(c.Signal, DateTime.UtcNow);
        switch (c.Signal.Suggestion.Action)
        {
            case SuggestionAction.Page page:
                _navigate(page.Title);
                break;
            case SuggestionAction.Prompt prompt:
                _navigate("Assistant");
                _assistant.AskCommand.Execute(prompt.Text);
                break;
            case SuggestionAction.RunWorkflow:
                _navigate("Workflows");
                break;
            case SuggestionAction.ShowFixLog:
                Dialogs.Info("What Dalrovan fixed", Report());
                break;
            case SuggestionAction.RunFix fix:
                // A fix that ran leaves the card for the refresh to settle.
                if (await RunFixAsync(fix.RunbookId)) return;
                break;
            case SuggestionAction.FollowPlan plan:
            {
                // Without the subscription feature the action is skipped, but the card is still
                // removed below.
                if (!_app.Plan.Allow(ProFeature.AgentPlans)) break;
                var idea = Engine.Store.LoadIdeas().FirstOrDefault(i => i.Id == plan.IdeaId);
                if (idea is null) break;
                _navigate("Assistant");
                await _assistant.FollowPlanAsync(PlanRun.Of(idea.Title, idea.Steps),
                    r => Engine.PlanFinishedAsync(r, DateTime.UtcNow));
                break;
            }
            case SuggestionAction.ResumeThread thread:
            {
                if (!_app.Plan.Allow(ProFeature.AgentPlans)) break;
                var open = Engine.Store.LoadMemory().Threads.FirstOrDefault(x => x.Id == thread.Id);
                if (open is null) break;
                // The open thread is forgotten before being followed, so it isn't offered again.
                await Engine.ForgetThreadAsync(open.Id);
                _navigate("Assistant");
                await _assistant.FollowPlanAsync(PlanRun.Of(open.Title, open.Steps),
                    r => Engine.PlanFinishedAsync(r, DateTime.UtcNow));
                break;
            }
            case SuggestionAction.DraftRoutine draft:
            {
                var now = DateTime.UtcNow;
                var routine = RoutineFinder.Find(Engine.Store.LoadMemory().Events, now, null)
                    .FirstOrDefault(r => r.Key == draft.Key);
                // The routine is added only when it is still found, a workflow can be drafted from
                // it, and the person confirms. Every other path declines the routine so it isn't
                // proposed again.
                if (routine is not null && RoutineFinder.Draft(routine, now) is { } workflow &&
                    Dialogs.Confirm("Add a scheduled workflow",
                        $"“{workflow.Title}” — {workflow.Prompt}\n\n{(workflow.Schedule == WorkflowSchedule.Weekly ? "Every week" : "Every day")}. It asks before each run.",
                        "Add"))
                {
                    new WorkflowStore(_app.Services.DataDirectory).Upsert(workflow);
                    _workflows.Load();
                    _navigate("Workflows");
                    break;
                }
                await Engine.DeclineRoutineAsync(draft.Key);
                break;
            }
        }
        // Reached on every path except a fix that ran, which leaves its card for the refresh.
        Cards.Remove(c);
    }

    private async Task DismissAsync(AgentEngine.Card? c)
    {
        if (c is null) return;
        // Dismissal is recorded with the current config; routine drafts are also declined and
        // threads forgotten, matching what acting on them does.
        await Engine.DismissAsync(c.Signal, Config(), DateTime.UtcNow);
        if (c.Signal.Suggestion.Action is SuggestionAction.DraftRoutine draft) await Engine.DeclineRoutineAsync(draft.Key);
        if (c.Signal.Suggestion.Action is SuggestionAction.ResumeThread thread) await Engine.ForgetThreadAsync(thread.Id);
        Cards.Remove(c);
    }

    /// <summary>True when the Technician has a plan right now for this runbook.</summary>
    public bool HasFix(string runbookId) => _plan.Any(p => p.Runbook.Id == runbookId);

    /// <summary>Runs the planned fix for a runbook. False when there is none, or it didn't run.</summary>
    public async Task<bool> RunFixAsync(string runbookId)
    {
        var pf = _plan.FirstOrDefault(p => p.Runbook.Id == runbookId);
        // False when no plan exists for the runbook, so callers can tell a missing fix from one
        // that ran.
        return pf != null && await RunAsync(pf);
    }

    /// <summary>
    /// Asks the person about one fix and runs it, or, for a finding that can't be fixed here, offers to
    /// copy a support report. True when the fix was run with their approval.
    /// </summary>
    private async Task<bool> RunAsync(PlannedFix pf)
    {
        // Escalated or held-back findings never run. The report is built before the dialog, and
        // the method returns false whether or not it is copied.
        if (pf.Disposition is FixDisposition.Escalate or FixDisposition.Blocked)
        {
            var report = Report();
            if (Dialogs.Confirm(pf.Finding.Title,
                    pf.Finding.Detail + "\n\n" + pf.Runbook.Advice +
                    "\n\nCopy a support report (measurements and what Dalrovan tried; no file names) to send to whoever helps you?",
                    "Copy Report"))
                WpfClipboard.SetText(report);
            return false;
        }

        // Each note begins with a blank line, so empty notes add nothing to the dialog text.
        var admin = pf.Runbook.NeedsAdmin ? "\n\nWindows will ask for administrator approval." : "";
        var restore = pf.Disposition == FixDisposition.Guided
            ? "\n\nDalrovan creates a restore point first; if it can't, nothing is changed."
            : "";
        // Cautions come from a custom or performance runbook with the same id; built-in runbooks
        // have none.
        var custom = _app.CustomRunbooks.All.Select(s => s.Runbook).Concat(PerformanceRunbooks.All)
            .FirstOrDefault(r => r.Id == pf.Runbook.Id);
        var cautions = custom?.Cautions.Select(c => "\n\n" + c) ?? Array.Empty<string>();
        var notes = admin + restore + string.Concat(cautions) +
                    (Policy().DryRun ? "\n\nPractice mode is on: nothing will actually run." : "");
        if (!Dialogs.Confirm(pf.Finding.Title,
                $"{pf.Finding.Detail}\n\nDalrovan will:{(pf.Runbook.Steps.Count > 0 ? "\n" : " ")}{pf.Runbook.WhatItDoes}{notes}",
                "Fix It"))
        {
            // Declining returns false, which leaves the card to the caller.
            await ApplyAsync(pf, false);
            return false;
        }

        var result = await ApplyAsync(pf, true);
        // Every result other than Fixed, practice or DidntHelp is shown as a failure.
        var title = result.Record.Result switch
        {
            FixResultKind.Fixed => "Fixed",
            FixResultKind.DryRun => "Practice run",
            FixResultKind.DidntHelp => "That didn't fix it",
            _ => "Couldn't fix it",
        };
        // Advice is shown only when the fix didn't fully succeed.
        var withAdvice = result.Advice is { } a && result.Record.Result != FixResultKind.Fixed ? $"\n\nNext: {a}" : "";
        Dialogs.Info(title, result.Record.Message + withAdvice);
        await RefreshCardsAsync();
        // True whenever the person approved, whatever the outcome, so the caller leaves the card
        // to the refresh above.
        return true;
    }
}
