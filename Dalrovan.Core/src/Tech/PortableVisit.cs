/*
 * Pure, stateless helpers for a visit. Codes are normalised and then formatted, and host names are
 * cleaned for display. Plan sorts each setting by its before and after state, and Summary turns
 * minutes, the event log and Plan's LeftBehind labels into report lines.
 */
namespace Dalrovan.Core.Tech;

/// <summary>
/// The pure rules of a visit that leaves no trace: visit codes, a safe computer name,
/// what to undo when the visit ends, and the close-out summary.
/// </summary>
public static class PortableVisit
{
    /// <summary>
    /// The alphabet has thirty-two symbols with no I, L, O or U; folding maps I, L and O into it,
    /// so U is the only letter NormaliseCode rejects.
    /// </summary>
    private const string CodeAlphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    /// <summary>Upper-case, letters and digits only. I and L fold to 1, O folds to 0.
    /// Anything that is not eight characters of the code alphabet becomes empty.</summary>
    public static string NormaliseCode(string s)
    {
        // Hyphens and spaces vanish here, so "abcd-ef9o" becomes ABCDEF9O, then ABCDEF90 after
        // folding, which passes.
        string upper = new(s.ToUpperInvariant().Where(char.IsAsciiLetterOrDigit).ToArray());
        string mapped = upper.Replace('O', '0').Replace('I', '1').Replace('L', '1');
        return mapped.Length == 8 && mapped.All(c => CodeAlphabet.Contains(c)) ? mapped : "";
    }
    /// <summary>XXXX-XXXX, or empty when the code is not valid.</summary>
    public static string DisplayCode(string s)
    {
        string? n = NormaliseCode(s);
        // NormaliseCode returns either empty or exactly eight characters, so this pattern only
        // rejects the empty case; "abcd efgh" shows as ABCD-EFGH.
        return n is not { Length: 8 } ? "" : $"{n[..4]}-{n[4..]}";
    }

    /// <summary>Drops the characters / \ : * ? " &lt; &gt; | and control characters, cuts one trailing
    /// .local, collapses runs of spaces and tabs, and caps the name at forty characters.
    /// An empty result becomes "Computer".</summary>
    public static string SafeHostName(string s)
    {
        string cleaned = new(s.Where(c => !@"/\:*?""<>|".Contains(c) && !char.IsControl(c)).ToArray());
        cleaned = cleaned.Trim();
        // This check runs before dots are trimmed, so only a name ending exactly in .local loses
        // it: "My Mac.local" becomes "My Mac".
        if (cleaned.EndsWith(".local", StringComparison.OrdinalIgnoreCase))
            cleaned = cleaned[..^".local".Length];
        cleaned = System.Text.RegularExpressions.Regex.Replace(cleaned, "[ \t]+", " ").Trim(' ', '.');
        // Trimming again after the cut keeps a capped name from ending in a space or dot, so it
        // can end up shorter than forty.
        if (cleaned.Length > 40) cleaned = cleaned[..40].Trim(' ', '.');
        return cleaned.Length == 0 ? "Computer" : cleaned;
    }

    public sealed record Item(string Id, string Label, bool Before, bool After, bool Removable);

    public sealed record CleanupPlan(
        IReadOnlyList<string> Remove,
        IReadOnlyList<string> LeftBehind,
        IReadOnlyList<string> Untouched);

    /// <summary>What was off before and on after is removed when it can be, and listed by label
    /// when it cannot; what was already on before stays untouched.</summary>
    public static CleanupPlan Plan(IEnumerable<Item> items)
    {
        var list = items.ToList();
        // Only items that were off before and on after are candidates; Removable splits them into
        // ids to delete and labels to report. Items off both before and after appear in no list.
        IReadOnlyList<string> remove = [.. list.Where(i => !i.Before && i.After && i.Removable).Select(i => i.Id)];
        IReadOnlyList<string> left = [.. list.Where(i => !i.Before && i.After && !i.Removable).Select(i => i.Label)];
        IReadOnlyList<string> untouched = [.. list.Where(i => i.Before).Select(i => i.Id)];
        return new(remove, left, untouched);
    }

    public enum EventKind { Check, Fix }
    public sealed record Event(EventKind Kind, string Title, bool Ok, DateTime AtUtc);

    /// <summary>The close-out report, one line each.</summary>
    public static IReadOnlyList<string> Summary(int minutes, IReadOnlyList<Event> events, IReadOnlyList<string> leftBehind)
    {
        string N(int v, string one, string many) => $"{v} {(v == 1 ? one : many)}";
        var lines = new List<string>();
        if (minutes < 1) lines.Add("Visit took under a minute");
        else
        {
            // For 125 minutes, h is 2 and m is 5, giving "Visit took 2 hours 5 minutes"; a zero
            // part becomes null and OfType drops it, so 60 gives "1 hour".
            int h = minutes / 60, m = minutes % 60;
            lines.Add("Visit took " + string.Join(" ", new[] { h > 0 ? N(h, "hour", "hours") : null,
                                                               m > 0 ? N(m, "minute", "minutes") : null }.OfType<string>()));
        }
        var fixes = events.Where(e => e.Kind == EventKind.Fix).ToList();
        if (events.Count == 0) lines.Add("Nothing was checked or fixed");
        else
        {
            int failed = fixes.Count(f => !f.Ok);
            // Checks are the events that are not fixes; three checks and two fixes with one
            // failure read "3 checks run, 1 fix made, 1 didn't work".
            lines.Add($"{N(events.Count - fixes.Count, "check", "checks")} run, "
                + $"{N(fixes.Count - failed, "fix", "fixes")} made"
                + (failed > 0 ? $", {failed} didn't work" : ""));
        }
        lines.AddRange(fixes.Select(f => f.Ok ? $"Fixed: {f.Title}" : $"Tried: {f.Title} (didn't work)"));
        lines.Add(leftBehind.Count == 0
            ? "Nothing was left on this computer."
            : $"Left on this computer: {string.Join(", ", leftBehind)}.");
        return lines;
    }
}
