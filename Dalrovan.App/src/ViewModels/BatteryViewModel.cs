/*
 * Shows battery findings from a log Dalrovan keeps for itself. The constructor takes a reading at
 * once, then every hour and on each suspend or resume, and each reading is appended to
 * battery.jsonl through BatteryLog on a worker thread. When the page is shown, LoadAsync takes a
 * fresh reading, logs it, and passes the whole log, the health history and the current health and
 * cycle count to BatteryCoach.Assess. The findings fill Rows, capped at one on free plans, and the
 * remainder is counted in _hidden.
 */
using System.Collections.ObjectModel;
using System.IO;
using Dalrovan.Core.Activity;
using Dalrovan.Core.Battery;
using Dalrovan.Core.Plans;
using Dalrovan.Platform.Windows;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Threading;

namespace Dalrovan.App.ViewModels;

/// <summary>
/// Pro: how much charge the battery loses while the PC sleeps, how quickly
/// it is wearing out, and which charging habits cost it life. Dalrovan records
/// the battery for itself — hourly, and whenever Windows sleeps or wakes.
/// </summary>
public sealed class BatteryViewModel : PageViewModel
{
    private readonly AppModel _app;
    private readonly BatteryLog _log;
    private readonly DispatcherTimer _timer;
    private string _headline = "";
    private int _hidden;

    /// <summary>The findings, most important first.</summary>
    public ObservableCollection<BatteryFindingRow> Rows { get; } = new();

    public BatteryViewModel(AppModel app)
    {
        _app = app;
        _log = new BatteryLog(Path.Combine(app.Services.DataDirectory, "battery.jsonl"));

        RefreshCommand = new AsyncCommand(LoadAsync);
        UnlockCommand = new RelayCommand(() => _app.Plan.Allow(ProFeature.BatteryCoach));

        // Takes a first reading straight away, so the log starts growing as soon as the page
        // exists instead of an hour later.
        Record();

        // Samples add up over time, not only at the two moments Windows
        // tells us about. Tray-resident like the rest of Dalrovan.
        _timer = new DispatcherTimer(TimeSpan.FromHours(1), DispatcherPriority.Background, (_, _) => Record(), Dispatcher.CurrentDispatcher);
        _timer.Start();

        // If subscribing to power events throws either caught exception, the hourly timer still
        // records on its own.
        try
        {
            SystemEvents.PowerModeChanged += (_, e) =>
            {
                if (e.Mode is PowerModes.Suspend or PowerModes.Resume) Record();
            };
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.Runtime.InteropServices.ExternalException) { }
    }

    public override string Title => "Battery";
    public override string Glyph => "\uE83F";
    public AsyncCommand RefreshCommand { get; }
    public RelayCommand UnlockCommand { get; }

    public string Explanation =>
        "How much charge it loses while asleep, how fast the battery is wearing, and charging habits that wear it. Dalrovan notes the battery every hour and when the PC sleeps and wakes.";

    public string Headline { get => _headline; private set => Set(ref _headline, value); }

    public bool HasHidden => _hidden > 0;

    public string HiddenText => $"{_hidden} more finding{(_hidden == 1 ? "" : "s")} about your battery.";

    private void Record()
    {
        // The reading and the log write run off the UI thread, and the task is discarded, so
        // callers never wait for a sample.
        _ = Task.Run(() =>
        {
            var s = ActivitySampler.ReadBatteryNow();
            if (s is null) return;
            // Health arrives as a fraction and is stored as a whole percent: 0.874 becomes 87, and
            // a missing health stays null.
            _log.Record(s.Percent, s.OnAC, s.Health is { } h ? (int)Math.Round(h * 100) : (int?)null);
        });
    }

    public override void OnShown() => RefreshCommand.Execute(null);

    private async Task LoadAsync()
    {
        var (battery, result) = await Task.Run(() =>
        {
            var b = ActivitySampler.ReadBatteryNow();
            if (b is null) return ((BatterySample?)null, (BatteryCoach.Result?)null);

            // The fresh reading is logged before the assessment, so the samples passed to Assess
            // include it.
            _log.Record(b.Percent, b.OnAC, b.Health is { } h ? (int)Math.Round(h * 100) : (int?)null);

            var r = BatteryCoach.Assess(new BatteryCoach.Input(
                BatteryCoach.Kind.Laptop,
                _log.Samples(),
                _log.Health(),
                b.Health is { } health ? (int)Math.Round(health * 100) : (int?)null,
                b.CycleCount, MaxCycles: null),
                DateTime.UtcNow);

            return (b, r);
        });

        Rows.Clear();

        // Rows was already cleared, so a PC without a battery shows only the headline and no
        // hidden count.
        if (battery is null || result is null)
        {
            Headline = "This PC has no battery.";
            _hidden = 0;
            Notify();
            return;
        }

        Headline = result.Headline;

        // On a free plan with four findings, one is shown, and _hidden below becomes 3, which
        // reads "3 more findings".
        var shown = _app.Plan.IsPro
            ? result.Findings
            : result.Findings.Take(1).ToList(); // one finding — "upgrade" is no good if nothing is worth upgrading for

        foreach (var f in shown)
        {
            Rows.Add(new BatteryFindingRow(
                f.Title,
                f.Detail,
                f.Advice,
                f.Tone switch
                {
                    BatteryCoach.Tone.Attention => "#D9534F",
                    BatteryCoach.Tone.Info => "#E69500",
                    _ => "#3BA55C",
                }));
        }

        _hidden = result.Findings.Count - shown.Count;
        // The page is badged only when some finding needs attention; Info findings alone clear the badge.
        Badge = result.Findings.Any(f => f.Tone == BatteryCoach.Tone.Attention) ? "!" : null;
        Notify();
    }

    /// <summary>
    /// _hidden is a plain field with no change notification, so each change to it must be followed
    /// by this call to refresh the two bound properties.
    /// </summary>
    private void Notify()
    {
        OnPropertyChanged(nameof(HasHidden));
        OnPropertyChanged(nameof(HiddenText));
    }
}

public sealed record BatteryFindingRow(string Title, string Detail, string? Advice, string Color)
{
    public bool HasAdvice => Advice is not null;
}
