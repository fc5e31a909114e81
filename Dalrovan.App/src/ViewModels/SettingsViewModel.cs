/*
 * Backs the settings page. The constructor opens the firewall log and agent store in the data
 * folder, builds the commands and copies the current settings into private fields through Load.
 * Edits stay in this view model until Save builds a new settings record and hands it to the app
 * services, then reads the stored numbers back. Agent mode choices are kept as one encoded string,
 * which is decoded into one row per category on load and encoded again on save. The muted list and
 * activity log load only when the page is shown. The firewall list loads at construction and again
 * on each showing.
 */
using System.Collections.ObjectModel;
using Dalrovan.Core.Models;
using Dalrovan.Core.Scan;
using Dalrovan.Core.Settings;
using Dalrovan.App.Services;

namespace Dalrovan.App.ViewModels;

public sealed class SettingsViewModel : PageViewModel
{
    private readonly AppModel _app;
    private int _tempAge;
    private int _logAge;
    private int _staleDays;
    private int _largeMb;
    private int _dupKb;
    private bool _tray;
    private bool _launcherShortcut;
    private int _coldDays;
    private bool _recordGrowth;
    private bool _dailyBrief;
    private int _briefHour;
    private string _saved = "";

    public SettingsViewModel(AppModel app, Action startOnboarding)
    {
        _app = app;
        OnboardingCommand = new RelayCommand(startOnboarding);
        // _firewall and _agentStore must be assigned before the commands and LoadFirewall below
        // use them. LoadAgent is not called here and waits for OnShown.
        _firewall = new Dalrovan.Core.Firewall.FirewallLog(System.IO.Path.Combine(app.Services.DataDirectory, "firewall.jsonl"));
        _agentStore = new Dalrovan.Core.Agent.AgentStore(app.Services.DataDirectory);
        UnmuteCommand = new RelayCommand(param =>
        {
            // A parameter that is not a string does nothing.
            if (param is string kind)
            {
                // Unmute returns a new state built from the loaded one, and that state is saved
                // whole. The kind is logged as both kind and title, and the reload removes it from
                // AgentMuted.
                _agentStore.SaveState(Dalrovan.Core.Agent.AgentPolicy.Unmute(kind, _agentStore.LoadState()));
                _agentStore.Log("unmuted", kind, kind);
                LoadAgent();
            }
        });
        ForgetAgentCommand = new RelayCommand(() =>
        {
            // Cancelling the dialog returns before Reset, so nothing is deleted.
            if (!Dialogs.Confirm("Forget what the agent learned",
                    "Its back-offs, mutes, routines, plans and activity log are deleted. Settings stay.",
                    "Forget")) return;
            _agentStore.Reset();
            LoadAgent();
        });
        // Reloading after Clear shows the empty list and the "Nothing has been flagged yet."
        // summary.
        ClearFirewallCommand = new RelayCommand(() => { _firewall.Clear(); LoadFirewall(); });
        LoadFirewall();
        // Load appends to the folder lists without clearing them, so it must run only once, here,
        // while they are still empty.
        Load();
        SaveCommand = new RelayCommand(Save);
        AddExclusionCommand = new RelayCommand(() => Pick(Exclusions));
        AddScanRootCommand = new RelayCommand(() => Pick(ScanRoots));
        AddProjectRootCommand = new RelayCommand(() => Pick(ProjectRoots));
        RemoveCommand = new RelayCommand(p =>
        {
            // A folder is removed from all three lists at once. Removal matches exact case, while
            // Pick compares folders ignoring case.
            if (p is not string folder) return;
            Exclusions.Remove(folder); ScanRoots.Remove(folder); ProjectRoots.Remove(folder);
        });
    }

    /// <summary>
    /// Set only through object initializers by whoever creates this view model. Nothing in this
    /// class assigns them.
    /// </summary>
    public RelayCommand OpenSpeakerCare { get; init; }
    public LocalModelsViewModel LocalModels { get; init; }

    public PlanViewModel Plan => _app.Plan;
    public override string Title => "Settings";
    public override string Glyph => "\uE713";

