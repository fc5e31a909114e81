/*
 * Holds the shared state that every screen of the cleanup app reads. Long work goes through
 * RunAsync or RunTaskAsync, which count busy tasks, share one cancellation source while any task
 * runs, and let a 250 ms timer copy ScanProgress into Status, Fraction and Indeterminate.
 * WalkAsync caches a single scan task: when a change tracker has dirty folders it patches the
 * previous result, otherwise it walks every root again. RemoveAsync confirms, recycles, drops the
 * cached scan, raises Changed and shows a result banner. A second timer takes a daily growth
 * snapshot in the background, and AppRow wraps an installed app for a grid.
 */
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Dalrovan.App.Services;
using Dalrovan.App.Views;
using Dalrovan.Core.Models;
using Dalrovan.Core.Safety;
using Dalrovan.Core.Apps;
using Dalrovan.Core.Illustrations;
using Dalrovan.Core.Scan;
using Dalrovan.Platform.Windows;
using Dalrovan.Core.Tech;
using EventKind = Dalrovan.Core.Tech.PortableVisit.EventKind;

namespace Dalrovan.App.ViewModels;

/// <summary>
/// The single source of truth for the UI. Owns the cancellation source that the title-bar Cancel
/// button drives — a page that cannot be cancelled defeats the point of a diagnostic.
/// </summary>
public sealed class AppModel : ObservableObject
{
    private readonly DispatcherTimer _timer;
    private Task<WalkResult>? _walk;          // every page reads this; the scan runs once
    /// <summary>
    /// Number of RunAsync and RunTaskAsync calls still in flight; calls can overlap, so this is a
    /// counter, not a flag.
    /// </summary>
    private int _busy;
    /// <summary>
    /// How many of the in-flight tasks were started with canCancel false; any value above zero
    /// disables Cancel.
    /// </summary>
    private int _nonCancelable;
    /// <summary>How many in-flight tasks asked for a bar without a fraction; above zero the bar is indeterminate.</summary>
    private int _noFraction;
    /// <summary>The model starts cancellable; a busy-but-uncancelable task disables the Cancel command.</summary>
    private CancellationTokenSource _cts = new();
    private string _status = "Ready";
    private double _fraction;
    private bool _indeterminate;
    private readonly DispatcherTimer _growthTimer;
    /// <summary>
    /// Stops a slow growth recording from overlapping the next timer tick.
    /// </summary>
    private bool _recordingGrowth;
    /// <summary>
    /// Stays null when the tracker cannot be created, and then WalkAsync always does a full walk.
    /// </summary>
    private readonly ChangeTracker? _tracker;
    /// <summary>
    /// Set when a scan did not complete, so the next scan walks every root instead of patching.
    /// </summary>
    private bool _fullWalkNeeded;

    public AppModel(DalrovanServices services)
    {
        Services = services;
        Plan = new PlanViewModel(services.DataDirectory);
        // A portable session's keep directory, when there is one, takes priority over the app data
        // directory.
        CustomRunbooks = new CustomRunbooks(PortableSession.Kit?.KeepDirectory ?? services.DataDirectory);
        _timer = new DispatcherTimer(TimeSpan.FromMilliseconds(250), DispatcherPriority.Background,
            (_, _) => Tick(), Dispatcher.CurrentDispatcher);
        _timer.Start();
        // Cancel is enabled only while something runs and every running task accepts cancellation.
        CancelCommand = new RelayCommand(() => _cts.Cancel(), () => IsBusy && _nonCancelable == 0);
        // Watches the home folder so a later scan can patch only the folders that changed.
        try { _tracker = new ChangeTracker(services.Folders.Home); }
        catch (Exception ex) when (ex is ArgumentException or IOException or PlatformNotSupportedException) { _tracker = null; }
        // The first check comes three minutes after startup; RecordGrowthIfDue then switches the
        // interval to hourly.
        _growthTimer = new DispatcherTimer(TimeSpan.FromMinutes(3), DispatcherPriority.Background,
            (_, _) => RecordGrowthIfDue(), Dispatcher.CurrentDispatcher);
        _growthTimer.Start();
    }

