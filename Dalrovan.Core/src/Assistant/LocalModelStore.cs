/*
 * The memory figure the setup screens size local models by. It is read from the runtime's own view
 * of the machine (or of a container's limit), so it works the same on every platform.
 */
namespace Dalrovan.Core.Assistant;

/// <summary>What this machine can hold, for choosing which local models to offer.</summary>
public static class LocalModelStore
{
    /// <summary>
    /// The machine's memory in GB (1024³ bytes), as LocalModels.SetupChoices and Recommended expect:
    /// a "16 GB" PC usually reports a little under 16, which their half-gigabyte grace allows for.
    /// </summary>
    public static double MemoryGB => GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024.0 * 1024 * 1024);
}
