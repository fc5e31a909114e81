/*
 * Turns periodic app samples into how long each busy app has stayed busy. Update must run on each
 * sample to start or reset clocks in a shared map keyed by name. Current then joins a fresh app
 * list with that map to build RunawayProcess results, and one lock guards the map for both.
 */
namespace Dalrovan.Core.Tech;

/// <summary>A process that has been busy for a while, and how long it has been.</summary>
public sealed record RunawayProcess(int Pid, string Name, double Cpu, long Memory,
                                    DateTime HighSinceUtc, IReadOnlyList<int>? AllPids = null)
{
    /// <summary>All the process ids, or just Pid when none were given.</summary>
    public IReadOnlyList<int> Pids => AllPids is { Count: > 0 } l ? l : [Pid];
}

/// <summary>
/// Tracks how long a process has stayed busy, from the periodic samples the agent already takes.
/// </summary>
public sealed class RunawayTracker
{
    /// <summary>
    /// The map is keyed by app name, ignoring case, so processes sharing a name share one start
    /// time.
    /// </summary>
    private readonly Dictionary<string, DateTime> _since = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _lock = new();
    private double threshold;

    public RunawayTracker(double threshold = 0.3) =>
        this.threshold = threshold;

    /// <summary>Call on each periodic summary with the currently-heavy apps.</summary>
    public void Update(IEnumerable<Dalrovan.Core.Activity.AppActivity> apps, DateTime nowUtc)
    {
        lock (_lock)
        {
            var high = apps.Where(a => a.Cpu >= threshold && Dalrovan.Core.Activity.ProcessGuard.WhyNot(a, false) is null)
                           .Select(a => a.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Drop apps that stopped being high.
            foreach (var gone in _since.Keys.Where(k => !high.Contains(k)).ToList()) _since.Remove(gone);
            // Start the clock for newly-high apps.
            foreach (var name in high) _since.TryAdd(name, nowUtc);
        }
    }
    /// <summary>Strips control characters and caps the name at forty characters; an empty name,
    /// or one that looks like contact details or suspicious text, becomes "An app".</summary>
    public static string SafeName(string name)
    {
        string cleaned = new string(name.Where(c => !char.IsControl(c)).ToArray()).Trim();
        // The ellipsis is added after the forty-character cut, so a long name can end up forty-one
        // characters.
        if (cleaned.Length > 40) cleaned = cleaned[..40].TrimEnd() + "…";
        return cleaned.Length != 0 && !Dalrovan.Core.Agent.InjectionGuard.HasContact(cleaned)
            && Dalrovan.Core.Agent.InjectionGuard.SuspiciousLines([cleaned]).Count == 0
            ? cleaned : "An app";
    }

    /// <summary>The heavy apps, busiest first.</summary>
    public List<RunawayProcess> Current(IEnumerable<Dalrovan.Core.Activity.AppActivity> apps)
    {
        lock (_lock)
        {
            // Only apps whose name already has a clock and that have at least one pid appear. The
            // shown name comes from Title, not Name, and ToList runs the whole query inside the
            // lock.
            return apps.Where(a => _since.ContainsKey(a.Name) && a.Pids.Count > 0)
                       .Select(a => new RunawayProcess(a.Pids[0], SafeName(a.Title), a.Cpu, a.Memory, _since[a.Name], a.Pids))
                       .OrderByDescending(p => p.Cpu).ToList();
        }
    }
}
