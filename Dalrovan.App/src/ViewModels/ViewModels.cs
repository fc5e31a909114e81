/*
 * Display rows for groups of similar photos: each photo row shows its path and size and carries a
 * selection, and each group totals the space it can reclaim.
 */
using Dalrovan.Core.Models;
using Dalrovan.Core.Scan;
using Dalrovan.App.Services;

namespace Dalrovan.App.ViewModels;

public sealed class SimilarPhotoRow : ObservableObject
{
    private bool _selected;
    /// <summary>
    /// The kept photo starts unselected and every other photo starts selected, so the default
    /// selection covers only the extra copies.
    /// </summary>
    public SimilarPhotoRow(Dalrovan.Core.Scan.FileRecord file, bool keep) { _selected = !keep; File = file; IsKeep = keep; }
    public Dalrovan.Core.Scan.FileRecord File { get; }
    public bool IsKeep { get; }
    public bool IsSelected { get => _selected; set => Set(ref _selected, value); }
    public string Path => File.Path;
    /// <summary>
    /// Only the kept photo gets the "Best · " prefix.
    /// </summary>
    public string Detail => (IsKeep ? "Best · " : "") + Dalrovan.Core.Models.Formatting.Bytes(File.Size);
}

public sealed record SimilarGroupRow(IReadOnlyList<SimilarPhotoRow> Photos, long Reclaimable)
{
    public string Title => $"{Photos.Count} similar photos · {Dalrovan.Core.Models.Formatting.Bytes(Reclaimable)} reclaimable";
}
