/*
 * Starts the desktop app on the UI thread. Main runs the App, whose OnStartup begins a portable
 * run when there is one, names the process for the shell, turns the Fluent theme on, builds the
 * shared services (with the technician's details on a visit), the app model and its account
 * client, the activity service and the main view model, starts the deletion watcher that feeds
 * the Recover Files journal, and shows the main window. The tray icon follows the settings and
 * onboarding; its balloons carry the agent's notes, new permission alerts, workflows waiting to be
 * run, the daily brief and Speaker Care reminders, and clicking one brings the window back on its
 * page. The quick launcher opens on a global Ctrl+Alt+Space while the setting is on. Closing with
 * the tray icon on hides the window; quitting saves an open meeting recording first, and exit
 * wakes the apps put to sleep and releases the audio devices and the watcher.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Interop;
using Dalrovan.App.Services;
using Dalrovan.App.ViewModels;
using Dalrovan.App.Views;
using Dalrovan.Platform.Windows;

namespace Dalrovan.App;

public sealed class App : Application
{
    private const int LauncherHotkey = 0xD41, WmHotkey = 0x0312;
    private const uint ModAlt = 0x1, ModControl = 0x2, ModNoRepeat = 0x4000, VkSpace = 0x20;

    private MainViewModel? _main;
    private ActivityService? _activity;
    private DeletionWatcher? _watcher;
    private MainWindow? _window;
    private System.Windows.Forms.NotifyIcon? _tray;
    /// <summary>The page the last balloon was about, opened when the balloon is clicked.</summary>
    private PageViewModel? _balloonPage;
    private LauncherWindow? _launcher;
    private bool _hotkey, _exiting, _toldHidden;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(IntPtr window, int id, uint modifiers, uint key);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterHotKey(IntPtr window, int id);

    [STAThread]
    public static void Main() => new App().Run();

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Every unexpected error reaches the user the same way; one during start leaves no window
        // to go back to, so the app ends.
        DispatcherUnhandledException += (_, x) =>
        {
            Dialogs.Error(x.Exception.Message);
            x.Handled = true;
            if (_window is null) Shutdown(1);
        };
        PortableSession.Begin();
        // Before any window or notification, so the shell files them under Dalrovan.
        AppIdentity.Apply();
#pragma warning disable WPF0001 // ThemeMode is marked experimental; it switches on the Fluent styles the views ask for.
        ThemeMode = ThemeMode.System;
#pragma warning restore WPF0001

        var services = new DalrovanServices(null);
        if (PortableSession.Current is not null) VisitViewModel.LoadTechnician(services);
        // The app model and the activity service run dispatcher timers, so they are made here on
        // the UI thread, after the Application object exists.
        var app = new AppModel(services);
        var account = Account(services.DataDirectory);
        account.Changed += () => app.Plan.SetAccount(account.Name, account.Email);
        app.Account = account;
        _activity = new ActivityService();
        // Environment.Exit (Quit on the Visit page) skips OnExit, so apps put to sleep are woken
        // at process exit too.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => _activity.WakeAll();
        var main = _main = new MainViewModel(app, _activity);
        // A home folder that can't be watched leaves the journal to what it already holds.
        try { _watcher = new DeletionWatcher(services.Folders, services.Journal); }
        catch (Exception ex) when (ex is ArgumentException or IOException or PlatformNotSupportedException) { }

        main.ApplyTrayIcon = ApplyTray;
        ApplyTray(services.Settings.ShowTrayIcon);
        main.Agent.Balloon += (title, text) => Balloon(title, text, main.Pages[0]);
        var permissions = main.Pages.OfType<PermissionsViewModel>().First();
        permissions.Alert += text => Balloon("App permissions", text, permissions);
        main.Workflows.Ready += w => Balloon("Workflow ready", $"“{w.Title}” is due. Open Workflows to run it.", main.Workflows);
        main.Daily.BriefReady += brief => Balloon("Your daily brief", brief.Headline, main.Pages[0]);
        // A reminder counts as shown only when a balloon could carry it.
        main.AudioRules.ShowReminder = () => Balloon("Speaker Care", "Time for your Speaker Care check. Click to open it.", main.SpeakerCare);
        // Saved settings take effect at once for the tray icon and the launcher shortcut.
        if (main.Pages.OfType<SettingsViewModel>().FirstOrDefault() is { } settings)
            settings.PropertyChanged += (_, x) =>
            {
                if (x.PropertyName != nameof(SettingsViewModel.Saved)) return;
                ApplyTray(services.Settings.ShowTrayIcon);
                Launcher(services.Settings.LauncherShortcut);
            };

        _window = new MainWindow(main);
        MainWindow = _window;
        _window.Closing += OnClosing;
        HwndSource.FromHwnd(new WindowInteropHelper(_window).EnsureHandle())?.AddHook(Hook);
        _window.Show();
        Launcher(services.Settings.LauncherShortcut);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        if (_hotkey && _window is not null) UnregisterHotKey(new WindowInteropHelper(_window).Handle, LauncherHotkey);
        _tray?.Dispose();
        _watcher?.Dispose();
        _main?.SpeakerCare.Dispose();
        _activity?.Dispose();
        base.OnExit(e);
    }

    /// <summary>The account client; its session is kept in account.dat in the data folder, sealed
    /// with DPAPI for this Windows account.</summary>
    private static NativeAccess Account(string dataDirectory)
    {
        var file = Path.Combine(dataDirectory, "account.dat");
        return new NativeAccess(
            () => File.Exists(file)
                ? Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(file), null, DataProtectionScope.CurrentUser))
                : null,
            session =>
            {
                if (session is null) File.Delete(file);
                else File.WriteAllBytes(file, ProtectedData.Protect(Encoding.UTF8.GetBytes(session), null, DataProtectionScope.CurrentUser));
            });
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        if (_exiting) return;
        e.Cancel = true;
        // With the tray icon on, Dalrovan keeps working there: the brief, workflows and alerts.
        if (_tray is { Visible: true })
        {
            _window!.Hide();
            if (!_toldHidden) _toldHidden = Balloon("Dalrovan is still running", "Click the icon to open it again, or right-click it to quit.", null);
            return;
        }
        _ = ExitAsync();
    }

    /// <summary>Saves a meeting still being recorded, then quits.</summary>
    private async Task ExitAsync()
    {
        if (_exiting) return;
        _exiting = true;
        // The app quits even when the recording can't be saved; the page has said why.
        try { if (_main is not null) await _main.Meetings.SaveBeforeCloseAsync(); }
        finally { Shutdown(); }
    }

    private void ApplyTray(bool show)
    {
        if (show) _tray ??= NewTray();
        if (_tray is not null) _tray.Visible = show;
        // Without the icon a hidden window could not be brought back.
        if (!show && _window is { IsVisible: false }) _window.Bring();
    }

    private System.Windows.Forms.NotifyIcon NewTray()
    {
        var icon = (Environment.ProcessPath is { } exe ? System.Drawing.Icon.ExtractAssociatedIcon(exe) : null)
                   ?? System.Drawing.SystemIcons.Application;
        var tray = new System.Windows.Forms.NotifyIcon { Text = "Dalrovan", Icon = icon };
        tray.MouseClick += (_, m) => { if (m.Button == System.Windows.Forms.MouseButtons.Left) _window?.Bring(); };
        tray.BalloonTipClicked += (_, _) =>
        {
            if (_balloonPage is { } page && _main is not null) _main.Current = page;
            _window?.Bring();
        };
        var menu = new System.Windows.Forms.ContextMenuStrip();
        menu.Items.Add("Open Dalrovan", null, (_, _) => _window?.Bring());
        menu.Items.Add("Quick Launcher", null, (_, _) => OpenLauncher());
        menu.Items.Add("Quit", null, (_, _) => _ = ExitAsync());
        tray.ContextMenuStrip = menu;
        return tray;
    }

    /// <summary>Shows a tray balloon about a page. False when the tray icon is off, so nothing
    /// could be shown.</summary>
    private bool Balloon(string title, string text, PageViewModel? page)
    {
        if (!Dispatcher.CheckAccess()) return Dispatcher.Invoke(() => Balloon(title, text, page));
        if (_tray is not { Visible: true }) return false;
        _balloonPage = page;
        // A balloon needs some text, so an empty one repeats its title.
        _tray.ShowBalloonTip(10000, title, string.IsNullOrWhiteSpace(text) ? title : text, System.Windows.Forms.ToolTipIcon.Info);
        return true;
    }

    /// <summary>Registers or drops the global Ctrl+Alt+Space that opens the quick launcher. A
    /// shortcut another program already holds stays with it.</summary>
    private void Launcher(bool on)
    {
        if (_window is null) return;
        var handle = new WindowInteropHelper(_window).EnsureHandle();
        if (on && !_hotkey) _hotkey = RegisterHotKey(handle, LauncherHotkey, ModControl | ModAlt | ModNoRepeat, VkSpace);
        else if (!on && _hotkey) _hotkey = !UnregisterHotKey(handle, LauncherHotkey);
    }

    private IntPtr Hook(IntPtr window, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (message != WmHotkey || wParam.ToInt32() != LauncherHotkey) return IntPtr.Zero;
        handled = true;
        // Opened after the message is done with, not inside the window procedure.
        Dispatcher.BeginInvoke(OpenLauncher);
        return IntPtr.Zero;
    }

    /// <summary>Opens the launcher, or brings back the one already open, and goes to the page chosen.</summary>
    private void OpenLauncher()
    {
        if (_main is null || _window is null) return;
        if (_launcher is not null) { _launcher.Activate(); return; }
        _launcher = new LauncherWindow(_main.Pages);
        try
        {
            if (_launcher.ShowDialog() == true && _launcher.SelectedPage is { } page)
            {
                _main.Current = page;
                _window.Bring();
            }
        }
        finally { _launcher = null; }
    }
}
