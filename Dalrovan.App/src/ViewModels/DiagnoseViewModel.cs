/*
 * Runs one read-only health check of the PC and turns its findings into rows the page shows.
 * CheckAsync gathers the agent's report input, the probe's metrics and an NVMe read off the UI
 * thread, adds only the values that were actually read to one metrics map, and keeps the checkup
 * result in _result. Show rebuilds the headline, rows, hidden count and all-clear list from that
 * result for the current plan, and runs again whenever the plan changes. Copy writes the full
 * report to the clipboard, but only when the plan allows it.
 */
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.NetworkInformation;
using System.Windows;
using Dalrovan.App.Services;
using Dalrovan.Core.Plans;
using Dalrovan.Core.Tech;
using Dalrovan.Platform.Windows;
using System.Management;

namespace Dalrovan.App.ViewModels;

/// <summary>
/// A finding, ready to show: the title, what to do, and the page that deals with it.
/// </summary>
public sealed record DiagnoseRow(string Title, string Advice, string Area, string Color, string Level, string? Page)
{
    public bool HasAdvice => Advice != null;
    public bool HasPage => Page != null;
}

/// <summary>
/// The Diagnose page: <see cref="FullCheckup"/> over everything Dalrovan can read, with the
/// report behind the Pro plan. It reports and links; it never runs a repair.
/// </summary>
public sealed class DiagnoseViewModel : PageViewModel
{
    private readonly AppModel _app;
    private readonly AgentService _agent;

    public ObservableCollection<DiagnoseRow> Rows { get; } = new();

    public DiagnoseViewModel(AppModel app, AgentService agent)
    {
        _app = app;
        _agent = agent;

        // Check is disabled while a run is in progress, and Copy stays disabled until a first
        // result exists; both states are refreshed by the requery at the end of CheckAsync.
        CheckCommand = new AsyncCommand(CheckAsync, () => !_busy);
        CopyCommand = new RelayCommand(Copy, () => _result != null);
        // The return value of Allow is discarded; if the plan does change, PlanChanged calls Show,
        // which redraws the rows.
        UnlockCommand = new RelayCommand(() => _app.Plan.Allow(ProFeature.CustomerReport));

        OpenCommand = new RelayCommand(p =>
        {
            // Only rows with a non-null Page navigate, and nothing happens when Navigate was never
            // set.
            if (p is DiagnoseRow { Page: { } page })
                Navigate?.Invoke(page);
        });

        _app.Plan.PlanChanged += Show;
    }

    public override string Title => "Diagnose";
    public override string Glyph => "\uE9D9";

    public Action<string>? Navigate { get; init; }
    public AsyncCommand CheckCommand { get; }
    public RelayCommand CopyCommand { get; }
    public RelayCommand UnlockCommand { get; }
    public RelayCommand OpenCommand { get; }

    public string Explanation =>
        "One check of the whole PC: storage, battery, speed, stability, backup and security. It only "
        + "reads; nothing is changed. Anything Dalrovan can't read is left out.";

    private bool _busy;
    public bool Checking
    {
        get => _busy;
        private set => Set(ref _busy, value);
    }

    private string _headline = "";
    public string Headline
    {
        get => _headline;
        private set => Set(ref _headline, value);
    }

    private string _detail = "";
    public string Detail
    {
        get => _detail;
        private set => Set(ref _detail, value);
    }

    private string _fine = "";
    /// <summary>The things Dalrovan was able to check and found nothing wrong with, already written out.</summary>
    public string Fine
    {
        get => _fine;
        private set { Set(ref _fine, value); OnPropertyChanged(nameof(HasFine)); }
    }
    public bool HasFine => _fine.Length > 0;

    private string _more = "";
    /// <summary>How many findings the Free plan hides, to say so plainly.</summary>
    public string More
    {
        get => _more;
        private set { Set(ref _more, value); OnPropertyChanged(nameof(HasMore)); }
    }
    public bool HasMore => _more.Length > 0;

    /// <summary>
    /// Only the first showing starts a check; later showings keep the last result. If a run ends
    /// without a result, the next showing tries again.
    /// </summary>
    public override void OnShown()
    {
        if (_result is null)
            CheckCommand.Execute(null);
    }

    private FullCheckup.Result? _result;

