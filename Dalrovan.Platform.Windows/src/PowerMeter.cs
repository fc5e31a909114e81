/*
 * CPU package power from Windows' Energy Meter counters, which the processor's own energy
 * registers (RAPL, through intelppm/amdppm) feed. The counters give power in milliwatts per
 * domain; only the package domains (…_PKG) are summed, since the core and graphics domains are
 * parts of the package. Each read is integrated over the time since the previous one, so callers
 * get a running energy total in joules and turn two totals into watts themselves.
 */
namespace Dalrovan.Platform.Windows;

/// <summary>Reads CPU package power; not available on VMs, ARM and PCs without the counters.</summary>
public sealed class PowerMeter : IDisposable
{
    private readonly PdhCounter? _counter = PdhCounter.Open(@"\Energy Meter(*)\Power");
    private double _joules, _lastWatts;
    private DateTime? _lastUtc;
    private readonly Lock _gate = new();

    public PowerMeter() => Available = _counter is not null && Package() is not null;

    /// <summary>True while the PC reports package power.</summary>
    public bool Available { get; private set; }

    /// <summary>The last package reading as the counter gives it (milliwatts).</summary>
    public double LastRaw { get; private set; }

    /// <summary>A raw Energy Meter power reading in watts.</summary>
    public static double ToWatts(double raw) => raw / 1000.0;

    /// <summary>
    /// Energy the package has used since this meter's first reading, in joules; null when no package
    /// counter is readable. The time is the caller's sample time, so the total lines up with it.
    /// </summary>
    public double? ReadEnergyJoules(DateTime nowUtc)
    {
        lock (_gate)
        {
            if (Package() is not { } raw) { Available = false; return null; }
            Available = true;
            LastRaw = raw;
            var watts = ToWatts(raw);
            // Trapezoids: 10 W then 14 W two seconds apart adds 24 J.
            if (_lastUtc is { } last && nowUtc > last)
                _joules += (watts + _lastWatts) / 2 * (nowUtc - last).TotalSeconds;
            _lastUtc = nowUtc;
            _lastWatts = watts;
            return _joules;
        }
    }

    private double? Package()
    {
        var pkg = _counter?.Read().Where(kv => kv.Key.EndsWith("_PKG", StringComparison.OrdinalIgnoreCase)).ToList();
        return pkg is { Count: > 0 } ? pkg.Sum(kv => kv.Value) : null;
    }

    public void Dispose()
    {
        lock (_gate) _counter?.Dispose();
    }
}
