/*
 * Builds every tool page once, shares one app model, one activity service and a few cross-page
 * collaborators among them, and exposes the pages as a flat list and as a grouped, ordered
 * navigation view. Daily, Assistant, SpeakerCare, AudioRules, Workflows and Agent are created
 * first, because later pages receive those instances or delegates taken from them. Navigate finds
 * a page by title and assigns Current. Current tells Speaker Care when it is left and calls
 * OnShown on the page that is now shown. Onboarding runs while a non-null onboarding model is set,
 * and FinishOnboarding ends it by saving settings and choosing the first page.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Data;
using Dalrovan.App.Services;
using Dalrovan.Core.Settings;
using Dalrovan.Platform.Windows;

namespace Dalrovan.App.ViewModels;

public sealed class MainViewModel : ObservableObject
{
    private PageViewModel _current;
    private OnboardingViewModel _onboarding;
    private readonly ActivityService _activity;

    public MainViewModel(AppModel app, ActivityService activity)
    {
        App = app;
        _activity = activity;
        var cleanup = new CleanupViewModel(app);
        Daily = new DailyModel(app, activity, Navigate);
        Assistant = new AssistantViewModel(app, activity, Daily, Navigate);
        SpeakerCare = new SpeakerCareViewModel(app);
        AudioRules = new AudioRulesViewModel(app, SpeakerCare, () => Navigate("Speaker Care"));
        Workflows = new WorkflowsViewModel(app, Assistant, activity, Daily) { AudioRules = AudioRules };
        Meetings = new MeetingsViewModel(app);
        // Agent gets cleanup's safe total only after a scan has run, and null before that. It also
        // gets a delegate that starts that scan.
        Agent = new AgentService(app, activity, () => cleanup.HasScanned ? cleanup.SafeTotal : null,
            () => cleanup.ScanAsync(app.LastWalk?.Root), Navigate, Assistant, Workflows);
        Visit = new VisitViewModel(app, Agent.CustomerReportInputAsync);
        Pages =
        [
            new OverviewViewModel(app, cleanup) { Daily = Daily, Agent = Agent },
            Assistant, Workflows, Meetings, new ToolboxViewModel(app), SpeakerCare,
            new DiagnoseViewModel(app, Agent) { Navigate = Navigate },
            new LeftRunningViewModel(app, Daily), cleanup,
            new AppsViewModel(app), new UpdatesViewModel(app),
            new StartupViewModel(app), new ChangesViewModel(app) { Navigate = Navigate,  },
            new PermissionsViewModel(app), new BackupViewModel(app), new BatteryViewModel(app),
            Visit,
            new CrashesViewModel(app) { Navigate = Navigate, Agent = Agent, Assistant = Assistant },
            new MaintenanceViewModel(app),
            new RunbooksViewModel(app, Agent),
            new BrowsersViewModel(app), new StorageViewModel(app),
            new GrowthViewModel(app),
            new SpaceSaversViewModel(app), new ActivityViewModel(app, activity) { Navigate = Navigate, RunRunbook = Agent.RunPerformanceAsync },
            new LargeFilesViewModel(app), new DuplicatesViewModel(app), new SimilarPhotosViewModel(app), new DownloadsViewModel(app), new RecoveryViewModel(app),
            new HealthViewModel(app) { ReportInput = Agent.CustomerReportInputAsync },
            new HistoryViewModel(app), new TrackRecordViewModel(app, Agent),
            new SettingsViewModel(app, StartOnboarding) { LocalModels = Assistant.LocalModels, OpenSpeakerCare = new RelayCommand(() => Navigate("Speaker Care")) },
        ];
        // Only a copy is sorted by PageGroups.Order of each title. Pages keeps its construction
        // order, so Pages[0] stays the overview page that startup and FinishOnboarding rely on.
        Navigation = new ListCollectionView(Pages.OrderBy(p => PageGroups.Order(p.Title)).ToList());
        Navigation.GroupDescriptions.Add(new PropertyGroupDescription(nameof(PageViewModel.Group)));
        // The field is assigned directly, so OnShown is not called for this first page. In a
        // portable session the Visit page opens first and onboarding never starts.
        _current = PortableSession.Current is null ? Pages[0] : Visit;
        if (PortableSession.Current is null && Dalrovan.Core.Settings.Onboarding.ShouldShow(app.Services.Settings))
            StartOnboarding();
    }

    public AppModel App { get; }
    public DailyModel Daily { get; }
    public AssistantViewModel Assistant { get; }
    public WorkflowsViewModel Workflows { get; }
    public SpeakerCareViewModel SpeakerCare { get; }
    public AudioRulesViewModel AudioRules { get; }
    public MeetingsViewModel Meetings { get; }
    public AgentService Agent { get; }
    public VisitViewModel Visit { get; }
    public IReadOnlyList<PageViewModel> Pages { get; }
    public ListCollectionView Navigation { get; }
    public System.Action<bool> ApplyTrayIcon { get; set; }

    public PageViewModel Current
    {
        get => _current;
        set
        {
            // Ignoring null and the page already shown keeps OnShown from firing again and avoids
            // calling LeavePage when nothing changes.
            if (value is null || ReferenceEquals(value, _current)) return;
            // LeavePage runs before the switch, and only when the page being left is Speaker Care.
            if (ReferenceEquals(_current, SpeakerCare)) SpeakerCare.LeavePage();
            if (Set(ref _current, value)) value.OnShown();
        }
    }

    /// <summary>
    /// IsOnboarding is raised together with Onboarding so bindings on either one update.
    /// </summary>
    public OnboardingViewModel Onboarding { get => _onboarding; private set { Set(ref _onboarding, value); OnPropertyChanged(nameof(IsOnboarding)); } }
    public bool IsOnboarding => Onboarding is not null;

    public void StartOnboarding()
    {
        Onboarding = new OnboardingViewModel(App, _activity, Assistant.LocalModels, FinishOnboarding);
    }

    public void Navigate(string pageTitle)
    {
        // Titles must match exactly, for example "Speaker Care". An unknown title leaves Current
        // unchanged.
        var page = Pages.FirstOrDefault(p => p.Title == pageTitle);
        if (page is not null) Current = page;
    }

    private void FinishOnboarding(OnboardingChoices choices, bool scanNow, string openPage)
    {
        var svc = App.Services;
        // Null choices means onboarding was skipped, so Skip records that instead of applying
        // choices. The tray icon is left alone in that case.
        svc.UpdateSettings(choices is null
            ? Dalrovan.Core.Settings.Onboarding.Skip(svc.Settings)
            : Dalrovan.Core.Settings.Onboarding.Apply(svc.Settings, choices));
        if (choices is not null) ApplyTrayIcon?.Invoke(choices.ShowTrayIcon);
        Onboarding = null;
        // A requested page wins over scanNow. The scan runs only on the overview page, and only if
        // its command can execute at that moment.
        if (openPage is not null) Navigate(openPage);
        else if (scanNow && Pages[0] is OverviewViewModel overview)
        {
            Current = overview;
            if (overview.SmartScanCommand.CanExecute(null)) overview.SmartScanCommand.Execute(null);
        }
    }
}
