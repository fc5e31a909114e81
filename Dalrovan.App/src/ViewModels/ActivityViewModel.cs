/*
 * Turns each sample from the activity service into the page's text readings, chart arrays and a
 * sorted app list, and runs the actions started from this page. The constructor subscribes
 * OnSampled to the service's Sampled event, so every tick refreshes readings and charts, and it
 * also refreshes the app list once the page has been shown. The slowdown check adds its own
 * handler for up to fifteen seconds and collects distinct samples. It then adds drive space,
 * battery saver state and uptime, and passes everything to SlowdownDiagnosis. ShowCauses trims the
 * result to the plan, and plan changes re-run it.
 */
using System.Collections.ObjectModel;

using Dalrovan.Core.Activity;
using Dalrovan.Core.Models;
using Dalrovan.Core.Plans;
using Dalrovan.Core.Tech;
using Dalrovan.App.Services;

namespace Dalrovan.App.ViewModels;

/// <summary>
/// What's using the PC, live: charts of overall CPU, memory, network, disk, power and temperature,
/// with a sortable list of apps underneath them, so you can see what's slowing the PC
/// and quit or force-quit an app.
///
/// It also watches the PC for 15 seconds to name the likely causes of a slowdown, each with
/// its fix, and offers to put background apps to sleep.
/// </summary>
public sealed class ActivityViewModel : PageViewModel
{
    /// <summary>
    /// Shared app state. Its Plan gates the Pro features, and its Changed event triggers an
    /// immediate resample.
    /// </summary>
    private readonly AppModel _app;
    /// <summary>
    /// Source of every reading. Its Monitor holds the latest sample, the history and the app list,
    /// and its Sampled event drives all refreshes here.
    /// </summary>
    private readonly ActivityService _activity;
    /// <summary>
    /// Backing for Selected. RefreshApps points it back at the same app, by name, after each
    /// rebuild.
    /// </summary>
    private AppActivityRow? _selected;
    /// <summary>
    /// Current sort choice. It starts at the first entry of Sorts, which is CPU.
    /// </summary>
    private Choice<string> _sort;
    /// <summary>
    /// Set in OnShown. Until then, samples update readings and charts but not the app list.
    /// </summary>
    private bool _visible;

    public ActivityViewModel(AppModel app, ActivityService activity)
    {
        _app = app;
        _activity = activity;

        // Each Choice's value is the key RefreshApps switches on. A new entry needs a matching
        // case there, or it falls back to CPU order.
        Sorts =
        [
            new Choice<string>("CPU", "SortCpu"),
            // this one is why it's here: they came looking for "which app is using my RAM"
            new Choice<string>("Memory", "SortMemory"),
            new Choice<string>("Power", "SortPower"),
            new Choice<string>("Name", "Title"),
        ];

        // Enabled only while CanAskForTemperature is true.
        TemperatureCommand = new(async () => await StartTemperatureAsync(), () => CanAskForTemperature);
        _sort = Sorts[0];

        // Both quit commands need a selected row. QuitAsync does the guarding and confirming.
        QuitCommand = new(() => QuitAsync(force: false), () => Selected is not null);
        ForceQuitCommand = new(() => QuitAsync(force: true), () => Selected is not null);

        ReportCommand = new(BuildReport);
        // Copies nothing until a report has been built, because the report text starts empty.
        CopyReportCommand = new(() => { if (_reportText.Length > 0) System.Windows.Clipboard.SetText(_reportText); });
        SaveReportCommand = new(SaveReport);

        // Every sample refreshes readings and charts through OnSampled.
        activity.Sampled += OnSampled;
        // when the user acts, don't wait for the next tick to see the change
        app.Changed += () => _ = activity.SampleAsync();

        // Disabled while a check is running.
        DiagnoseCommand = new(DiagnoseAsync, () => !Diagnosing);
        CloseSlowdownCommand = new(() => ShowSlowdown = false);
        // The result of Allow is discarded here. If the plan does change, the PlanChanged
        // subscription below reruns ShowCauses and fills in the other causes.
        SeeAllCausesCommand = new(() => _app.Plan.Allow(ProFeature.FullSlowdownReport));
        FixCommand = new(p => FixAsync(p as SlowdownCauseRow));
        // Runs only when the row carries a runbook and the shell has supplied RunRunbook.
        // Otherwise it completes at once and does nothing.
        RunbookCommand = new(p => p is SlowdownCauseRow { Runbook: { } book } && RunRunbook is not null
            ? RunRunbook(book) : Task.CompletedTask);
        _app.Plan.PlanChanged += ShowCauses;

        OptimizeCommand = new(() => { ShowOptimizer = true; RefreshOptimizer(); });
        CloseOptimizerCommand = new(() => ShowOptimizer = false);
        // Sleeps a single app by its key. SleepAllCommand passes every listed key at once.
        SleepCommand = new(p => { if (p is OptimizerRow { Key: var key }) SleepApps([key]); });
        SleepAllCommand = new(() => SleepApps(OptimizerRows.Select(r => r.Key).ToList()));
        // Wake takes a key from SleepingApps, and then both optimizer lists are rebuilt.
        WakeCommand = new(p => { if (p is string key) { _activity.Wake(key); RefreshOptimizer(); } });
        // The badge is computed from the plan, so its change is raised by hand when the plan
        // changes.
        _app.Plan.PlanChanged += () => OnPropertyChanged(nameof(OptimizerProBadge));
    }

