/*
 * The Recycle Bin & History page: every cleanup run from the audit log, newest first, as
 * HistoryEntryRow, and what this user's Recycle Bin holds now. Put Back restores a run's items, or
 * a single item of a run or of the bin, through RemovalManager, logs what came back as a Put Back
 * entry and reports the outcome in the result banner, with RemovalManager's reason for anything
 * that stayed. Both lists are read again off the UI thread each time the page is shown and after
 * every put-back.
 */
using System.Collections.ObjectModel;
using Dalrovan.Core.Illustrations;
using Dalrovan.Core.Models;
using Dalrovan.Core.Safety;
using Dalrovan.Platform.Windows;

namespace Dalrovan.App.ViewModels;

public sealed class HistoryViewModel : PageViewModel
{
    private readonly AppModel _app;
    private string _summary = "";

    public HistoryViewModel(AppModel app)
    {
        _app = app;
        RefreshCommand = new AsyncCommand(RefreshAsync, () => !_app.IsBusy);
        PutBackCommand = new AsyncCommand(p => PutBackAsync(p as HistoryEntryRow), p => !_app.IsBusy && p is HistoryEntryRow { CanPutBack: true });
        RestoreItemCommand = new AsyncCommand(RestoreItemAsync, p => !_app.IsBusy && p is RecycleBinItem or RemovedItem);
    }

    public override string Title => "Recycle Bin & History";
    public override string Glyph => "\uE81C";

    public ObservableCollection<HistoryEntryRow> Entries { get; } = [];
    /// <summary>What this user's Recycle Bin holds, newest first.</summary>
    public ObservableCollection<RecycleBinItem> BinItems { get; } = [];
    public string Summary { get => _summary; private set => Set(ref _summary, value); }

    public AsyncCommand RefreshCommand { get; }
    /// <summary>Takes the HistoryEntryRow whose items go back.</summary>
    public AsyncCommand PutBackCommand { get; }
    /// <summary>Takes the RecycleBinItem, or the single item of a run, that goes back.</summary>
    public AsyncCommand RestoreItemCommand { get; }

    public override void OnShown()
    {
        if (RefreshCommand.CanExecute(null)) RefreshCommand.Execute(null);
    }

    private async Task RefreshAsync()
    {
        var services = _app.Services;
        // The log file and every drive's bin are read on the thread pool.
        var (entries, bin) = await Task.Run(() => (services.Log.Entries(), services.RecycleBin.ListItems()));
        Entries.Clear();
        foreach (var entry in entries) Entries.Add(new HistoryEntryRow(entry));
        BinItems.Clear();
        foreach (var item in bin) BinItems.Add(item);
        Summary = $"{Formatting.Count(entries.Count, "cleanup")} in History · the Recycle Bin holds "
                  + $"{Formatting.Count(bin.Count, "item")} ({Formatting.Bytes(bin.Sum(i => i.Size))})";
    }

    private Task PutBackAsync(HistoryEntryRow? row) =>
        row is { CanPutBack: true }
            ? RestoreAsync(row.Summary, row.Items.Where(i => i.RecycledPath is not null).ToList())
            : Task.CompletedTask;

    private Task RestoreItemAsync(object? item) => item switch
    {
        RecycleBinItem bin => RestoreAsync(bin.Name, [new RemovedItem(bin.OriginalPath, bin.DataPath, bin.Size)]),
        RemovedItem removed => RestoreAsync(Path.GetFileName(removed.OriginalPath), [removed]),
        _ => Task.CompletedTask,
    };

    /// <summary>
    /// Restores each item, logs the ones that came back as one Put Back entry and shows the outcome;
    /// at most six reasons are listed for the items that stayed.
    /// </summary>
    private async Task RestoreAsync(string what, List<RemovedItem> items)
    {
        var removal = _app.Services.Removal;
        var outcomes = await Task.Run(() => items.Select(i => (Item: i, Outcome: removal.Restore(i))).ToList());
        var back = outcomes.Where(o => o.Outcome == RestoreOutcome.Restored).Select(o => o.Item).ToList();
        var stayed = outcomes.Where(o => o.Outcome != RestoreOutcome.Restored).ToList();
        if (back.Count > 0)
        {
            _app.Services.Log.Append(new AuditEntry
            {
                Kind = CleanupKind.Restore, Summary = "Put back: " + what,
                ItemCount = back.Count, Bytes = back.Sum(i => i.Size), Items = back, FailureCount = stayed.Count,
            });
            _app.NotifyChanged();
        }

        var message = $"Put back {Formatting.Count(back.Count, "item")} ({Formatting.Bytes(back.Sum(i => i.Size))}).";
        if (stayed.Count > 0)
            message += $"\n\n{Formatting.Count(stayed.Count, "item stayed", "items stayed")}:\n"
                       + string.Join("\n", stayed.Take(6).Select(o => $"• {Path.GetFileName(o.Item.OriginalPath)}: {RemovalManager.Describe(o.Outcome)}"))
                       + (stayed.Count > 6 ? $"\n…and {stayed.Count - 6} more." : "");
        _app.ShowResult(back.Count == 0 ? StateKind.Problem : stayed.Count > 0 ? StateKind.Partial : StateKind.Success,
            back.Count == 0 ? what + ": nothing was put back" : stayed.Count > 0 ? what + ": put back, with some left" : what + ": put back",
            message);
        await RefreshAsync();
    }
}
