/*
 * Holds one application's current usage and turns it into a five-step PowerImpact rating. The
 * Watts figure decides the rating when it has a value, and the CPU fraction decides it otherwise.
 * Title falls back to Name when Description is blank or whitespace.
 */
namespace Dalrovan.Core.Activity;

/// <summary>
/// One application, right now — everything Windows itself reports, plus the
/// derived power figure. <see cref="Watts"/> stays empty where no package
/// counter is readable: VMs, ARM, locked-down machines.
/// </summary>
public sealed record AppActivity(
    string Name,
    string Description,
    double Cpu,
    long Memory,
    double DiskPerSec,
    int Processes,
    IReadOnlyList<int> Pids,
    bool IsOwn,
    double? Watts = null)
{
    /// <summary>
    /// What a person reads. Windows' own file description is the friendly
    /// name — "SkypeApp", not "SkypeBackgroundHost" — and the process name
    /// stays underneath for anyone who wants it.
    /// </summary>
    public string Title => string.IsNullOrWhiteSpace(Description) ? Name : Description;

    /// <summary>
    /// The everyday wording for how much an app contributes, taken from its
    /// power when known and from its CPU share otherwise.
    /// "High" and "Very high" are the app being a problem today.
    /// </summary>
    public PowerImpact Impact
    {
        get
        {
            // Watts wins whenever it has a value, even 0, which ranks VeryLow. The CPU fraction is
            // used only when Watts is null.
            if (Watts is { } w)
            {
                // Each band includes its lower bound and excludes its upper one: exactly 2 W is
                // Moderate, 14.9 W is High and 15 W is VeryHigh.
                return w < 0.5 ? PowerImpact.VeryLow
                     : w < 2 ? PowerImpact.Low
                     : w < 6 ? PowerImpact.Moderate
                     : w < 15 ? PowerImpact.High
                     : PowerImpact.VeryHigh;
            }
            // Cpu is a fraction of the whole machine, so 0.2 lands in High and 0.35 or more is
            // VeryHigh.
            return Cpu < 0.01 ? PowerImpact.VeryLow
                 : Cpu < 0.05 ? PowerImpact.Low
                 : Cpu < 0.15 ? PowerImpact.Moderate
                 : Cpu < 0.35 ? PowerImpact.High
                 : PowerImpact.VeryHigh;
        }
    }
}

public enum PowerImpact
{
    VeryLow,
    Low,
    Moderate,
    High,
    VeryHigh
}
