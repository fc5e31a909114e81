/*
 * Holds one folder of a finished scan's tree, with totals rolled up from its files, and walks that
 * tree to a folder by path, comparing paths without regard to case.
 */
namespace Dalrovan.Core.Scan;

/// <summary>A folder in the result tree, with every file under it rolled up into Size and FileCount.</summary>
public sealed class StorageNode
{
    public List<StorageNode> Children { get; } = new();

    public required string Name { get; init; }
    public required string Path { get; init; }
    public bool IsDirectory { get; init; }
    public long Size { get; set; }

    public int FileCount { get; set; }

    public DateTime NewestModifiedUtc { get; set; }

    public bool Unreadable { get; set; }

    /// <summary>Size of this node's own small files.</summary>
    public long SmallFilesSize { get; set; }

    /// <summary>Number of this node's own small files, which can be fewer than FileCount says there are.</summary>
    public int SmallFileCount { get; set; }

    /// <summary>
    /// True for a folder with no child nodes whose FileCount counts more files than its own small
    /// files cover, so some of its contents are counted but not listed.
    /// </summary>
    public bool Truncated => IsDirectory && Children.Count == 0 && FileCount > SmallFileCount;

    public StorageNode? Find(string path)
    {
        if (string.Equals(Path, path, StringComparison.OrdinalIgnoreCase))
            return this;
        // Descends only into the child folder that is the target or contains it, judged by the
        // child's path plus a separator, so "C:\A" does not lead to "C:\AB"; null when no child
        // leads there.
        foreach (var child in Children)
            if (child.IsDirectory && (path.StartsWith(child.Path + System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                                      || string.Equals(child.Path, path, StringComparison.OrdinalIgnoreCase)))
                return child.Find(path);
        return null;
    }
}
