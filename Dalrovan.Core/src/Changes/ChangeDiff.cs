/*
 * Turns two lists of items into a sorted list of changes, each with wording and a suggested undo,
 * and condenses that list into a one-line count. Compare indexes both sides by kind and key,
 * labels each item added, changed or removed, picks its undo through UndoFor and sorts the result
 * with KindRank; Summary then counts that sorted output. The class keeps no state between calls,
 * and its only static data is the fixed kind order. The other helpers stand alone: DefaultBase and
 * FreeCanUse expect snapshots newest first, and Prune works only from yyyy-MM-dd date strings.
 */
using System.Globalization;

namespace Dalrovan.Core.Changes;

/// <summary>
/// What changed in the world, as the user would phrase it — the pure half of the "since last
/// time" screen. A snapshot is what's set right now; a change is one item differing from a base
/// snapshot. Kept free of storage and of live detection so both are testable, and so a persisted
/// snapshot can be compared against a freshly taken one.
/// </summary>
public static class ChangeDiff
{
    /// <summary>An app installed or uninstalled, a startup program switched on or off, a setting moved.</summary>
    public enum Kind { Added, Changed, Removed }

    /// <summary>What one button undoes for this change, if anything.</summary>
    public enum Undo { TurnOffStartup, Uninstall, OpenSettings, None }

    /// <summary>
    /// Any value other than Added or Changed reads as "removed"; these words also go into a
    /// change's Signature.
    /// </summary>
    public static string Name(Kind k) => k switch
    {
        Kind.Added => "added",
        Kind.Changed => "changed",
        _ => "removed",
    };

    /// <summary>
    /// Gives the lowercase token that Signature records for each undo, with anything unmatched
    /// reading as "none".
    /// </summary>
    public static string Name(Undo u) => u switch
    {
        Undo.TurnOffStartup => "turn_off_startup",
        Undo.Uninstall => "uninstall",
        Undo.OpenSettings => "open_settings",
        _ => "none",
    };

    /// <summary>
    /// One thing there is to notice. <paramref name="Key"/> identifies the item across snapshots
    /// independently of how it is worded.
    /// </summary>
    public sealed record Item(string Kind, string Key, string Name, string Value);

    /// <summary>
    /// This device as it is at one date: the items that were set when the snapshot was taken.
    /// </summary>
    public sealed record Snapshot(
        string Id,
        string Date,
        DateTime TakenAt,
        bool Marked,
        string Label,
        List<Item> Items);

    /// <summary>One change between two snapshots, carrying what is needed to describe and to undo it.</summary>
    public sealed record Change(Item Item, Kind Change_, string? Before, string? After, Undo Undo)
    {
        /// <summary>A change is framed by what it changed, so it has the same identity as an alert.</summary>
        public string Id => Item.Kind + ":" + Item.Key;

        /// <summary>
        /// A fingerprint of the change as the user sees it, kept when one is dismissed.
        /// </summary>
        public string Signature => $"{Item.Kind}:{Name(Change_)}:{Item.Key}:{Name(Undo)}";

        /// <summary>How a change reads, given which side goes with it.</summary>
        public string Text => Item.Kind switch
        {
            "app" => Change_ switch
            {
                Kind.Added => "Installed " + Item.Name + (Item.Value.Length == 0 ? "" : " " + Item.Value),
                Kind.Changed => $"Updated {Item.Name} from {Before ?? "?"} to {After ?? "?"}",
                _ => "Removed " + Item.Name,
            },
            "startup" => Change_ switch
            {
                Kind.Added => Item.Name + " now opens at startup",
                Kind.Changed => Item.Name + " changed how it opens at startup",
                _ => Item.Name + " no longer opens at startup",
            },
            _ => Change_ switch
            {
                Kind.Added => Item.Name + ": " + Item.Value,
                Kind.Changed => $"{Item.Name}: {Before} → {After}",
                _ => Item.Name + " is no longer set",
            },
        };
    }

    // Startup items first, then apps, then settings; within a kind, by change, name and key.
    // A fixed order keeps the screen stable from one look to the next.
    private static readonly string[] KindOrder = ["startup", "app", "setting"];

    /// <summary>
    /// Kinds not in KindOrder rank 9, so they sort after startup (0), app (1) and setting (2).
    /// </summary>
    internal static int KindRank(string kind)
    {
        var i = Array.IndexOf(KindOrder, kind);
        return i < 0 ? 9 : i;
    }

