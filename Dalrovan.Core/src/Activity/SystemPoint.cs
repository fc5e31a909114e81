namespace Dalrovan.Core.Activity;

/// <summary>
/// One instant of whole-machine usage — the motion the analytics run on.
/// Fractions are in [0,1] of the whole machine (0.5 = half of everything),
/// so the same numbers read correctly on any hardware. Rates are per second,
/// and <see cref="MemoryTotal"/> is 0 when the OS figure is unknown.
/// </summary>
public sealed record SystemPoint(
    DateTime TimeUtc,
    double CpuUser,
    double CpuSystem,
    long MemoryUsed,
    long MemoryTotal,
    double CommitFraction,
    double NetInPerSec,
    double NetOutPerSec,
    double DiskReadPerSec,
    double DiskWritePerSec,
    int? BatteryPercent,
    double? CpuWatts = null,
    double? SystemWatts = null,
    double? MaxTemperature = null)
{
    /// <summary>Total CPU in use on the whole machine.</summary>
    public double Cpu => CpuUser + CpuSystem;

    /// <summary>Physical memory in use, as a fraction of the total.</summary>
    public double MemoryFraction => MemoryTotal > 0 ? (double)MemoryUsed / MemoryTotal : 0;
}
