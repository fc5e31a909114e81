/*
 * Backs the self-check page. Load reads the stored runs and the counts built from the service log
 * and the agent's tech log, writes the summary lines and shows the checks from the latest run.
 * CheckAsync runs SelfCheck off the UI thread, giving it a remove-and-restore round trip, the
 * validator's removability test and a fixed set of system and user folders. It then stores the
 * result as a dated run tagged with the app version and reloads. Copy uses whatever _runs and
 * _counts the last Load left behind.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using Dalrovan.App.Services;
using Dalrovan.Core.Models;
using Dalrovan.Core.Safety;
using Dalrovan.Core.Tech;
using Dalrovan.Platform.Windows;

namespace Dalrovan.App.ViewModels;

/// <summary>One row of the self-check's result.</summary>
public sealed record SelfCheckRow(string Title, string Detail, string Mark, string Color);

/// <summary>
/// "Does Dalrovan still work": the round-trip check over a file only it created, and the
/// track record of everything it has reported over time.
/// </summary>
public sealed class TrackRecordViewModel : PageViewModel
{
    private readonly AppModel _app;
    private readonly AgentService _agent;
    private readonly SelfCheckStore _store;

    public ObservableCollection<SelfCheckRow> Rows { get; } = new();

    public TrackRecordViewModel(AppModel app, AgentService agent)
    {
        _app = app;
        _agent = agent;
        _store = new SelfCheckStore(app.Services.DataDirectory);

        // _busy raises no change notification; the requery in the finally block is what re-enables
        // the command.
        CheckCommand = new AsyncCommand(CheckAsync, () => !_busy);
        CopyCommand = new RelayCommand(() =>
        {
            Clipboard.SetText(TrackRecord.Report(_runs, _counts, WindowsSystem.OsName()));
            Message = "Copied.";
        });
    }

    public override string Title => "Track Record";
    public override string Glyph => "\uEA18";

    public AsyncCommand CheckCommand { get; }
    public RelayCommand CopyCommand { get; }

    private bool _busy;
    private List<TrackRecord.Run> _runs = new();
    /// <summary>
    /// All counts are zero until the first Load.
    /// </summary>
    private TrackRecord.Counts _counts = new(0, 0, 0, 0, 0, 0);

    private string _lines = "";
    public string Lines
    {
        get => _lines;
        private set => Set(ref _lines, value);
    }

    private string _message = "";
    public string Message
    {
        get => _message;
        private set => Set(ref _message, value);
    }

    public override void OnShown() => Load();

    private void Load()
    {
        _runs = _store.All();
        _counts = SelfCheck.Counts(_app.Services.Log.Entries(), _agent.TechLog.All());
        Lines = string.Join("\n", TrackRecord.Lines(_runs, _counts));

        Rows.Clear();
        // Only the newest run's checks become rows; an empty store leaves the list empty.
        if (_runs.Count > 0)
            foreach (var c in _runs[^1].Checks)
                Rows.Add(new SelfCheckRow(c.Title, c.Detail,
                    c.Passed ? "Passed" : "Failed",
                    c.Passed ? "#3C9A5F" : "#D9534F"));
    }

    private async Task CheckAsync()
    {
        _busy = true;
        Message = "Checking…";
        try
        {
            var s = _app.Services;
            var folders = s.Folders;
            // The folder list goes to SelfCheck.Run together with the IsRemovable predicate, so
            // each folder can be tested against the validator.
            var checks = await Task.Run(() => SelfCheck.Run(
                () => RoundTrip(s),
                p => s.Validator.IsRemovable(p),
                new[] { folders.WindowsDir, Environment.SystemDirectory, folders.ProgramFiles,
                        folders.Home, folders.Documents, folders.RoamingAppData }));

            _store.Add(new TrackRecord.Run(
                DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                typeof(TrackRecordViewModel).Assembly.GetName().Version?.ToString(3) ?? "",
                checks));
            Load();
            Message = "";
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            Message = "The check couldn't finish: " + ex.Message;
        }
        finally
        {
            _busy = false;
            System.Windows.Input.CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>
    /// Writes a file Dalrovan can put back, removes it and restores it, then checks it comes
    /// back the way it went.
    /// </summary>
    private static (bool, string) RoundTrip(DalrovanServices s)
    {
        // A new GUID in "N" form (32 hex digits) gives every run its own folder, so runs never
        // touch each other's file.
        var dir = Directory.CreateDirectory(Path.Combine(s.Folders.Temp,
            $"Dalrovan self-check {Guid.NewGuid():N}"));
        var path = Path.Combine(dir.FullName, "test.bin");
        // Random content means the byte comparison at the end catches any change in what comes
        // back.
        var bytes = System.Security.Cryptography.RandomNumberGenerator.GetBytes(4096);
        File.WriteAllBytes(path, bytes);

        // The removal's audit entries go to a separate "self-check" folder under the data
        // directory.
        var manager = new RemovalManager(s.Validator, s.RecycleBin, new AuditLog(
            Path.Combine(s.DataDirectory, "self-check")));
        var result = manager.Remove(
            new[] { new RemovalRequest(path, bytes.LongLength) },
            CleanupKind.SmartClean, "Self-check");

        // The first failure's reason is reported when there is one; otherwise a generic message is
        // used.
        if (result.Removed.Count == 0)
            return (false, result.Failures.FirstOrDefault()?.Reason ?? "It wasn't removed.");
        // A removal that reports success but leaves the file in place still counts as a failure.
        if (File.Exists(path))
            return (false, "It was still there.");

        var outcome = manager.Restore(result.Removed[0]);
        if (outcome != RestoreOutcome.Restored)
            return (false, RemovalManager.Describe(outcome));

        var back = File.ReadAllBytes(path);
        // The check passes only when every byte matches, and a pass carries an empty detail.
        return (back.SequenceEqual(bytes), back.SequenceEqual(bytes) ? "" : "It came back different.");
    }
}
