/*
 * The file-system answers the safety validator asks for, read through .NET's own file API: a
 * folder's real location with every link and junction along it followed, and an item's attributes
 * with whether it is itself a link. Nothing here writes.
 */
using Dalrovan.Core.Safety;

namespace Dalrovan.Platform.Windows;

public sealed class FileSystemProbe : IFileSystemProbe
{
    /// <summary>The folder's final path, each linked component replaced by its target; null when any
    /// part of it is missing or unreadable.</summary>
    public string? ResolveDirectory(string path)
    {
        try
        {
            var full = Path.GetFullPath(path);
            var root = Path.GetPathRoot(full)!;
            var current = root;
            // Components are followed one at a time, so a junction higher up is resolved before
            // the names below it are read.
            foreach (var part in full[root.Length..].Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries))
            {
                var next = new DirectoryInfo(Path.Combine(current, part));
                if (!next.Exists) return null;
                current = next.LinkTarget is null
                    ? next.FullName
                    : next.ResolveLinkTarget(returnFinalTarget: true)?.FullName ?? next.FullName;
            }
            return current;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }

    public ItemInfo? GetInfo(string path)
    {
        try
        {
            FileSystemInfo info = Directory.Exists(path) ? new DirectoryInfo(path) : new FileInfo(path);
            if (!info.Exists) return null;
            // A reparse point is a link, junction, mount point or placeholder; only the first three
            // carry a link target.
            bool link = info.LinkTarget is not null
                        || (info.Attributes.HasFlag(FileAttributes.ReparsePoint) && !new ItemInfo(info.Attributes, false).IsCloudOnly);
            return new ItemInfo(info.Attributes, link);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }
}