    // Background Optimizer.

    public RelayCommand OptimizeCommand { get; }
    public RelayCommand CloseOptimizerCommand { get; }
    public RelayCommand SleepCommand { get; }
    public RelayCommand SleepAllCommand { get; }
    public RelayCommand WakeCommand { get; }

    /// <summary>
    /// Rebuilt by RefreshOptimizer from the service's current picks.
    /// </summary>
    public ObservableCollection<OptimizerRow> OptimizerRows { get; } = [];

    /// <summary>
    /// Apps Dalrovan has slowed down, with a way to wake each one.
    /// </summary>
    public ObservableCollection<string> SleepingApps { get; } = [];

    private bool _showOptimizer;
    public bool ShowOptimizer
    {
        get => _showOptimizer;
        set => Set(ref _showOptimizer, value);
    }

    private string _optimizerHeadline = "";
    public string OptimizerHeadline
    {
        get => _optimizerHeadline;
        private set => Set(ref _optimizerHeadline, value);
    }

    private string _optimizerMessage = "";
    public string OptimizerMessage
    {
        get => _optimizerMessage;
        private set => Set(ref _optimizerMessage, value);
    }

    public bool OptimizerProBadge => !_app.Plan.IsPro;

    /// <summary>
    /// Replaces both lists wholesale from the service. The picks keep their reasons, and the
    /// sleeping keys are sorted alphabetically, together with the new headline.
    /// </summary>
    private void RefreshOptimizer()
    {
        var result = _activity.OptimizerPicks();
        OptimizerHeadline = result.Headline;
        OptimizerRows.Clear();
        foreach (var pick in result.Picks)
        {
            OptimizerRows.Add(new OptimizerRow(pick.Key, pick.Name, pick.Reason));
        }

        SleepingApps.Clear();
        foreach (var key in _activity.Sleeping.OrderBy(x => x))
        {
            SleepingApps.Add(key);
        }
    }

    private void SleepApps(IReadOnlyList<string> keys)
    {
        // An empty list does nothing. Otherwise the Pro check must pass before any app is put to
        // sleep.
        if (keys.Count == 0 || !_app.Plan.Allow(ProFeature.PerformanceOptimizer)) return;
        // The service's sentence about what was slept becomes the message, and the lists are
        // rebuilt to show the new state.
        OptimizerMessage = _activity.Sleep(keys);
        RefreshOptimizer();
    }

    // Diagnosis, the part that makes this page worth opening on a slow PC.

    /// <summary>Set by the shell; this is what "Open disk cleaner" goes to.</summary>
    public Action<string>? Navigate { get; init; }

    public AsyncCommand DiagnoseCommand { get; }

    /// <summary>
    /// Runs the runbook attached to a cause, through <see cref="RunRunbook"/>.
    /// </summary>
    public AsyncCommand RunbookCommand { get; }
    /// <summary>
    /// Left null when the shell sets none, in which case RunbookCommand does nothing.
    /// </summary>
    public Func<CustomRunbook, Task>? RunRunbook { get; init; }

    public RelayCommand CloseSlowdownCommand { get; }
    public RelayCommand SeeAllCausesCommand { get; }
    public AsyncCommand FixCommand { get; }

