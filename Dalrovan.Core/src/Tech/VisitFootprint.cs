/*
 * Describes the four folders a visit can create on the host, then checks, removes and reports
 * them. Read turns each folder into an item carrying its baseline, whether it exists now, and
 * whether it may be removed. Remove and Delete act only on the data folder, and only when it holds
 * no account or licence file. Delete signals failure by returning false so the caller can list
 * what stayed.
 */
using System.IO;

namespace Dalrovan.Core.Tech;

/// <summary>
/// What a Dalrovan visit can write, and where: our data folder and the program files it unpacks. A host is only
/// fully clean when we change nothing; where something is refused, say so, never claim cleanup.
/// </summary>
public sealed class VisitFootprint
{
    /// <summary>
    /// OurFolder marks the only entry that can ever be removed; the others are only ever reported.
    /// </summary>
    private readonly (string Id, string Label, string Path, bool OurFolder)[] _items;

    public VisitFootprint(string localAppData, string temp, string documents, string home)
    {
        _items = new[]
        {
            ("data", "Dalrovan's data", Path.Combine(localAppData, "Dalrovan"), true),
            ("unpacked", @"Dalrovan's temporary program files (%TEMP%\.net\Dalrovan)", Path.Combine(temp, ".net", "Dalrovan"), false),
            ("documents", @"Files saved in Documents › Dalrovan", Path.Combine(documents, "Dalrovan"), false),
            ("recovered", "Recovered files in Recovered by Dalrovan", Path.Combine(home, "Recovered by Dalrovan"), false),
        };
    }

    /// <summary>
    /// Either file marks the data folder as holding the user's own account, and that folder is
    /// never removed.
    /// </summary>
    private static bool Owned(string path) =>
        File.Exists(Path.Combine(path, "account.dat")) || File.Exists(Path.Combine(path, "licence.dat"));

    public IReadOnlyList<PortableVisit.Item> Read(IReadOnlyDictionary<string, bool>? before = null)
    {
        // Without a baseline, every item counts as absent before. The last value is true only for
        // our folder when it holds no account file.
        return [.. _items.Select(i => new PortableVisit.Item(
            i.Id, i.Label, before?.GetValueOrDefault(i.Id) ?? false,
            Directory.Exists(i.Path), i.OurFolder && !Owned(i.Path)))];
    }

    /// <summary>Remove one item if it is ours and holds no account or licence file.</summary>
    internal void Remove(string id)
    {
        // An unknown id, or an id that is not our folder, does nothing.
        foreach (var (Id, _, Path, OurFolder) in _items)
            if (Id == id && OurFolder && !Owned(Path)) Delete(Path);
    }

    /// <summary>Best effort: a held lock or reparse point is reported by the caller, never by an exception.</summary>
    internal static bool Delete(string path)
    {
        try
        {
            // A folder that is already gone counts as success, since nothing remains.
            if (!Directory.Exists(path)) return true;
            // A reparse point is refused rather than followed into its target, and returns false
            // so the caller lists it.
            if (new DirectoryInfo(path).Attributes.HasFlag(FileAttributes.ReparsePoint)) return false;
            Directory.Delete(path, recursive: true);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }
}
