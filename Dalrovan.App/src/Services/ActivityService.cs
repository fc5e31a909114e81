/*
 * Samples the running processes off the UI thread every two seconds, feeds each sample into a
 * rolling monitor, and raises an event so the view can redraw. Each tick also records which app
 * holds the foreground, and resumes that app if it had been suspended. Suspended apps are tracked
 * by name together with the process ids that were paused. The optimizer's input is built from the
 * monitor's apps plus how long each has gone unused. Quitting an app resamples afterwards to
 * measure the memory it gave back.
 */
using Dalrovan.Core.Activity;
using Dalrovan.Core.Models;
using Dalrovan.Platform.Windows;
using DispatcherTimer = System.Windows.Threading.DispatcherTimer;

namespace Dalrovan.App.Services;

/// <summary>
/// Owns the process sampler, the rolling window, and the System Sleep state, and ticks on the UI thread.
/// </summary>
public sealed class ActivityService : IDisposable
{
    /// <summary>
    /// If each ingest keeps one entry, 900 entries at the two-second tick cover about 30 minutes.
    /// </summary>
    public ActivityMonitor Monitor { get; } = new(historyLimit: 900);

    /// <summary>Temperatures from the elevated helper, present once it is running.</summary>
    public ElevatedThermal? Thermal { get; private set; }

    /// <summary>Starts the elevated temperature helper. Returns how the start went.</summary>
    public async Task<ElevatedThermal.StartResult> StartTemperatureHelperAsync()
    {
        // Any previous helper is disposed before a new one is started.
        Thermal?.Dispose();
        var thermal = new ElevatedThermal();
        var result = await thermal.StartAsync();
        if (result == ElevatedThermal.StartResult.Started)
        {
            Thermal = thermal;
            // Running is checked on every call, so readings turn empty once the helper stops
            // instead of going stale.
            _sampler.ElevatedTemperatures = () => thermal.Running ? thermal.Latest : Array.Empty<TemperatureReading>();
        }
        else
        {
            // A helper that did not start is disposed here, so nothing else holds it.
            thermal.Dispose();
        }
        return result;
    }

    public bool PowerMeterAvailable => _sampler.PowerMeter.Available;
    private readonly ActivitySampler _sampler = new();

    /// <summary>Raised after each sample so the page can refresh.</summary>
    public event Action? Sampled;

    public IReadOnlyCollection<string> Sleeping => _sleeping.Keys;
    /// <summary>
    /// Keeps the exact process ids that were suspended, so waking resumes those ids even if the
    /// app's current id list has changed.
    /// </summary>
    private readonly Dictionary<string, IReadOnlyList<int>> _sleeping = new();

    // When each app last held the foreground; how long apps have been running for untouched ones.
    private readonly Dictionary<string, DateTime> _lastFront = new();
    private readonly DateTime _startedUtc = DateTime.UtcNow;

    private readonly DispatcherTimer _timer;
    /// <summary>
    /// 1 while a sample is in flight, 0 otherwise.
    /// </summary>
    private int _sampling;

    public ActivityService()
    {
        // Bound to the dispatcher current at construction, so the service must be created on the
        // UI thread.
        _timer = new DispatcherTimer(TimeSpan.FromSeconds(2), System.Windows.Threading.DispatcherPriority.Background,
            (_, _) => _ = SampleAsync(), System.Windows.Threading.Dispatcher.CurrentDispatcher);
        _timer.Start();
        // Takes the first sample right away instead of waiting two seconds.
        _ = SampleAsync();
    }

    public async Task SampleAsync()
    {
        // An overlapping call returns at once rather than queueing behind the running sample.
        if (Interlocked.Exchange(ref _sampling, 1) == 1) return;
        try
        {
            // Awaiting resumes on the captured UI context, so the ingest, the foreground tracking
            // and the event all run on the UI thread.
            var sample = await Task.Run(_sampler.Sample);    // off the UI thread
            Monitor.Ingest(sample);
            TrackForeground();
            Sampled?.Invoke();
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or UnauthorizedAccessException) { }
        finally { Interlocked.Exchange(ref _sampling, 0); }
    }

