/*
 * Compares daily folder-size snapshots over a chosen window and splits the result into rows that
 * grew and rows that shrank. Each row carries a bar fraction scaled to the largest change.
 * LoadAsync reads the report, recorded dates and total-size points off the UI thread, then
 * rebuilds both collections, the timeline, status, headline, per-volume free space and badge. It
 * runs when the page is shown, after a period change, after a manual recording and whenever the
 * app raises GrowthRecorded. Period indexes the Periods table and starts on the week.
 */
using System.Collections.ObjectModel;
using Dalrovan.Core.Models;
using Dalrovan.Core.Plans;
using Dalrovan.Core.Storage;
using Dalrovan.Platform.Windows;

namespace Dalrovan.App.ViewModels;

public sealed record GrowthRow(GrowthItem Item, double Fraction)
{
    public string Path => Item.Path;
    /// <summary>
    /// Trailing backslashes are trimmed so a folder path still yields its last segment; if no name
    /// remains, as for a drive root, the full path is shown instead.
    /// </summary>
    public string Name => System.IO.Path.GetFileName(Item.Path.TrimEnd('\\')) is { Length: > 0 } n ? n : Item.Path;
    /// <summary>
    /// Sign and magnitude are formatted separately, so a negative change shows a minus sign
    /// followed by the byte text of its absolute value.
    /// </summary>
    public string ChangeText => (Item.Change >= 0 ? "+" : "−") + Formatting.Bytes(Math.Abs(Item.Change));
    public string Detail => Item.IsNew
        ? (Item.Approximate ? "New, or newly over 64 MB" : "New") + " · now " + Formatting.Bytes(Item.After)
        : Item.IsGone
            ? (Item.Approximate ? "Gone, or now under 64 MB" : "Gone") + " · was " + Formatting.Bytes(Item.Before)
            : Formatting.Bytes(Item.Before) + " → " + Formatting.Bytes(Item.After) + (Item.Approximate ? " (at least)" : "");
}

public sealed class GrowthViewModel : PageViewModel
{
    public ObservableCollection<GrowthRow> Grew { get; } = [];
    public ObservableCollection<GrowthRow> Shrank { get; } = [];

    private readonly AppModel _app;
    private string _headline = "", _status = "", _volumes = "";
    private IReadOnlyList<double> _timeline = [];
    private int _period = 1;

    private static readonly (string Name, TimeSpan Span)[] Periods = [("since yesterday", TimeSpan.FromDays(1)), ("this week", TimeSpan.FromDays(7)), ("this month", TimeSpan.FromDays(30))];

    public GrowthViewModel(AppModel app)
    {
        _app = app;
        RecordCommand = new AsyncCommand(RecordAsync, () => !_app.IsBusy);
        RevealCommand = new RelayCommand(p => { if (p is string path) AppModel.Reveal(path); });
        PeriodCommand = new AsyncCommand(async p =>
        {
            // The parameter arrives as a string index into Periods, and anything unparsable is
            // ignored. Indexes 2 and up need the plan to allow the full growth history; otherwise the
            // period stays as it was.
            if (!int.TryParse(p as string, out var p2)) return;
            if (p2 >= 2 && !_app.Plan.Allow(ProFeature.FullGrowthHistory)) return;
            Period = p2;
            await LoadAsync();
        });
        _app.GrowthRecorded += () => _ = LoadAsync();
    }

    public override string Title => "Growth";
    public override string Glyph => "\uE9D2";

    public AsyncCommand RecordCommand { get; }
    public RelayCommand RevealCommand { get; }
    public AsyncCommand PeriodCommand { get; }

    public string Headline { get => _headline; private set => Set(ref _headline, value); }
    public string Status { get => _status; private set => Set(ref _status, value); }
    public string Volumes { get => _volumes; private set => Set(ref _volumes, value); }
    public IReadOnlyList<double> Timeline { get => _timeline; private set => Set(ref _timeline, value); }

    public bool HasTimeline => Timeline.Count > 1;

    public int Period { get => _period; private set => Set(ref _period, value); }

    public override void OnShown() => _ = LoadAsync();

    private async Task LoadAsync()
    {
        var store = _app.Services.Growth;
        // Clamped so that an out-of-range Period still picks a table entry.
        var (name, span) = Periods[Math.Clamp(Period, 0, Periods.Length - 1)];
        var (report, dates, points) = await Task.Run(() => (store.Report(span), store.Dates(), store.Points()));

        Grew.Clear();
        Shrank.Clear();
        // Totals are plotted in billions of bytes.
        Timeline = points.Select(p => p.Total / 1e9).ToList();
        // HasTimeline is derived from Timeline, so its change has to be raised by hand.
        OnPropertyChanged(nameof(HasTimeline));

        var recording = _app.Services.Settings.RecordGrowth ? "Dalrovan records folder sizes once a day while it's running" : "Daily recording is off in Settings";
        Status = dates.Count > 0
            ? $"{Formatting.Count(dates.Count, "day")} recorded since {dates[0].ToLocalTime():d}. {recording}. Only sizes are stored, on this PC."
            : "No snapshots yet. " + recording + "; record one now to start.";

        if (report is null)
        {
            // A null report with fewer than two recorded days means nothing can be compared yet;
            // with more days, history exists but does not cover this window.
            Headline = dates.Count < 2 ? "Come back tomorrow: Dalrovan needs two days of snapshots to compare." : "Not enough history for this period yet.";
            Volumes = "";
            Badge = null;
            return;
        }

        // Name the window as asked when the report spans all of it; otherwise say what was actually found.
        Headline = Growth.Headline(report, report.Days >= span.TotalDays - 0.6 ? name : $"over the last {Math.Max(1, Math.Round(report.Days))} days");

        // DefaultIfEmpty keeps Max from throwing when both lists are empty, and the floor of 1
        // prevents dividing by zero. With +300 MB grown and −600 MB shrunk, biggest is 600 MB,
        // which gives fractions of 0.5 and 1.0.
        var biggest = Math.Max(1L, report.Grew.Concat(report.Shrank).Select(i => Math.Abs(i.Change)).DefaultIfEmpty(1L).Max());
        foreach (var i in report.Grew)
        {
            Grew.Add(new GrowthRow(i, (double)i.Change / biggest));
        }
        foreach (var i in report.Shrank)
        {
            // Shrink changes are negative, so negating them keeps the fraction positive.
            Shrank.Add(new GrowthRow(i, (double)-i.Change / biggest));
        }

        // Each volume shows its root without the trailing backslash, and volumes are separated by
        // three spaces.
        Volumes = string.Join("   ", report.Volumes.Select(v => $"{v.Root.TrimEnd('\\')} free space {Formatting.Bytes(v.FreeBefore)} → {Formatting.Bytes(v.FreeAfter)}"));
        // The badge appears only when total growth exceeds 1 GiB, which is 1L << 30 bytes.
        Badge = report.TotalChange > 1L << 30 ? "+" + Formatting.Bytes(report.TotalChange) : null;
    }

    private async Task RecordAsync()
    {
        await _app.RunAsync("Recording folder sizes", (p, ct) => GrowthRecorder.Record(_app.Services, p, ct));
        // Reloads right after recording so the new snapshot shows without waiting for the page to
        // be reopened.
        await LoadAsync();
    }
}