    private bool _showSlowdown;
    public bool ShowSlowdown
    {
        get => _showSlowdown;
        set => Set(ref _showSlowdown, value);
    }

    /// <summary>
    /// Latest diagnosis result. It is null until the first check finishes, which keeps HasDiagnosis
    /// false.
    /// </summary>
    private SlowdownDiagnosis.Result? _diagnosis;

    private bool _diagnosing;
    public bool Diagnosing
    {
        get => _diagnosing;
        // HasDiagnosis depends on this flag, so its change is raised too.
        private set { Set(ref _diagnosing, value); OnPropertyChanged(nameof(HasDiagnosis)); }
    }
    /// <summary>
    /// False while a check runs, even if an earlier result exists, so old causes aren't offered as
    /// the current answer.
    /// </summary>
    public bool HasDiagnosis => !_diagnosing && _diagnosis is not null;

    private double _progress;

    /// <summary>
    /// Report from the last BuildReport. SaveReport builds one if this is still null.
    /// </summary>
    private ActivityReport? _lastReport;

    /// <summary>0 to 1 through the 15 second watch.</summary>
    public double Progress
    {
        get => _progress;
        private set => Set(ref _progress, value);
    }

    private string _cpuText = "";
    private string _memoryText = "";
    private string _networkText = "";
    private string _diskText = "";
    private string _batteryText = "";
    private string _lastAction = "";
    private string _reportText = "";
    private string _powerText = "";
    private string _temperatureText = "";
    private double[] _power = [];
    private double[] _temperature = [];
    private double[] _cpu = [];
    private double[] _memory = [];
    private double[] _net = [];
    private double[] _disk = [];
    private string _headline = "";
    private string _moreText = "";

    /// <summary>The causes found, each with its fix.</summary>
    public ObservableCollection<SlowdownCauseRow> Causes { get; } = [];

    /// <summary>The one-line answer shown first.</summary>
    public string Headline
    {
        get => _headline;
        private set => Set(ref _headline, value);
    }

    public string MoreText
    {
        get => _moreText;
        private set { Set(ref _moreText, value); OnPropertyChanged(nameof(HasMore)); }
    }
    public bool HasMore => _moreText.Length > 0;

    /// <summary>
    /// Opens the panel and watches samples for up to 15 seconds, then reads the drive and builds
    /// the diagnosis. Closing the panel mid-watch ends the wait early, but a diagnosis is still
    /// built from whatever was collected.
    /// </summary>
    private async Task DiagnoseAsync()
    {
        ShowSlowdown = true;
        Diagnosing = true;
        // Holds only this run's samples, since each run starts with an empty window.
        var window = new List<SlowdownDiagnosis.WindowSample>();
        // collect each new sample while we wait
        _activity.Sampled += Sample;
        // The finally block unsubscribes the handler even if the wait throws, so it never outlives
        // the watch.
        try
        {
            // Always the full 15 seconds unless the panel is closed, even if a cause shows sooner.
            for (var second = 0; second < 15 && ShowSlowdown; second++)
            {
                // Progress goes 0, 1/15 and so on up to 14/15, about 0.93, set before each
                // one-second wait.
                Progress = second / 15d;
                await Task.Delay(1000);
            }
        }
        finally
        {
            _activity.Sampled -= Sample;
        }

        // the system drive's free space and size
        var path = System.IO.Path.GetPathRoot(Environment.SystemDirectory) ?? @"C:\";
        // Both stay 0 when the drive can't be read.
        var free = 0L;
        var total = 0L;
        try
        {
            var drive = new System.IO.DriveInfo(path);
            free = drive.AvailableFreeSpace;
            total = drive.TotalSize;
        }
        catch (System.IO.IOException)
        {
            // no drive, no reading, and the causes that need it don't appear
        }

        // Uptime in days comes from TickCount64. For example, 43,200,000 ms of uptime divides to
        // 0.5.
        var input = SlowdownDiagnosis.FromWindows(window, Environment.ProcessorCount,
            free, total, Dalrovan.Platform.Windows.ActivitySampler.BatterySaverOn(),
            Environment.TickCount64 / 8.64e7); // 86,400,000 ms a day
        // Formatting.Bytes is handed to Diagnose as the size formatter.
        _diagnosis = SlowdownDiagnosis.Diagnose(input, Dalrovan.Core.Models.Formatting.Bytes);
        // Diagnosing is cleared before ShowCauses, so HasDiagnosis becomes true and the rows fill
        // in the same step.
        Diagnosing = false;
        ShowCauses();

        // Runs on every Sampled event during the watch. It skips when there is no current point,
        // and when the point's time equals the last one kept, so a repeat of the same reading
        // isn't counted twice. Commit total falls back to 0 when there is no latest sample.
        void Sample()
        {
            var monitor = _activity.Monitor;
            var point = monitor.Current;
            if (point is null) return;
            if (window.Count != 0 && window[^1].Point.TimeUtc == point.TimeUtc) return;
            window.Add(new SlowdownDiagnosis.WindowSample(point, monitor.Apps, monitor.Latest?.CommitTotal ?? 0L));
        }
    }

