/*
 * Models a group of visually matching photos with one keeper; reclaimable space sums every photo
 * except that keeper.
 */
using Dalrovan.Core.Models;
using Dalrovan.Core.Scan;

namespace Dalrovan.Core.Duplicates;

/// A near-duplicate burst: the visually identical photos with differing bytes,
/// one proposed keeper included in <see cref="Photos"/>.
public sealed record SimilarGroup(IReadOnlyList<FileRecord> Photos, FileRecord Keep)
{
    public long Reclaimable => Photos.Where(p => p != Keep).Sum(p => p.Size);
}
