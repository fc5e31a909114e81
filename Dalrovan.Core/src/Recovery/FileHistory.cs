/*
 * Finds File History backups by file name and maps each one back to the drive path it was taken
 * from. FindTarget reads the backup location from the settings files, and Search scans that
 * location's Data folder for names that hold the query. Each hit goes through ParseName for its
 * original name and time, and through OriginalPath for its original folder. A hit whose name or
 * folder does not fit is skipped.
 */
using System.Globalization;
using System.IO.Enumeration;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Dalrovan.Core.Safety;

namespace Dalrovan.Core.Recovery;

/// What one backup of a file says about it: where it is now, where it came from, and when it was taken.
public sealed record FileHistoryVersion(string BackupPath, string OriginalPath, DateTime BackedUpUtc, long Size);

/// Windows' own continuous backup of the files in the user's libraries, its versions named as the normal name
/// with " (yyyy_MM_dd HH_mm_ss UTC)" put in before the last extension. The time and the name are in the
/// name, so finding one is a filename scan over what is often a remote share; and its folder tree mirrors the drive
/// tree it was taken from, which is what lets us turn a backup path back into the place the delete happened.
public static partial class FileHistory
{
    /// <summary>
    /// The stem is greedy, so only the last stamp counts. The extension may hold no dot or slash,
    /// so "report (yyyy_MM_dd HH_mm_ss UTC).docx" yields report.docx, and a name with no extension
    /// yields just the stem.
    /// </summary>
    [GeneratedRegex(@"^(?<stem>.*) \((?<ts>\d{4}_\d{2}_\d{2} \d{2}_\d{2}_\d{2}) UTC\)(?<ext>\.[^.\\/]*)?$")]
    private static partial Regex Versioned();

    /// The original name and backup time behind a versioned file name, or null for a name that is not one.
    public static (string Name, DateTime BackedUpUtc)? ParseName(string fileName)
    {
        var m = Versioned().Match(fileName);
        if (!m.Success) return null;

        // A name can match the pattern yet hold an impossible time such as month 13; then parsing
        // fails and the name counts as unversioned. The two styles give a result whose Kind is
        // Utc.
        return DateTime.TryParseExact(m.Groups["ts"].Value, "yyyy_MM_dd HH_mm_ss", CultureInfo.InvariantCulture,
                   DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var backedUp)
            ? (m.Groups["stem"].Value + m.Groups["ext"].Value, backedUp)
            : null;
    }

    /// The backup target from File History's own settings file, or null when it names no target or the XML
    /// cannot be read; the target, the user name and the machine's name there are what its data folder hangs off.
    public static string? TargetFromConfig(string xml)
    {
        try
        {
            var doc = XDocument.Parse(xml);
            // Elements are matched by local name anywhere in the document, ignoring namespace and
            // nesting, and the first match wins.
            string? Child(string name) => doc.Descendants().FirstOrDefault(e => e.Name.LocalName == name)?.Value.Trim();
            var url = Child("TargetUrl");
            var user = Child("UserName");
            var machine = Child("PcName");
            if (string.IsNullOrEmpty(url)) return null;

            // With TargetUrl T, UserName U and PcName P the result is T\U\P; if either of the last
            // two is missing or blank, it is T alone.
            return user is { Length: > 0 } && machine is { Length: > 0 } ? Path.Combine(url, user, machine) : url;
        }
        catch (System.Xml.XmlException)
        {
            return null;
        }
    }

    /// Where File History keeps its backups, from wherever the user chose, or null when it is not set up.
    public static string? FindTarget(UserFolders f)
    {
        var dir = Path.Combine(f.LocalAppData, "Microsoft", "Windows", "FileHistory", "Configuration");
        // Config1.xml is tried before Config2.xml; a file that is absent, unreadable or names no
        // target moves on to the next.
        foreach (var name in new[] { "Config1.xml", "Config2.xml" })
        {
            var p = Path.Combine(dir, name);
            try
            {
                if (File.Exists(p) && TargetFromConfig(File.ReadAllText(p)) is { } t) return t;
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        return null;
    }

    /// The path a backup of `originalName` at `backupFile` came from, found by walking the backup's folders back
    /// into the drive tree they mirror; null when the backup is not of a drive path at all.
    public static string? OriginalPath(string dataRoot, string backupFile, string originalName)
    {
        var relative = Path.GetRelativePath(dataRoot, Path.GetDirectoryName(backupFile) ?? "");
        if (relative.StartsWith("..")) return null;

        var parts = relative.Split(Path.DirectorySeparatorChar, '\\', '/').Where(p => p.Length > 0 && p != ".").ToList();
        // The first folder under Data must be a single letter and is read as the drive. A backup
        // in Data\C\Users\U\Docs with originalName report.docx gives C:\Users\U\Docs\report.docx.
        // A file directly in Data leaves only ".", which is filtered out, so the result is null.
        if (parts.Count == 0 || parts[0].Length != 1 || !char.IsAsciiLetter(parts[0][0])) return null;

        return parts[0].ToUpperInvariant() + @":\" +
               string.Join('\\', parts.Skip(1).Append(originalName));
    }

    /// File History's backups whose name holds `query`, newest first, kept cheap over what may be a network share:
    /// only the versioned names are looked at, and only those that map back to a drive path are returned.
    public static List<FileHistoryVersion> Search(string target, string query, int limit, CancellationToken ct)
    {
        var dataRoot = Path.Combine(target, "Data");
        List<FileHistoryVersion> found = [];
        // An empty query returns nothing instead of making the pattern ** and listing every file.
        if (!Directory.Exists(dataRoot) || query.Length == 0) return found;

        // Clearing AttributesToSkip searches hidden and system files too, which enumeration skips
        // by default.
        EnumerationOptions opts = new() { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.None };
        foreach (var file in Directory.EnumerateFiles(dataRoot, "*" + query + "*", opts))
        {
            ct.ThrowIfCancellationRequested();
            var parsed = ParseName(Path.GetFileName(file));
            if (parsed is not var (name, backedUp)) continue;
            if (!FileSystemName.MatchesSimpleExpression("*" + query + "*", name, ignoreCase: true)) continue;

            var original = OriginalPath(dataRoot, file, name);
            if (original is null) continue;

            long size = 0;
            try { size = new FileInfo(file).Length; } catch (IOException) { }

            found.Add(new FileHistoryVersion(file, original, backedUp, size));
            // The limit counts matches in enumeration order, so the newest-first sort below orders
            // only those first matches.
            if (found.Count >= limit) break;
        }
        return found.OrderByDescending(f => f.BackedUpUtc).ToList();
    }
}
