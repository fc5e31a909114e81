/*
 * Describes one storage-analysis row: a folder or file node, or a grouped entry of smaller files
 * with no node, showing formatted size, count or category, and path.
 */
using Dalrovan.Core.Models;
using Dalrovan.Core.Scan;
using Dalrovan.App;

namespace Dalrovan.App.ViewModels;

public sealed record StorageEntry(StorageNode? Node, string Name, long Size, int Files, bool IsFolder,
    FileCategory Category, double Fraction)
{
    public string SizeText => Formatting.Bytes(Size);
    public string Detail => IsFolder ? Formatting.Count(Files, "file") : Node is null
        ? Formatting.Count(Files, "smaller file") : FileCategories.Title(Category);
    public string Path => Node?.Path ?? "";
    public bool CanOpen => IsFolder;
}