    private void TrackForeground()
    {
        if (ProcessSleep.ForegroundPid() is not { } pid) return;
        if (Monitor.Apps.FirstOrDefault(a => a.Pids.Contains(pid)) is not { } app) return;
        _lastFront[app.Name] = DateTime.UtcNow;
        if (_sleeping.ContainsKey(app.Name)) Wake(app.Name);     // switching back is the natural wake
    }

    /// <summary>What the optimizer sees, with how long each app has had since it was last used.</summary>
    public BackgroundOptimizer.Result OptimizerPicks()
    {
        var cores = Environment.ProcessorCount;
        var now = DateTime.UtcNow;
        var front = ProcessSleep.ForegroundPid() is { } p ? Monitor.Apps.FirstOrDefault(a => a.Pids.Contains(p))?.Name : null;
        var apps = Monitor.Apps.Where(a => a.Name != "Idle").Select(a =>
        {
            // Last foreground time comes first, then the process start time, then the service
            // start time.
            var seen = _lastFront.TryGetValue(a.Name, out var t) ? t : ProcessSleep.StartedUtc(a.Pids) ?? _startedUtc;
            // For example, a Cpu of 0.05 with 8 cores gives 0.05 × 100 × 8 = 40.
            return new BackgroundOptimizer.App(a.Name, a.Title, a.Cpu * 100 * cores, a.Memory, a.DiskPerSec,
                !a.IsOwn || _sleeping.ContainsKey(a.Name),      // not the user's, or already asleep: nothing to do
                IsForeground: a.Name == front,
                RunningMinutes: (now - seen).TotalMinutes,
                HasBeenObserved: _lastFront.ContainsKey(a.Name));
        });
        return BackgroundOptimizer.PickApps(apps);
    }

    /// <summary>Suspends the named user apps. Returns a plain-English summary.</summary>
    public string Sleep(IEnumerable<string> names)
    {
        var done = new List<string>();
        foreach (var name in names)
        {
            // Only apps marked IsOwn can be suspended; other names are skipped.
            var app = Monitor.Apps.FirstOrDefault(a => a.Name == name && a.IsOwn);
            if (app is null) continue;
            // The app is recorded only when at least one process was actually suspended.
            if (ProcessSleep.Set(app.Pids, sleeping: true) > 0)
            {
                _sleeping[name] = app.Pids;
                done.Add(app.Title);
            }
        }
        return done.Count > 0
            ? $"Put {string.Join(", ", done)} to sleep. They wake when you switch to them."
            : "Nothing was put to sleep.";
    }

    public void Wake(string name)
    {
        // Removing the entry first makes a second wake for the same name do nothing.
        if (_sleeping.Remove(name, out var pids)) ProcessSleep.Set(pids, sleeping: false);
    }

    public void WakeAll()
    {
        // Iterates over a copy, because Wake removes entries from the dictionary.
        foreach (var name in _sleeping.Keys.ToList()) Wake(name);
    }

    /// <summary>Quits an app: asks its windows to close, or kills it. Returns a note about memory reclaimed.</summary>
    public async Task<string> QuitAsync(AppActivity app, bool force)
    {
        var before = Monitor.MemoryOf(app.Name);
        var (failed, reason) = await Task.Run(() => _sampler.Quit(app, force));   // off the UI thread

        // A reason with no failures means the quit did not proceed, so no resample is done.
        if (reason is not null && failed == 0)
        {
            // A reason with nothing failed is the whole answer.
            return reason;
        }

        // Give the app a moment to close (it may be asking whether to save), then look again.
        await Task.Delay(1500);
        await SampleAsync();
        var after = Monitor.MemoryOf(app.Name);
        // Clamped at zero in case the app's memory grew during the wait.
        var freed = Math.Max(0, before - after);
        var verb = force ? "Force quit" : "Quit";
        return after == 0
            ? $"{verb} {app.Title} · {Formatting.Bytes(freed)} of memory freed"
            : "Asked " + app.Title + " to close. It's still running (it may be asking to save your work).";
    }

    public void Dispose()
    {
        // Resumes every suspended app before shutdown, so none is left paused.
        WakeAll();
        _timer.Stop();
        Thermal?.Dispose();
        _sampler.PowerMeter.Dispose();
    }
}
