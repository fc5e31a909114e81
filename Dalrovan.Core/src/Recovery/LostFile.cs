/*
 * Describes one lost item from any source, and derives from Source and RecoverFrom whether it can
 * be put back or copied out. In both checks the or pattern binds to Source before &&, so each
 * listed source qualifies only while RecoverFrom is set.
 */
using Dalrovan.Core.Safety;

namespace Dalrovan.Core.Recovery;

/// One thing somewhere that is not on the disk any more, as far as the thing being asked knows.
public sealed record LostFile(
    LostFileSource Source,
    string Name,
    string OriginalPath,
    DateTime? WhenUtc,
    long Size,
    /// Where the bytes are right now when something still holds them; null when nothing does.
    string? RecoverFrom,
    /// What to show in place of a solid Recover button, for a row whose RecoverFrom is null.
    string? Note)
{
    /// Whether the bins still hold the bytes, so they can be put back where they came from.
    public bool CanPutBack => Source is LostFileSource.RecycleBin or LostFileSource.History && RecoverFrom is not null;

    /// Whether there is a backup copy left to copy out somewhere else.
    public bool CanCopyOut => Source is LostFileSource.FileHistory or LostFileSource.PreviousVersion && RecoverFrom is not null;

    /// <summary>
    /// Any Source value not listed here is titled Deletion journal.
    /// </summary>
    public string SourceTitle => Source switch
    {
        LostFileSource.RecycleBin => "Recycle Bin",
        LostFileSource.History => "Dalrovan History",
        LostFileSource.FileHistory => "File History backup",
        LostFileSource.PreviousVersion => "Previous version",
        _ => "Deletion journal"
    };
}
