/*
 * Keeps the set of seen permission ids in a text file, one id per line. Load reads it back and
 * skips blank lines, and Save rewrites the whole file. Both swallow I/O and access errors: Load
 * then reports that nothing was saved, and Save gives up silently.
 */
namespace Dalrovan.Core.Permissions;

/// <summary>
/// Remembers which permissions the user has already seen, across runs. The UI uses this for its
/// "New" marker: a permission is new the first time the tool sees it.
///
/// <see cref="Load"/> returns null when nothing has been saved yet, so the first run can be told apart.
/// </summary>
public sealed class PermissionSeenStore(string file)
{
    public string File { get; } = file;

    public HashSet<string>? Load()
    {
        try
        {
            return System.IO.File.Exists(File)
                ? System.IO.File.ReadAllLines(File).Where(l => l.Length > 0).ToHashSet()
                : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    public void Save(IEnumerable<string> ids)
    {
        try
        {
            // Creates the parent folder first, so the first save on a fresh machine doesn't fail.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(File)!);
            // Sorting ordinally makes the file depend only on the set of ids, not on the order
            // they were passed in.
            System.IO.File.WriteAllLines(File, ids.Order(StringComparer.Ordinal));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { /* Next run re-marks some as new — harmless. */ }
    }
}
