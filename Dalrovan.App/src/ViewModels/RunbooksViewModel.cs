/*
 * Drives the Runbooks page, which shows two lists: the fixed ready-made performance runbooks, each
 * wrapped in a ReadyMadeRow, and the user's stored runbooks, each wrapped in a RunbookRow in Rows.
 * New, record, import and edit first pass the plan check in Plan.Allow, then save the editor's
 * result to CustomRunbooks. Refresh rebuilds Rows and re-announces the computed flags whenever the
 * store or plan changes, and whenever the page is shown. File-access failures during saves are
 * caught by Try and shown in a dialog rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Dalrovan.App.Services;
using Dalrovan.Core.Plans;
using Dalrovan.Core.Tech;
using Microsoft.Win32;

namespace Dalrovan.App.ViewModels;

public sealed record ReadyMadeRow(CustomRunbook Runbook)
{
    public string Title => Runbook.Title;
    public string About => Runbook.About;
    public string StepsText => Runbook.PlainSteps;
    public string RunName => "Run " + Runbook.Title;
    public string CustomiseName => "Make my own copy of " + Runbook.Title;
}

public sealed class RunbookRow : ObservableObject
{
    /// <summary>
    /// Problem holds the first reason the runbook can't run from its source, explained, or null.
    /// </summary>
    public RunbookRow(StoredRunbook stored, Action<string, bool> set)
    {
        Stored = stored;
        _set = set;
        Problem = stored.Runbook.Problems(stored.Source) is [var first, ..] ? CustomRunbook.Explain(first) : null;
    }

    public StoredRunbook Stored { get; }

    public string Title => Stored.Runbook.Title;
    public string About => Stored.Runbook.About;
    public bool HasAbout => About.Length > 0;

    /// <summary>
    /// Stored.From wins when set; otherwise a file-sourced runbook reads "From a file" and any
    /// other source gets an empty string.
    /// </summary>
    public string From => Stored.From
        ?? (Stored.Source == RunbookSource.Shared ? "From a file" : "");

    public string StepsText => Stored.Runbook.PlainSteps;
    public string? Problem { get; }
    public bool HasProblem => Problem is not null;
    /// <summary>
    /// RunCommand uses this as its can-execute check, so any runbook with a Problem text has its
    /// Run button disabled.
    /// </summary>
    public bool CanRun => Problem is null;

    /// <summary>
    /// Every trigger kind except "manual" shows the trigger line.
    /// </summary>
    public bool HasTrigger => Stored.Runbook.When.Kind != "manual";
    public string TriggerText => "Offer it when: " + Stored.Runbook.WhenText;
    public bool Enabled
    {
        get => Stored.Enabled;
        // The setter doesn't change Stored. It passes the runbook Id and the new value to the
        // callback the page supplies, which calls CustomRunbooks.Enable inside Try.
        set => _set(Stored.Runbook.Id, value);
    }
    readonly Action<string, bool> _set;
}

public sealed class RunbooksViewModel : PageViewModel
{
    readonly AppModel _app;

    public override string Title => "Runbooks";
    public override string Glyph => "\uE9D5";

    public string Explanation =>
        "Step-by-step fixes: Dalrovan's own for performance, and any you write. " +
        "Built from maintenance tasks and plain steps; never from commands.";

    public IReadOnlyList<ReadyMadeRow> ReadyMade { get; }

    public ObservableCollection<RunbookRow> Rows { get; } = new();

    public bool IsPro => _app.Plan.IsPro;
    /// <summary>
    /// Only Pro users see the empty state, because non-Pro users always get an empty Rows from
    /// Refresh.
    /// </summary>
    public bool IsEmpty => IsPro && Rows.Count == 0;
    public bool IsRecording => _app.CustomRunbooks.IsRecording;

    public string RecordText => IsRecording ? "Stop Recording" : "Record";
    public string RecordingText =>
        "Recording. Run tasks on the Maintenance page as usual; Dalrovan notes each " +
        "one that works (" + _app.CustomRunbooks.Recorded + " so far). Then come back and stop.";

    public string Pitch => PlanLimits.Detail(ProFeature.CustomRunbooks);

    public RelayCommand UpgradeCommand { get; }
    public RelayCommand NewCommand { get; }
    public RelayCommand RecordCommand { get; }
    public RelayCommand ImportCommand { get; }
    public RelayCommand TeamCommand { get; }
    public AsyncCommand RunCommand { get; }
    public AsyncCommand RunReadyMadeCommand { get; }
    public RelayCommand CustomiseCommand { get; }
    public RelayCommand EditCommand { get; }
    public RelayCommand ShareCommand { get; }
    public RelayCommand ExportCommand { get; }
    public RelayCommand DeleteCommand { get; }

    public RunbooksViewModel(AppModel app, AgentService agent)
    {
        _app = app;

        ReadyMade = [.. PerformanceRunbooks.All.Select(r => new ReadyMadeRow(r))];

        UpgradeCommand = new(() => _app.Plan.Allow(ProFeature.CustomRunbooks));
        NewCommand = new(() => Edit(new(CustomRunbooks.Blank(), RunbookSource.Own, true, null)));
        RecordCommand = new(Record);
        ImportCommand = new(Import);
        TeamCommand = new(() => RunbookWindows.Team(_app, null));

        RunCommand = new(
            p => p is RunbookRow r ? agent.RunCustomAsync(r.Stored) : Task.CompletedTask,
            p => p is RunbookRow r && r.CanRun);

        RunReadyMadeCommand = new(p => p is ReadyMadeRow r ? agent.RunPerformanceAsync(r.Runbook) : Task.CompletedTask);

        CustomiseCommand = new(p =>
        {
            // The copy gets a fresh Id so it stays separate from the ready-made original when
            // saved.
            if (p is ReadyMadeRow r) Edit(new(
                r.Runbook with { Id = CustomRunbook.NewId() },
                RunbookSource.Own, true, null));
        });

        EditCommand = new(p => { if (p is RunbookRow r) Edit(r.Stored); });
        ShareCommand = new(p => { if (p is RunbookRow r) RunbookWindows.Team(_app, r.Stored.Runbook); });
        ExportCommand = new(p => { if (p is RunbookRow r) Export(r.Stored.Runbook); });

        DeleteCommand = new(p =>
        {
            if (p is not RunbookRow r) return;
            // If the user cancels the confirmation, nothing is deleted.
            if (!Dialogs.Confirm($"Delete “{r.Title}”?",
                    "It's removed from this PC. A copy shared with your team stays there.", "Delete")) return;
            Try(() => _app.CustomRunbooks.Delete(r.Stored.Runbook.Id));
        });

        // Both events, plus OnShown, lead to a full rebuild of Rows.
        _app.CustomRunbooks.Changed += Refresh;
        _app.Plan.PlanChanged += Refresh;
        Refresh();
    }

    public override void OnShown() => Refresh();

    void Refresh()
    {
        // Rows is always cleared first, so a plan downgrade empties the list on the next refresh.
        Rows.Clear();
        if (IsPro)
            foreach (var r in _app.CustomRunbooks.All)
                Rows.Add(new(r, (id, on) => Try(() => _app.CustomRunbooks.Enable(id, on))));

        // These properties are computed from _app rather than stored, so the bindings only update
        // when they are announced here.
        foreach (var key in new[]
        {
            nameof(IsPro), nameof(IsEmpty), nameof(IsRecording),
            nameof(RecordText), nameof(RecordingText),
        })
            OnPropertyChanged(key);
    }

    static void Try(Action save)
    {
        // Only IOException and UnauthorizedAccessException become an error dialog; any other
        // exception still propagates to the caller.
        try { save(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Dialogs.Error("Couldn't save your runbooks: " + ex.Message);
        }
    }

    void Edit(StoredRunbook s)
    {
        // The plan check runs before the editor opens, so a disallowed user never sees it. A null
        // result from the editor means nothing is saved.
        if (!_app.Plan.Allow(ProFeature.CustomRunbooks) || RunbookWindows.Edit(s) is not { } saved) return;
        Try(() => _app.CustomRunbooks.Save(saved));
    }

    void Record()
    {
        if (!_app.Plan.Allow(ProFeature.CustomRunbooks)) return;
        // The command toggles. The first press starts recording and returns; the next press stops
        // recording and collects what was recorded.
        if (!IsRecording) { _app.CustomRunbooks.StartRecording(); return; }

        var r = _app.CustomRunbooks.StopRecording();
        if (r is null) { Dialogs.Info("Nothing recorded", "No maintenance task finished while recording, so there's nothing to save."); return; }
        // The recorded runbook goes through the same editor as a new one, so the user can review
        // it before it is saved.
        Edit(new(r, RunbookSource.Own, true, null));
    }

    void Import()
    {
        if (!_app.Plan.Allow(ProFeature.CustomRunbooks)) return;
        var dialog = new OpenFileDialog { Title = "Import a runbook", Filter = "Runbook (*.json)|*.json" };
        if (dialog.ShowDialog() != true) return;

        Try(() =>
        {
            // Files over 32 × 1024 = 32,768 bytes are refused without being read. Otherwise Import
            // returns a problem text, or null on success.
            var problem = new FileInfo(dialog.FileName).Length > CustomRunbook.MaxBytes
                ? CustomRunbook.Explain("file")
                : _app.CustomRunbooks.Import(File.ReadAllText(dialog.FileName), null);
            if (problem is not null) Dialogs.Error(problem);
        });
    }

    static void Export(CustomRunbook r)
    {
        // Each character that isn't valid in a file name becomes '-'. For example, the title
        // "CPU/Disk: fix" becomes "CPU-Disk- fix".
        var safe = string.Concat(r.Title.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '-' : c));
        var dialog = new SaveFileDialog
        {
            Title = "Export the runbook",
            Filter = "Runbook (*.json)|*.json",
            FileName = safe + ".json"
        };
        if (dialog.ShowDialog() == true)
            Try(() => File.WriteAllText(dialog.FileName, r.Encoded()));
    }
}
