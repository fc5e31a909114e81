/*
 * Records each cleanup run as one JSON object per line in audit-log.jsonl inside the given
 * directory, and reads the whole history back newest first. Append, Entries and Clear share one
 * per-instance lock, so calls through one AuditLog don't interleave their file access. Each entry
 * keeps the RemovedItem paths a restore needs, and Permanent marks runs whose items can't come
 * back.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalrovan.Core.Safety;

/// <summary>What was removed: the original path and where it went (for restore).</summary>
public sealed record RemovedItem(string OriginalPath, string RecycledPath, long Size);

/// <summary>One cleanup run, for the audit history.</summary>
public sealed record AuditEntry
{
    /// <summary>
    /// These defaults run whenever an entry is constructed, deserialization included, so a stored
    /// line lacking Id or DateUtc gets a fresh Guid or the current time on every read.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public DateTime DateUtc { get; init; } = DateTime.UtcNow;
    public Dalrovan.Core.Models.CleanupKind Kind { get; init; }
    public string Summary { get; init; } = "";
    public int ItemCount { get; init; }
    public long Bytes { get; init; }
    public List<RemovedItem> Items { get; init; } = new();
    public int FailureCount { get; init; }
    /// <summary>True when this run used permanent delete (so restore isn't possible).</summary>
    public bool Permanent { get; init; }
}

/// <summary>
/// Append-only log of cleanup runs (JSON Lines) under the app data folder. Each removed
/// item's original path and recycle-bin location are kept so Restore can put it back.
/// Restore is best-effort: an item that was permanently deleted (or whose recycle entry
/// was emptied) can't be recovered by Windows.
/// </summary>
public sealed class AuditLog
{
    public string FilePath { get; }
    private readonly object _lock = new();

    public AuditLog(string directory)
    {
        Directory.CreateDirectory(directory);
        FilePath = Path.Combine(directory, "audit-log.jsonl");
    }

    public void Append(AuditEntry entry)
    {
        // The trailing newline keeps exactly one entry per line, which Entries depends on when it
        // splits the file.
        var line = JsonSerializer.Serialize(entry, Json) + "\n";
        lock (_lock)
        {
            File.AppendAllText(FilePath, line);
        }
    }

    public List<AuditEntry> Entries()
    {
        string[] lines;
        lock (_lock)
        {
            if (!File.Exists(FilePath))
            {
                return new List<AuditEntry>();
            }
            // Only the file read is locked; parsing happens afterwards on the local copy of the
            // lines.
            lines = File.ReadAllLines(FilePath);
        }
        var result = new List<AuditEntry>();
        foreach (var line in lines)
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }
            try
            {
                var entry = JsonSerializer.Deserialize<AuditEntry>(line, Json);
                if (entry is not null)
                {
                    result.Add(entry);
                }
            }
            catch (JsonException)
            {
                // Skip a corrupt line rather than failing the whole history.
            }
        }
        return result.OrderByDescending(e => e.DateUtc).ToList();
    }

    public void Clear()
    {
        lock (_lock)
        {
            // File.Delete doesn't throw when the file is already gone, so clearing an empty
            // history is fine, and the next Append recreates the file.
            File.Delete(FilePath);
        }
    }

    /// <summary>
    /// Enums such as Kind are stored by name rather than number, and null properties are left out
    /// of each line.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        Converters = { new JsonStringEnumConverter() },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
}
