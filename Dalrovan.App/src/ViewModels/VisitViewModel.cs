/*
 * Runs the visit page both during a portable session and on an ordinary install, and switches what
 * it shows on whether PortableSession.Current is set. During a visit it merges the session's own
 * events with the fixes logged since the visit started, sorted by time. Those lines appear on the
 * page and again inside the saved report. Ending optionally writes an HTML report, copies the
 * technician's details back to the kit, records the fixes into the session, then ends the session
 * off the UI thread. On an install it makes one-use visit codes and copies itself onto a stick.
 * _busy gates the commands while that work runs.
 */
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Text.Json;
using System.Windows.Controls;
using Dalrovan.Core.Models;
using Dalrovan.Core.Tech;
using Dalrovan.Platform.Windows;
using Microsoft.Win32;

namespace Dalrovan.App.ViewModels;

/// <summary>Being looked at from a stick or from somewhere else.</summary>
public sealed class VisitViewModel : PageViewModel
{
    private readonly AppModel _app;
    /// <summary>
    /// Called with the Customer name only when a report is being saved; the returned input is what
    /// CustomerReport.Build turns into the report.
    /// </summary>
    private readonly Func<string, Task<CustomerReport.Input>> _input;
    /// <summary>
    /// Reads the fix records kept under the data directory; Fixes filters them down to this visit.
    /// </summary>
    private readonly TechLog _log;

    /// <summary>
    /// _ended is only ever set to true, so once a visit ends it stays ended for this page.
    /// </summary>
    private bool _busy, _ended;
    private string _message = "", _code = "", _customer = "";
    /// <summary>
    /// Report saving is on unless the technician turns it off.
    /// </summary>
    private bool _save = true;

    /// <summary>The visit's timeline and what ending it would leave behind, shown while the visit is open.</summary>
    public IReadOnlyList<string> Lines { get; private set; } = Array.Empty<string>();

    public VisitViewModel(AppModel app, Func<string, Task<CustomerReport.Input>> input)
    {
        _app = app;
        _input = input;
        _log = new TechLog(app.Services.DataDirectory);
        // Ending needs both no work running and no visit already ended; the other commands only
        // need no work running.
        EndCommand = new AsyncCommand(EndAsync, () => !_busy && !_ended);
        QuitCommand = new RelayCommand(Quit);
        CodeCommand = new AsyncCommand(MakeCodeAsync, () => !_busy);
        StickCommand = new AsyncCommand(MakeStickAsync, () => !_busy);
    }

    /// <summary>
    /// Read fresh on every access, so every property below follows whatever session is current at
    /// that moment.
    /// </summary>
    private static PortableKit.Session? Session => PortableSession.Current;

    /// <summary>"Visit" during a visit, so it tells a customer something, or "Portable Visits" on an ordinary install, where a help page reads better. The same page either way.</summary>
    public override string Title => Session != null ? "Visit" : "Portable Visits";
    public override string Glyph => "\uE821";

    /// <summary>Which of the page's two pictures to show.</summary>
    public bool IsPortable => Session != null;
    public bool IsInstalled => Session == null;

    /// <summary>
    /// False on an install as well as after ending, because both IsPortable and _ended feed it.
    /// </summary>
    public bool CanEnd => IsPortable && !_ended;
    public bool HasEnded => _ended;

    /// <summary>What the page is telling the customer.</summary>
    public string Explanation => Session is { } s
        ? $"Dalrovan is running from {(s.Kit.OnStick ? "a stick" : "a download")} on {s.State.Host} and keeps its data {(s.Kit.OnStick ? "on the stick" : "in a temporary folder")}. Ending the visit takes away what it made on this PC. Things that were here before stay as they were."
        : "Run Dalrovan on someone else's PC without installing it. A stick carries Dalrovan and its own activation; a visit code turns on Pro there for a day. Ending the visit saves a report and leaves nothing behind.";

    /// <summary>
    /// A null from the binding is stored as an empty string, so _input always gets a string.
    /// </summary>
    public string Customer { get => _customer; set => Set(ref _customer, value ?? ""); }
    public bool SaveReport { get => _save; set => Set(ref _save, value); }
    public string Message { get => _message; private set => Set(ref _message, value); }
    public string Code { get => _code; private set => Set(ref _code, value); }

    public AsyncCommand EndCommand { get; }
    public RelayCommand QuitCommand { get; }
    public AsyncCommand CodeCommand { get; }
    public AsyncCommand StickCommand { get; }

    /// <summary>The visit so far and what ending it would leave behind, worked out when the page is shown.</summary>
    public override void OnShown()
    {
        // Recomputed on every showing so the leftover prediction is current; after ending the list
        // stays empty because EndAsync cleared it.
        if (Session is { } s && !_ended)
            ShowLines(Summary(s, s.PredictedLeftBehind(PortableSession.Footprint)));
    }

    private void ShowLines(IReadOnlyList<string> lines)
    {
        Lines = lines;
        OnPropertyChanged(nameof(Lines));
    }

