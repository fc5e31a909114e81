/*
 * Reports whether File History is set up and tests a restore from it. Read asks FileHistory for
 * the backup target, then takes the newest write time of any Catalog*.edb file in the local
 * configuration folder and, when the drive is reachable, in the drive's own Configuration folder.
 * TestRestore works from a target string alone. It lists the version files under the target's Data
 * folder and keeps the newest version of each original that hasn't changed since.
 * BackupHealth.Pick chooses which of those to test, and each pair is compared by SHA-256 hash.
 */
using Dalrovan.Core.Recovery;
using Dalrovan.Core.Safety;

namespace Dalrovan.Core.Backup;

/// <summary>
/// Whether File History is keeping copies of the user's files, and whether
/// those copies read back. It reports the backup drive File History points at,
/// whether that drive can be reached now, and when its catalogue was last
/// written.
/// </summary>
public static class FileHistoryCheck
{
    /// <summary>
    /// Each part is nullable; all four null means no File History target was found, so nothing is
    /// known, rather than anything being reported as false.
    /// </summary>
    public sealed record Status(bool? Configured, DateTime? LastBackupUtc, bool? Reachable, string? Target);

    public static Status Read(UserFolders folders)
    {
        string? target = FileHistory.FindTarget(folders);

        if (target is null)
        {
            return new Status(null, null, null, null);
        }

        // Reachable is only whether the target directory exists at this moment; an unreachable
        // target still counts as configured.
        bool reachable = Directory.Exists(target);

        // The catalogues live in the user's own AppData and, when the drive is
        // connected, on the drive as well. The newest write to any of them
        // stands in for the newest backup.
        var pools = new List<string>
        {
            Path.Combine(folders.LocalAppData, "Microsoft", "Windows", "FileHistory", "Configuration"),
        };

        if (reachable)
        {
            pools.Add(Path.Combine(target!, "Configuration"));
        }

        // Stays null when no catalogue file is found or every pool fails to list, so LastBackupUtc
        // can be null even with Configured true.
        DateTime? newest = null;

        foreach (string pool in pools)
        {
            try
            {
                if (!Directory.Exists(pool))
                {
                    continue;
                }

                foreach (string file in Directory.EnumerateFiles(pool, "Catalog*.edb"))
                {
                    DateTime written = File.GetLastWriteTimeUtc(file);

                    if (newest is null || written > newest)
                    {
                        newest = written;
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // No copies, or none that can be read, is the same as none.
            }
        }

        return new Status(true, newest, reachable, target);
    }

    public enum Outcome
    {
        /// <summary>Opening a backed-up file gave back the same bytes as the original.</summary>
        Ok,
        /// <summary>The copy could not be read, or came back different.</summary>
        Failed,
        /// <summary>Nothing on the drive could be checked — it's not connected, or empty but for files that have since changed.</summary>
        NotTested,
    }

    /// <summary>
    /// Finds the version files on the backup drive, takes the newest version of
    /// each source file that hasn't changed since it was backed up, and compares
    /// a selection of them with their originals byte for byte.
    ///
    /// A version that can't be read, or that comes back different, makes the
    /// result a failure.
    /// </summary>
    public static (Outcome, string) TestRestore(string target, DateTime nowUtc, int limit = 5000)
    {
        string data = Path.Combine(target, "Data");

        if (!Directory.Exists(data))
        {
            return (Outcome.NotTested, "The backup drive isn't connected.");
        }

        // Every version file on the drive, read by its name rather than from
        // a catalogue.
        var entries = new List<(BackupHealth.File Record, string Path)>();

        try
        {
            var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true };

            // The pattern matches any file whose name contains " UTC)". Names ParseName rejects,
            // and versions with no original path, are skipped. IgnoreInaccessible skips folders
            // that can't be opened instead of ending the whole walk.
            foreach (string version in Directory.EnumerateFiles(data, "* UTC)*", options))
            {
                var parsed = FileHistory.ParseName(Path.GetFileName(version));

                if (parsed is not (var backedUpPath, var takenUtc))
                {
                    continue;
                }

                if (FileHistory.OriginalPath(data, version, backedUpPath) is not { } originalPath)
                {
                    continue;
                }

                long size;

                try
                {
                    // A version that vanishes or can't be measured is dropped rather than failing
                    // the test.
                    size = new FileInfo(version).Length;
                }
                catch (IOException)
                {
                    continue;
                }

                entries.Add((new BackupHealth.File(version, size, takenUtc), originalPath));

                // Only the first limit versions found are considered, in listing order, so on a
                // large drive some source files are never candidates.
                if (entries.Count >= limit)
                {
                    break;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return (Outcome.NotTested, $"Dalrovan can't open the backup: {ex.Message}");
        }

        // The newest copy of each source file, as long as it's still the same
        // file — a copy of something since overwritten can only ever look
        // wrong.
        Dictionary<string, string> newest = entries
            .GroupBy(e => e.Path, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.MaxBy(e => e.Record.ModifiedUtc))
            .Where(v => File.Exists(v.Path)
                        && File.GetLastWriteTimeUtc(v.Path) <= v.Record.ModifiedUtc
                        && new FileInfo(v.Path).Length == v.Record.Size)
            .ToDictionary(v => v.Record.Path, v => v.Path);

        // The dictionary above maps each kept version file's path to its original's path. An
        // original passes only if it still exists, was last written no later than the version's
        // time, and has the same length. Pick then receives only those versions' records.
        List<BackupHealth.File> picked = BackupHealth.Pick(
            entries.Where(e => newest.ContainsKey(e.Record.Path)).Select(e => e.Record), nowUtc);

        if (picked.Count == 0)
        {
            return (Outcome.NotTested, "No recent backed-up file was unchanged since, so there's nothing to compare.");
        }

        // readable keeps the first original that matched and unverified the last that didn't. A pass
        // whose original can't be read sets neither, so both may still be null after the loop.
        string? unverified = null, readable = null;

        // A copy that can't be read counts the same as one that doesn't match.
        foreach (BackupHealth.File version in picked)
        {
            // version here holds the version file's record, so the lookup yields the original
            // file's path; the hash comparison gives the same answer in either order.
            string original = newest[version.Path];

            try
            {
                byte[] copy = Hash(version.Path);
                byte[] source;

                try
                {
                    source = Hash(original);
                }
                catch (IOException)
                {
                    // An original held open elsewhere says nothing about its copy.
                    continue;
                }

                if (copy.SequenceEqual(source))
                {
                    readable ??= original;
                }
                else
                {
                    unverified = original;
                }
            }
            catch (UnauthorizedAccessException)
            {
                // A permissions refusal returns NotTested at once, without checking the remaining
                // files.
                return (Outcome.NotTested, "Dalrovan isn't allowed to read the backup.");
            }
            catch (IOException)
            {
                unverified = original;
            }
        }

        if (unverified is null && readable is null)
        {
            return (Outcome.NotTested, "None of the original files could be opened, so there's nothing to compare.");
        }

        // Ok needs every picked file to match; one mismatch or read error anywhere gives Failed,
        // naming the last such file.
        return unverified is null && readable is not null
            ? (Outcome.Ok, $"{Path.GetFileName(readable)} read back from the backup and matches the original.")
            : (Outcome.Failed, $"{Path.GetFileName(unverified)} didn't read back the same as the original.");
    }

    /// <summary>
    /// Hashes the file as a stream rather than reading it into one array; the stream is disposed
    /// before the hash is returned.
    /// </summary>
    private static byte[] Hash(string path)
    {
        using FileStream stream = File.OpenRead(path);

        return System.Security.Cryptography.SHA256.HashData(stream);
    }
}