    /// <summary>
    /// Fills the sentence lines from the latest diagnosis, trimmed to the allowance:
    /// one on the Free plan, and all of them on Pro. Called again if the plan changes,
    /// so a purchase made from this page's own button opens the others without asking twice.
    /// </summary>
    private void ShowCauses()
    {
        var diagnosis = _diagnosis;
        if (diagnosis is null) return;

        // With no causes, the headline adds that the main resources look fine and suggests
        // checking again while the PC is slow.
        Headline = diagnosis.Causes.Count == 0
            ? $"{diagnosis.Headline}. Processor, memory, disk and heat all look fine; " +
              "if it still feels slow, check again while it's happening."
            : diagnosis.Headline;

        Causes.Clear();
        // On Free, only the first cause is shown, in the diagnosis's own order.
        var shown = _app.Plan.IsPro
            ? diagnosis.Causes
            : diagnosis.Causes.Take(1);
        foreach (var cause in shown)
        {
            Causes.Add(new SlowdownCauseRow(cause));
        }

        // Example: 3 causes on Free gives 1 row shown, so more is 2 and the text reads "2 more
        // causes found, each with its fix." On Pro, more is 0, the text empties and HasMore turns
        // false.
        var more = diagnosis.Causes.Count - Causes.Count;
        MoreText = more > 0
            ? $"{more} more cause{(more == 1 ? "" : "s")} found, each with its fix."
            : "";
        OnPropertyChanged(nameof(HasDiagnosis));
    }