    /// <summary>
    /// Everything in <paramref name="after"/> that is not in <paramref name="before"/>, what
    /// changed if it was, and what is gone from <paramref name="after"/> — in the order the
    /// screen lists them.
    /// </summary>
    public static List<Change> Compare(IEnumerable<Item> before, IEnumerable<Item> after)
    {
        // The separator keeps kind and key apart, so kind "ab" with key "c" cannot collide with
        // kind "a" with key "bc". TryAdd keeps the first item for a repeated key and silently
        // ignores later ones.
        static Dictionary<string, Item> Index(IEnumerable<Item> list)
        {
            var d = new Dictionary<string, Item>();
            foreach (var it in list) d.TryAdd(it.Kind + '\u0001' + it.Key, it);
            return d;
        }

        var a = Index(before);
        var b = Index(after);

        var changes = new List<Change>();
        // An item present on both sides counts as changed only when its Value differs by ordinal
        // string comparison; otherwise it produces nothing.
        foreach (var (key, x) in b)
        {
            if (a.TryGetValue(key, out var was))
            {
                if (was.Value != x.Value)
                    changes.Add(new Change(x, Kind.Changed, was.Value, x.Value, UndoFor(x.Kind, Kind.Changed)));
            }
            else changes.Add(new Change(x, Kind.Added, null, x.Value, UndoFor(x.Kind, Kind.Added)));
        }

        // A removed entry keeps its old value as its before side.
        foreach (var (key, x) in a)
            if (!b.ContainsKey(key))
                changes.Add(new Change(x, Kind.Removed, x.Value, null, UndoFor(x.Kind, Kind.Removed)));

        // Change order follows the enum, so Added comes before Changed, which comes before
        // Removed. Names are compared lowercased, and the key breaks ties so equal names still
        // sort the same way every time.
        return changes
            .OrderBy(c => KindRank(c.Item.Kind))
            .ThenBy(c => (int)c.Change_)
            .ThenBy(c => c.Item.Name.ToLowerInvariant(), StringComparer.Ordinal)
            .ThenBy(c => c.Item.Key, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Only newly added startup items and apps get a direct undo, and every setting change opens
    /// settings. Removed or changed apps and startup items get None.
    /// </summary>
    private static Undo UndoFor(string kind, Kind change) => (kind, change) switch
    {
        ("startup", Kind.Added) => Undo.TurnOffStartup,
        ("app", Kind.Added) => Undo.Uninstall,
        ("setting", _) => Undo.OpenSettings,
        _ => Undo.None,
    };

    /// <summary>The one line above a whole list of changes.</summary>
    public static string Summary(IReadOnlyList<Change> changes)
    {
        // A null change counts every change of that kind, which is how settings are reported as a
        // single "changed" total.
        int N(string kind, Kind? c) => changes.Count(x => x.Item.Kind == kind && (c is null || x.Change_ == c));

        // Part returns null for a zero count and OfType drops those entries, so only non-zero
        // groups appear in this fixed order; two installed apps and one setting give "2 apps
        // installed, 1 setting changed".
        var parts = new[]
        {
            Part(N("app", Kind.Added), "app", "apps", "installed"),
            Part(N("app", Kind.Changed), "app", "apps", "updated"),
            Part(N("app", Kind.Removed), "app", "apps", "removed"),
            Part(N("startup", Kind.Added), "startup item", "startup items", "added"),
            Part(N("startup", Kind.Changed), "startup item", "startup items", "changed"),
            Part(N("startup", Kind.Removed), "startup item", "startup items", "removed"),
            Part(N("setting", null), "setting", "settings", "changed"),
        }.OfType<string>().ToList();

        return parts.Count == 0 ? "Nothing changed" : string.Join(", ", parts);
    }

    /// <summary>
    /// Picks singular or plural by count, for example Part(1, "app", "apps", "removed") gives "1
    /// app removed".
    /// </summary>
    internal static string? Part(int count, string one, string many, string verb) =>
        count == 0 ? null : $"{count} {(count == 1 ? one : many)} {verb}";

    /// <summary>
    /// The snapshot a first comparison is made against.
    /// <para>
    /// <paramref name="snaps"/> is newest first. The first marked snapshot, or the first one not
    /// taken today, is used; today's snapshot is only the fallback when there is nothing else,
    /// since comparing today against itself always says nothing changed.
    /// </para>
    /// </summary>
    public static Snapshot? DefaultBase(IReadOnlyList<Snapshot> snaps, string today) =>
        snaps.FirstOrDefault(s => s.Marked || s.Date != today) ?? snaps.FirstOrDefault();

    /// <summary>
    /// Whether a snapshot may be compared without a paid plan: only the two newest of
    /// <paramref name="snaps"/> are open; older history is a Pro feature.
    /// </summary>
    public static bool FreeCanUse(Snapshot s, IReadOnlyList<Snapshot> snaps) => snaps.Take(2).Any(x => x.Id == s.Id);

    /// <summary>
    /// Which snapshots to delete: marked ones beyond the ten newest, and unmarked ones that are
    /// thirty days old or more or whose date cannot be read. <paramref name="snaps"/> is
    /// (id, date, marked).
    /// </summary>
    public static List<string> Prune(IReadOnlyList<(string Id, string Date, bool Marked)> snaps, string today)
    {
        const int keepMarked = 10;
        const int keepDays = 30;

        // If today's date cannot be read, nothing is deleted at all.
        if (!TryDay(today, out var now)) return [];

        // The yyyy-MM-dd strings sort chronologically under ordinal comparison, so this keeps the
        // ten newest marked ids. Because OrderByDescending is stable, input order decides between
        // equal dates.
        var keep = snaps
            .Where(s => s.Marked)
            .OrderByDescending(s => s.Date, StringComparer.Ordinal)
            .Take(keepMarked)
            .Select(s => s.Id)
            .ToHashSet();

        // A marked snapshot outside the kept ten is deleted whatever its age. An unmarked one is
        // deleted when its date is unreadable or at least 30 days before today, so 30 days goes
        // and 29 stays. A date after today gives negative days and is kept.
        return snaps
            .Where(s => !s.Marked
                ? !TryDay(s.Date, out var d) || (now - d).TotalDays >= keepDays
                : !keep.Contains(s.Id))
            .Select(s => s.Id)
            .ToList();
    }

    /// <summary>
    /// Only the exact yyyy-MM-dd form parses; the invariant culture keeps the result independent of
    /// the machine's locale.
    /// </summary>
    private static bool TryDay(string s, out DateTime d) =>
        DateTime.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d);
}