    private async void RecordGrowthIfDue()
    {
        _growthTimer.Interval = TimeSpan.FromHours(1);
        // Skips when account access is off, a recording is already running, a foreground task is
        // busy, the setting is off, or today already has a snapshot.
        if (!AccountAccess || _recordingGrowth || IsBusy
            || !Services.Settings.RecordGrowth || Services.Growth.HasToday(DateTime.UtcNow)) return;
        _recordingGrowth = true;
        try
        {
            // Uses its own progress object and no token, so this run never moves the progress bar
            // and Cancel cannot stop it.
            await Task.Run(() => GrowthRecorder.Record(Services, new ScanProgress(), CancellationToken.None));
            GrowthRecorded?.Invoke();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        finally { _recordingGrowth = false; }
    }
    /// <summary>
    /// Runs inside the scan on the worker thread and reuses the fresh tree, so a full walk also
    /// counts as that day's growth record.
    /// </summary>
    private void RecordGrowthFrom(IEnumerable<StorageNode> roots)
    {
        if (!Services.Settings.RecordGrowth || Services.Growth.HasToday(DateTime.UtcNow)) return;
        try { Services.Growth.Save(GrowthRecorder.Snapshot(roots, DateTime.UtcNow)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    public event Action? Changed;
    public event Action? GrowthRecorded;

    public DalrovanServices Services { get; }
    public PlanViewModel Plan { get; }
    public CustomRunbooks CustomRunbooks { get; }
    internal bool AccountAccess { get; set; } = true;
    public ScanProgress Progress { get; } = new();
    internal NativeAccess? Account { get; set; }

    public RelayCommand CancelCommand { get; }
    public bool IsBusy => _busy > 0;

    public string Status
    {
        get => _status;
        private set => Set(ref _status, value);
    }

    public double Fraction
    {
        get => _fraction;
        private set => Set(ref _fraction, value);
    }

    public bool Indeterminate
    {
        get => _indeterminate;
        private set => Set(ref _indeterminate, value);
    }

    public WalkResult? LastWalk { get; private set; }

    /// <summary>
    /// Called every 250 ms and once when each task starts, so the status line updates without
    /// waiting for the timer.
    /// </summary>
    private void Tick()
    {
        if (!IsBusy) return;
        var snapshot = Progress.Read();
        // An empty phase falls back to "Scanning", and an empty detail falls back to counts, for
        // example "1,204 files · 3.1 GB".
        var phase = string.IsNullOrEmpty(snapshot.Phase) ? "Scanning" : snapshot.Phase;
        var detail = !string.IsNullOrEmpty(snapshot.Detail)
            ? snapshot.Detail
            : $"{snapshot.Files:N0} files · {Formatting.Bytes(snapshot.Bytes)}";
        Status = $"{phase} — {detail}";
        Indeterminate = snapshot.Indeterminate || _noFraction > 0;
        // An indeterminate bar is held at zero so it shows no stale fraction.
        Fraction = Indeterminate ? 0 : snapshot.Fraction;
    }

    /// <summary>
    /// Runs <paramref name="work"/> off the UI thread, with progress wired to the bar.
    /// </summary>
    public async Task<T> RunAsync<T>(string phase, Func<ScanProgress, CancellationToken, T> work)
    {
        // A fresh token and a progress reset happen only when nothing is running, so nested calls
        // share one token and Cancel stops all of them.
        if (_busy == 0)
        {
            _cts = new CancellationTokenSource();
            Progress.Reset();
        }
        Progress.SetPhase(phase);
        _busy++;
        Tick();
        OnPropertyChanged(nameof(IsBusy));
        var token = _cts.Token;
        try
        {
            var result = await Task.Run(() => work(Progress, token), token).ConfigureAwait(true);
            // Recycling is logged as a removal event by RemoveAsync, so it is not logged here as a
            // scan.
            if (phase != "Moving to the Recycle Bin")
                PortableSession.Current?.Note(EventKind.Check, phase, true);
            return result;
        }
        finally
        {
            _busy--;
            OnPropertyChanged(nameof(IsBusy));
            // Only the last task to finish puts the status back to Ready.
            if (_busy == 0) Status = "Ready";
        }
    }

    /// <summary>
    /// Runs a cancellable task. Targeted removal may finish, but must not submit duplicate requests.
    /// With <paramref name="keepOnError"/> a failure stays on the status line instead of "Ready"
    /// (the exception still reaches the caller); <paramref name="indeterminate"/> keeps the bar
    /// without a fraction for the whole task.
    /// </summary>
    public async Task<T> RunTaskAsync<T>(
        string phase, Func<ScanProgress, CancellationToken, Task<T>> work, bool canCancel = true,
        bool keepOnError = false, bool indeterminate = false)
    {
        if (_busy == 0) { _cts = new CancellationTokenSource(); Progress.Reset(); }
        Progress.SetPhase(phase);
        _busy++;
        if (!canCancel) _nonCancelable++;
        if (indeterminate) _noFraction++;
        Tick();
        OnPropertyChanged(nameof(IsBusy));
        CommandManager.InvalidateRequerySuggested();
        string? failure = null;
        // No Task.Run here, so work runs on the UI thread until its first await; when it cannot be
        // cancelled it gets CancellationToken.None.
        try { return await work(Progress, canCancel ? _cts.Token : CancellationToken.None).ConfigureAwait(true); }
        catch (Exception ex) when (keepOnError && ex is not OperationCanceledException)
        {
            failure = $"{phase} didn't finish — {ex.Message}";
            throw;
        }
        finally
        {
            if (!canCancel) _nonCancelable--;
            if (indeterminate) _noFraction--;
            _busy--;
            OnPropertyChanged(nameof(IsBusy));
            CommandManager.InvalidateRequerySuggested();
            if (_busy == 0) Status = failure ?? "Ready";
        }
    }

    /// <summary>The shared scan: started on the first call, reused afterwards. Pages await the same task.</summary>
    public Task<WalkResult> WalkAsync(bool refresh = false)
    {
        // A new scan starts on the first call, on refresh, or when the cached task failed or was
        // cancelled; otherwise every caller awaits the same task.
        if (_walk == null | refresh || _walk.IsFaulted || _walk.IsCanceled)
        {
            // Captured before the new run, so patching builds on the last successful result.
            var previous = _fullWalkNeeded ? null : LastWalk;
            _walk = RunAsync("Scanning your files", (p, ct) =>
            {
                var options = new WalkOptions
                {
                    ShouldEnter = Services.Validator.ShouldScan,
                    AppDataRoot = Path.Combine(Services.Folders.Home, "AppData"),
                };
                var roots = Services.ScanRoots;
                // Patching is tried only with a previous result and a single scan root equal to
                // the tracker's root; any other case takes a full walk.
                var changed = _tracker is { } tracker && previous != null && roots.Count == 1
                              && string.Equals(roots[0], tracker.Root, StringComparison.OrdinalIgnoreCase)
                            ? tracker.TryTake() : null;
                // Resets the tracker's baseline so the next scan only sees changes made after this
                // one.
                _tracker?.Mark();
                if (changed != null && previous != null)
                {
                    p.SetPhase("Updating the last scan", $"{changed.Count:N0} changed folders");
                    return WalkPatcher.Patch(previous, changed, options, p, ct);
                }

                var walks = roots.Select(r => DirectoryWalker.Walk(r, options, p, ct)).ToList();
                var records = walks.SelectMany(r => r.Records).ToList();
                RecordGrowthFrom(walks.Select(r => r.Root));

                // The Home view composes what are separate trees on disk. Others browse per root.
                return new WalkResult(walks[0].Root, records, TimeSpan.FromTicks(walks.Sum(r => r.Duration.Ticks)));
            });
            // Runs on the UI context, so LastWalk is written on the UI thread, and only after a
            // successful scan.
            _walk.ContinueWith(
                t => { if (t.IsCompletedSuccessfully) { LastWalk = t.Result; _fullWalkNeeded = false; } else _fullWalkNeeded = true; },
                TaskScheduler.FromCurrentSynchronizationContext());
        }
        return _walk;
    }

    /// <summary>The one removal path: confirm once, remove, refresh, tell the user honestly what happened.</summary>
    public async Task<RemovalResult?> RemoveAsync(
        IReadOnlyList<RemovalRequest> requests, CleanupKind kind, string what, bool alreadyConfirmed = false,
        bool allowAppDataFolders = false)
    {
        // An empty request list, like a declined confirmation, returns null without touching the
        // disk.
        if (requests.Count == 0) return null;
        var bytes = requests.Sum(r => r.Size);
        var ask = $"Move {Formatting.Count(requests.Count, "item")} ({Formatting.Bytes(bytes)}) to the Recycle Bin?\n\n" +
                  "You can put them back from Recycle Bin & History.";
        if (!alreadyConfirmed && !Dialogs.Confirm(what, ask, "Move to Recycle Bin")) return null;

        var result = await RunAsync("Moving to the Recycle Bin",
            (_, ct) => Services.Removal.Remove(requests, kind, what, ct, allowAppDataFolders));

        // Logged only if something was attempted; the event counts as successful only when nothing
        // failed.
        if (result.Removed.Count + result.Failures.Count > 0)
            PortableSession.Current?.Note(EventKind.Fix,
                $"{what}: moved {Formatting.Count(result.Removed.Count, "item")} ({Formatting.Bytes(result.Bytes)}) to the Recycle Bin",
                result.Failures.Count == 0);

        // Cleared even when nothing moved, so the next WalkAsync call always scans again.
        _walk = null; // The drive changed; the next request re-scans.
        Changed?.Invoke();

        var message = $"Moved {Formatting.Count(result.Removed.Count, "item")} ({Formatting.Bytes(result.Bytes)}) to the Recycle Bin.";
        // The banner kind follows the counts: 0 removed gives Empty, 4 removed with 1 failure
        // gives Partial, and 4 removed with none failed gives Success.
        if (result.Failures.Count > 0)
        {
            message += $"\n\n{Formatting.Count(result.Failures.Count, "item was", "items were")} skipped:\n"
                       + string.Join("\n", result.Failures.Take(6).Select(f => "• " + f.Reason));
            // At most six reasons are listed; with 9 failures the message ends "…and 3 more."
            if (result.Failures.Count > 6) message += $"\n…and {result.Failures.Count - 6} more.";
        }
        // A cleanup that removed nothing gets the calm state, not the success one —
        // "nothing was moved" must not be false praise.
        ShowResult(result.Removed.Count == 0 ? StateKind.Empty
                   : result.Failures.Count > 0 ? StateKind.Partial : StateKind.Success,
            result.Removed.Count == 0 ? what + ": nothing was moved"
            : result.Failures.Count > 0 ? what + ": done, with some skipped" : what + ": done",
            message);
        return result;
    }

    // ---- Result notice: a semantic banner at the top of the content; success auto-dismisses ----
    private ResultNotice? _result;
    /// <summary>
    /// The setter also raises HasResult, so the banner shows and hides with the notice.
    /// </summary>
    public ResultNotice? Result { get => _result; private set { Set(ref _result, value); OnPropertyChanged(nameof(HasResult)); } }
    public bool HasResult => _result is not null;
    private DispatcherTimer? _resultTimer;

    /// <summary>
    /// Each read builds a new command that clears the notice.
    /// </summary>
    public RelayCommand DismissResultCommand => new(() => Result = null);

    public void ShowResult(StateKind kind, string title, string message)
    {
        Result = new ResultNotice(kind, title, message);
        // Stops an earlier success timer so it cannot clear this newer notice; notices other than
        // success stay until dismissed.
        _resultTimer?.Stop();
        if (kind != StateKind.Success) return;          // only success states self-dismiss
        _resultTimer = new DispatcherTimer(TimeSpan.FromSeconds(10), DispatcherPriority.Background,
            (_, _) => { Result = null; _resultTimer?.Stop(); }, Dispatcher.CurrentDispatcher);
        _resultTimer.Start();
    }

    /// <summary>Another surface changed shared disk state; refresh the scan and plan.</summary>
    public void NotifyChanged() => Changed?.Invoke();

    /// <summary>
    /// Opens Explorer with the item selected, but only for paths that still exist; a failed launch
    /// is ignored.
    /// </summary>
    public static void Reveal(string path)
    {
        try
        {
            if (File.Exists(path) || Directory.Exists(path))
                Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = false });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) { }
    }
}

/// <summary>A pending result notice for the top result banner; Kind drives severity and dismissal.</summary>
public sealed record ResultNotice(StateKind Kind, string Title, string Message);

/// <summary>One installed app. A plain object rather than a record struct — the grid mutates Size.</summary>
public sealed class AppRow : ObservableObject
{
    private long _size;                                 // measured after load, off the UI thread

    /// <summary>
    /// Begins with the app's estimated size until a measured size is assigned.
    /// </summary>
    public AppRow(InstalledApp app)
    {
        _size = app.EstimatedSize;
        App = app;
    }

    public InstalledApp App { get; private set; }
    public string Name => App.Name;
    public string Publisher => App.Publisher ?? "";
    public string Version => App.Version ?? "";
    public string Kind => App.Scope switch { AppScope.User => "Just you", AppScope.Store => "Store app", _ => "All users" };
    /// <summary>
    /// SizeText is raised only when Set reports that the value actually changed.
    /// </summary>
    public long Size { get => _size; set { if (Set(ref _size, value)) OnPropertyChanged(nameof(SizeText)); } }
    /// <summary>
    /// Zero or negative sizes show a dash instead of "0 B".
    /// </summary>
    public string SizeText => Size > 0 ? Formatting.Bytes(Size) : "—";
    public string Installed => App.InstallDate?.ToString("d") ?? "—";
    /// <summary>
    /// Shows a relative age from the UTC last-opened time, or "Not recorded" when there is none.
    /// </summary>
    public string LastOpened => App.LastOpenedUtc is { } when
        ? Formatting.Age(when, DateTime.UtcNow) : "Not recorded";
    // Undated is the oldest possible date, not apps.Max(): max(None,old)=old makes sort order
    // depend on input order.
    public DateTime SortLastOpened => App.LastOpenedUtc ?? DateTime.MinValue;
}
