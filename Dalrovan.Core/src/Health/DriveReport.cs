/*
 * Turns one physical drive's readings (Windows' own health label, NVMe SMART and ATA SMART) into a
 * single verdict with plain-language findings. Assess raises a finding for each threshold a
 * reading crosses. Each finding carries the verdict it calls for, and the worst of those becomes
 * the overall verdict. A drive with no readings at all gets Unknown instead of a Healthy it can't
 * back up. DriveVerdicts.Title then turns a verdict into the heading a person sees.
 */

namespace Dalrovan.Core.Health;

/// <summary>
/// One physical drive, read every way the app knows how to read it, put together.
/// The raw readings stay separate rather than being flattened into a single score,
/// so the views below can show everything the drive claims about itself and nothing
/// has to be guessed from data another layer threw away.
/// </summary>
/// <remarks>
/// Nothing here does any I/O. A report is built by whoever enumerated the drives,
/// after the fact, which keeps the reconciling and the interpreting testable against
/// data typed straight into a test rather than from real hardware.
/// </remarks>
public sealed record DriveReport
{
    /// <summary>The number PowerShell gives the drive, which is what PhysicalDrive points at.</summary>
    public required int Number { get; init; }

    /// <summary>What the drive calls itself.</summary>
    public required string Name { get; init; }
    /// <summary>
    /// Empty when the drive gave none; HealthHistory.Record refuses to keep wear history for an
    /// empty serial.
    /// </summary>
    public string Serial { get; init; } = "";
    public long Size { get; init; }
    public StorageBus Bus { get; init; }

    /// <summary>
    /// Windows' own MediaType classification, not something guessed from the interface.
    /// </summary>
    public bool IsSolidState { get; init; }

    /// <summary>Whether Windows treats the drive as removable.</summary>
    public bool IsExternal { get; init; }

    /// <summary>Healthy / Warning / Unhealthy, as Windows classifies it. Null when it didn't say.</summary>
    public string? WindowsHealth { get; init; }

    /// <summary>Read from the drive itself: NVMe SMART.</summary>
    public NvmeHealth? Nvme { get; init; }

    /// <summary>Read from the drive itself: classic ATA SMART attribute table.</summary>
    public SataHealth? Sata { get; init; }

    /// <summary>Drive letters of the volumes on this drive, for naming it when nothing else can.</summary>
    public IReadOnlyList<string> Volumes { get; init; } = [];

    public bool HasSystemVolume { get; init; }

    /// <summary>
    /// Turns the raw readings into a verdict, and says why in the drive's own terms.
    /// </summary>
    public (DriveVerdict Verdict, List<string> Findings) Assess()
    {
        // The findings list and the running verdict are shared with Raise below, which is the only
        // place either changes.
        var findings = new List<string>();
        var verdict = DriveVerdict.Good;

        // Relies on the numeric order of DriveVerdict, so a later, milder finding never lowers a
        // verdict already raised: a Watch after a Failing still leaves Failing.
        void Raise(DriveVerdict v, string finding)
        {
            findings.Add(finding);
            if (v > verdict) verdict = v;
        }

        if (WindowsHealth == "Unhealthy")
            Raise(DriveVerdict.Failing, "Windows reports this drive as unhealthy.");
        else if (WindowsHealth == "Warning")
            Raise(DriveVerdict.Watch, "Windows reports a warning for this drive.");

        if (Nvme is { } n)
        {
            foreach (var warning in n.Warnings)
                Raise(DriveVerdict.Failing, $"{warning}.");

            // The 100% check comes first, so a worn-out drive gets only the Failing finding and
            // not the 80% Watch one as well.
            if (n.PercentageUsed >= 100)
                Raise(DriveVerdict.Failing, "The drive has used up its rated endurance.");
            else if (n.PercentageUsed >= 80)
                Raise(DriveVerdict.Watch, $"{n.PercentageUsed}% of the rated endurance is used.");

            // A threshold of zero skips the check, so 0% spare is only called low against a
            // threshold above zero.
            if (n.AvailableSpareThreshold > 0 && n.AvailableSpare < n.AvailableSpareThreshold)
                Raise(DriveVerdict.Failing, $"Spare blocks are at {n.AvailableSpare}%, below the {n.AvailableSpareThreshold}% threshold.");

            if (n.MediaErrors > 0)
                Raise(DriveVerdict.Failing, $"{n.MediaErrors:N0} media errors recorded: data couldn't be read back correctly.");

            if (n.TemperatureCelsius >= 75)
                Raise(DriveVerdict.Watch, $"Running hot at {n.TemperatureCelsius} °C.");

            // Needs more than 200 unsafe shutdowns and more than one in five power cycles: 300
            // unsafe in 1,000 cycles gives 1,500 > 1,000 and raises Watch, while 300 in 2,000 does
            // not.
            if (n.UnsafeShutdowns > 200 && n.PowerCycles > 0 && n.UnsafeShutdowns * 5 > n.PowerCycles)
                Raise(DriveVerdict.Watch, $"{n.UnsafeShutdowns:N0} unsafe shutdowns: the PC often loses power without shutting down.");
        }

        if (Sata is { } s)
        {
            // The `is > 0` pattern is false for null, so a counter the drive didn't report never
            // counts as an error.
            if (s.ReadErrors is > 0 || s.WriteErrors is > 0)
                Raise(DriveVerdict.Failing, "The drive reported uncorrectable read or write errors.");

            if (s.TemperatureCelsius is { } t && t >= 65)
                Raise(DriveVerdict.Watch, $"Running hot at {t} °C.");
        }

        // With none of the three sources present, nothing above could have raised a finding, so
        // this returns Unknown instead of the Good the verdict still holds.
        if (WindowsHealth is null && Nvme is null && Sata is null)
            return (DriveVerdict.Unknown, ["Windows didn't report health for this drive."]);

        if (findings.Count == 0)
            findings.Add("No problems reported.");

        return (verdict, findings);
    }
}

/// <summary>
/// Maps any value not listed, Unknown included, to "Unknown".
/// </summary>
public static class DriveVerdicts
{
    /// <summary>
    /// "At risk: back up now" rather than just "failing": a verdict the reader has to
    /// decode into an action isn't much of a verdict at all.
    /// </summary>
    public static string Title(this DriveVerdict v) => v switch
    {
        DriveVerdict.Good => "Healthy",
        DriveVerdict.Watch => "Keep an eye on it",
        DriveVerdict.Failing => "At risk: back up now",
        _ => "Unknown",
    };
}
