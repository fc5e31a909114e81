/*
 * Stores runbooks as one JSON array file in the given directory, and offers static helpers that
 * work on such lists. All reads the file and Save writes it, both under one lock; callers load
 * with All, change the list with Adding, then Save.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dalrovan.Core.Tech;

public sealed record StoredRunbook(CustomRunbook Runbook, RunbookSource Source, bool Enabled, string? From = null);

/// <summary>The user's runbooks on disk: every flow they wrote, plus the ones shared with them. The user decides which are enabled; this just keeps the list, as plain JSON.</summary>
public sealed class CustomRunbookStore(string directory)   // primary constructor - parameter is directory
{
    /// <summary>
    /// Shared by All and Save, so reads and writes through this instance never overlap.
    /// </summary>
    private readonly object _lock = new();
    private string File_ => Path.Combine(directory, "custom-runbooks.json");
    public List<StoredRunbook> All()
    {
        // A missing file, a root that isn't an array, or any caught read or parse error gives an
        // empty list instead of throwing.
        lock (_lock) { try { if (!File.Exists(File_) || JsonNode.Parse(File.ReadAllText(File_)) is not JsonArray arr) return new List<StoredRunbook>();
            // Entries without a runbook object, or where FromJson returns null, are dropped. Any
            // source but "own" counts as Shared, and a missing enabled flag means disabled.
            return arr.OfType<JsonObject>().Select(o => { var r = o["runbook"] as JsonObject; var rb = r is not null ? CustomRunbook.FromJson(r) : null; return rb is null ? null : new StoredRunbook(rb, (string?)o["source"] == "own" ? RunbookSource.Own : RunbookSource.Shared, (bool?)o["enabled"] ?? false, (string?)o["from"]); }).Where(s => s is not null).Select(s => s!).ToList(); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException or FormatException) { return new List<StoredRunbook>(); } }
    }
    public void Save(IEnumerable<StoredRunbook> list)
    {
        lock (_lock) { Directory.CreateDirectory(directory);
            var arr = new JsonArray(list.Select(s => (JsonNode)new JsonObject { ["runbook"] = s.Runbook.ToJson(), ["source"] = s.Source == RunbookSource.Own ? "own" : "shared", ["enabled"] = s.Enabled, ["from"] = s.From }).ToArray());
            // The list is written to a .new file, which then replaces the old one, so a failed
            // write leaves the previous file as it was.
            File.WriteAllText(File_ + ".new", arr.ToJsonString()); File.Move(File_ + ".new", File_, true); }
    }
    /// <summary>A runbook, added to the list. A new id: appended. A shared one whose id matches one of the user's own: the own one stays; if the shared one differs, it is added as well under a new id. Otherwise the entry is replaced; a shared replacement stays enabled only if the old entry was enabled and the content is unchanged.</summary>
    public static List<StoredRunbook> Adding(StoredRunbook s, IEnumerable<StoredRunbook> to) {
        // Only the first entry with this id is looked at.
        var l = to.ToList(); var i = l.FindIndex(x => x.Runbook.Id == s.Runbook.Id);
        if (i < 0) { l.Add(s); return l; }
        var same = l[i].Runbook.Encoded() == s.Runbook.Encoded();
        if (l[i].Source == RunbookSource.Own && s.Source == RunbookSource.Shared) { if (!same) l.Add(s with { Runbook = s.Runbook with { Id = CustomRunbook.NewId() } }); }
        else l[i] = s.Source == RunbookSource.Shared ? s with { Enabled = l[i].Enabled && same } : s;
        return l; }
    /// <summary>The enabled runbooks without problems, as runnable runbooks. One with problems is skipped; the rest still run.</summary>
    public static IEnumerable<Runbook> Catalogue(IEnumerable<StoredRunbook> list) => list.Where(s => s.Enabled && s.Runbook.Problems(s.Source).Count == 0).Select(s => s.Runbook.ToRunbook(s.Source));
    /// <summary>A runbook's heading - a built-in one, a performance one, or one of the user's.</summary>
    public static string Title(string id, IEnumerable<StoredRunbook> list) => Runbooks.Find(id)?.Title ?? PerformanceRunbooks.Find(id)?.Title ?? list.FirstOrDefault(s => s.Runbook.Id == id)?.Runbook.Title ?? Runbooks.TitleOf(id);
}
