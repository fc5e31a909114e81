/*
 * Gathers deleted-file candidates that match a name query from four sources in a fixed order:
 * Recycle Bin items, non-permanent entries in the app's removal history, deletion-journal records
 * and, if a backup target is given, backup versions. Each later source skips entries already
 * listed by an earlier one, so the same file appears once. The combined list is sorted by source
 * and then newest first. CopyOut takes one of the returned backup entries and copies it into a
 * recovery folder under a name that does not collide with an existing file.
 */
using System.IO;

namespace Dalrovan.Core.Recovery;

/// <summary>Finds files that were deleted, so they can be put back.</summary>
public static class LostFileFinder
{
    public static List<LostFile> Search(
        string query, IReadOnlyList<Safety.RecycleBinItem> bin,
        IReadOnlyList<Safety.AuditEntry> history, IReadOnlyList<DeletionRecord> journal,
        string? fileHistoryTarget, CancellationToken ct)
    {
        query = query.Trim();
        // Trimming happens first, so " a " counts as one character and returns an empty list, as
        // does any query shorter than two characters.
        if (query.Length < 2) return [];
        var results = new List<LostFile>();

        foreach (var i in bin.Where(i => Matches(i.OriginalPath, query)))
            results.Add(new LostFile(LostFileSource.RecycleBin, i.Name, i.OriginalPath, i.DeletedUtc, i.Size, i.DataPath, "Still in the Recycle Bin."));

        // A history item whose recycled copy is still in the bin is already listed above,
        // so skip it rather than listing it twice.
        var inBin = results.Select(r => r.RecoverFrom).OfType<string>().ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Entries marked Permanent are skipped entirely. A matching item with no RecycledPath is
        // always listed, because the null check comes before the bin lookup.
        foreach (var e in history.Where(e => !e.Permanent))
            foreach (var i in e.Items.Where(i => Matches(i.OriginalPath, query)
                                              && (i.RecycledPath is null || !inBin.Contains(i.RecycledPath))))
                results.Add(new LostFile(LostFileSource.History, Name(i.OriginalPath), i.OriginalPath, e.DateUtc, i.Size, i.RecycledPath,
                                         $"Removed by Dalrovan ({e.Kind})."));

        // The journal also holds deletions that went past Dalrovan; paths already listed are skipped.
        var known = results.Select(r => r.OriginalPath).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Entries are deduplicated by original path, ignoring case. Take(200) applies after
        // filtering, so at most 200 journal matches are added. Journal entries carry size 0 and no
        // recovery source.
        foreach (var d in journal.Where(d => Matches(d.Path, query)
                                          && !known.Contains(d.Path)).Take(200))
            results.Add(new LostFile(LostFileSource.DeletionJournal, Name(d.Path), d.Path, d.DeletedUtc, 0, null,
                "Deleted by an app or permanently. Look for it in a backup below, or in OneDrive's online recycle bin if it was synced."));

        // Backups are searched only when a target is supplied. The cancellation token is passed
        // through to that search.
        if (fileHistoryTarget is not null)
            foreach (var v in FileHistory.Search(fileHistoryTarget, query, 300, ct))
                results.Add(new LostFile(LostFileSource.FileHistory, Name(v.OriginalPath), v.OriginalPath, v.BackedUpUtc, v.Size, v.BackupPath,
                    $"Backed up {v.BackedUpUtc.ToLocalTime():g}."));

        // Groups follow the numeric order of the LostFileSource values. Within a group, the newest
        // deletion or backup comes first.
        return results.OrderBy(r => r.Source).ThenByDescending(r => r.WhenUtc).ToList();
    }

    /// <summary>Whether the file or folder name at the end of the path contains the query.</summary>
    private static bool Matches(string path, string query) =>
        Path.GetFileName(path.TrimEnd('\\', '/')).Contains(query, StringComparison.CurrentCultureIgnoreCase)
        || Path.GetFileName(path.Replace('\\', '/').TrimEnd('/')).Contains(query, StringComparison.CurrentCultureIgnoreCase);

    /// <summary>Last component of a path, so a trailing slash does not lose a folder's own
    /// name.</summary>
    private static string Name(string path) => path.Replace('\\', '/').TrimEnd('/').Split('/')[^1];

    /// <summary>Copies a backed-up file somewhere the user can keep it. The backup itself is
    /// left alone.</summary>
    public static string CopyOut(LostFile file, string recoveryFolder)
    {
        // Throws InvalidOperationException for entries whose CanCopyOut is false.
        if (!file.CanCopyOut) throw new InvalidOperationException("Only backup versions can be copied out.");
        Directory.CreateDirectory(recoveryFolder);
        // The destination is named after the entry's Name and made unique inside the recovery
        // folder.
        var dest = Paths.Unique(Path.Combine(recoveryFolder, file.Name));
        // With overwrite false the copy throws if the destination already exists, so an existing
        // file is never replaced. The source file is only read.
        File.Copy(file.RecoverFrom!, dest, overwrite: false);
        return dest;
    }
}
