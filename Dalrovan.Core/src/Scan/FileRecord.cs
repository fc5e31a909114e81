/*
 * Holds one file's path, size, change date and attributes as found by a scan. From these it
 * derives the file name, a cached category and whether the file is cloud-only.
 */
using Dalrovan.Core.Models;

namespace Dalrovan.Core.Scan;

/// <summary>One physical file. Immutable so scan threads can share it.</summary>
public sealed record FileRecord(string Path, long Size, DateTime ModifiedUtc, FileAttributes Attributes)
{
    private const FileAttributes RecallOnOpen = (FileAttributes)0x0004_0000;
    private const FileAttributes RecallOnDataAccess = (FileAttributes)0x0040_0000;

    /// <summary>
    /// Filled on the first read of Category so later reads reuse the result.
    /// </summary>
    private FileCategory? _category;

    public string Name => System.IO.Path.GetFileName(Path);
    public FileCategory Category => _category ??= FileCategories.Classify(Path);

    /// <summary>
    /// Opening one of these for content is enough for Windows to bring it down from
    /// the cloud. The scan never opens one for content.
    /// </summary>
    public bool IsCloudOnly => (Attributes & (FileAttributes.Offline | RecallOnDataAccess |
                                              RecallOnOpen)) != 0;

    /// <summary>
    /// Set by the walker when the path lies under the configured AppData root.
    /// </summary>
    public bool InsideAppData { get; init; }
}
