/*
 * Inputs to the brief builder; a fact left null drops or changes its matching item.
 */
namespace Dalrovan.Core.Activity;

/// <summary>Already-gathered facts the brief is assembled from.</summary>
public sealed record BriefFacts
{
    public long? FreeNow { get; init; }
    /// <summary>
    /// When null, a large TopGrowth becomes its own item instead of a suffix on the space line.
    /// </summary>
    public long? FreeYesterday { get; init; }
    public long? Capacity { get; init; }
    public (string Name, long Growth)? TopGrowth { get; init; }
    public int? BatteryPercent { get; init; }
    public int? BatteryHealth { get; init; }
    public bool OnAC { get; init; }
    public int FinishedInstallers { get; init; }
    public long FinishedInstallerBytes { get; init; }
    public long RecycleBinBytes { get; init; }
    public string? DriveWarning { get; init; }
    /// <summary>
    /// Defaults to an empty array, so the builder's Count and Sum work when nothing is set.
    /// </summary>
    public IReadOnlyList<LeftRunningItem> LeftRunning { get; init; } = Array.Empty<LeftRunningItem>();
    public (string Text, BriefTone Tone)? Backup { get; init; }
}
