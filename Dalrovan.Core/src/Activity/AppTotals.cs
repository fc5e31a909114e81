/*
 * A mutable per-app accumulator for one time window: the caller adds CPU-seconds, disk bytes and
 * energy as samples arrive, and raises the peak fields. Name is required and fixed at creation,
 * and every other member starts at zero or null.
 */
namespace Dalrovan.Core.Activity;

/// <summary>
/// What one app has used, summed over a window. Everything is accumulated as
/// the raw motion arrives — never reconstructed from averages — so a spike has
/// to be sampled to enter the peak or the chart, exactly as it is today.
/// </summary>
public sealed class AppTotals
{
    public required string Name { get; init; }
    public string? Description { get; set; }
    /// <summary>Accumulated CPU·seconds — the work actually done, integrated over time.</summary>
    public double CpuSeconds { get; set; }
    public long PeakMemory { get; set; }
    public double DiskBytes { get; set; }
    public double PeakCpu { get; set; }
    public double EnergyWh { get; set; }
}
