/*
 * Lists saved workflows, builds new ones from a title, prompt and schedule, and runs them either
 * on request or on a ten-minute timer. A manual run passes the prompt to the assistant's
 * AskCommand so it plays out in the chat. When the timer finds a workflow due, it either stamps it
 * and raises Ready, or runs it once through RunOnceAsync with unattended tools and stores the
 * answer. Every change goes through WorkflowStore, and Load then rebuilds the rows from the store.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using Dalrovan.App.Services;
using Dalrovan.Core.Assistant;
using Dalrovan.Core.Illustrations;

namespace Dalrovan.App.ViewModels;

/// <summary>A saved workflow, with its schedule and last run to show.</summary>
public sealed class WorkflowRow : ObservableObject
{
    public WorkflowRow(Workflow w) => Workflow = w;
    public Workflow Workflow { get; set; }
    public string Title => Workflow.Title;
    /// <summary>
    /// Example: a weekly workflow that asks first and has run before reads “Every week · asks first
    /// · last run” plus its local time; on-demand workflows get no ask note.
    /// </summary>
    public string Detail => (Workflow.Schedule switch
    {
        WorkflowSchedule.Daily => "Every day",
        WorkflowSchedule.Weekly => "Every week",
        _ => "On demand",
    }) + (Workflow.Schedule != WorkflowSchedule.None
            ? Workflow.AskBeforeRunning ? " · asks first" : " · runs by itself, never removes anything"
            : "")
        + (Workflow.LastRunUtc is { } last ? $" · last run {last.ToLocalTime():g}" : "");
    public string? LastResult => Workflow.LastResult;
}

/// <summary>
/// Saved prompts the assistant runs unattended. Pro only, and bounded: it reports
/// and asks before anything that would remove something.
/// </summary>
public sealed class WorkflowsViewModel : PageViewModel
{
    private readonly AppModel _app;
    private readonly AssistantViewModel _assistant;
    private readonly AssistantTools _unattendedTools;
    private readonly WorkflowStore _store;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Index bound to the schedule choice and cast straight to WorkflowSchedule; Create treats 0 as
    /// not scheduled.
    /// </summary>
    private int _newSchedule;
    private bool _running;
    private bool _triedSave;
    public event Action<Workflow>? Ready;

    public WorkflowsViewModel(AppModel app, AssistantViewModel assistant,
                              ActivityService activity, DailyModel daily)
    {
        _app = app;
        _assistant = assistant;
        // Tools built unattended with a navigate callback that does nothing, used only for runs
        // started by the timer.
        _unattendedTools = new AssistantTools(app, activity, daily, _ => { }, unattended: true);
        _store = new WorkflowStore(app.Services.DataDirectory);
        Load();

        // RunCommand is disabled while a run is being started.
        RunCommand = new AsyncCommand(p => RunAsync(p as WorkflowRow), _ => !_running);
        DeleteCommand = new RelayCommand(p =>
        {
            if (p is not WorkflowRow w) return;
            if (Dialogs.Confirm("Delete workflow", $"Delete “{w.Title}”?", "Delete"))
            { _store.Delete(w.Workflow.Id); Load(); }
        });
        AddTemplateCommand = new RelayCommand(p =>
        {
            if (p is not Workflow w) return;
            // A template is stored under a new id, so adding it twice gives two separate
            // workflows.
            _store.Upsert(w with { Id = Guid.NewGuid().ToString("N") });
            Load();
        });
        CreateCommand = new RelayCommand(Create);
        // Due workflows are checked only on these background-priority ticks, so one that falls due
        // is picked up at the next tick.
        _timer = new DispatcherTimer(TimeSpan.FromMinutes(10), DispatcherPriority.Background,
            async (_, _) => await RunDueAsync(), System.Windows.Threading.Dispatcher.CurrentDispatcher);
        _timer.Start();
    }

    public override string Title => "Workflows";

    /// <summary>What sound Windows may change.</summary>
    public AudioRulesViewModel AudioRules { get; init; } = null!;
    public override string Glyph => "\uE945";

    public ObservableCollection<WorkflowRow> Workflows { get; } = [];
    public IReadOnlyList<Workflow> Templates => WorkflowStore.Templates;
    public AsyncCommand RunCommand { get; }
    public RelayCommand DeleteCommand { get; }
    public RelayCommand AddTemplateCommand { get; }
    public RelayCommand CreateCommand { get; }

    private string _newTitle = "";
    private string _newPrompt = "";

    public string NewTitle { get => _newTitle; set { Set(ref _newTitle, value); Revalidate(); } }
    public string NewPrompt { get => _newPrompt; set { Set(ref _newPrompt, value); Revalidate(); } }

    /// <summary>What's missing, said once the person has tried to save — before that the page is clean.</summary>
    public ObservableCollection<string> Issues { get; } = [];
    public bool HasIssues => Issues.Count > 0;

    private void Revalidate()
    {
        if (!_triedSave) return;
        Issues.Clear();
        if (NewTitle.Trim().Length == 0) Issues.Add("Give it a name, like “Weekly tidy-up”.");
        if (NewPrompt.Trim().Length == 0) Issues.Add("Say what the assistant should do.");
        OnPropertyChanged(nameof(HasIssues));
    }

    public int NewSchedule { get => _newSchedule; set => Set(ref _newSchedule, value); }

    public void Load()
    {
        Workflows.Clear();
        foreach (var w in _store.All()) Workflows.Add(new WorkflowRow(w));
    }

    void Create()
    {
        _triedSave = true;
        Revalidate();
        if (HasIssues) return;
        // Reset so clearing the fields after a save doesn't bring the issues back.
        _triedSave = false;
        // Only a daily or weekly schedule needs Pro; when it is refused, the form keeps its text.
        if (NewSchedule != 0 && !_app.Plan.Allow(Dalrovan.Core.Plans.ProFeature.ScheduledWorkflows)) return;
        // New workflows always start with AskBeforeRunning on, so the timer raises Ready for them
        // instead of running them.
        _store.Upsert(new Workflow(Guid.NewGuid().ToString("N"), NewTitle.Trim(), NewPrompt.Trim(),
            (WorkflowSchedule)NewSchedule, AskBeforeRunning: true, LastRunUtc: null, LastResult: null));
        NewTitle = NewPrompt = "";
        Load();
        _app.ShowResult(StateKind.Saved, "Workflow saved", "Run it from “My workflows” whenever you like.");
    }

    private async Task RunAsync(WorkflowRow? row)
    {
        if (row is null) return;
        _running = true;
        try
        {
            // The slow part blocks the UI thread before it even starts, which froze the whole
            // window for a few seconds. Let the button repaint as "Running…" first.
            await Task.Yield();
            // Going through AskCommand shows the run in the chat and counts it against the message
            // allowance like a typed question.
            _assistant.AskCommand.Execute(row.Workflow.Prompt);
            _store.Upsert(row.Workflow with { LastRunUtc = DateTime.UtcNow });
            Load();
        }
        finally
        {
            _running = false;
        }
    }

    private async Task RunDueAsync()
    {
        // Nothing runs without account access and Pro; due workflows are then handled one at a
        // time, each run awaited before the next.
        if (!_app.AccountAccess || !_app.Plan.IsPro) return;
        foreach (var w in _store.All().Where(w => w.IsDue(DateTime.UtcNow)))
        {
            // Ask-first workflows are not run here: they are stamped as run, handed to Ready, and
            // the loop moves on.
            if (w.AskBeforeRunning) { _store.Upsert(w with { LastRunUtc = DateTime.UtcNow }); Ready?.Invoke(w); continue; }
            try
            {
                var answer = await _assistant.RunOnceAsync(w.Prompt, true, _unattendedTools, CancellationToken.None);
                _store.Upsert(w with { LastRunUtc = DateTime.UtcNow, LastResult = answer });
            }
            catch (Exception ex) when (ex is System.Net.Http.HttpRequestException or InvalidOperationException or TaskCanceledException)
            {
                // A failure is stamped like a run, with its reason stored as the result so the row
                // shows it.
                _store.Upsert(w with { LastRunUtc = DateTime.UtcNow, LastResult = "Couldn't run: " + ex.Message });
            }
        }
        Load();
    }
}
