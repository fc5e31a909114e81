/*
 * Stores one JSON file per daily or marked snapshot in a folder and reads them back as a
 * newest-first list. Take writes a snapshot through a temporary file, then reloads the whole list
 * through All and deletes whatever ChangeDiff.Prune names for the current day. TakeDailyIfDue
 * guards Take by checking for today's daily file name. All and Take share the same serializer
 * options, and the file-name rule in IsOwnId ties each file's name to the id inside it.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Dalrovan.Core.Changes;

/// <summary>
/// Keeps the daily snapshots on disk, and knows whether one is due.
///
/// Each snapshot is its own small file rather than one ever-growing one, so
/// pruning an old day never has to rewrite everything else, and a single bad
/// file only ever costs that one day.
/// </summary>
public sealed class ChangeStore
{
    /// <summary>
    /// The same options are used for both writing and reading, so the camelCase property names
    /// round-trip. A null label is left out of the file entirely.
    /// </summary>
    static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    public ChangeStore(string dir) => Directory = dir;

    public string Directory { get; }

    /// <summary>
    /// Every snapshot, newest first. A file that won't read back — someone
    /// wrote it by hand, an older version's format — is skipped rather than
    /// failing the whole list, because losing a day's comparison is better
    /// than the view refusing to open.
    /// </summary>
    public List<ChangeDiff.Snapshot> All()
    {
        // A missing folder gives an empty list without creating the folder, so reading never
        // touches the disk beyond this check.
        if (!System.IO.Directory.Exists(Directory))
            return new List<ChangeDiff.Snapshot>();

        var all = new List<ChangeDiff.Snapshot>();
        foreach (var file in System.IO.Directory.EnumerateFiles(Directory, "*.json"))
        {
            try
            {
                var s = JsonSerializer.Deserialize<ChangeDiff.Snapshot>(File.ReadAllText(file), Json);
                // A well-formed body with an id that doesn't match its file name
                // is a stranger's file dropped in the folder, not one of ours.
                if (s is not null && IsOwnId(s.Id, file))
                    all.Add(s);
            }
            catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
            {
            }
        }
        // TakenAt is stored in UTC, so the order does not depend on the local time zone.
        return all.OrderByDescending(s => s.TakenAt).ToList();
    }

    /// <summary>
    /// Whether an id is one this program could have minted: a daily or marked
    /// id, spelled exactly as <see cref="Take"/> makes it, AND the file it was
    /// found in is named for it.
    /// </summary>
    internal static bool IsOwnId(string id, string file)
        => Regex.IsMatch(id, @"^(d-\d{4}-\d{2}-\d{2}|m-\d{1,12})$")
           && Path.GetFileNameWithoutExtension(file) == id;

    /// <summary>
    /// Writes the snapshot and prunes what fell past the retention window.
    /// </summary>
    /// <remarks>
    /// One daily snapshot per day, so a day already taken is replaced rather
    /// than piled on — only marked snapshots stack up.
    /// </remarks>
    public ChangeDiff.Snapshot Take(List<ChangeDiff.Item> items, bool marked,
                         string? label = null, DateTime? now = null)
    {
        // Local time sets the day, so the daily file follows the user's calendar day and not the
        // UTC day.
        var taken = now ?? DateTime.Now;
        System.IO.Directory.CreateDirectory(this.Directory);

        // A daily id is fixed for the day, so retaking it targets the same file. A marked id uses
        // Unix seconds from the same instant.
        var id = marked
            ? $"m-{new DateTimeOffset(taken).ToUnixTimeSeconds()}"
            : "d-" + Day(taken);

        // Date keeps the local day string while TakenAt is converted to UTC.
        var snapshot = new ChangeDiff.Snapshot(id, Day(taken), taken.ToUniversalTime(), marked, label, items);
        var path = Path.Combine(this.Directory, id + ".json");
        // Lands whole or not at all: a reader hitting a half-written file
        // mid-save would throw on exactly the file it needs to see.
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(snapshot, Json));
        // Overwrite lets this replace an existing file with the same id, such as today's earlier
        // daily snapshot.
        File.Move(path + ".tmp", path, overwrite: true);

        // The list is reloaded after the write, so the new snapshot is included in what Prune
        // sees. Each id it returns maps back to id + ".json".
        foreach (var doomed in ChangeDiff.Prune(this.All().Select(s => (s.Id, s.Date, s.Marked)).ToList(), Day(taken)))
        {
            // An IOException on one file is ignored, so the loop still tries to delete the
            // remaining files.
            try { File.Delete(Path.Combine(this.Directory, doomed + ".json")); }
            catch (IOException) { }
        }
        return snapshot;
    }

    /// <summary>
    /// Takes today's snapshot if there isn't one yet.
    ///
    /// Cheap to call often — the common path is a single file-exists check —
    /// so it can run on a timer as well as at startup.
    /// </summary>
    /// <remarks>
    /// The items are taken as a delegate rather than a list so that nothing is
    /// gathered on the calls that have nothing to do.
    /// </remarks>
    public bool TakeDailyIfDue(Func<List<ChangeDiff.Item>> items, DateTime? now = null)
    {
        var taken = now ?? DateTime.Now;
        // Only the file's existence is checked, so even an unreadable daily file counts as already
        // taken for that day.
        if (File.Exists(Path.Combine(Directory, "d-" + Day(taken) + ".json")))
            return false;
        try
        {
            Take(items(), marked: false, now: taken);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Full disk or anti-virus holding the file: skip this cycle and
            // let the next one try again.
            return false;
        }
    }

    /// <summary>
    /// The invariant culture keeps the day in ASCII digits whatever the user's calendar settings,
    /// which matches the digit pattern IsOwnId requires.
    /// </summary>
    static string Day(DateTime t) => t.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
}
