/*
 * Lists Core's maintenance tasks as tick-box rows and runs the ticked ones through Platform's
 * MaintenanceRunner under the app's busy runner; administrator tasks go to one elevated helper.
 * Tasks with a caution are confirmed first. Each task's result is listed under the tasks and
 * summed up in the result banner, and while a custom runbook is being recorded every task that
 * worked is noted for it.
 */
using System.Collections.ObjectModel;
using Dalrovan.Core.Illustrations;
using Dalrovan.Core.Maintenance;
using Dalrovan.Platform.Windows;

namespace Dalrovan.App.ViewModels;

/// <summary>One task's outcome from the last run, with the task's title for the list.</summary>
public sealed record MaintenanceResultRow(string Title, MaintenanceResult Result)
{
    public bool Succeeded => Result.Succeeded;
    public string Message => Result.Message;
}

public sealed class MaintenanceViewModel : PageViewModel
{
    private readonly AppModel _app;

    public MaintenanceViewModel(AppModel app)
    {
        _app = app;
        // Rows start unticked; ticking one re-asks whether Run can execute.
        foreach (var task in MaintenanceTasks.All)
            Tasks.Add(new Selectable<MaintenanceTask>(task) { SelectionChanged = System.Windows.Input.CommandManager.InvalidateRequerySuggested });
        RunCommand = new AsyncCommand(RunAsync, () => !_app.IsBusy && Tasks.Any(t => t.IsSelected));
    }

    public override string Title => "Maintenance";
    public override string Glyph => "\uE912";

    public ObservableCollection<Selectable<MaintenanceTask>> Tasks { get; } = [];
    /// <summary>The results of the last run, in the order the tasks ran.</summary>
    public ObservableCollection<MaintenanceResultRow> Results { get; } = [];
    public AsyncCommand RunCommand { get; }

    private async Task RunAsync()
    {
        var chosen = Tasks.Where(t => t.IsSelected).Select(t => t.Value).ToList();
        if (chosen.Count == 0) return;
        // Declining the caution prompt runs nothing at all.
        var cautions = chosen.Where(t => t.Caution is not null).ToList();
        if (cautions.Count > 0 && !Dialogs.Confirm("Run maintenance",
                string.Join("\n", cautions.Select(t => $"• {t.Title}: {t.Caution}")), "Run"))
            return;

        // The runner goes to the thread pool, because tasks without steps (old temp files) delete
        // synchronously; it reports no fraction, so the bar stays indeterminate.
        var results = await _app.RunTaskAsync("Running maintenance", (p, ct) =>
        {
            p.SetDetail(string.Join(", ", chosen.Select(t => t.Title)), -1);
            return Task.Run(() => MaintenanceRunner.RunAsync(chosen, ct), ct);
        }, indeterminate: true);

        Results.Clear();
        foreach (var result in results)
        {
            Results.Add(new MaintenanceResultRow(MaintenanceTasks.Find(result.TaskId)?.Title ?? result.TaskId, result));
            // While a runbook is being recorded, each task that worked becomes one of its steps.
            if (result.Succeeded && _app.CustomRunbooks.IsRecording) _app.CustomRunbooks.Ran(result.TaskId);
        }

        var worked = Results.Count(r => r.Succeeded);
        _app.ShowResult(
            worked == 0 ? StateKind.Problem : worked < Results.Count ? StateKind.Partial : StateKind.Success,
            worked == 0 ? "Maintenance didn't work" : worked < Results.Count ? "Maintenance done, with problems" : "Maintenance done",
            string.Join("\n", Results.Select(r => $"{(r.Succeeded ? "✓" : "✗")} {r.Title}: {r.Message}")));
        // Clearing caches and temporary files changes free space that other pages show.
        if (worked > 0) _app.NotifyChanged();
    }
}