    public int TempAgeDays { get => _tempAge; set => Set(ref _tempAge, value); }
    public int LogAgeDays { get => _logAge; set => Set(ref _logAge, value); }
    public int StaleProjectDays { get => _staleDays; set => Set(ref _staleDays, value); }
    public int LargeFileMB { get => _largeMb; set => Set(ref _largeMb, value); }
    public int DuplicateKB { get => _dupKb; set => Set(ref _dupKb, value); }
    /// <summary>
    /// Set only by Save, to confirm the time of the last save.
    /// </summary>
    public string Saved { get => _saved; private set => Set(ref _saved, value); }
    public bool ShowTrayIcon { get => _tray; set => Set(ref _tray, value); }
    public bool LauncherShortcut { get => _launcherShortcut; set => Set(ref _launcherShortcut, value); }
    public int CompressColdDays { get => _coldDays; set => Set(ref _coldDays, value); }
    public bool RecordGrowth { get => _recordGrowth; set => Set(ref _recordGrowth, value); }
    public bool DailyBrief { get => _dailyBrief; set => Set(ref _dailyBrief, value); }
    public int BriefHour { get => _briefHour; set => Set(ref _briefHour, value); }

    public ObservableCollection<string> Exclusions { get; } = [];
    public ObservableCollection<string> ScanRoots { get; } = [];
    public ObservableCollection<string> ProjectRoots { get; } = [];

    public RelayCommand SaveCommand { get; }
    public RelayCommand OnboardingCommand { get; }
    public RelayCommand AddExclusionCommand { get; }
    public RelayCommand AddScanRootCommand { get; }
    public RelayCommand AddProjectRootCommand { get; }
    public RelayCommand RemoveCommand { get; }
    public string DataFolder => _app.Services.DataDirectory;
    public string About => $"Dalrovan by Brightwater Studio · version {typeof(SettingsViewModel).Assembly.GetName().Version?.ToString(3)}\nBacked by Cobalt Reach Ltd · hello@brightwater.example";
    public string Privacy => "No analytics, telemetry or account. Dalrovan doesn't use the network. History, settings and caches stay in the data folder below.";

    /// <summary>
    /// Writes backing fields directly, so no property-change events fire. That is enough because it
    /// runs inside the constructor.
    /// </summary>
    private void Load()
    {
        var s = _app.Services.Settings;
        _launcherShortcut = s.LauncherShortcut;
        _tempAge = s.TempFileAgeDays; _logAge = s.LogAgeDays;
        _staleDays = s.StaleProjectDays; _largeMb = s.LargeFileMinimumMB; _dupKb = s.DuplicateMinimumKB;
        _tray = s.ShowTrayIcon;
        _coldDays = s.CompressColdDays;
        _recordGrowth = s.RecordGrowth;
        _dailyBrief = s.DailyBrief;
        _briefHour = s.BriefHour;
        _ollamaUrl = s.OllamaUrl;
        _allowRemote = s.AllowRemoteOllama;
        _agentEnabled = s.AgentEnabled;
        _agentUsesModel = s.AgentUsesModel;
        _techDryRun = s.TechDryRun;
        _agentBudget = s.AgentBudget;
        _agentQuietStart = s.AgentQuietStart; _agentQuietEnd = s.AgentQuietEnd;
        _agentRunLimit = s.AgentRunLimit;
        _agentMinimumBattery = s.AgentMinimumBattery;
        _agentPluggedInOnly = s.AgentPluggedInOnly;
        _agentPauseDuringQuietHours = s.AgentPauseDuringQuietHours;
        // Every AgentCategory value gets a row, including categories absent from the stored
        // string, which take whatever modes.Mode returns. The AgentAutopilot check is passed as a
        // callback, so it runs only when a row is switched to Autopilot.
        var modes = Dalrovan.Core.Agent.AgentModes.Decode(s.AgentModes);
        AgentModeRows.Clear();
        foreach (var c in Enum.GetValues<Dalrovan.Core.Agent.AgentCategory>())
            AgentModeRows.Add(new AgentModeRow(c, modes.Mode(c), () => _app.Plan.Allow(Dalrovan.Core.Plans.ProFeature.AgentAutopilot)));
        foreach (var e in s.Exclusions) Exclusions.Add(e);
        foreach (var r in s.ExtraScanRoots) ScanRoots.Add(r);
        foreach (var r in s.ProjectRoots) ProjectRoots.Add(r);
    }

