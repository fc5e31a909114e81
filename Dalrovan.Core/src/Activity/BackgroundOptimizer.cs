/*
 * Chooses which background apps are worth putting to sleep (efficiency mode). An app qualifies
 * only when it is not skipped, not in front, has been seen in front this session (so switching to
 * it wakes it), has gone unused for a while, and is actually using CPU, memory or disk. Qualifying
 * apps are ranked by one cost score and each gets a one-line reason. Nothing is kept between calls.
 */
using Dalrovan.Core.Models;

namespace Dalrovan.Core.Activity;

/// <summary>Picks background apps whose sleep would give resources back, with a reason for each.</summary>
public static class BackgroundOptimizer
{
    /// <param name="CpuPct">CPU in percent of one core (200 = two cores busy).</param>
    /// <param name="Memory">Working set in bytes.</param>
    /// <param name="DiskPerSec">Disk bytes read and written per second.</param>
    /// <param name="Skip">Not the user's, or already asleep: never picked.</param>
    /// <param name="RunningMinutes">Minutes since the app was last in front (or started).</param>
    /// <param name="HasBeenObserved">The app has been in front this session, so switching to it wakes it.</param>
    public sealed record App(string Name, string Title, double CpuPct, long Memory, double DiskPerSec,
        bool Skip, bool IsForeground, double RunningMinutes, bool HasBeenObserved);

    /// <summary>One app worth sleeping; <see cref="Key"/> is the app name the sleep call takes.</summary>
    public sealed record Pick(string Key, string Name, string Reason);

    public sealed record Result(string Headline, IReadOnlyList<Pick> Picks);

    /// <summary>Unused for at least this long before an app is suggested.</summary>
    public const double UnusedMinutes = 5;
    /// <summary>What counts as real use: 2% of a core, 300 MB, or 1 MB/s of disk.</summary>
    public const double BusyCpuPct = 2, BusyDiskPerSec = 1 << 20;
    public const long BusyMemory = 300L << 20;
    private const int MaxPicks = 8;

    public static Result PickApps(IEnumerable<App> apps)
    {
        var picks = apps
            .Where(a => !a.Skip && !a.IsForeground && a.HasBeenObserved && a.RunningMinutes >= UnusedMinutes)
            .Where(a => a.CpuPct >= BusyCpuPct || a.Memory >= BusyMemory || a.DiskPerSec >= BusyDiskPerSec)
            // One score over the three costs: 10% of a core ≈ 1 GB of memory ≈ 10 MB/s of disk.
            .OrderByDescending(a => a.CpuPct / 10 + a.Memory / (double)(1L << 30) + a.DiskPerSec / (10 << 20))
            .Take(MaxPicks)
            .Select(a => new Pick(a.Name, a.Title, Reason(a)))
            .ToList();
        var headline = picks.Count switch
        {
            0 => "Nothing in the background is worth putting to sleep right now.",
            1 => $"{picks[0].Name} is using resources in the background.",
            var n => $"{n} background apps are using resources you could get back.",
        };
        return new Result(headline, picks);
    }

    private static string Reason(App a)
    {
        var uses = new List<string>();
        if (a.CpuPct >= BusyCpuPct) uses.Add($"{a.CpuPct:0}% CPU");
        if (a.Memory >= BusyMemory) uses.Add(Formatting.Bytes(a.Memory) + " of memory");
        if (a.DiskPerSec >= BusyDiskPerSec) uses.Add(Formatting.Bytes((long)a.DiskPerSec) + "/s of disk");
        var unused = a.RunningMinutes >= 120 ? $"{a.RunningMinutes / 60:0} hours" : $"{a.RunningMinutes:0} minutes";
        return $"Using {string.Join(", ", uses)}; not used for {unused}.";
    }
}