    /// <summary>
    /// Acts on the kind of a cause's fix. Kinds not listed here do nothing.
    /// </summary>
    private async Task FixAsync(SlowdownCauseRow? row)
    {
        if (row is null) return;
        switch (row.Cause.Fix.Kind)
        {
            case SlowdownDiagnosis.FixKind.QuitApp:
                // The target is matched by app name against the current list. An app that has
                // closed since the check gets an info message instead.
                var app = _activity.Monitor.Apps.FirstOrDefault(a => a.Name == row.Cause.Fix.Target);
                if (app is null)
                {
                    Dialogs.Info("Quit", "It has already closed.");
                    return;
                }

                // A non-null reason from ProcessGuard stops the quit, and the reason is shown as
                // is.
                var reason = ProcessGuard.WhyNot(app, anyCritical: false);
                if (reason is not null)
                {
                    Dialogs.Info("Quit", reason);
                    return;
                }

                if (!Dialogs.Confirm("Quit", $"Quit {app.Title}? Unsaved work in it may ask to be saved first.", "Quit")) return;
                // A normal quit, never forced, and only after the user agrees.
                LastAction = await _activity.QuitAsync(app, force: false);

                // then watch again to see how it's doing now
                await DiagnoseAsync();
                return;

            case SlowdownDiagnosis.FixKind.OpenStorage:
                // Closes the panel, then asks the shell to open the Storage page. If Navigate
                // wasn't set, only the panel closes.
                ShowSlowdown = false;
                Navigate?.Invoke("Storage");
                return;

            case SlowdownDiagnosis.FixKind.PowerSettings:
                // opens Windows' own battery saver settings page
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("ms-settings:batterysaver") { UseShellExecute = true });
                return;
        }
    }

    public override string Title => "Activity";
    public override string Glyph => "\uE9D2";

    /// <summary>
    /// How to order the app list, and the answer to "which app is using my RAM".
    /// </summary>
    public List<Choice<string>> Sorts { get; }

    /// <summary>
    /// Setting a choice rebuilds the list only when Set reports a change.
    /// </summary>
    public Choice<string> Sort
    {
        get => _sort;
        set { if (Set(ref _sort, value)) RefreshApps(); }
    }

    /// <summary>The app list, ordered by <see cref="Sort"/>.</summary>
    public ObservableCollection<AppActivityRow> Apps { get; } = [];

    public AppActivityRow? Selected
    {
        get => _selected;
        set => Set(ref _selected, value);
    }

    // Readings.

    public string CpuText { get => _cpuText; private set => Set(ref _cpuText, value); }
    public string MemoryText { get => _memoryText; private set => Set(ref _memoryText, value); }
    public string NetworkText { get => _networkText; private set => Set(ref _networkText, value); }
    public string DiskText { get => _diskText; private set => Set(ref _diskText, value); }
    public string BatteryText { get => _batteryText; private set => Set(ref _batteryText, value); }

    /// <summary>The outcome of the last quit or helper start, in a sentence.</summary>
    public string LastAction { get => _lastAction; private set => Set(ref _lastAction, value); }

    public string ReportText { get => _reportText; private set => Set(ref _reportText, value); }

    public double[] CpuHistory { get => _cpu; private set => Set(ref _cpu, value); }
    public double[] MemoryHistory { get => _memory; private set => Set(ref _memory, value); }
    public double[] NetHistory { get => _net; private set => Set(ref _net, value); }
    public double[] DiskHistory { get => _disk; private set => Set(ref _disk, value); }

    public string Note => "Sampled every 2 seconds while Dalrovan is open or in the tray; the last 30 minutes are kept. " +
        "CPU is a share of the whole processor, as in Task Manager. Processes owned by Windows or other users are counted in the totals, " +
        "but Dalrovan can't read their details or quit them.";

    /// <summary>
    /// Marks the page as shown, so later samples also rebuild the app list. It also fills the list
    /// now instead of waiting for the next tick.
    /// </summary>
    public override void OnShown()
    {
        _visible = true;
        RefreshApps();
    }

    /// <summary>
    /// Runs on each sample. It formats the current point, power, temperature and battery, rebuilds
    /// the six chart arrays, then rebuilds the app list if the page has been shown.
    /// </summary>
    private void OnSampled()
    {
        var monitor = _activity.Monitor;
        var point = monitor.Current;
        if (point is not null)
        {
            // split the way Task Manager shows it: apps and Windows
            CpuText = $"{point.Cpu:P0}  (apps {point.CpuUser:P0} · Windows {point.CpuSystem:P0})";
            MemoryText = $"{Formatting.Bytes(point.MemoryUsed)} of {Formatting.Bytes(point.MemoryTotal)} in use ({point.MemoryFraction:P0}) · " +
                $"committed {point.CommitFraction:P0} of the limit";
            // The rates are doubles and are truncated to long for Formatting.Bytes.
            NetworkText = $"↓ {Formatting.Bytes((long)point.NetInPerSec)}/s · ↑ {Formatting.Bytes((long)point.NetOutPerSec)}/s";
            DiskText = $"Read {Formatting.Bytes((long)point.DiskReadPerSec)}/s · write {Formatting.Bytes((long)point.DiskWritePerSec)}/s (your apps)";

            // the page's badge shows the current CPU
            Badge = $"{point.Cpu:P0}";
        }

        // Power and temperature are shown where this PC reports them.
        var sampled = monitor.Current;
        // Only the measurements this PC reports are listed. With neither one, the text says power
        // isn't reported.
        if (sampled is not null)
        {
            var bits = new List<string>();
            if (sampled.CpuWatts is { } w) bits.Add($"CPU {w:0.0} W (measured)");
            if (sampled.SystemWatts is { } all) bits.Add($"whole PC {all:0.0} W on battery");
            PowerText = bits.Count > 0 ? string.Join(" · ", bits) : "Not reported by this PC.";
        }

        var latest = monitor.Latest;
        var readings = latest?.Temperatures ?? [];
        // There are three cases: readings listed by source, tagged when they come through the
        // helper; the helper running with no reading yet; or no helper and no readings.
        TemperatureText = readings.Count > 0
            ? string.Join(" · ", readings.Select(t => $"{t.Source} {t.Celsius:0} °C"))
              + (_activity.Thermal?.Running == true ? " (via the administrator helper)" : "")
            : _activity.Thermal?.Running == true
                ? "Waiting for the first reading…"
                : "Windows doesn't share temperatures with normal apps on this PC.";
        // Recomputed every sample, so the button goes away as soon as readings arrive by any
        // route.
        CanAskForTemperature = readings.Count == 0
            && _activity.Thermal is not { Running: true };

        var battery = latest?.Battery;
        if (battery is not null)
        {
            // On AC it shows charging or plugged in. On battery it shows the remaining time when
            // Windows gives one, otherwise just "on battery".
            var remaining = battery.OnAC
                ? battery.Charging ? "charging" : "plugged in"
                : battery.Remaining is { } left
                    ? $"{(int)left.TotalHours}h {left.Minutes:00}m left"
                    : "on battery";
            // Health and cycle count are added only when reported. A health of 0.87 shows as 87%
            // of design capacity.
            BatteryText = $"{battery.Percent}% · {remaining}"
                + (battery.Health is { } health ? $" · health {health:P0} of design capacity" : "")
                + (battery.CycleCount is { } cycles ? $" · {cycles:N0} cycles" : "");
        }
        else
        {
            BatteryText = "No battery (desktop PC), or Windows didn't report it.";
        }

        // Takes the last 150 samples, which at the 2-second rate given in Note is about five
        // minutes. All six arrays come from this same list, so the charts line up.
        var recent = monitor.History.TakeLast(150).ToList();
        CpuHistory = recent.Select(p => p.Cpu).ToArray();
        MemoryHistory = recent.Select(p => p.MemoryFraction).ToArray();
        NetHistory = recent.Select(p => p.NetInPerSec + p.NetOutPerSec).ToArray();
        DiskHistory = recent.Select(p => p.DiskReadPerSec + p.DiskWritePerSec).ToArray();
        // Power prefers CPU watts, then whole-PC watts, then 0. A missing temperature is also
        // charted as 0.
        PowerHistory = recent.Select(p => p.CpuWatts ?? p.SystemWatts ?? 0).ToArray();
        TemperatureHistory = recent.Select(p => p.MaxTemperature ?? 0).ToArray();

        if (_visible) RefreshApps();
    }

    /// <summary>Power and the hottest temperature over the same samples as the other charts.</summary>
    public double[] PowerHistory { get => _power; private set => Set(ref _power, value); }
    public double[] TemperatureHistory { get => _temperature; private set => Set(ref _temperature, value); }

    /// <summary>
    /// CPU and whole-PC watts where this PC reports them.
    /// </summary>
    public string PowerText { get => _powerText; private set => Set(ref _powerText, value); }
    public string TemperatureText { get => _temperatureText; private set => Set(ref _temperatureText, value); }

    /// <summary>
    /// Chooses the explanation by whether the service has a power meter.
    /// </summary>
    public string PowerNote => _activity.PowerMeterAvailable
        ? "CPU package power is measured by the processor. Each app's watts are an estimate: " +
          "that power split by the app's share of CPU time (screen, GPU and memory aren't included)."
        : "This PC doesn't report CPU power, so apps show a power impact level " +
          "based on their CPU use, as in Task Manager.";

    /// <summary>True while no temperatures are readable and the administrator helper isn't running.</summary>
    public bool CanAskForTemperature { get => _canAskForTemperature; private set => Set(ref _canAskForTemperature, value); }

    private bool _canAskForTemperature;

    public AsyncCommand TemperatureCommand { get; }

    /// <summary>
    /// Asks for consent first. Declining leaves everything as it was.
    /// </summary>
    private async Task StartTemperatureAsync()
    {
        const string explanation =
            "Windows only shares this PC's temperature sensors with administrators.\n\n" +
            "Dalrovan can start a small helper (dalrovan-cli.exe) with administrator rights for " +
            "this session. It only reads the ACPI thermal zones every two seconds, sends them " +
            "to Dalrovan over a private connection, writes no files, and stops when Dalrovan closes.\n\n" +
            "Windows will ask you to allow it.";
        if (!Dialogs.Confirm("Read temperatures", explanation, "Allow")) return;

        // Each start result maps to a sentence for LastAction. Any other result falls to the
        // generic retry message.
        var result = await _activity.StartTemperatureHelperAsync();
        LastAction = result switch
        {
            Dalrovan.Platform.Windows.ElevatedThermal.StartResult.Started => "Temperature helper started.",
            Dalrovan.Platform.Windows.ElevatedThermal.StartResult.Refused => "The administrator prompt was declined. Nothing was started.",
            Dalrovan.Platform.Windows.ElevatedThermal.StartResult.NotFound => "dalrovan-cli.exe is missing next to Dalrovan.",
            Dalrovan.Platform.Windows.ElevatedThermal.StartResult.IdentityMismatch => "An unexpected program connected instead of Dalrovan's helper, so its readings were ignored.",
            _ => "The helper didn't connect. Try again.",
        };
        // keep the button if it didn't take, so the reason still has an action behind it
        CanAskForTemperature = result != Dalrovan.Platform.Windows.ElevatedThermal.StartResult.Started;
    }

    public AsyncCommand QuitCommand { get; }

    public AsyncCommand ForceQuitCommand { get; }
    public RelayCommand ReportCommand { get; }
    public RelayCommand CopyReportCommand { get; }
    public RelayCommand SaveReportCommand { get; }

    /// <summary>
    /// Needs a selected row. A reason from the guard stops it, and a force quit needs a danger
    /// confirmation while a plain quit goes ahead without one. The service's sentence becomes
    /// LastAction.
    /// </summary>
    private async Task QuitAsync(bool force)
    {
        if (Selected is not { } app) return;
        if (ProcessGuard.WhyNot(app.App, anyCritical: false) is { } reason)
        {
            Dialogs.Info("Quit", reason);
            return;
        }

        if (force && !Dialogs.ConfirmDanger("Force Quit", $"Force quit {app.Title}? Unsaved work in it will be lost."))
        {
            return;
        }

        LastAction = await _activity.QuitAsync(app.App, force);
    }

    /// <summary>
    /// Builds from the whole kept history, the totals, the latest battery reading and the core
    /// count. It keeps the text for the panel and the report object for saving.
    /// </summary>
    private void BuildReport()
    {
        var monitor = _activity.Monitor;
        var summary = ActivityReport.Build(
            monitor.History,
            monitor.Totals,
            monitor.Latest?.Battery,
            Environment.ProcessorCount);
        ReportText = summary.ToText();
        _lastReport = summary;
    }

    private void SaveReport()
    {
        // Saving without an earlier build builds a report now, so the write below always has one.
        if (_lastReport is null) BuildReport();
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Save activity report",
            FileName = $"Dalrovan activity {DateTime.Now:yyyy-MM-dd HHmm}.html",
            Filter = "Web page (*.html)|*.html|Text (*.txt)|*.txt",
            InitialDirectory = _app.Services.Folders.Documents
        };
        // A cancelled dialog returns without writing anything.
        if (dialog.ShowDialog() != true) return;

        // FilterIndex counts from 1, so 2 is the Text filter and gets plain text. Any other choice
        // is written as HTML.
        System.IO.File.WriteAllText(
            dialog.FileName,
            dialog.FilterIndex == 2 ? _lastReport!.ToText() : _lastReport!.ToHtml());
        AppModel.Reveal(dialog.FileName);
    }

    /// <summary>
    /// Rebuilds the list from the last sample, keeping the selection if the app is still there.
    /// </summary>
    private void RefreshApps()
    {
        // The selection is remembered by name, because every row is a new object after the
        // rebuild.
        var keep = Selected?.Name;
        // The entry named Idle is left out of the list.
        IEnumerable<AppActivityRow> rows = _activity.Monitor.Apps
            .Where(a => a.Name != "Idle")
            .Select(a => new AppActivityRow(a));

        // Unknown sort values fall to the default: CPU descending, with ties broken by memory.
        var sorted = Sort.Value switch
        {
            "SortMemory" => rows.OrderByDescending(r => r.SortMemory),
            "SortPower" => rows.OrderByDescending(r => r.SortPower),
            "Title" => rows.OrderBy(r => r.Title, StringComparer.CurrentCultureIgnoreCase),
            _ => rows.OrderByDescending(r => r.SortCpu).ThenByDescending(r => r.SortMemory),
        };

        Apps.Clear();
        // At most 200 rows are shown.
        foreach (var row in sorted.Take(200))
        {
            Apps.Add(row);
        }

        // If the named app is gone, or nothing was selected, Selected becomes null, which disables
        // both quit commands.
        Selected = keep is null ? null : Apps.FirstOrDefault(a => a.Name == keep);
    }
}
