/*
 * Holds the agent's wake limits and the snapshot of timing, power, heat and model state that a
 * wake decision is given.
 */
namespace Dalrovan.Core.Agent;

/// <summary>
/// When the thinking agent wakes up at all. Opening Dalrovan always looks; this
/// is the rest of the time. Four switches, each with a reason, so nobody ever
/// has to guess why the machine did (or never did) something (docs/agent.md,
/// 10).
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
}