    /// <summary>
    /// Static and told which list to fill, so one method serves all three add commands.
    /// </summary>
    private static void Pick(ObservableCollection<string> into)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = "Choose folders", Multiselect = true };
        // A cancelled dialog adds nothing.
        if (dialog.ShowDialog() != true) return;
        // Folders already listed are skipped ignoring case, so C:\Temp and c:\temp count as one
        // entry.
        foreach (var folder in dialog.FolderNames)
            if (!into.Contains(folder, StringComparer.OrdinalIgnoreCase))
                into.Add(folder);
    }

    private void Save()
    {
        var current = _app.Services.Settings;
        // The with-expression copies the current record, so fields not listed keep their stored
        // values. AgentUsesModel is written from the raw field, not the plan-gated getter, so a
        // stored true survives while the plan is not Pro. AgentModes folds every row into a fresh
        // AgentModes with With, and Encode turns the result into the string Load decodes.
        _app.Services.UpdateSettings(current with
        {
            TempFileAgeDays = TempAgeDays,
            LogAgeDays = LogAgeDays,
            StaleProjectDays = StaleProjectDays,
            LauncherShortcut = LauncherShortcut,
            LargeFileMinimumMB = LargeFileMB,
            DuplicateMinimumKB = DuplicateKB,
            ShowTrayIcon = ShowTrayIcon,
            CompressColdDays = CompressColdDays,
            RecordGrowth = RecordGrowth,
            DailyBrief = DailyBrief,
            BriefHour = BriefHour,
            OllamaUrl = OllamaUrl,
            AllowRemoteOllama = AllowRemoteOllama,
            Exclusions = Exclusions.ToList(),
            ExtraScanRoots = ScanRoots.ToList(),
            ProjectRoots = ProjectRoots.ToList(),
            AgentEnabled = AgentEnabled,
            AgentUsesModel = _agentUsesModel,
            TechDryRun = TechDryRun,
            AgentBudget = AgentBudget,
            AgentQuietStart = AgentQuietStart,
            AgentQuietEnd = AgentQuietEnd,
            AgentRunLimit = AgentRunLimit,
            AgentMinimumBattery = AgentMinimumBattery,
            AgentPluggedInOnly = AgentPluggedInOnly,
            AgentPauseDuringQuietHours = AgentPauseDuringQuietHours,
            AgentModes = AgentModeRows.Aggregate(new Dalrovan.Core.Agent.AgentModes(), (m, r) => m.With(r.Category, r.Mode)).Encode()
        });
        // Reading back through the setters raises change events for any of these six numbers that
        // the stored settings hold differently from what was typed. Other values, such as
        // BriefHour and the agent limits, are not read back.
        var saved = _app.Services.Settings;
        TempAgeDays = saved.TempFileAgeDays;
        LogAgeDays = saved.LogAgeDays;
        StaleProjectDays = saved.StaleProjectDays;
        LargeFileMB = saved.LargeFileMinimumMB;
        DuplicateKB = saved.DuplicateMinimumKB;
        CompressColdDays = saved.CompressColdDays;
        Saved = $"Saved at {DateTime.Now:t}. New scans use these settings.";
    }

    // MARK: The agent's mind — what it's allowed to do for you.

    private string _ollamaUrl = "";
    private bool _allowRemote;
    private bool _agentEnabled;
    private bool _agentUsesModel;
    private bool _techDryRun;
    private int _agentBudget;
    private int _agentQuietStart;
    private int _agentQuietEnd;
    private int _agentRunLimit;
    private int _agentMinimumBattery;
    private bool _agentPluggedInOnly;
    private bool _agentPauseDuringQuietHours;

    /// <summary>
    /// One row per AgentCategory, filled in Load.
    /// </summary>
    public ObservableCollection<AgentModeRow> AgentModeRows { get; } = [];

    /// <summary>What you've told it to stop doing.</summary>
    public ObservableCollection<string> AgentMuted { get; } = [];
    /// <summary>
    /// Formatted activity lines built by LoadAgent.
    /// </summary>
    public ObservableCollection<string> AgentActivity { get; } = [];

    private readonly Dalrovan.Core.Firewall.FirewallLog _firewall;

    /// <summary>
    /// At most 50 rows, filled by LoadFirewall.
    /// </summary>
    public ObservableCollection<FirewallRow> FirewallEvents { get; } = [];

    private string _fwSummary = "";

    private readonly Dalrovan.Core.Agent.AgentStore _agentStore;

    public string OllamaUrl { get => _ollamaUrl; set => Set(ref _ollamaUrl, value); }

    public bool AllowRemoteOllama { get => _allowRemote; set => Set(ref _allowRemote, value); }

    public bool AgentEnabled { get => _agentEnabled; set => Set(ref _agentEnabled, value); }
    public bool AgentUsesModel
    {
        // Reports false whenever the plan is not Pro, even if the field holds true.
        get => _agentUsesModel && _app.Plan.IsPro;
        set
        {
            // Turning the option off never asks. Turning it on needs Allow for AgentThinking. On refusal
            // the field is left as it was and a change event is raised, so the bound toggle reads
            // back the old value.
            if (value && !_app.Plan.Allow(Dalrovan.Core.Plans.ProFeature.AgentThinking)) { OnPropertyChanged(nameof(AgentUsesModel)); return; }
            Set(ref _agentUsesModel, value);
        }
    }
    public bool TechDryRun { get => _techDryRun; set => Set(ref _techDryRun, value); }

    public int AgentBudget { get => _agentBudget; set => Set(ref _agentBudget, value); }
    public int AgentQuietStart { get => _agentQuietStart; set => Set(ref _agentQuietStart, value); }
    public int AgentQuietEnd { get => _agentQuietEnd; set => Set(ref _agentQuietEnd, value); }
    public int AgentRunLimit { get => _agentRunLimit; set => Set(ref _agentRunLimit, value); }
    public int AgentMinimumBattery { get => _agentMinimumBattery; set => Set(ref _agentMinimumBattery, value); }
    public bool AgentPluggedInOnly { get => _agentPluggedInOnly; set => Set(ref _agentPluggedInOnly, value); }
    public bool AgentPauseDuringQuietHours { get => _agentPauseDuringQuietHours; set => Set(ref _agentPauseDuringQuietHours, value); }
    /// <summary>
    /// Marked null! because the constructor always assigns them.
    /// </summary>
    public RelayCommand UnmuteCommand { get; private set; } = null!;
    public RelayCommand ForgetAgentCommand { get; private set; } = null!;

    /// <summary>
    /// Reads the saved state and log each time, replacing both lists. An activity line looks like
    /// "&lt;local time&gt; · unmuted · temp", with " — note" appended only when Note is non-empty.
    /// </summary>
    private void LoadAgent()
    {
        var state = _agentStore.LoadState();
        AgentMuted.Clear();
        // Only muted kinds are listed, sorted by name.
        foreach (var kind in state.Kinds.Where(k => k.Value.Muted).Select(k => k.Key).OrderBy(k => k))
            AgentMuted.Add(kind);
        AgentActivity.Clear();
        foreach (var e in _agentStore.Activity(40))
            AgentActivity.Add($"{e.AtUtc.ToLocalTime():g} · {e.What} · {e.Title}{(string.IsNullOrEmpty(e.Note) ? "" : " — " + e.Note)}");
    }

    public string FirewallSummary { get => _fwSummary; private set => Set(ref _fwSummary, value); }
    public RelayCommand ClearFirewallCommand { get; }

    /// <summary>
    /// The list shows the first 50 events in the order Events returns them, while the summary
    /// counts all of them. For example, with two "block" events and one "approved" event the
    /// summary reads "Flagged 0 · Blocked 2 · Asked you 0 · Redacted 0". Approved and declined
    /// events are not counted.
    /// </summary>
    private void LoadFirewall()
    {
        var all = _firewall.Events();
        int N(string k) => all.Count(e => e.Kind == k);

        FirewallEvents.Clear();
        foreach (var e in all.Take(50))
            FirewallEvents.Add(new FirewallRow(e));

        FirewallSummary = all.Count == 0
            ? "Nothing has been flagged yet."
            : $"Flagged {N("flagged")} · Blocked {N("block")} · Asked you {N("confirm")} · Redacted {N("redacted")}";
    }

    /// <summary>
    /// Reloads both logs on every showing, so entries written while the page was hidden appear.
    /// </summary>
    public override void OnShown()
    {
        base.OnShown();
        LoadFirewall();
        LoadAgent();
    }
}

