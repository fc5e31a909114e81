/*
 * Scans for junk, shows it as selectable category rows, and sends the chosen items to the Recycle
 * Bin. ScanAsync rebuilds Categories and gives each row Recount as a callback, so ticking an item
 * updates the totals. CleanAsync turns the selections into removal requests and, once removal
 * returns, drops the items whose paths were all removed. SafeTotal, FoundTotal, SelectedTotal and
 * Badge are always worked out again from Categories and never kept apart from it.
 */
using System.Collections.ObjectModel;
using Dalrovan.Core.Cleanup;
using Dalrovan.Core.Models;
using Dalrovan.Core.Safety;
using Dalrovan.Core.Scan;
using Dalrovan.Platform.Windows;

namespace Dalrovan.App.ViewModels;

public sealed class CleanupViewModel : PageViewModel
{
    private readonly AppModel _app;
    private long _safeTotal, _foundTotal, _selectedTotal;
    private bool _hasScanned;

    public ObservableCollection<JunkCategoryRow> Categories { get; } = [];

    public CleanupViewModel(AppModel app)
    {
        _app = app;
        // Passes the last walk's root as already-known sizes; it is null until a walk exists.
        ScanCommand = new AsyncCommand(() => ScanAsync(_app.LastWalk?.Root), () => !_app.IsBusy);
        CleanCommand = new AsyncCommand(CleanAsync, () => !_app.IsBusy && SelectedTotal > 0);
    }

    public override string Title => "Smart Cleanup";
    public override string Glyph => "\uE74D";
    public AsyncCommand ScanCommand { get; }
    public AsyncCommand CleanCommand { get; }

    public bool HasScanned
    {
        get => _hasScanned;
        private set => Set(ref _hasScanned, value);
    }

    public long SafeTotal
    {
        get => _safeTotal;
        private set => Set(ref _safeTotal, value);
    }

    public long FoundTotal
    {
        get => _foundTotal;
        private set => Set(ref _foundTotal, value);
    }

    public long SelectedTotal
    {
        get => _selectedTotal;
        private set
        {
            // SelectedText is derived from SelectedTotal, so it is raised only when Set reports a
            // real change.
            if (Set(ref _selectedTotal, value))
                OnPropertyChanged(nameof(SelectedText));
        }
    }

    public string SelectedText => SelectedTotal <= 0
        ? "Nothing selected"
        : "Clean " + Formatting.Bytes(SelectedTotal);

    public string Explanation =>
        "Safe items are selected for you. Review items are listed but left unselected: check them first. "
        + "Everything goes to the Recycle Bin, and History can put it back.";

    public async Task ScanAsync(Dalrovan.Core.Scan.StorageNode? knownSizes)
    {
        CleanupContext ctx = _app.Services.CleanupContext(knownSizes);
        IReadOnlyList<JunkCategory> cats = await _app.RunAsync("Looking for junk", (p, ct) => new CleanupEngine().Scan(ctx, p, null, ct));
        Categories.Clear();
        // A category with no items stays only if it carries informational text. Array.IndexOf
        // gives -1 for a group missing from GroupOrder, so such groups sort before every listed
        // group; ties go largest first.
        foreach (JunkCategory c in cats
                     .Where(c => c.Items.Count > 0 || c.Informational != null)
                     .OrderBy(c => Array.IndexOf(CleanupEngine.GroupOrder, c.Group))
                     .ThenByDescending(c => c.TotalSize))
            Categories.Add(new JunkCategoryRow(c, Recount));
        HasScanned = true;
        _app.Services.UpdateSettings(_app.Services.Settings with { LastSmartScanUtc = DateTime.UtcNow });
        Recount();
    }

    private void Recount()
    {
        // Example: a Safe item of 100 MB that is ticked and a Review item of 50 MB that is not
        // give SafeTotal 100 MB, FoundTotal 150 MB and SelectedTotal 100 MB.
        List<Selectable<JunkItem>> all = Categories.SelectMany(c => c.Items).ToList();
        SafeTotal = all.Where(i => i.Value.Risk == RiskLevel.Safe).Sum(i => i.Value.Size);
        FoundTotal = all.Sum(i => i.Value.Size);
        SelectedTotal = all.Where(i => i.IsSelected).Sum(i => i.Value.Size);
        Badge = SafeTotal > 0 ? Formatting.Bytes(SafeTotal) : null;
    }

    private async Task CleanAsync()
    {
        List<Selectable<JunkItem>> chosen = Categories.SelectMany(c => c.Items).Where(i => i.IsSelected).ToList();
        // This depends on the order of the RiskLevel values: anything at Advanced or above needs
        // confirmation, and declining cancels the whole clean.
        if (chosen.Any(i => i.Value.Risk >= RiskLevel.Advanced)
            && !Dialogs.ConfirmDanger("Advanced items selected",
                "Some selected items are marked Advanced. They may be hard to recreate. Continue?"))
            return;

        // An item's size is split evenly across its paths with integer division, so 10 bytes over
        // 3 paths gives 3 each and drops 1. An item with no paths adds no requests, and its
        // division never runs.
        List<RemovalRequest> requests = chosen.SelectMany(i => i.Value.Paths.Select(p =>
            new RemovalRequest(p, i.Value.Size / i.Value.Paths.Count))).ToList();
        RemovalResult? result = await _app.RemoveAsync(requests, CleanupKind.SmartClean, "Smart Cleanup", allowAppDataFolders: false);
        // A null result leaves every row as it was.
        if (result == null) return;

        HashSet<string> removed = result.Removed.Select(r => r.OriginalPath).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (JunkCategoryRow cat in Categories.ToList())
        {
            // An item leaves the list only when every one of its paths was removed, so a partly
            // removed item stays. Paths are normalized so they match the removed paths, and the
            // raw path is used if normalizing fails.
            foreach (Selectable<JunkItem> sel in cat.Items.Where(i => i.Value.Paths.All(p =>
                         removed.Contains(WinPath.TryNormalize(p, out var normalized, out _) ? normalized : p))).ToList())
                cat.Items.Remove(sel);
            // A category that is now empty is dropped unless it has informational text to show.
            if (cat.Items.Count == 0 && cat.Category.Informational == null)
                Categories.Remove(cat);
        }
        Recount();
    }
}
