namespace Dalrovan.Core.Safety;

/// <summary>What the safety validator asks of the file system: a folder's real target and an item's facts.</summary>
public interface IFileSystemProbe
{
    /// <summary>The directory's final path with links followed, or null when it can't be resolved.</summary>
    string? ResolveDirectory(string path);

    /// <summary>The item's attributes, or null when nothing stands at the path.</summary>
    ItemInfo? GetInfo(string path);
}
