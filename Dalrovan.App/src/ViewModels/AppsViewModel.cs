/*
 * Loads installed programs through the app model's busy runner, fills Rows and shows them through
 * the default collection view, whose filter and sort come from Search and Sort. Rows with no size
 * and a recorded location are measured in the background after the list appears. Selecting a row
 * recomputes Plan and PlanText, which gate the uninstall command and fill its confirmation. A
 * confirmed uninstall runs as a cancellable task, logs an audit entry and drops the row. It then
 * looks for leftover AppData folders, measures them and, after a second confirmation, passes them
 * to RemoveAsync.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows.Data;
using Dalrovan.Core.Apps;
using Dalrovan.Core.Models;
using Dalrovan.Platform.Windows;

namespace Dalrovan.App.ViewModels;

/// <summary>Installed apps with their measured size and an uninstall.</summary>
public sealed class AppsViewModel : PageViewModel
{
    private readonly AppModel _app;
    private AppRow? _selected;
    /// <summary>
    /// Empty until the first load finishes; OnShown reads an empty list as "not loaded yet".
    /// </summary>
    private List<InstalledApp> _all = [];

    private Choice<string> _sort;
    private string _search = "";
    private string _summary = "";

    public ObservableCollection<AppRow> Rows { get; } = [];

    public AppsViewModel(AppModel app)
    {
        _app = app;

        // The second value is handed to SortDescription as a property name, so each must match an
        // AppRow property exactly.
        Sorts = [new("Name", "Name"), new("Size", "Size"), new("Last opened", "SortLastOpened")];
        _sort = Sorts[0];

        View = CollectionViewSource.GetDefaultView(Rows);
        // An empty search keeps every row; otherwise the name or publisher must contain the text,
        // ignoring case, so "photo" keeps a row named "Photo Editor".
        View.Filter = o => o is AppRow r
            && (_search.Length == 0
                || r.Name.Contains(_search, StringComparison.CurrentCultureIgnoreCase)
                || r.Publisher.Contains(_search, StringComparison.CurrentCultureIgnoreCase));
        ApplySort();

        RefreshCommand = new AsyncCommand(LoadAsync, () => !_app.IsBusy);
        // A null Plan passes the Kind test, so the Selected check is what disables the command
        // when nothing is selected.
        UninstallCommand = new AsyncCommand(UninstallAsync, () => !_app.IsBusy && Selected != null && Plan?.Kind != UninstallKind.None);
        // The length test rejects bare drive roots: "C:\" has three characters and is never
        // revealed.
        RevealCommand = new RelayCommand(() => { if (Selected?.App.InstallLocation is { } l) AppModel.Reveal(l); },
            () => Selected?.App.InstallLocation is { Length: > 3 });
    }

    public override string Title => "Apps";
    public override string Glyph => "\uE71D";

    public ICollectionView View { get; }
    public List<Choice<string>> Sorts { get; }

    public AsyncCommand RefreshCommand { get; }
    public RelayCommand ClearSearchCommand => new(() => Search = "");
    public AsyncCommand UninstallCommand { get; }
    public RelayCommand RevealCommand { get; }

    public string Summary
    {
        get => _summary;
        private set => Set(ref _summary, value);
    }

    public string Search
    {
        get => _search;
        set
        {
            // Set reports only real changes, and null becomes "" so the filter's Length check can
            // run; Refresh re-applies the filter.
            if (Set(ref _search, value ?? ""))
                View.Refresh();
        }
    }

    public Choice<string> Sort
    {
        get => _sort;
        set
        {
            if (Set(ref _sort, value))
                ApplySort();
        }
    }

    public AppRow? Selected
    {
        get => _selected;
        set
        {
            // Plan, PlanText and HasSelection are computed from Selected, so their change notices
            // must be raised here.
            if (!Set(ref _selected, value)) return;
            OnPropertyChanged(nameof(Plan));
            OnPropertyChanged(nameof(PlanText));
            OnPropertyChanged(nameof(HasSelection));
        }
    }

    public bool HasSelection => Selected != null;

    /// <summary>The registered command and how the selected app would be uninstalled.</summary>
    public UninstallPlan? Plan => Selected != null
        ? CommandLine.Plan(Selected.App,
            system32: Path.Combine(_app.Services.Folders.WindowsDir, "System32"))
        : null;

    public string PlanText
    {
        get
        {
            // Plan builds a new plan on every read, so it is read once here.
            var p = Plan;
            if (p == null) return "";
            var cmd = p.Command?.Display;
            // With no command, only the description is shown; otherwise the command follows on a
            // second line after "Runs: ".
            return cmd == null ? p.Description : $"{p.Description}\nRuns: {cmd}";
        }
    }

    private void ApplySort()
    {
        View.SortDescriptions.Clear();
        // Name sorts A to Z; Size and Last opened sort descending, so the largest or most recent
        // come first.
        var dir = Sort.Value == "Name" ? ListSortDirection.Ascending : ListSortDirection.Descending;
        View.SortDescriptions.Add(new SortDescription(Sort.Value, dir));
    }

    public override void OnShown()
    {
        // The busy check keeps a first show from starting a second run while one is in progress.
        if (_all.Count == 0 && !_app.IsBusy)
            RefreshCommand.Execute(null);
    }

    private async Task LoadAsync()
    {
        var folders = _app.Services.Folders;
        _all = await _app.RunAsync<List<InstalledApp>>(
            "Reading installed apps",
            (_, __) => InstalledApps.Read(folders));

        Rows.Clear();
        foreach (var a in _all)
            Rows.Add(new AppRow(a));

        Summary = Formatting.Count(_all.Count, "app") + " installed";

        // Measuring folders is slow, so it happens after the list is already on screen.
        // Only folders with a recorded location are measured.
        var missing = Rows.Where(r => r.Size == 0 && r.App.InstallLocation is { Length: > 3 }).ToList();
        // The task is not awaited, so LoadAsync returns while at most three folders are measured
        // at once. Each size is set through the dispatcher because the rows are bound to the UI.
        _ = Task.Run(() => Parallel.ForEach(missing, new ParallelOptions { MaxDegreeOfParallelism = 3 },
            row =>
            {
                var size = InstalledApps.MeasureInstall(row.App);
                System.Windows.Application.Current?.Dispatcher.BeginInvoke(() => row.Size = size);
            }));
    }

    private async Task UninstallAsync()
    {
        // Both are captured up front because Selected is cleared further down.
        if (Selected is not { } row || Plan is not { } plan) return;
        var app = row.App;

        if (!Dialogs.Confirm(
                $"Uninstall {app.Name}",
                $"{PlanText}\n\n" +
                $"Afterwards Dalrovan looks for folders {app.Name} left in AppData and asks before moving them to the Recycle Bin.",
                "Uninstall"))
            return;

        var progress = new Progress<string>(s => _app.Progress.SetDetail(s, -1));
        var result = await _app.RunTaskAsync<UninstallResult>(
            "Uninstalling",
            (_, ct) => InstalledApps.UninstallAsync(app, plan, progress, ct),
            canCancel: true);

        // Only Removed goes on to logging and the leftover search; any other outcome shows its
        // message, and Verified also reloads the list.
        if (result.Outcome != UninstallOutcome.Removed)
        {
            Dialogs.Info($"Uninstall {app.Name}", result.Message);
            if (result.Outcome == UninstallOutcome.Verified)
                await LoadAsync();
            return;
        }

        _app.Services.Log.Append(new Dalrovan.Core.Safety.AuditEntry
        {
            Kind = CleanupKind.Uninstall,
            Summary = $"Uninstalled {app.Name}",
            ItemCount = 1,
            Bytes = row.Size
        });
        Rows.Remove(row);
        // The app is gone from _all by the time _all is passed to LeftoverFinder.Find below.
        _all.Remove(app);
        Selected = null;

        // Leftovers are AppData folders that nothing points to any more.
        var validator = _app.Services.Validator;
        var leftovers = LeftoverFinder.Find(app, _app.Services.Folders, _all)
            .Where(l => validator.IsRemovable(l.Path, allowAppDataFolder: true))
            .ToList();

        if (leftovers.Count == 0)
        {
            Dialogs.Info($"Uninstall {app.Name}", $"{app.Name} was removed. No leftover folders were found.");
            _app.NotifyChanged();
            return;
        }

        // Measuring runs through the busy runner with its cancellation token, so no one folder
        // size blocks the dialog.
        var sized = await _app.RunAsync<List<(Leftover L, long Bytes)>>(
            "Measuring leftovers",
            (_, ct) => leftovers.Select(l => (l, Dalrovan.Core.Scan.DiskUsage.Measure(l.Path, ct: ct).Bytes)).ToList());

        var list = string.Join("\n", sized.Select(s => $"• {s.L.Path} ({Formatting.Bytes(s.Bytes)})"));
        if (!Dialogs.Confirm(
                "Leftover folders",
                $"{app.Name} was removed. It left {Formatting.Count(sized.Count, "folder")} in AppData " +
                $"({Formatting.Bytes(sized.Sum(s => s.Bytes))}):\n\n{list}\n\n" +
                "They usually hold its settings and caches. You can put them back from History.",
                "Move to Recycle Bin"))
        {
            // Declining still raises NotifyChanged because the uninstall itself already happened.
            _app.NotifyChanged();
            return;
        }

        // Each request carries the size measured above, and the batch is filed under Uninstall
        // with the app's name as its label. These folders sit directly in AppData, which only
        // this leftover phase may remove.
        await _app.RemoveAsync(sized.Select(s => new Dalrovan.Core.Safety.RemovalRequest(s.L.Path, s.Bytes)).ToList(),
            CleanupKind.Uninstall, app.Name + " leftovers", allowAppDataFolders: true);
    }
}
