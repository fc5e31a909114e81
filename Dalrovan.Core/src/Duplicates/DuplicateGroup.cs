/*
 * Groups identical files and derives their shared category and reclaimable space.
 */
using Dalrovan.Core.Models;
using Dalrovan.Core.Scan;

namespace Dalrovan.Core.Duplicates;

/// <summary>
/// A set of files with identical content. <see cref="Reclaimable"/> is the
/// space recoverable by keeping one copy and deleting/quarantining the rest.
/// </summary>
public sealed record DuplicateGroup(string Digest, long Size, IReadOnlyList<FileRecord> Files)
{
    public FileCategory Category => Files[0].Category;
    /// <summary>
    /// Three 1,000-byte copies give 2,000; Max keeps an empty group at zero.
    /// </summary>
    public long Reclaimable => Size * Math.Max(0, Files.Count - 1);
}
