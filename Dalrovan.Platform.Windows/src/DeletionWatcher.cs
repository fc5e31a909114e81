/*
 * Watches the home folder for deleted files and folders, and queues each deletion the journal does
 * not treat as noise. A timer moves the queue into the journal every five seconds. Disposing stops
 * the watcher and the timer, then writes whatever is still queued.
 */
using System.Collections.Concurrent;
using Dalrovan.Core.Recovery;
using Dalrovan.Core.Safety;

namespace Dalrovan.Platform.Windows;

/// <summary>
/// Records deletions under the user profile into the deletion journal. Windows only raises the
/// path of a deleted item, so the record carries a timestamp and no content; batched every 5 s.
/// </summary>
public sealed class DeletionWatcher : IDisposable
{
    private readonly FileSystemWatcher _watcher;
    private readonly Timer _flush;
    private readonly DeletionJournal _journal;
    private readonly UserFolders _folders;
    /// <summary>
    /// The watcher's event thread fills this queue and the timer thread drains it, so it has to be
    /// a concurrent queue.
    /// </summary>
    private readonly ConcurrentQueue<DeletionRecord> _pending = new();

    public DeletionWatcher(UserFolders folders, DeletionJournal journal)
    {
        _folders = folders;
        _journal = journal;
        // Old entries are pruned once, at construction, against the current UTC time.
        _journal.Prune(DateTime.UtcNow);

        _watcher = new FileSystemWatcher(folders.Home)
        {
            IncludeSubdirectories = true,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName,
            InternalBufferSize = 65536
        };
        _watcher.Deleted += (_, e) =>
        {
            if (!DeletionJournal.IsNoise(e.FullPath, _folders))
            {
                _pending.Enqueue(new DeletionRecord(e.FullPath, DateTime.UtcNow, false));
            }
        };
        _watcher.EnableRaisingEvents = true;
        _flush = new Timer(_ => Flush(), null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
    }

    private void Flush()
    {
        var drained = new List<DeletionRecord>();
        while (_pending.TryDequeue(out var record))
        {
            drained.Add(record);
        }
        try
        {
            // An IO or access failure here discards the drained batch, and later ticks only see
            // records queued after it.
            _journal.Append(drained);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    public void Dispose()
    {
        // The watcher goes first so no further deletions are queued, then the last Flush writes
        // what remains.
        _watcher.Dispose();
        _flush.Dispose();
        Flush();
    }
}
