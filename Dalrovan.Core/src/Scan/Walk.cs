/*
 * Holds the tuning options for a folder walk and the result it returns: the storage tree, the kept
 * file records and the elapsed time.
 */
namespace Dalrovan.Core.Scan;

/// <summary>
/// How a folder walk behaves: which folders to enter, whether per-file records are kept,
/// how deep the storage tree goes and how many workers run at once.
/// </summary>
public sealed record WalkOptions
{
    public Func<string, bool> ShouldEnter { get; init; } = _ => true;
    public bool CollectRecords { get; init; } = true;
    public int TreeDepth { get; init; } = 6;
    public string? AppDataRoot { get; init; }
    /// <summary>
    /// Taken from Workers.ScanWidth when each options instance is built. For example, 8 processors
    /// give 10 workers, 1 processor is clamped up to 4, and 16 processors are clamped down to 12.
    /// </summary>
    public int Parallelism { get; init; } = Workers.ScanWidth;

    /// <summary>Files at or above this size (4 MiB) are kept as individual records.</summary>
    public long KeepFilesOver { get; init; } = 4L * 1024 * 1024;
}

/// <summary>What a finished walk produced: the storage tree, the file records and how long it took.</summary>
public sealed record WalkResult(StorageNode Root, IReadOnlyList<FileRecord> Records, TimeSpan Duration);
