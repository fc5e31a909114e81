/*
 * Records compressed folders as an append-only JSON Lines file in the data directory. Add appends
 * one serialized entry per line, and MarkUndone appends an Undone entry for the same path. Entries
 * replays the file, and the latest line for each folder decides whether it still counts as
 * compressed.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalrovan.Core.Storage;

/// <summary>One line per folder compressed.</summary>
public sealed record CompressionEntry(
    DateTime WhenUtc, string Path, long OnDiskBefore, long OnDiskAfter, int Files, bool Undone = false)
{
    public long Saved => OnDiskBefore - OnDiskAfter;
}

/// <summary>
/// Which folders Dalrovan has compressed, so each can be switched off again.
/// </summary>
public sealed class CompressionJournal
{
    string _dataDirectory;
    readonly string _file;
    /// <summary>
    /// Serializes reads and appends made through this instance.
    /// </summary>
    readonly Lock _lock = new();

    public CompressionJournal(string dataDirectory)
    {
        _dataDirectory = dataDirectory;
        _file = Path.Combine(_dataDirectory, "compression.jsonl");
    }

    /// <summary>
    /// Folders that are still compressed and by Dalrovan. Turning one off writes its own
    /// entry rather than editing this one's, so the history of what was done is kept.
    /// </summary>
    public IReadOnlyList<CompressionEntry> Entries()
    {
        using (_lock.EnterScope())
        {
            if (!File.Exists(_file)) return Array.Empty<CompressionEntry>();
            // Keyed case-insensitively, so differently cased spellings of one folder collapse to a
            // single entry.
            var byFolder = new Dictionary<string, CompressionEntry>(StringComparer.OrdinalIgnoreCase);
            foreach (var line in File.ReadLines(_file))
            {
                // Later lines overwrite earlier ones, so an Undone line hides the compression
                // recorded before it.
                try { if (JsonSerializer.Deserialize<CompressionEntry>(line) is { } e) byFolder[e.Path] = e; }
                catch (JsonException) { /* a torn write loses one entry, not the rest */ }
            }
            return byFolder.Values.Where(e => !e.Undone).OrderByDescending(e => e.WhenUtc).ToList();
        }
    }

    public void Add(CompressionEntry e)
    {
        using (_lock.EnterScope())
        {
            // Creates the data directory on first use so the append doesn't fail.
            Directory.CreateDirectory(_dataDirectory);
            File.AppendAllText(_file, JsonSerializer.Serialize(e) + "\n");
        }
    }

    /// <summary>
    /// Sizes and file count are zero because only Path and Undone matter when the file is replayed.
    /// </summary>
    public void MarkUndone(string path, DateTime nowUtc) => Add(new CompressionEntry(nowUtc, path, 0, 0, 0, Undone: true));
}
