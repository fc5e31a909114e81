/*
 * Watches a folder tree and collects the parent directory of every file or folder event into one
 * set, guarded by a single lock. Mark starts a fresh window, and TryTake hands over the set
 * gathered since then and begins another. A watcher error, or reaching the cap, spoils the window
 * until the next Mark. Callers must call Mark before TryTake returns anything.
 */
using System.IO;
using System.Threading;

namespace Dalrovan.Platform.Windows;

/// <summary>
/// Folders that changed under <see cref="Root"/> since the last <see cref="Mark"/>.
///
/// Every path string in a result came out of the OS, so it is exact rather than guessed.
/// <b>Overflow</b> of the watcher's buffer, or more changed folders than the cap, means the changes
/// cannot be enumerated, and <see cref="TryTake"/> answers null: never a guess at what was changed.
/// </summary>
public sealed class ChangeTracker : IDisposable
{
    readonly FileSystemWatcher _watcher;
    /// <summary>
    /// Watcher events arrive on other threads, so every read or write of the set and the flags goes
    /// through this lock.
    /// </summary>
    readonly Lock _lock = new();
    HashSet<string> _changed = new(StringComparer.OrdinalIgnoreCase);
    bool _overflowed, _sinceMark;

    public string Root { get; }

    public ChangeTracker(string root)
    {
        Root = root.TrimEnd(Path.DirectorySeparatorChar);
        _watcher = new(root)
        {
            IncludeSubdirectories = true,
            InternalBufferSize = 64 * 1024,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size
                         | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
        };
        _watcher.Created += (_, e) => Note(e.FullPath);
        _watcher.Deleted += (_, e) => Note(e.FullPath);
        _watcher.Changed += (_, e) => Note(e.FullPath);
        // A rename marks both the old and the new parent folder, which differ when an item moves
        // between folders.
        _watcher.Renamed += (_, e) => { Note(e.OldFullPath); Note(e.FullPath); };
        _watcher.Error   += (_, _) => { lock (_lock) _overflowed = true; };
        _watcher.EnableRaisingEvents = true;
    }

    void Note(string path)
    {
        // A change is recorded as its containing folder, so many edits in one folder count once,
        // and the set ignores case.
        var directory = Path.GetDirectoryName(path);
        if (directory is null) return;
        // The set is capped; past the cap the changes count as lost.
        lock (_lock)
        {
            // Once 50,000 folders are held, any further event sets the overflow flag instead of
            // growing the set.
            if (_changed.Count < 50_000) _changed.Add(directory); else _overflowed = true;
        }
    }

    /// <summary>Forget everything before handing a folder to a child process.</summary>
    public void Mark()
    {
        lock (_lock) { _changed = new(StringComparer.OrdinalIgnoreCase); _overflowed = false; _sinceMark = true; }
    }

    /// <summary>The folders changed since <see cref="Mark"/>, then starts over; null if never marked or if changes were lost.</summary>
    public IReadOnlyCollection<string>? TryTake()
    {
        lock (_lock)
        {
            // The overflow flag is not cleared here, so after a loss every TryTake answers null
            // until the next Mark.
            if (!_sinceMark || _overflowed) return null;
            var taken = _changed;
            // The set is swapped rather than cleared, so the caller owns the returned set and
            // later events cannot change it.
            _changed  = new(StringComparer.OrdinalIgnoreCase);
            return taken;
        }
    }

    public void Dispose() => _watcher.Dispose();
}