    /// <summary>Each fix this visit made, in the same shape as any other event.</summary>
    private IEnumerable<PortableVisit.Event> Fixes(PortableKit.Session s)
        => _log.All()
               .Where(r => r.AtUtc >= s.State.StartedUtc
                        && r.Result is not FixResultKind.Undone and not FixResultKind.Declined)
               .Select(r => new PortableVisit.Event(
                   PortableVisit.EventKind.Fix,
                   CustomRunbookStore.Title(r.RunbookId, _app.CustomRunbooks.All), r.Result == FixResultKind.Applied, r.AtUtc));

    /// <summary>Both views show this order, so the page and the file cannot disagree about what happened or when.</summary>
    private IReadOnlyList<string> Summary(PortableKit.Session s, IReadOnlyList<string> left)
    {
        var minutes = s.Minutes;
        // Fixes keeps log records from StartedUtc on, drops Undone and Declined, and marks only
        // Applied as Ok. Session events at 10:05 and 10:20 plus a fix at 10:12 therefore come out
        // in the order 10:05, fix, 10:20.
        IReadOnlyList<PortableVisit.Event> events = [.. s.Events.Concat(Fixes(s)).OrderBy(e => e.AtUtc)];
        return PortableVisit.Summary(minutes, events, left);
    }

    private async Task EndAsync()
    {
        // On an install there is no session, so ending does nothing.
        if (Session is not { } s) return;
        _busy = true;
        Message = "Finishing the visit…";
        try
        {
            // Stays empty when no report is written, so the final message then starts with the
            // leftover list.
            var saved = "";
            // Without Pro the report step is skipped silently and the visit still ends.
            if (SaveReport && _app.Plan.IsPro)
            {
                var input = await _input(Customer);
                var report = CustomerReport.Build(input, DateTime.Now, Formatting.Bytes);
                // The logo is optional; a missing file passes null to Html.
                var logo = Path.Combine(_app.Services.DataDirectory, "report-logo");
                // The prediction is taken again here, so the report's lines match the state at the
                // moment of ending, not when the page was first shown.
                var html = CustomerReport.Html(report, File.Exists(logo) ? File.ReadAllBytes(logo) : null,
                    Summary(s, s.PredictedLeftBehind(PortableSession.Footprint)));
                try
                {
                    Directory.CreateDirectory(s.ReportsDirectory);
                    var file = Path.Combine(s.ReportsDirectory, $"Visit {DateTime.Now:yyyy-MM-dd HHmm} {s.State.Host}.html");
                    File.WriteAllText(file, html);
                    saved = "Report saved: " + file + "\n";
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    // Returning here skips SaveTechnician and End, so nothing is cleaned up; the
                    // finally block still clears _busy.
                    Message = "The report couldn't be saved, so the visit is still open: " + e.Message;
                    return;
                }
            }

            // The technician's details and logo go back to the kit for the next visit.
            SaveTechnician(_app.Services);

            // The visit's fixes go into its own record before it ends.
            foreach (var e in Fixes(s).ToList())
                s.Note(e.Kind, e.Title, e.Ok, e.AtUtc);
            // End runs on a pool thread and returns what it could not remove, which the message
            // lists below.
            var left = await Task.Run(() => s.End(PortableSession.Footprint));

            _ended = true;
            ShowLines(Array.Empty<string>());
            // The closing note about Windows' own records is added whether or not anything was
            // left.
            Message = saved + (left.Count == 0
                ? "Nothing Dalrovan made is left on this PC."
                : "Still on this PC:\n" + string.Join("\n", left.Select(l => "• " + l)))
                + "\n\nWindows keeps its own record of which programs were opened; no app can remove all of it.";
            // CanEnd and HasEnded derive from _ended, so bindings are told explicitly.
            OnPropertyChanged(nameof(CanEnd));
            OnPropertyChanged(nameof(HasEnded));
        }
        finally
        {
            // Runs on the early return as well, so the commands come back after a failed save.
            _busy = false;
        }
    }

    /// <summary>Ends the visit, if there is one, and exits.</summary>
    private static void Quit()
    {
        // Ends synchronously with no report and no fix notes, then exits with code 0; on an
        // install only the exit happens.
        Session?.End(PortableSession.Footprint);
        Environment.Exit(0);
    }

    private async Task MakeCodeAsync()
    {
        // A refusal from Allow ends the command with no message set here.
        if (!_app.Plan.Allow(Core.Plans.ProFeature.PortableVisit)) return;
        var code = await _app.Plan.MakeVisitCodeAsync();
        // The raw code is reformatted for display; the expiry is shown as a local short time.
        if (code != null) { Code = PortableVisit.DisplayCode(code.Code); Message = $"Works once, until {code.Expires.ToLocalTime():t}."; }
        else Message = _app.Plan.Message ?? "Couldn't make a code.";
    }

