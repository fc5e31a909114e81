/*
 * Backs two pages: a speaker care page that tracks the current media output, plays channel or
 * moisture-assist tones through SpeakerHardware and ramps its volume, and a startup page that
 * lists startup entries as rows that can be switched on or off. SpeakerCareViewModel keeps all of
 * its state on the dispatcher thread. A 250 ms timer calls Poll, which detects output changes,
 * mirrors the endpoint volume, expires the 30-second boost and ends playback, while hardware
 * notifications are routed back through QueueRefresh. Volume changes go through SetLevel's
 * eight-step verified ramp, which records a single undo entry that UndoLevel replays in reverse.
 * StartupViewModel loads entries through AppModel.RunAsync and wraps each in a StartupRow whose
 * Enabled setter calls back into Toggle.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Dalrovan.Core.Audio;
using Dalrovan.Core.Startup;
using Dalrovan.App;
using Dalrovan.Platform.Windows;

namespace Dalrovan.App.ViewModels;

/// <summary>
/// Owns the SpeakerHardware instance, so it must be disposed to stop the timer and detach from
/// device notifications.
/// </summary>
public sealed class SpeakerCareViewModel : PageViewModel, IDisposable
{
    private readonly AppModel _app;
    /// <summary>
    /// Null when the audio service threw COMException during construction; every hardware call is
    /// null-conditional, so the page then simply has no output.
    /// </summary>
    private readonly SpeakerHardware? _hardware;
    /// <summary>
    /// Captured at construction so that timer ticks and hardware callbacks all run on the thread
    /// that created the view model.
    /// </summary>
    private readonly Dispatcher _dispatcher = Dispatcher.CurrentDispatcher;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Non-null means Playing; completion callbacks compare against it by reference, so a session
    /// that was already stopped or replaced is ignored.
    /// </summary>
    private SpeakerPlayback? _playing;
    private Stopwatch? _elapsed;
    /// <summary>
    /// Output id the current playback started on, checked against the current id by
    /// SpeakerSignal.CanContinue on every poll.
    /// </summary>
    private string? _playbackOutput;
    private bool _disposed;
    /// <summary>
    /// True while SetLevel ramps, so a second SetLevel or an undo returns false instead of
    /// interleaving writes.
    /// </summary>
    private bool _moving;
    private double _duration;
    private DateTime _boostUntil;
    /// <summary>
    /// One-level undo: the endpoint id, the scalar volume read before the ramp, and the volume read
    /// back after its last step.
    /// </summary>
    private (string Id, float Previous, float Applied)? _undo;
    private string _status = "";
    private SpeakerOutput? _output;
    /// <summary>
    /// Volume mirrors the endpoint as a rounded 0–100 percentage; EditVolume is the editable copy
    /// and is reset whenever the endpoint changes.
    /// </summary>
    private double _volume, _editVolume, _progress, _presetValue;
    private string _preset = "Normal";
    private bool _boost;
    private IReadOnlyList<SpeakerOutput> _outputs = [];

    public IReadOnlyList<string> Presets { get; } = ["Quiet", "Normal", "Loud"];
    /// <summary>
    /// Raised after every poll except the first, with whether the current output id changed.
    /// </summary>
    public event Action<bool>? Polled;

    public SpeakerCareViewModel(AppModel app)
    {
        _app = app;
        // QueueRefresh marshals device notifications onto _dispatcher before any state is touched.
        try { _hardware = new SpeakerHardware(); _hardware.OutputsChanged += QueueRefresh; }
        catch (COMException) { Status = "Windows audio service is unavailable."; }
        SystemSoundCommand = new(() => Process.Start(new ProcessStartInfo("ms-settings:sound") { UseShellExecute = true }));
        // The parameter names a SpeakerChannel, and anything unparsable, including null, plays
        // both channels; Left and Right stay disabled unless the output reports at least two
        // channels.
        TestCommand = new(p => Play(Enum.TryParse<SpeakerChannel>(p?.ToString(), out var channel) ? channel : SpeakerChannel.Both, false), p => CanTest && (p?.ToString() is not ("Left" or "Right") || Stereo));
        StopCommand = new(() => Stop("Stopped."), () => Playing);
        WaterCommand = new(() => { if (Dialogs.Confirm("Play the moisture-assist tone?", "Keep the PC away from your ears. Dalrovan plays a short tone only on a verified built-in speaker. Use manufacturer care guidance after a spill.", "Play tone")) Play(SpeakerChannel.Both, true); }, () => CanTest && BuiltIn);
        BoostCommand = new(ToggleBoost, () => BuiltIn);
        SetCommand = new(async () => { var ok = await SetLevel(EditVolume); Status = ok ? "Volume updated." : "Volume couldn’t be set on this output."; });
        PresetCommand = new(async p => { if (p is string name) { var ok = await SetLevel(Preset(name)); Status = ok ? $"{name} applied." : $"{name} couldn’t be applied."; } });
        SavePresetCommand = new(SavePreset, () => Output is not null);
        UndoCommand = new(async () => { var ok = await UndoLevel(); Status = ok ? "Previous volume restored." : "Undo skipped because the output or volume changed."; });
        // Ticks four times a second at Background priority; Poll drives progress, boost expiry and
        // output detection.
        _timer = new(TimeSpan.FromMilliseconds(250), DispatcherPriority.Background, (_, _) => Poll(), _dispatcher);
        RefreshOutputs();
        // initial: true suppresses the Polled event for this first call.
        Poll(true);
        _timer.Start();
    }

    public override string Title => "Speaker Care";
    public override string Glyph => "\uE995";
    public SpeakerOutput? Output => _output;
    public IReadOnlyList<SpeakerOutput> Outputs { get => _outputs; private set => Set(ref _outputs, value); }
    public string OutputName => Output?.Name ?? "No active media output";
    public string Status { get => _status; private set => Set(ref _status, value); }
    public bool BuiltIn => Output?.BuiltIn == true;
    public bool Stereo => (Output?.Channels ?? 0) >= 2;
    public bool Playing => _playing is not null;
    public bool CanTest => Output is not null && !Playing;
    /// <summary>
    /// Queries the hardware every time it is read, so bindings see a new value only when
    /// PropertyChanged is raised for it.
    /// </summary>
    public bool CanSet => Output is not null && !Playing && (_hardware?.ReadVolume(Output.Id) is not null);
    public double Volume { get => _volume; private set => Set(ref _volume, value); }
    public double EditVolume { get => _editVolume; set => Set(ref _editVolume, value); }
    public double Progress { get => _progress; private set => Set(ref _progress, value); }
    public double PresetValue { get => _presetValue; set => Set(ref _presetValue, value); }
    public string SelectedPreset
    {
        get => _preset;
        // Choosing a preset loads its saved or default level for the current output into
        // PresetValue.
        set { if (Set(ref _preset, value)) PresetValue = Preset(value); }
    }
    public string BoostLabel => _boost ? "Reset boost" : "Enable temporary boost";
    public string WaterAvailability => BuiltIn
        ? "Ready on confirmed built-in speakers."
        : "This tool requires a verified built-in speaker output.";

    public RelayCommand TestCommand { get; }
    public RelayCommand StopCommand { get; }
    public RelayCommand WaterCommand { get; }
    public RelayCommand BoostCommand { get; }
    public RelayCommand SystemSoundCommand { get; }
    public RelayCommand SavePresetCommand { get; }
    public AsyncCommand SetCommand { get; }
    public AsyncCommand PresetCommand { get; }
    public AsyncCommand UndoCommand { get; }

    public override void OnShown()
    {
        RefreshOutputs();
        Poll();
        PresetValue = Preset(SelectedPreset);
    }

    /// <summary>
    /// Playback is stopped before refreshing because its device may have gone; the _disposed check
    /// drops callbacks that were queued before Dispose ran.
    /// </summary>
    private void QueueRefresh() => _dispatcher.BeginInvoke(() =>
    {
        if (_disposed) return;
        if (Playing) Stop("Audio devices changed. Playback stopped.");
        RefreshOutputs();
        Poll();
    });

    private void RefreshOutputs()
    {
        try { Outputs = _hardware?.Outputs() ?? []; }
        catch (COMException) { Outputs = []; }
    }

    private void Poll(bool initial = false)
    {
        var currentId = _hardware?.CurrentId();
        // Compares ids rather than objects, so two nulls (no hardware or no output) count as
        // unchanged.
        var changed = currentId != _output?.Id;
        if (changed)
        {
            if (Playing) Stop("Audio output changed. Playback stopped.");
            // Boost belongs to one output, so any output change clears it directly, without the
            // status message SetBoost would set.
            _boost = false;
            _output = _hardware?.Current();
            OnPropertyChanged(nameof(Output)); OnPropertyChanged(nameof(OutputName));
            OnPropertyChanged(nameof(Stereo)); OnPropertyChanged(nameof(BuiltIn));
            OnPropertyChanged(nameof(WaterAvailability)); OnPropertyChanged(nameof(BoostLabel));
            OnPropertyChanged(nameof(CanSet)); PresetValue = Preset(SelectedPreset);
        }
        var current = currentId is null ? null : _hardware?.ReadVolume(currentId);
        // Updates only on an output change or a drift above half a percent; for example, an
        // endpoint at 0.453 against Volume 45 differs by 0.3, so EditVolume is left alone.
        if (current is not null && (changed || Math.Abs(Volume - current.Value * 100) > .5))
            EditVolume = Volume = Math.Round(current.Value * 100);
        // The 30-second boost is also checked from the timer.
        if (_boost && DateTime.UtcNow >= _boostUntil) SetBoost(false);
        if (_elapsed is not null)
        {
            // For example, 1.2 s elapsed on a 4 s tone gives 0.3; the clamp keeps a late tick from
            // exceeding 1.
            Progress = Math.Clamp(_elapsed.Elapsed.TotalSeconds / _duration, 0, 1);
            if (!SpeakerSignal.CanContinue(_playbackOutput, currentId, _elapsed.Elapsed, TimeSpan.FromSeconds(_duration)))
                Stop("Playback ended.");
        }
        if (!initial) Polled?.Invoke(changed);
    }

    private void Play(SpeakerChannel channel, bool water)
    {
        // A second request while a playback exists is ignored.
        if (Playing || _output is null) return;
        try
        {
            // Declared before Start so the completion callback can capture the variable and
            // compare it with _playing once it is assigned.
            SpeakerPlayback? playback = null;
            playback = _hardware?.Start(_output.Id, channel, water, _boost, () => _dispatcher.BeginInvoke(() =>
            {
                if (ReferenceEquals(_playing, playback)) Stop("Playback ended.");
            }));
            // Also reached when _hardware is null.
            if (playback == null) { Status = "Dalrovan couldn’t keep this test on the requested output."; return; }
            _playing = playback; _playbackOutput = _output.Id;
            _duration = SpeakerSignal.Duration(water).TotalSeconds;
            _elapsed = Stopwatch.StartNew(); Progress = 0;
            // Started only after _playing and the timing fields are set, so the first tick sees a
            // complete session; a failure from here on is reported through Stop.
            _playing.Play();
            Status = water ? "Playing the moisture-assist tone." : "Playing the speaker test.";
            NotifyPlayback();
        }
        catch (Exception ex) when (ex is COMException or InvalidOperationException or ArgumentException)
        { Stop("Windows couldn’t start playback on the selected device."); }
    }

    private void NotifyPlayback()
    {
        OnPropertyChanged(nameof(Playing)); OnPropertyChanged(nameof(CanTest));
        OnPropertyChanged(nameof(CanSet));
        // Asks WPF to re-evaluate command availability, because Test, Stop and the water tone
        // depend on Playing.
        CommandManager.InvalidateRequerySuggested();
    }

    public void Stop(string? message = null)
    {
        // Fields are cleared before disposal, so a completion callback raised during Dispose finds
        // _playing already null and does nothing.
        var playback = _playing; _playing = null; _playbackOutput = null; _elapsed = null; Progress = 0;
        // A COMException from disposal is swallowed so the state reset and status update always
        // finish.
        try { playback?.Dispose(); } catch (COMException) { }
        if (message is not null) Status = message;
        NotifyPlayback();
    }

    public void LeavePage()
    {
        Stop();
        SetBoost(false);
    }

    private void ToggleBoost()
    {
        if (!_boost)
        {
            // Only enabling asks for confirmation; turning boost off never does.
            if (!BuiltIn || !Dialogs.Confirm("Boost Dalrovan’s speaker test?", "This applies only to Dalrovan’s test on this built-in output for 30 seconds.", "Enable boost")) return;
        }
        SetBoost(!_boost);
    }

    private void SetBoost(bool enabled)
    {
        // A running test was started with the old boost setting, so it is stopped first.
        if (Playing) Stop();
        // BuiltIn is checked again, so enabling on an output that is not built in leaves boost
        // off; _boostUntil restarts either way.
        _boost = enabled && BuiltIn;
        _boostUntil = DateTime.UtcNow.AddSeconds(30);
        Status = _boost ? "Test boost is active for 30 seconds." : "Boost reset.";
        OnPropertyChanged(nameof(BoostLabel));
    }

    public double Preset(string name, string? id = null)
    {
        var presets = _app.Services.Settings.AudioPresets;
        // Saved levels are keyed by output id and preset name; unsaved names fall back to 20 for
        // Quiet, 70 for Loud and 45 for anything else.
        var key = (id ?? Output?.Id) + "|" + name;
        return presets.GetValueOrDefault(key, name == "Quiet" ? 20 : name == "Loud" ? 70 : 45);
    }

    private void SavePreset()
    {
        if (Output is null) return;
        var settings = _app.Services.Settings;
        // Copies the dictionary and replaces the whole settings record instead of mutating the
        // stored one, clamping the level to 0–100.
        var presets = new Dictionary<string, double>(settings.AudioPresets) { [Output.Id + "|" + SelectedPreset] = Math.Clamp(PresetValue, 0, 100) };
        _app.Services.UpdateSettings(settings with { AudioPresets = presets });
        Status = SelectedPreset + " saved for " + Output.Name + ".";
    }

    public async Task<bool> SetLevel(double percent, string? expected = null, bool recordUndo = true)
    {
        // Rejects NaN and infinities, and refuses while playing or while another ramp is running.
        if (_disposed || _moving || Playing || _hardware is null || !double.IsFinite(percent)) return false;
        var id = _hardware.CurrentId();
        // The undo target is always the endpoint read at apply time. The UI percentage may
        // have been rounded and can never become the restore value.
        if (id is null || (expected is not null && expected != id) || _hardware.ReadVolume(id) is not { } before) return false;
        // Cleared in finally, so an early return or an exception never leaves later ramps blocked.
        _moving = true;
        try
        {
            var last = before;
            // Example: from 0.20 toward 50%, the target is 0.5 and the steps write 0.2375, 0.275
            // and so on up to 0.5, with seven 33 ms pauses between them.
            var target = (float)(Math.Clamp(percent, 0, 100) / 100);
            for (var step = 1; step <= 8; step++)
            {
                // Every step first confirms that the endpoint still reads what the previous step
                // left; a mismatch means something else changed it, so the ramp stops there and
                // records no undo.
                if (_disposed || Playing || _hardware.ReadVolume(id) is not { } current || !SpeakerSignal.VolumeMatches(current, last)) return false;
                // Never apply the whole target at once. Each intermediate step is verified first.
                if (!_hardware.WriteVolume(id, before + (target - before) * step / 8f)) return false;
                // Reading back keeps the next comparison on the driver's actual value; if the read
                // fails, the target is assumed.
                last = _hardware.ReadVolume(id) ?? target;
                if (step < 8) await Task.Delay(33);
            }
            // Undo stores the reading taken before the ramp and the final read-back, not the
            // requested percentage.
            if (recordUndo) _undo = (id, before, last);
            return true;
        }
        finally { _moving = false; }
    }

    public async Task<bool> UndoLevel()
    {
        // Apply the same bounded ramp in reverse and fail if another source changed the
        // endpoint after Dalrovan's most recent successful change.
        if (_undo is not { } undo || _hardware?.ReadVolume(undo.Id) is not { } current ||
            !SpeakerSignal.VolumeMatches(current, undo.Applied)) return false;
        // recordUndo is false so the restore does not replace the entry; if the ramp fails, the
        // entry is kept and can be tried again.
        if (!await SetLevel(undo.Previous * 100, undo.Id, false)) return false;
        _undo = null;
        return true;
    }

    public void Dispose()
    {
        if (_disposed) return;
        // _disposed is set first so queued callbacks and running ramps bail out, and the timer
        // stops before Stop so no tick polls during teardown.
        _disposed = true; _timer.Stop(); Stop();
        if (_hardware is not null) { _hardware.OutputsChanged -= QueueRefresh; _hardware.Dispose(); }
    }
}

/// <summary>
/// Wraps one StartupItem for binding; the toggle callback decides whether a change to Enabled takes
/// effect.
/// </summary>
public sealed class StartupRow : ObservableObject
{
    private readonly Func<StartupRow, bool, bool> _toggle;
    private bool _enabled;

    public StartupRow(StartupItem item, Func<StartupRow, bool, bool> toggle)
    {
        Item = item;
        _enabled = item.Enabled;
        _toggle = toggle;
    }

    public StartupItem Item { get; private set; }
    public string Name => Item.Name;
    public string Publisher => Item.Publisher ?? "Unknown publisher";
    public string Source => Item.SourceTitle;
    public string Command => Item.Command;
    public bool CanChange => Item.CanChange;
    /// <summary>
    /// Scheduled tasks and services point to their own consoles; other entries get an empty note
    /// only when they can be changed.
    /// </summary>
    public string Note => Item.Source switch
    {
        StartupSource.ScheduledTask => "Manage in Task Scheduler",
        StartupSource.WindowsService => "Manage in Services",
        _ => Item.IsWindowsComponent ? "Part of Windows" : Item.CanChange ? "" : "Manage in Task Manager"
    };

    public bool Enabled
    {
        get => _enabled;
        set
        {
            if (value == _enabled) return;
            // On failure _enabled stays as it was, but PropertyChanged still fires so a bound
            // checkbox snaps back; on success Item is replaced so later toggles start from the
            // updated record.
            if (_toggle(this, value)) { _enabled = value; Item = Item with { Enabled = value }; }
            OnPropertyChanged();
        }
    }
}

public sealed class StartupViewModel : PageViewModel
{
    private readonly AppModel _app;
    private string _summary = "";

    public StartupViewModel(AppModel app)
    {
        _app = app;
        RefreshCommand = new(LoadAsync, () => !_app.IsBusy);
        TaskManagerCommand = new(StartupManager.OpenTaskManager);
        OpenTaskSchedulerCommand = new(() => StartupManager.OpenSystemConsole(StartupSource.ScheduledTask));
        OpenServicesCommand = new(() => StartupManager.OpenSystemConsole(StartupSource.WindowsService));
    }

    public override string Title => "Startup Apps";
    public override string Glyph => "\uE7E8";
    public ObservableCollection<StartupRow> Rows { get; } = [];
    public AsyncCommand RefreshCommand { get; }
    public RelayCommand TaskManagerCommand { get; }
    public RelayCommand OpenTaskSchedulerCommand { get; }
    public RelayCommand OpenServicesCommand { get; }
    public string Summary { get => _summary; private set => Set(ref _summary, value); }
    public string Explanation => "Review sign-in apps, scheduled tasks that start at boot or sign-in, and automatic services. Use Windows' own tools to manage system entries.";

    /// <summary>
    /// Loads only on the first visit; later visits keep the list until Refresh is used.
    /// </summary>
    public override void OnShown() { if (Rows.Count == 0 && !_app.IsBusy) RefreshCommand.Execute(null); }

    private async Task LoadAsync()
    {
        var folders = _app.Services.Folders;
        var items = await _app.RunAsync("Reading startup apps", (_, ct) => StartupManager.Read(folders, ct));
        // Rows are rebuilt wholesale, so every reload creates new StartupRow objects wired to
        // Toggle.
        Rows.Clear();
        foreach (var item in items) Rows.Add(new StartupRow(item, Toggle));
        Recount();
    }

    private bool Toggle(StartupRow row, bool enabled)
    {
        try
        {
            StartupManager.SetEnabled(row.Item, enabled, _app.Services.Log);
            // Queued rather than called directly, because Toggle runs inside the row's Enabled
            // setter before _enabled changes and an immediate count would miss the new value.
            Application.Current?.Dispatcher.BeginInvoke(Recount);
            return true;
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or SecurityException or IOException)
        { Dialogs.Error(ex.Message); return false; }
    }

    private void Recount()
    {
        var enabled = Rows.Count(r => r.Enabled);
        Summary = $"{enabled:N0} enabled · {Rows.Count - enabled:N0} disabled";
        // The badge is hidden, as null, when nothing is enabled.
        Badge = enabled > 0 ? enabled.ToString() : null;
    }
}
