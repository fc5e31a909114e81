/*
 * Shows File History health on a page. LoadAsync assesses the backup off the interface thread and
 * keeps both the status and the result. TestAsync reads a file back from the reachable target,
 * records the outcome, and reassesses from the kept status. One _busy flag blocks both commands
 * and extra refreshes while either runs. Changed then raises the derived properties and makes WPF
 * re-check which commands can run.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows.Input;
using Dalrovan.Core.Backup;
using Dalrovan.Platform.Windows;

namespace Dalrovan.App.ViewModels;

/// <summary>Shows, and on demand verifies, whether the backup is doing its job.</summary>
public sealed class BackupViewModel : PageViewModel
{
    private readonly AppModel _app;
    private FileHistoryCheck.Status? _status;
    private BackupHealth.Result? _result;
    private string? _note;
    private bool _busy;

    public BackupViewModel(AppModel app)
    {
        _app = app;
        RefreshCommand = new AsyncCommand(LoadAsync, () => !_busy);
        // A test needs a reachable status from an earlier load.
        TestCommand = new AsyncCommand(TestAsync, () => !_busy && _status?.Reachable == true);
        SettingsCommand = new RelayCommand(() =>
        {
            // File History lives in Microsoft’s supported settings page. Opening it
            // is how the fix is made; Dalrovan never reconfigures the backup itself.
            try
            {
                Process.Start(new ProcessStartInfo("control.exe", "/name Microsoft.FileHistory") { UseShellExecute = true });
            }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
            {
                // If the settings page can't be started, the message is shown in an error dialog.
                Dialogs.Error(ex.Message);
            }
        });
    }

    public override string Title => "Backup";
    public override string Glyph => "\uE8F7";
    public string Explanation =>
        "Whether File History is backing up your files, how recently, and whether a file reads back correctly. A test only reads; nothing is restored or changed.";
    public string Headline => _result?.Title ?? "Checking your backup…";
    public string Detail => _result?.Detail ?? "";
    public string? Note
    {
        get => _note;
        private set { Set(ref _note, value); OnPropertyChanged(nameof(HasNote)); }
    }
    public bool HasNote => _note is not null;
    public bool CanTest => _status?.Reachable == true;
    /// <summary>
    /// These states set the "!" badge.
    /// </summary>
    public bool Bad => _result?.Status is BackupHealth.Status.Overdue or BackupHealth.Status.None
        or BackupHealth.Status.Failed;
    public AsyncCommand RefreshCommand { get; }
    public AsyncCommand TestCommand { get; }
    public RelayCommand SettingsCommand { get; }

    public override void OnShown()
    {
        // Refreshes every time the page is shown, unless a load or test is already running.
        if (!_busy) RefreshCommand.Execute(null);
    }

    private async Task LoadAsync()
    {
        _busy = true;
        try
        {
            // History may be on a disk Windows can be slow to wake. Reading it off
            // the interface thread keeps the window responsive in the meantime.
            var services = _app.Services;
            (_status, _result) =
                await Task.Run(() => BackupCheck.Assess(services, testIfDue: false));
            // If Assess throws, the badge is not set, but finally still clears _busy.
            Badge = Bad ? "!" : null;
        }
        finally
        {
            _busy = false;
            Changed();
        }
    }

    private async Task TestAsync()
    {
        // With no target from a load, the test does nothing.
        if (_status?.Target is not { } target) return;
        _busy = true;
        Note = "Reading a file back from the backup…";
        try
        {
            var (outcome, reason) =
                await Task.Run(() => FileHistoryCheck.TestRestore(target, DateTime.UtcNow));
            BackupCheck.Record(_app.Services, outcome);
            Note = reason;
            // Reassessed after Record, using the kept status and current settings, so the new
            // outcome counts.
            _result = BackupCheck.Assess(_status, _app.Services.Settings);
            Badge = Bad ? "!" : null;
        }
        finally
        {
            _busy = false;
            Changed();
        }
    }

    private void Changed()
    {
        foreach (var p in new[] { nameof(Headline), nameof(Detail), nameof(CanTest), nameof(Bad) })
            OnPropertyChanged(p);
        // The command checks read _busy, which raises no change event, so WPF is made to re-check
        // them.
        CommandManager.InvalidateRequerySuggested();
    }
}
