/*
 * Turns a history of self-check runs and running totals of removals and fixes into short English
 * sentences, and wraps them into a text report for a support case. Report calls Lines for the
 * summary, then adds the detail of the latest run. Both read the run list as oldest first: the
 * first entry gives the "since" date and the last entry is the latest self-check.
 */
using System.Text;
using System.Text.Json.Serialization;

namespace Dalrovan.Core.Tech;

/// <summary>
/// A record of what Dalrovan did on this PC, kept on this PC.
///
/// <para>
/// It is there to answer "has it checked itself?" — when someone asks, or when you
/// look at the PC in a month and wonder whether Dalrovan ever worked. The answer is in
/// writing, not in your memory.
/// </para>
/// </summary>
public static class TrackRecord
{
    /// <summary>How many self-checks to keep.</summary>
    public const int Keep = 100;

    /// <summary>One self-check, with everything it ticked.</summary>
    public sealed record Run(string Date, string Version, IReadOnlyList<Check> Checks)
    {
        /// <summary>
        /// Passed is worked out from Checks, so it is left out of JSON; a run with no checks counts
        /// as not passed.
        /// </summary>
        [JsonIgnore]
        public bool Passed => Checks.Count > 0 && Checks.All(c => c.Passed);
    }

    /// <summary>One thing a self-check tested.</summary>
    public sealed record Check(string Id, string Title, bool Passed, string Detail);

    /// <summary>How many items were removed, put back or not removed, and how the fixes went.</summary>
    public sealed record Counts(int Removed, int Restored, int RemovalsFailed,
        int FixesWorked, int FixesNoHelp, int FixesFailed);

    /// <summary>
    /// A number is said with the word that fits it, so "1 items" never appears.
    /// </summary>
    private static string N(int v, string one, string many) => $"{v} {(v == 1 ? one : many)}";

    /// <summary>What Dalrovan has done, in plain English.</summary>
    public static IReadOnlyList<string> Lines(
        IReadOnlyList<Run> runs, Counts c)
    {
        var lines = new List<string>();

        if (runs.Count == 0)
            lines.Add("Dalrovan hasn't checked itself on this device yet.");
        else
        {
            // With 3 runs of which 2 passed this reads "Passed 2 of 3 self-checks since" the first
            // run's date; only the total gets the singular or plural word.
            lines.Add($"Passed {runs.Count(r => r.Passed)} of {N(runs.Count, "self-check", "self-checks")} since {runs[0].Date}.");
            // Lists the titles of the latest run's failed checks, in their stored order.
            if (!runs[^1].Passed)
                lines.Add("Last time these failed: "
                    + string.Join(", ", runs[^1].Checks.Where(x => !x.Passed).Select(x => x.Title)) + ".");
        }

        // The put-back count stays a bare number, as in "Removed 1 item; 0 put back."
        lines.Add(c.Removed == 0
            ? "Nothing removed yet."
            : $"Removed {N(c.Removed, "item", "items")}; {c.Restored} put back.");
        if (c.RemovalsFailed > 0)
            lines.Add(N(c.RemovalsFailed, "item", "items") + " couldn't be removed.");

        // The three outcomes add up to the total tried: 2 worked, 1 didn't help and 0 failed read
        // "Of 3 fixes tried: 2 worked, 1 didn't help, 0 failed."
        int fixes = c.FixesWorked + c.FixesNoHelp + c.FixesFailed;
        lines.Add(fixes == 0
            ? "No fixes tried yet."
            : $"Of {N(fixes, "fix", "fixes")} tried: {c.FixesWorked} worked, {c.FixesNoHelp} didn't help, {c.FixesFailed} failed.");

        return lines;
    }

    /// <summary>The track record as text, for copying into a support case.</summary>
    public static string Report(IReadOnlyList<Run> runs, Counts c, string system)
    {
        // The header is the title, the caller's system text and a blank line; each summary line
        // then follows as a "- " bullet.
        var sb = new StringBuilder("Dalrovan track record\n" + system + "\n\n");
        sb.AppendJoin('\n', Lines(runs, c).Select(l => "- " + l)).Append('\n');

        if (runs.Count > 0)
        {
            // Only when there is a run: the latest run's date and version, then every one of its
            // checks, passed or not, with its detail.
            sb.Append($"\nLast self-check: {runs[^1].Date}, Dalrovan {runs[^1].Version}\n");
            sb.AppendJoin('\n', runs[^1].Checks.Select(x => $"- {(x.Passed ? "Passed" : "FAILED")}: {x.Title}. {x.Detail}"));
            sb.Append('\n');
        }
        return sb.ToString();
    }
}