    private async Task MakeStickAsync()
    {
        // Copying needs this program's own executable path; without it the command does nothing.
        if (!_app.Plan.Allow(Core.Plans.ProFeature.PortableVisit) || Environment.ProcessPath is not { } exe) return;
        var dialog = new OpenFolderDialog { Title = "Choose a USB stick, or a folder on it" };
        // Cancelling the dialog returns before _busy is set, so no reset is needed.
        if (dialog.ShowDialog() != true) return;

        _busy = true;
        Message = "Copying Dalrovan…";
        // The runbook list is read on the UI thread before the copy moves to a pool thread.
        var runbooks = _app.CustomRunbooks.All;
        try
        {
            Message = "Made " + await Task.Run(() =>
            {
                // The returned path becomes part of the success message.
                var path = PortableKit.Make(dialog.FolderName, exe);
                // The ordinary install's custom fixes travel with it, so the tools carried
                // are the same ones that already exist here rather than a separate set.
                if (runbooks.Count > 0 && PortableKit.Find(path)?.KeepDirectory is { } keep)
                    new CustomRunbookStore(keep).Save(runbooks);
                return path;
            }) + ". Open it on the PC you're looking after.";
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Only file-system errors are reported here; other exceptions pass out of the command.
            Message = "Couldn't make the stick: " + e.Message;
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>The panel shown before a visit starts: a visit code to redeem, a licence key instead, or quitting.</summary>
    public FrameworkElement StartPanel()
    {
        // Builds a centred button that runs the given action on click.
        Button Plain(string text, Action click)
        {
            var b = new Button { Content = text, HorizontalAlignment = HorizontalAlignment.Center, Margin = new(0, 8, 0, 0) };
            b.Click += (_, _) => click();
            return b;
        }

        var box = new TextBox { Width = 260, HorizontalAlignment = HorizontalAlignment.Center, Margin = new(0, 16, 0, 0) };
        // Gives the unlabeled text box a name for screen readers.
        AutomationProperties.SetName(box, "Visit code");
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Margin = new(0, 8, 0, 0) };
        var start = new Button { Content = "Start Visit", IsDefault = true, HorizontalAlignment = HorizontalAlignment.Center, Margin = new(0, 8, 0, 0) };
        // The button is disabled while the code is checked, and the status shows whatever text
        // RedeemVisitAsync returns.
        start.Click += async (_, _) =>
        {
            start.IsEnabled = false;
            status.Text = "Checking the code…";
            status.Text = await _app.Plan.RedeemVisitAsync(box.Text);
            start.IsEnabled = true;
        };

        var panel = new StackPanel { MaxWidth = 460, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        panel.Children.Add(new TextBlock { Text = "Dalrovan Portable", FontSize = 26, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center });
        // Explanation is read once, when the panel is built.
        panel.Children.Add(new TextBlock { Text = Explanation, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Margin = new(0, 8, 0, 0) });
        panel.Children.Add(box);
        panel.Children.Add(new TextBlock { Text = "Visit code, like 7K3M-Q9PX. Make one in Dalrovan on your own computer: Portable Visits.", TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, FontSize = 11, Margin = new(0, 4, 0, 0) });
        panel.Children.Add(start);
        panel.Children.Add(Plain("Use my licence key instead", () => _app.Plan.SeeProCommand.Execute(null)));
        // The same Quit as the command, so quitting here also ends any session first.
        panel.Children.Add(Plain("Quit and Leave Nothing Behind", Quit));
        panel.Children.Add(status);
        return panel;
    }

    /// <summary>Takes the technician's details and logo from the kit's keep folder into this session's settings.</summary>
    public static void LoadTechnician(DalrovanServices services)
    {
        // Without a kit keep folder there is nothing to load.
        var keep = PortableSession.Kit?.KeepDirectory;
        if (keep == null) return;
        // IO, access and JSON errors are swallowed; if the details apply but the logo copy fails,
        // the details stay applied.
        try
        {
            var details = Path.Combine(keep, "details.json");
            // A file that deserializes to null leaves the settings unchanged.
            if (File.Exists(details) && JsonSerializer.Deserialize<Details>(File.ReadAllText(details)) is { } d)
                services.UpdateSettings(services.Settings with
                {
                    ReportTechnician = d.Technician, ReportBusiness = d.Business, ReportContact = d.Contact,
                });
            var logo = Path.Combine(keep, "report-logo");
            // The logo overwrites any existing one in this session's data directory, where
            // EndAsync looks for it.
            if (File.Exists(logo)) File.Copy(logo, Path.Combine(services.DataDirectory, "report-logo"), overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { }
    }

    /// <summary>
    /// Mirrors LoadTechnician in reverse. It writes the current report settings and the logo into
    /// the keep folder, so the next visit's LoadTechnician picks them up.
    /// </summary>
    private static void SaveTechnician(DalrovanServices services)
    {
        var keep = PortableSession.Kit?.KeepDirectory;
        if (keep == null) return;
        try
        {
            var s = services.Settings;
            File.WriteAllText(Path.Combine(keep, "details.json"),
                JsonSerializer.Serialize(new Details(s.ReportTechnician, s.ReportBusiness, s.ReportContact)));
            var logo = Path.Combine(services.DataDirectory, "report-logo");
            if (File.Exists(logo)) File.Copy(logo, Path.Combine(keep, "report-logo"), overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Its property names serve as the JSON keys in details.json for both saving and loading.
    /// </summary>
    private sealed record Details(string Technician, string Business, string Contact);
}
