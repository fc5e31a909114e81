/*
 * Keeps per-path content hashes across runs: the constructor loads them, Lookup returns one only
 * while size and modification ticks still match, Store merges partial and full hashes, and Save
 * writes them back.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Dalrovan.Core.Scan;

namespace Dalrovan.Core.Duplicates;

/// <summary>
/// Persistent cache of content hashes keyed on <c>(size, modified-time)</c>.
/// Computing a hash is the expensive part of a duplicate scan, and almost every
/// file survives from one run to the next unchanged — so a warm cache turns the
/// dominant cost into a dictionary lookup. Entries self-validate: a changed
/// size or timestamp is simply a miss, never a wrong answer.
/// </summary>
public sealed class HashCache
{
    private readonly string? _file;
    private readonly ConcurrentDictionary<string, Entry> _entries =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Set by Store and cleared by Save, so Save writes only when something changed.
    /// </summary>
    private volatile bool _dirty;

    public HashCache(string? directory)
    {
        // A null directory leaves the cache in memory only, and Save then writes nothing.
        if (directory is null) return;
        Directory.CreateDirectory(directory);
        _file = Path.Combine(directory, "hash-cache.json");
        try
        {
            if (File.Exists(_file))
            {
                Dictionary<string, Entry>? loaded =
                    JsonSerializer.Deserialize<Dictionary<string, Entry>>(File.ReadAllText(_file));
                if (loaded is not null)
                    foreach ((string path, Entry entry) in loaded) _entries[path] = entry;
            }
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
            // A corrupt cache is just a cold start.
        }
    }

    internal string? Lookup(FileRecord r, bool full)
    {
        // Partial and full hashes share one entry, so either may be null even on a match.
        if (!_entries.TryGetValue(r.Path, out Entry? e)
            || e.Size != r.Size || e.Modified != r.ModifiedUtc.Ticks)
            return null;
        return full ? e.Full : e.Partial;
    }

    internal void Store(FileRecord r, string? partial = null, string? full = null)
    {
        _entries.AddOrUpdate(r.Path,
            _ => new Entry(r.Size, r.ModifiedUtc.Ticks, partial, full),
            (_, old) => old.Size != r.Size || old.Modified != r.ModifiedUtc.Ticks
                ? new Entry(r.Size, r.ModifiedUtc.Ticks, partial, full)
                : old with { Partial = partial ?? old.Partial, Full = full ?? old.Full });
        _dirty = true;
    }

    public void Save()
    {
        if (!_dirty || _file is null) return;
        // Moving a temp file over the old one means a failed write leaves the previous cache file
        // intact.
        var tmp = _file + ".tmp";
        File.WriteAllText(tmp,
            JsonSerializer.Serialize(_entries.ToDictionary(k => k.Key, v => v.Value)));
        File.Move(tmp, _file, overwrite: true);
        _dirty = false;
    }

    public void Clear()
    {
        _entries.Clear();
        if (_file is not null && File.Exists(_file)) File.Delete(_file);
    }

    private sealed record Entry(long Size, long Modified, string? Partial, string? Full);
}
