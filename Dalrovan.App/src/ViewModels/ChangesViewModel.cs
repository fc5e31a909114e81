/*
 * Compares a stored snapshot of apps, startup items and default apps with a fresh reading of the
 * PC, and shows each difference as a row with an undo action. A dispatcher timer asks the store
 * for a daily snapshot in the background. ReloadAsync lists stored snapshots, marks the ones a
 * free plan may not open as locked, restores or picks a base, and then runs CompareAsync. Picking
 * a snapshot goes through the Selected setter, which enforces the plan limit before comparing.
 * Undo either hands a page name to Navigate or opens the Settings default-apps page.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using Dalrovan.Core.Changes;
using Dalrovan.Core.Models;
using Dalrovan.Core.Plans;
using Dalrovan.Platform.Windows;

namespace Dalrovan.App.ViewModels;

/// <summary>One change, with the most useful way to undo it.</summary>
public sealed class ChangeRowViewModel(
    ChangeDiff.Change change, Action<ChangeDiff.Change> undo)
{
    public ChangeDiff.Change Change { get; } = change;

    public string Text => Change.Text;

    /// <summary>
    /// Any kind other than "app" or "startup" is shown as a setting.
    /// </summary>
    public string Kind => Change.Item.Kind switch
    {
        "app" => "App",
        "startup" => "Startup",
        _ => "Setting",
    };

    /// <summary>
    /// Only startup rows show a detail, which is the item's key.
    /// </summary>
    public string Detail => Change.Item.Kind == "startup" ? Change.Item.Key : "";

    /// <summary>
    /// Changes whose undo is None get an empty title, and CanUndo lets the view hide the button
    /// for them.
    /// </summary>
    public string UndoTitle => Change.Undo switch
    {
        ChangeDiff.Undo.TurnOffStartup => "Turn off…",
        ChangeDiff.Undo.Uninstall => "Uninstall…",
        ChangeDiff.Undo.OpenSettings => "Change back…",
        _ => "",
    };

    public bool CanUndo => Change.Undo != ChangeDiff.Undo.None;

    /// <summary>
    /// The command captures the constructor's change and callback, so each row undoes exactly its
    /// own change.
    /// </summary>
    public RelayCommand UndoCommand { get; } = new(() => undo(change));
}

public sealed class ChangesViewModel : PageViewModel
{
    private readonly AppModel _app;
    private readonly ChangeStore _store;

    public ObservableCollection<SnapshotChoice> Snapshots { get; } = new();
    public ObservableCollection<ChangeRowViewModel> Rows { get; } = new();

    public override string Title => "Changes";
    public override string Glyph => "\uE81C";

    private string _summary = "";
    public string Summary { get => _summary; private set => Set(ref _summary, value); }

    private string _label = "";
    public string Label { get => _label; set => Set(ref _label, value); }

    private string? _note;
    public string? Note
    {
        get => _note;
        private set { Set(ref _note, value); OnPropertyChanged(nameof(HasNote)); }
    }

    public bool HasNote => _note != null;

    private bool _loading;
    public bool Loading
    {
        get => _loading;
        // HasNoSnapshots depends on Loading, so it is raised here too.
        private set { Set(ref _loading, value); OnPropertyChanged(nameof(HasNoSnapshots)); }
    }

    /// <summary>
    /// Kept false while loading, so the empty state does not show before the list has been read.
    /// </summary>
    public bool HasNoSnapshots => !_loading && Snapshots.Count == 0;

    private SnapshotChoice? _selected;
    public SnapshotChoice? Selected
    {
        get => _selected;
        set
        {
            // Null, which arrives while the list is being cleared, and a re-pick of the current
            // item are ignored to avoid a needless comparison.
            if (value == null || ReferenceEquals(value, _selected)) return;

            if (!ChangeDiff.FreeCanUse(value.Snapshot, Snapshots.Select(s => s.Snapshot).ToList()) &&
                !_app.Plan.Allow(ProFeature.ChangeHistory))
            {
                // Raising the change without storing the value makes a bound picker re-read the
                // old selection and snap back.
                OnPropertyChanged(nameof(Selected));
                return;
            }
            Set(ref _selected, value);
            // The comparison is started without awaiting, so the setter returns at once.
            _ = CompareAsync();
        }
    }

    public AsyncCommand RefreshCommand { get; }
    public AsyncCommand SnapshotCommand { get; }

    public string Explanation =>
        "What was installed, added or changed since an earlier day, and how to undo it. " +
        "Dalrovan keeps one snapshot a day of your apps, startup items and default apps.";

    public Action<string>? Navigate { get; init; }

    public ChangesViewModel(AppModel app)
    {
        _app = app;
        _store = new ChangeStore(Path.Combine(app.Services.DataDirectory, "changes"));
        RefreshCommand = new AsyncCommand(ReloadAsync, () => !_loading);
        SnapshotCommand = new AsyncCommand(MarkAsync, () => !_loading);

        // With the window left open overnight there'd otherwise be nothing until
        // someone opens this page. Cheap to ask once an hour.
        _daily = new System.Windows.Threading.DispatcherTimer(
            TimeSpan.FromMinutes(3), System.Windows.Threading.DispatcherPriority.Background,
            (_, _) => TakeDailyIfDue(), System.Windows.Threading.Dispatcher.CurrentDispatcher);
        // The first tick comes after three minutes, and TakeDailyIfDue then stretches the interval
        // to an hour.
        _daily.Start();
    }

    private readonly System.Windows.Threading.DispatcherTimer _daily;

    private void TakeDailyIfDue()
    {
        _daily.Interval = TimeSpan.FromHours(1);
        // Without account access no snapshot is attempted, and the timer keeps ticking hourly.
        if (!_app.AccountAccess) return;

        var folders = _app.Services.Folders;
        // Folders is read on the UI thread, and the reading and saving run on the thread pool.
        _ = Task.Run(() => _store.TakeDailyIfDue(() => ChangeSnapshot.Items(folders)));
    }

    public override void OnShown()
    {
        if (!_loading) RefreshCommand.Execute(null);
    }

    private async Task ReloadAsync()
    {
        // The previous choice is remembered by id, because the choice objects are rebuilt below.
        var keep = _selected?.Snapshot.Id;
        var all = await Task.Run(_store.All);

        Snapshots.Clear();
        foreach (var snapshot in all)
            Snapshots.Add(new SnapshotChoice(snapshot, !_app.Plan.IsPro &&
                !ChangeDiff.FreeCanUse(snapshot, all)));

        // Today's date, formatted with the invariant culture, is passed in as a fixed-format key
        // to pick the default base.
        var fallback = ChangeDiff.DefaultBase(all, DateTime.Now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
        // The backing field is set directly, so the setter's plan check and its own comparison are
        // skipped. The single comparison runs at the end of this method.
        _selected = Snapshots.FirstOrDefault(s => s.Snapshot.Id == keep)
            ?? Snapshots.FirstOrDefault(s => s.Snapshot.Id == fallback?.Id);
        OnPropertyChanged(nameof(Selected));
        OnPropertyChanged(nameof(HasNoSnapshots));

        await CompareAsync();
    }

    private int _compareRun;

    /// <summary>
    /// Everything about the running PC is read here.
    /// </summary>
    private async Task CompareAsync()
    {
        var run = ++_compareRun;
        Rows.Clear();
        // A local copy keeps this run on one snapshot even if the selection changes during the
        // awaits.
        var selected = _selected;
        if (selected == null) { Summary = ""; Loading = false; return; }

        Loading = true;
        Summary = "Reading apps, startup items and settings…";
        try
        {
        var folders = _app.Services.Folders;
        var now = await Task.Run(() => ChangeSnapshot.Items(folders));
        // A newer comparison has started meanwhile, so this run's result is dropped.
        if (run != _compareRun) return;
        // Old items come from the stored snapshot and new ones from the reading just taken.
        var changes = ChangeDiff.Compare(selected.Snapshot.Items, now);
        foreach (var c in changes)
            Rows.Add(new ChangeRowViewModel(c, Undo));
        Summary = ChangeDiff.Summary(changes);
        }
        finally { if (run == _compareRun) Loading = false; }
    }

    private async Task MarkAsync()
    {
        // A blank label is stored as null rather than an empty name.
        var name = Label.Trim();
        Label = "";
        var folders = _app.Services.Folders;
        try
        {
            await Task.Run(() => _store.Take(
                ChangeSnapshot.Items(folders),
                true, name.Length == 0 ? null : name));
            Note = "Snapshot taken. Install or change what you need, then come back to see what changed.";
            // Clearing the selection means the reload below has no id to keep, so it falls back to
            // the default base.
            _selected = null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only file-access failures are turned into a note, and the list is reloaded either
            // way.
            Note = "Couldn't save the snapshot: " + ex.Message;
        }
        await ReloadAsync();
    }

    private void Undo(ChangeDiff.Change change)
    {
        switch (change.Undo)
        {
            case ChangeDiff.Undo.TurnOffStartup:
                Navigate?.Invoke("Startup Apps");
                break;
            case ChangeDiff.Undo.Uninstall:
                Navigate?.Invoke("Apps");
                break;
            case ChangeDiff.Undo.OpenSettings:
                try
                {
                    // Shell execution lets Windows resolve the ms-settings URI to the default-apps
                    // page.
                    Process.Start(new ProcessStartInfo("ms-settings:defaultapps") { UseShellExecute = true });
                }
                catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
                {
                    Dialogs.Error(ex.Message);
                }
                break;
        }
    }
}

/// <summary>
/// A snapshot in the picker, with a locked state for the older ones.
/// </summary>
public sealed class SnapshotChoice(ChangeDiff.Snapshot s, bool locked)
{
    public ChangeDiff.Snapshot Snapshot { get; } = s;

    /// <summary>
    /// Marked snapshots show their label, or "Snapshot" when the label is blank, with date and
    /// time. Daily ones show the date only, in local time. Locked choices get a " (Pro)" suffix.
    /// </summary>
    public string Title
    {
        get
        {
            var when = s.TakenAt.ToLocalTime();
            var text = s.Marked
                ? $"{(string.IsNullOrWhiteSpace(s.Label) ? "Snapshot" : s.Label)} · {when:d MMM yyyy HH:mm}"
                : when.ToString("d MMM yyyy");
            return locked ? text + "  (Pro)" : text;
        }
    }
}
