/*
 * Builds the Today briefing and the Left Running list from one read of the machine. A dispatcher
 * timer first ticks after 4 minutes and then hourly. Each tick calls BriefIfDueAsync, which at
 * most once per local calendar day, after BriefHour, records the day, rebuilds the brief and
 * raises BriefReady. RefreshBriefCoreAsync reads facts off the UI thread, then fills Items,
 * Headline and LeftRunning. ShowLeft raises LeftChanged, which LeftRunningViewModel uses for its
 * summary and badge.
 */
using System.Collections.ObjectModel;
using System.Windows.Threading;
using Dalrovan.App.Services;
using Dalrovan.Core.Activity;
using Dalrovan.Platform.Windows;

namespace Dalrovan.App.ViewModels;

/// <summary>The Today page: a calm morning briefing about the machine, built locally straight away.</summary>
public sealed class DailyModel : ObservableObject
{
    private readonly AppModel _app;
    private readonly ActivityService _activity;
    private readonly Action<string> _navigate;
    private readonly DispatcherTimer _timer;
    private bool _loading;

    public DailyModel(AppModel app, ActivityService activity, Action<string> navigate)
    {
        _app = app;
        _activity = activity;
        _navigate = navigate;
        RefreshCommand = new AsyncCommand(RefreshBriefAsync, () => !Loading);
        OpenCommand = new RelayCommand(p =>
        {
            // Only items that name a page navigate; clicking the others does nothing.
            if (p is BriefItem { Page: { } page })
                _navigate(page);
        });

        // Ticks run on the dispatcher of the constructing thread, so the callbacks can touch the
        // bound collections.
        _timer = new DispatcherTimer(TimeSpan.FromMinutes(4), DispatcherPriority.Background, async (_, _) => await BriefIfDueAsync(), Dispatcher.CurrentDispatcher);
        _timer.Start();
    }

    /// <summary>The briefing is ready (scheduled, or refreshed); the owner decides whether to notify.</summary>
    public event Action<DailyBrief>? BriefReady;

    public AsyncCommand RefreshCommand { get; }
    public RelayCommand OpenCommand { get; }
    public ObservableCollection<BriefItem> Items { get; } = new();
    public ObservableCollection<LeftRunningItem> LeftRunning { get; } = new();

    private string _headline = "Your daily brief appears here each morning.";
    public string Headline
    {
        get => _headline;
        private set => Set(ref _headline, value);
    }

    public bool Loading
    {
        get => _loading;
        private set => Set(ref _loading, value);
    }

    public bool Enabled => _app.Services.Settings.DailyBrief;

    /// <summary>Once a day after the chosen hour, while Dalrovan is open: notify, and keep today's brief on Today.</summary>
    private async Task BriefIfDueAsync()
    {
        // After the first tick at 4 minutes, the checks happen hourly.
        _timer.Interval = TimeSpan.FromHours(1);
        Dalrovan.Core.Settings.DalrovanSettings settings = _app.Services.Settings;
        string today = DateTime.Now.ToString("yyyy-MM-dd");
        // Example with BriefHour 8: a tick at 7:30 skips, and the first tick at or after 8:00
        // builds the brief, unless LastBriefDay already holds today's date.
        if (!_app.AccountAccess || !settings.DailyBrief || settings.LastBriefDay == today || DateTime.Now.Hour < settings.BriefHour)
            return;
        // The day is saved before building. If the build returns null because a refresh is already
        // running, or throws, it is not retried until the next day.
        _app.Services.UpdateSettings(settings with { LastBriefDay = today });
        DailyBrief? brief = await RefreshBriefCoreAsync();
        if (brief != null)
            BriefReady?.Invoke(brief);
    }

    public Task RefreshBriefAsync() => RefreshBriefCoreAsync();

    private async Task<DailyBrief?> RefreshBriefCoreAsync()
    {
        // A call made while another is running returns null, so a scheduled run that lands here
        // raises no BriefReady.
        if (Loading)
            return null;
        Loading = true;
        try
        {
            // One pass over the machine: the brief's lines and the Left Running list both read it.
            DalrovanServices services = _app.Services;
            // The battery sample is taken on the UI thread before Task.Run, and it is null when no
            // sample exists yet.
            BatterySample? battery = _activity.Monitor.Latest?.Battery;
            (BriefFacts facts, List<LeftRunningItem> leftRunning) = await Task.Run(() => DailyFacts.Read(services, battery));

            DailyBrief brief = DailyBriefBuilder.Build(facts, DateTime.Now);
            Headline = brief.Headline;
            Items.Clear();
            foreach (BriefItem item in brief.Items)
                Items.Add(item);
            ShowLeft(leftRunning);
            return brief;
        }
        finally
        {
            // Reset even when the read or the build throws, so Refresh does not stay disabled.
            Loading = false;
        }
    }

    /// <summary>Just the Left Running watchlist, without rebuilding the briefing (ending something refreshes only this).</summary>
    public async Task RefreshLeftAsync()
    {
        List<LeftRunningItem> items = await Task.Run(LeftRunningReader.Find);
        ShowLeft(items);
    }

    private void ShowLeft(List<LeftRunningItem> items)
    {
        LeftRunning.Clear();
        foreach (LeftRunningItem item in items)
            LeftRunning.Add(item);
        // Raised after the list is refilled, so handlers see the new contents.
        LeftChanged?.Invoke();
    }

    public event Action? LeftChanged;
}
