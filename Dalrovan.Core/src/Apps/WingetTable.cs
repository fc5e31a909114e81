/*
 * Turns captured winget upgrade output into AppUpdate records. Each line is first reduced to its
 * last drawn text by StripProgress. The dashed rule then locates the header, whose word starts
 * become fixed column boundaries. Rows below the rule are sliced at those boundaries until the
 * first blank line.
 */
namespace Dalrovan.Core.Apps;

/// <summary>
/// The package names behind the Updates screen.
/// <para>
/// Reads the table <c>winget upgrade</c> prints: the header row sits directly above a
/// rule of dashes, and data rows are cut at the column starts taken from the header.
/// Rows too short to reach the fourth column, or whose Id is empty or holds a space,
/// are skipped.
/// </para>
/// </summary>
public static class WingetTable
{
    /// <summary>Parse a complete <c>winget upgrade</c> stdout.</summary>
    public static List<AppUpdate> Parse(string output)
    {
        var lines = output.Split('\n').Select(StripProgress).ToList();

        // The dashed rule marks the table; the header is the line above it.
        var rule = lines.FindIndex(l => l.Length > 10 && l.Trim().All(c => c == '-'));
        // rule is -1 when no dashed line exists and 0 when the rule is the very first line, which
        // leaves no header above it.
        if (rule < 1)
        {
            // Nothing upgradable prints no table at all.
            return [];
        }

        var header = lines[rule - 1];
        var starts = new List<int>();
        // A column starts at each non-space character that begins the header or follows a space.
        // Example: the header "Name  Id  Version Available Source" gives starts 0, 6, 10, 18 and
        // 28.
        for (var i = 0; i < header.Length; i++)
        {
            if (header[i] != ' ' && (i == 0 || header[i - 1] == ' '))
            {
                starts.Add(i);
            }
        }

        // Fewer than four columns is not the table shape expected.
        if (starts.Count < 4)
        {
            return [];
        }

        // Slices from the column's start to the next column's start, or to the line's end for the
        // last column or a short line, then trims. A start beyond the line, or a fifth column the
        // header lacks, reads as empty.
        string Col(string line, int i) => i < starts.Count && line.Length > starts[i]
            ? line[starts[i]..(i + 1 < starts.Count ? Math.Min(starts[i + 1], line.Length) : line.Length)].Trim()
            : "";

        var apps = new List<AppUpdate>();
        foreach (var line in lines.Skip(rule + 1))
        {
            if (line.Trim().Length == 0)
            {
                // The first blank line after the rule ends the table, so nothing printed below it
                // is read as a row.
                break;
            }

            if (line.Length <= starts[3])
            {
                // A shortened row that does not reach the fourth column.
                continue;
            }

            // Columns are read off the header's starts, so a space inside a name is
            // not taken for a divider.
            var id = Col(line, 1);
            if (id.Length > 0 && !id.Contains(' '))
            {
                apps.Add(new AppUpdate(Col(line, 0), id, Col(line, 2), Col(line, 3), Col(line, 4)));
            }
        }

        return apps;
    }

    /// <summary>
    /// Keep what follows a carriage return, and what follows a backspace. winget draws
    /// its spinner on one line by returning to column 0 and overwriting it, and its
    /// progress bar the same way one character at a time, so a captured line holds every
    /// frame drawn over it plus the final text at its front. Reading it as-is regrouped
    /// the earlier frames into cells — names reported with a spinner glyph as their
    /// second word, or empty source columns.
    /// </summary>
    private static string StripProgress(string line)
    {
        // The trailing carriage return of a CRLF line is removed first; otherwise it would count
        // as an overwrite and every line would come back empty. Example: "a\rb\rName Id" becomes
        // "Name Id".
        line = line.TrimEnd('\r');
        var last = Math.Max(line.LastIndexOf('\r'), line.LastIndexOf('\b'));
        return last < 0 ? line : line[(last + 1)..];
    }

    /// <summary>
    /// Whether a package id is safe to hand to winget as <c>--id &lt;id&gt; --exact</c>:
    /// 1 to 199 characters, each a letter, a digit, or one of <c>+ - . _</c>.
    /// </summary>
    public static bool IsSafeId(string id) =>
        id.Length is > 0 and < 200 && id.All(c => char.IsLetterOrDigit(c) || c is '+' or '-' or '.' or '_');
}