    private async Task CheckAsync()
    {
        Checking = true;
        Headline = "Checking…";
        Detail = "";
        try
        {
            var input = await _agent.CustomerReportInputAsync();
            // The two reads that can stall — SMART over the disk driver, WMI over the
            // management service — go off the UI thread.
            var (metrics, nvme) = await Task.Run(() =>
            {
                var gathered = DiagnoseProbe.Read();

                // NVMe health needs SMART over the disk driver — slow, can throw.
                bool? nvme = null;
                try
                { nvme = Drives.Read().Any(d => d.Nvme is not null); }
                catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException
                    or InvalidOperationException or ManagementException)
                { }
                return (gathered, nvme);
            });

            // A zero total means the disk size wasn't read, so neither disk key is sent.
            if (input.DiskTotal > 0)
            {
                metrics["disk_free"] = input.DiskFree;
                metrics["disk_total"] = input.DiskTotal;
            }
            // Only send what was actually read: "no" and "didn't look" are different.
            if (input.DriveWarning is not null)
                metrics["drive_warning"] = 1;
            else if (nvme == true)
                metrics["drive_warning"] = 0;
            // Each optional value is added only when it was read; a missing key means "not
            // checked", not zero.
            if (input.BatteryHealth is { } h) metrics["battery_health"] = h;
            if (input.Crashes7d is { } c) metrics["crashes_7d"] = c;
            if (input.StartupItems is { } s) metrics["startup_items"] = s;
            if (input.BackupConfigured is { } b) metrics["backup_configured"] = b ? 1 : 0;
            if (input.BackupDays is { } d) metrics["backup_days"] = d;
            // The online flag is the only value that is always sent.
            metrics["online"] = NetworkInterface.GetIsNetworkAvailable() ? 1 : 0;

            // A problem without an Id uses its Title as the Id.
            _result = FullCheckup.Check(new FullCheckup.Facts(
                "pc",
                metrics,
                new List<FullCheckup.Cause>(input.Slowdown.Select(
                    x => new FullCheckup.Cause(x.Title, x.Severity, x.Rule))),
                new List<FullCheckup.Problem>(input.Problems.Select(
                    x => new FullCheckup.Problem(x.Id ?? x.Title, x.Title, x.Advice)))));

            Show();
        }
        finally
        {
            Checking = false;
            // Makes WPF ask again whether Check and Copy can run, now that _busy is false and
            // _result may be set.
            System.Windows.Input.CommandManager.InvalidateRequerySuggested();
        }
    }

    private void Show()
    {
        var r = _result;
        if (r is null) return;

        Headline = r.Headline;
        Detail = $"Checked {r.Checked} things.";

        Rows.Clear();
        var plan = _app.Plan.IsPro;
        // The plan decides how many findings Shown returns; Rows holds only those.
        var shown = r.Shown(plan).ToList();
        foreach (var f in shown)
        {
            Rows.Add(new DiagnoseRow(
                f.Title,
                f.Advice,
                f.Area,
                f.Severity switch
                {
                    FullCheckup.Severity.Warn => "#E0A030",
                    FullCheckup.Severity.Bad => "#D9534F",
                    _ => "#808080",
                },
                f.Severity switch
                {
                    FullCheckup.Severity.Warn => "Look at this",
                    FullCheckup.Severity.Bad => "Serious",
                    _ => "Good to know",
                },
                f.Id switch
                {
                    "disk" => "Large Files",
                    "drive_warning" => "Drive Health",
                    "startup_items" => "Startup Apps",
                    _ when f.Id.StartsWith("slow:", StringComparison.Ordinal) => "Activity",
                    _ => null,
                }));
        }

        // Hidden findings are all problems minus the shown ones. For example, 5 problems with 2
        // shown gives "3 more things found…", and 1 hidden gives "1 more thing found…".
        var hidden = r.Problems.Count() - shown.Count;
        More = hidden <= 0 ? "" : $"{hidden} more thing{(hidden == 1 ? "" : "s")} found, with what to do.";

        // Each all-clear item goes on its own line with a check mark; an empty list hides the
        // section through HasFine.
        Fine = string.Join("\n", r.Fine.Select(f => "✓ " + f.Title));
    }

    private void Copy()
    {
        // The plan is checked here as well as through the command, so a Free plan copies nothing.
        if (_result is null || !_app.Plan.Allow(ProFeature.CustomerReport)) return;

        var text = FullCheckup.Report(
            _result,
            (WindowsSystem.ModelName() ?? "Windows PC") + " · " + WindowsSystem.OsName(),
            DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            Environment.UserName,
            Environment.MachineName);

        Clipboard.SetText(text);
        Detail = "Copied. Your name, this PC's name and folder paths are left out.";
    }
}
