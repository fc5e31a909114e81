/*
 * Holds the agent's wake limits and the snapshot of timing, power, heat and model state that a
 * wake decision is given. Reason applies four switches in order: enough signals, something new
 * among them, not too soon after the last run, and a machine that can afford the model.
 */
namespace Dalrovan.Core.Agent;

/// <summary>
/// When the thinking agent wakes up at all. Opening Dalrovan always looks; this
/// is the rest of the time. Four switches, each with a reason, so nobody ever
/// has to guess why the machine did (or never did) something.
/// </summary>
public static class AgentWake
{
    /// <summary>Dalrovan's own minimum (docs/SIGNALS.md): two signals, or nothing is surfaced.</summary>
    public const int MinSignals = 2;
    /// <summary>
    /// Static readonly rather than const, because C# does not allow a TimeSpan constant.
    /// </summary>
    public static readonly TimeSpan MinInterval = TimeSpan.FromMinutes(15);

    /// <summary>
    /// LastRun is nullable so the snapshot can describe a first run; the defaults describe a cool
    /// machine on mains power with a ready local model.
    /// </summary>
    public sealed record Inputs(
        IReadOnlySet<string> Fingerprints,
        IReadOnlyCollection<string> LastThought,
        DateTime? LastRun,
        DateTime Now,
        int? BatteryPercent = null,
        bool OnAC = true,
        bool Hot = false,
        bool ModelIsLocal = true,
        bool ModelReady = true);

    /// <summary>
    /// Why the agent should think now, or null to stay asleep. Null with fewer than
    /// <see cref="MinSignals"/> fingerprints, with none missing from LastThought (nothing new to
    /// think about), within <see cref="MinInterval"/> of LastRun, or when the model is not ready.
    /// A local model also stays asleep on a hot machine, or off mains power below half a battery;
    /// an unknown battery reading never blocks.
    /// </summary>
    public static string? Reason(Inputs i)
    {
        if (i.Fingerprints.Count < MinSignals) return null;
        // Only fingerprints the last thought didn't see count; ones that went away are not news.
        var fresh = i.Fingerprints.Count(f => !i.LastThought.Contains(f));
        if (fresh == 0) return null;
        if (i.LastRun is { } last && i.Now - last < MinInterval) return null;
        if (!i.ModelReady || i.ModelIsLocal && (i.Hot || !i.OnAC && i.BatteryPercent < MinBattery)) return null;
        return i.LastRun is null ? $"first look at {i.Fingerprints.Count} signals"
            : $"{fresh} new of {i.Fingerprints.Count} signals";
    }

    /// <summary>Below this battery percentage, off mains power, a local model stays asleep.</summary>
    private const int MinBattery = 50;
}