public sealed record FirewallRow(Dalrovan.Core.Firewall.FirewallEvent Event)
{
    /// <summary>
    /// Known kinds get readable labels, and any other kind is shown as its raw text.
    /// </summary>
    public string Title => Event.Kind switch
    {
        "flagged" => "Flagged",
        "block" => "Blocked",
        "confirm" => "Asked you",
        "approved" => "You allowed",
        "declined" => "You declined",
        "redacted" => "Redacted",
        _ => Event.Kind
    };
    public string Detail => Event.Detail;
    /// <summary>
    /// Joins the tool name, with underscores turned into spaces, and the local date. A null or
    /// empty tool is dropped, so a tool of "delete_file" gives "delete file · &lt;date&gt;" and a
    /// missing tool gives the date alone.
    /// </summary>
    public string Meta => string.Join(" · ", new[] { Event.Tool?.Replace('_', ' '), Event.Date.LocalDateTime.ToString("g") }.Where(x => !string.IsNullOrEmpty(x)));
}

/// <summary>
/// One category of the agent's work, and how far the agent is allowed to go in it.
/// </summary>
public sealed class AgentModeRow : ObservableObject
{
    /// <summary>
    /// Null means switching to Autopilot is never checked.
    /// </summary>
    private readonly Func<bool>? _allowAutopilot;

