namespace Dalrovan.Core.Scan;

/// <summary>How many workers to run, sized from the machine's processor count.</summary>
public static class Workers
{
    /// <summary>Width for disk-bound work: half the processors, between 3 and 8.</summary>
    public static int IoWidth => Math.Clamp(Environment.ProcessorCount / 2, 3, 8);

    /// <summary>Width for folder scans: processors plus two, between 4 and 12.</summary>
    public static int ScanWidth => Math.Clamp(Environment.ProcessorCount + 2, 4, 12);
}
