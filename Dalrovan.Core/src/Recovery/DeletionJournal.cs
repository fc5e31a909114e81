/*
 * Keeps deletion records as one JSON line each in a single file: Append adds to its end, Entries
 * reads the whole file back and keeps records up to Keep old, and Prune rewrites the file with
 * just those. The lock only orders file access among calls on the same instance. IsNoise is a
 * separate filter for cache and scratch paths.
 */
using System.Text.Json;
using Dalrovan.Core.Safety;

namespace Dalrovan.Core.Recovery;

/// What a delete looked like from the outside: where the thing was and when. That is all a delete can say
/// about itself for certain, short of intercepting it at the call, which we are not going to do.
public sealed record DeletionRecord(string Path, DateTime DeletedUtc, bool IsFolder);

/// The watcher's own list of the things it has seen go, kept so that "what just disappeared" survives a deleted
/// Recycle Bin index; the index alone cannot answer that, because the very thing it forgets is what a user just
/// deleted. One file in the folder, one line of JSON per record.
public sealed class DeletionJournal
{
    /// <summary>
    /// Age limit for Entries and Prune: a record deleted 91 days before nowUtc is dropped, and one
    /// deleted exactly 90 days before is kept.
    /// </summary>
    public static readonly TimeSpan Keep = TimeSpan.FromDays(90);

    private readonly string _file;
    private readonly object _lock = new();

    public DeletionJournal(string directory) => _file = Path.Combine(directory, "deletion-journal.jsonl");

    /// Caches and scratch files that are deleted all day long and that nobody would want back. Not a secret list,
    /// just the places and the kinds of name where a delete means nothing to anyone.
    public static bool IsNoise(string path, UserFolders f)
    {
        // The separator added to each prefix stops a sibling such as AppDataOld from matching;
        // Temp matches by what is inside it, not by its own path.
        if (path.StartsWith(Path.Combine(f.Home, "AppData") + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
            path.StartsWith(f.Temp + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return true;

        var name = Path.GetFileName(path);
        if (name.StartsWith("~$") || name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase) ||
            name.EndsWith(".crdownload", StringComparison.OrdinalIgnoreCase) ||
            name.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase) ||
            name.Equals("Thumbs.db", StringComparison.OrdinalIgnoreCase)) return true;

        var sep = Path.DirectorySeparatorChar;
        string[] dirs = ["node_modules", ".git", "obj", "bin", "target", ".vs", "__pycache__", ".gradle"];
        // A separator on both sides is needed, so ...\src\bin\Debug\app.dll is noise, while a path
        // ending in \bin is not.
        return dirs.Any(d => path.Contains($"{sep}{d}{sep}", StringComparison.OrdinalIgnoreCase));
    }

    public void Append(IEnumerable<DeletionRecord> records)
    {
        // Records are serialized before the lock is taken, and an empty batch returns without
        // creating the folder or the file.
        var lines = records.Select(r => JsonSerializer.Serialize(r)).ToList();
        if (lines.Count == 0) return;

        lock (_lock)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
            File.AppendAllLines(_file, lines);
        }
    }

    /// The records newer than the retention limit, newest first.
    public List<DeletionRecord> Entries(DateTime nowUtc)
    {
        string[] lines;
        lock (_lock) lines = File.Exists(_file) ? File.ReadAllLines(_file) : [];

        List<DeletionRecord> kept = [];
        foreach (var line in lines)
        {
            try
            {
                // A DeletedUtc later than nowUtc gives a negative age and is kept; a line that
                // deserializes to null is skipped like a bad one.
                if (JsonSerializer.Deserialize<DeletionRecord>(line) is { } r && nowUtc - r.DeletedUtc <= Keep) kept.Add(r);
            }
            catch (JsonException) { /* one bad line costs that line, not the rest */ }
        }
        return kept.OrderByDescending(r => r.DeletedUtc).ToList();
    }

    public void Prune(DateTime nowUtc)
    {
        lock (_lock)
        {
            var kept = Entries(nowUtc);
            if (!File.Exists(_file)) return;
            // The records are written oldest first, the same order Append adds lines in. The file
            // is then moved over the journal in one step, so the old journal stays whole until the
            // new one is complete.
            File.WriteAllLines(_file + ".tmp", kept.OrderBy(r => r.DeletedUtc).Select(r => JsonSerializer.Serialize(r)));
            File.Move(_file + ".tmp", _file, overwrite: true);
        }
    }
}
