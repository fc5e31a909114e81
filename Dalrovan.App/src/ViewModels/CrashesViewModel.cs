/*
 * Reads Windows crash records off the UI thread, groups them by app and shows one row per group. A
 * user without Pro sees the explanation only for the first group, plus a locked teaser for the
 * rest. The Loading flag gates refresh and drives Summary. Most other page properties are computed
 * from _result, so LoadAsync raises them by hand after every load. Ask and CheckSystem pass the
 * result on to the assistant page and the agent.
 */
using System.Collections.ObjectModel;
using Dalrovan.App.Services;
using Dalrovan.Core.Crashes;
using Dalrovan.Core.Plans;
using Dalrovan.Platform.Windows;

namespace Dalrovan.App.ViewModels;

/// <summary>One app's crashes, and whether its explanation is shown.</summary>
public sealed class CrashRowViewModel(CrashGroups.Group group, bool explained)
{
    public CrashGroups.Group Group { get; } = group;
    public string Name => Group.Name;
    /// <summary>
    /// Uses "time" for a count of 1 and "times" otherwise, and shows the last crash in local time.
    /// </summary>
    public string Counts => $"{Group.Count} {(Group.Count == 1 ? "time" : "times")} · last {Group.LastUtc.ToLocalTime():d MMM HH:mm}";
    public bool Explained { get; } = explained;
    public string? Explanation => Group.Explanation;
    /// <summary>
    /// Each advice line gets an arrow prefix. Lines are joined by newlines, and empty advice gives
    /// an empty string.
    /// </summary>
    public string Advice => string.Join("\n", Group.Advice.Select(a => "→ " + a));
}

public sealed class CrashesViewModel : PageViewModel
{
    private readonly AppModel _app;
    private CrashGroups.Result? _result;
    private bool _loading;

    public CrashesViewModel(AppModel app)
    {
        _app = app;
        RefreshCommand = new AsyncCommand(LoadAsync, () => !_loading);
        UnlockCommand = new RelayCommand(() => _app.Plan.Allow(ProFeature.CrashExplainer));
        AskCommand = new RelayCommand(Ask);
        // Does nothing when no Agent was supplied.
        CheckSystemCommand = new AsyncCommand(async () =>
        {
            if (Agent != null)
                await Agent.RunFixAsync("app-crashes");
        });
        ChangesCommand = new RelayCommand(() => Navigate?.Invoke("Changes"));
    }

    public override string Title => "Crashes";
    public override string Glyph => "\uE7BA";
    public Action<string>? Navigate { get; init; }
    public AgentService? Agent { get; init; }
    public AssistantViewModel? Assistant { get; init; }

    public ObservableCollection<CrashRowViewModel> Rows { get; } = new();
    public AsyncCommand RefreshCommand { get; }
    public RelayCommand UnlockCommand { get; }
    public RelayCommand AskCommand { get; }
    public AsyncCommand CheckSystemCommand { get; }
    public RelayCommand ChangesCommand { get; }

    public string Explanation =>
        "Apps that crashed or stopped responding in the last 2 weeks, from Windows' own records, each explained with what to do.";

    /// <summary>
    /// Stays empty until the first load finishes.
    /// </summary>
    public string Summary => _loading ? "Reading Windows' crash records…"
        : _result?.Summary ?? "";

    public bool Loading
    {
        get => _loading;
        // Summary reads _loading, so it is raised together with Loading.
        private set { Set(ref _loading, value); OnPropertyChanged(nameof(Summary)); }
    }

    /// <summary>The crashes point at Windows itself.</summary>
    public bool SystemWide => _result?.SystemWide == true;
    /// <summary>
    /// True only when the crashes are system-wide and the agent has the "app-crashes" fix.
    /// </summary>
    public bool CanCheckSystem => SystemWide && Agent?.HasFix("app-crashes") == true;
    /// <summary>
    /// The first group is always explained, so the teaser needs a non-Pro plan and more than one
    /// group.
    /// </summary>
    public bool HasMoreLocked => !_app.Plan.IsPro && (_result?.Groups.Count ?? 0) > 1;
    /// <summary>
    /// With 4 groups this reads "the other 3 apps". With no result it falls back to 1 - 1 = 0.
    /// </summary>
    public string LockedText => $"See why the other {(_result?.Groups.Count ?? 1) - 1} apps crashed, and what to do.";

    public bool HasRows => Rows.Count > 0;

    public override void OnShown()
    {
        // Reloads each time the page is shown, unless a load is already running.
        if (!_loading)
            RefreshCommand.Execute(null);
    }

    private async Task LoadAsync()
    {
        Loading = true;
        try
        {
            // The 14 matches the two-week window that Explanation describes.
            List<CrashGroups.Record> records = await Task.Run(() => CrashEvents.Read(14, 500));
            _result = CrashGroups.GroupAll(records, DateTime.UtcNow);
            Rows.Clear();
            for (int i = 0; i < _result.Groups.Count; i++)
                Rows.Add(new CrashRowViewModel(_result.Groups[i], explained: i == 0 || _app.Plan.IsPro));
            // The badge shows the total crashes across all groups, so groups of 3 and 2 give "5".
            // Null hides it when there are none.
            Badge = _result.Groups.Count > 0 ? _result.Groups.Sum(g => g.Count).ToString() : null;
        }
        finally
        {
            Loading = false;
            // These properties have no setters, so they must be raised here, even when the load
            // threw.
            OnPropertyChanged(nameof(SystemWide));
            OnPropertyChanged(nameof(CanCheckSystem));
            OnPropertyChanged(nameof(HasMoreLocked));
            OnPropertyChanged(nameof(LockedText));
            OnPropertyChanged(nameof(HasRows));
        }
    }

    private void Ask()
    {
        CrashGroups.Result? result = _result;
        // Works from a local copy of _result. Allow is checked only when at least one group
        // exists, because || stops early.
        if (result is not { Groups.Count: > 0 } || !_app.Plan.Allow(ProFeature.CrashExplainer))
            return;
        Navigate?.Invoke("Assistant");
        Assistant?.AskCommand.Execute(CrashGroups.AssistantPrompt(result));
    }
}