    public AgentModeRow(Dalrovan.Core.Agent.AgentCategory category,
        Dalrovan.Core.Agent.AgentMode mode, Func<bool>? allowAutopilot = null)
    {
        _allowAutopilot = allowAutopilot;
        _mode = mode;
        Category = category;
        // Off is offered only where CanTurnOff allows it, and Autopilot only where a summary
        // exists.
        Options = Enum.GetValues<Dalrovan.Core.Agent.AgentMode>()
            .Where(m => (m != Dalrovan.Core.Agent.AgentMode.Off || Dalrovan.Core.Agent.AgentCategories.CanTurnOff(category))
                && (m != Dalrovan.Core.Agent.AgentMode.Autopilot || Dalrovan.Core.Agent.AgentCategories.AutopilotSummary(category) != null))
            .ToList();
    }

    public Dalrovan.Core.Agent.AgentCategory Category { get; }

    public string Title => Dalrovan.Core.Agent.AgentCategories.Title(Category);
    /// <summary>
    /// Null for categories with no autopilot summary, which are the same categories that offer no
    /// Autopilot option.
    /// </summary>
    public string Note => Dalrovan.Core.Agent.AgentCategories.AutopilotSummary(Category);

    /// <summary>Off is hidden where the category can't be turned off; Autopilot where it has no summary.</summary>
    public IReadOnlyList<Dalrovan.Core.Agent.AgentMode> Options { get; }

    private Dalrovan.Core.Agent.AgentMode _mode;
    public Dalrovan.Core.Agent.AgentMode Mode
    {
        get => _mode;
        set
        {
            // The check runs only when the mode changes into Autopilot from another mode. A null
            // callback compares as not false, so the change is allowed. On refusal the change
            // event is raised anyway, so a bound picker snaps back to the old mode.
            if (value == Dalrovan.Core.Agent.AgentMode.Autopilot && _mode != value && _allowAutopilot?.Invoke() == false)
            {
                OnPropertyChanged(nameof(Mode));
                return;
            }
            Set(ref _mode, value);
        }
    }
}
