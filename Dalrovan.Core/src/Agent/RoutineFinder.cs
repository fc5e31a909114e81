/*
 * Finds cleanups that repeat and drafts scheduled workflows for them. Find groups events by key
 * and keeps the first event of each local day. A key qualifies if it was seen on at least three
 * days and its latest day is under 15 days old. For such keys, a daily or weekday pattern is tried
 * before a weekly one. Offers drops routines the user declined or that a non-manual workflow
 * already runs. Draft turns a routine into a workflow.
 */
using System.Globalization;
using System.Linq;
using Dalrovan.Core.Assistant;
using Dalrovan.Core.Models;

namespace Dalrovan.Core.Agent;

public static class RoutineFinder
{
    public const int MinTimes = 3;
    public static readonly TimeSpan Window = TimeSpan.FromDays(56);
    public static readonly TimeSpan StaleAfter = TimeSpan.FromDays(15);

    public static List<Routine> Find(IEnumerable<ActionEvent> events, DateTime now, TimeZoneInfo? zone = null)
    {
        var z = zone ?? TimeZoneInfo.Local;
        DateTime L(DateTime t) => SignalBuilder.Local(t, z);

        var found = new List<Routine>();
        foreach (var g in events.GroupBy(e => e.Key))
        {
            // Looks back four windows (224 days), ignores future events and keeps the earliest
            // event of each local date.
            var days = g.Where(e => now - e.AtUtc < 4 * Window && e.AtUtc <= now)
                        .GroupBy(e => L(e.AtUtc).Date)
                        .Select(d => d.MinBy(e => e.AtUtc)!)
                        .OrderBy(e => e.AtUtc)
                        .ToList();
            if (days.Count >= MinTimes && now - days[^1].AtUtc < StaleAfter)
            {
                var shape = Daily(days, now, L) ?? Weekly(days, now, L);
                if (shape is (var rep, var hour, var weekday, var n))
                    found.Add(new Routine(g.Key, days[^1].Title, rep, hour, weekday, n, days[^1].AtUtc));
            }
        }
        // Routines seen most often come first; ties go to the most recent.
        return found.OrderByDescending(r => r.Times).ThenByDescending(r => r.LastSeenUtc).ToList();
    }

    /// <summary>
    /// With an even count this takes the upper middle value: hours 8, 9, 10, 11 give 10.
    /// </summary>
    private static int Median(List<int> xs) { var s = xs.Order().ToList(); return s[s.Count / 2]; }
    private static int Spread(List<int> xs) => xs.Max() - xs.Min();

    /// <summary>Every day, or every weekday, over the last week at about the same hour. Gaps are allowed.</summary>
    private static (RoutineRepeat rep, int hour, DayOfWeek weekday, int n)? Daily(List<ActionEvent> days, DateTime now, Func<DateTime, DateTime> L)
    {
        var span = days.Where(e => now - e.AtUtc < TimeSpan.FromDays(7)).ToList();
        if (span.Count < MinTimes) return null;
        // Counts calendar days inclusively: three events from Monday to Saturday cover 6 days, and
        // 3/6 = 0.5 fails.
        var covered = (L(span[^1].AtUtc).Date - L(span[0].AtUtc).Date).Days + 1;
        if ((double)span.Count / covered < 0.6) return null;          // there are holes in it
        var hours = span.Select(e => L(e.AtUtc).Hour).ToList();
        // Hours of 8 and 12 differ by 4, so this fails.
        if (Spread(hours) > 3) return null;                           // not the same part of the day
        // Weekdays needs at least four events, all Monday to Friday; otherwise it is Daily. The
        // weekday slot is always Monday here.
        return (span.All(e => L(e.AtUtc).DayOfWeek is not (DayOfWeek.Sunday or DayOfWeek.Saturday)) && span.Count >= 4
            ? RoutineRepeat.Weekdays : RoutineRepeat.Daily, Median(hours), DayOfWeek.Monday, span.Count);
    }

    private static (RoutineRepeat, int, DayOfWeek, int)? Weekly(List<ActionEvent> days, DateTime now, Func<DateTime, DateTime> L)
    {
        var span = days.Where(e => now - e.AtUtc < Window).ToList();
        // The day of the week it keeps happening on.
        var day = span.GroupBy(e => L(e.AtUtc).DayOfWeek).OrderByDescending(g => g.Count()).ThenBy(g => (int)g.Key).FirstOrDefault();
        if (day is null || day.Count() < MinTimes) return null;
        // Counts distinct ISO weeks as year*100+week, so three events in one week count once.
        var weeks = day.Select(e => ISOWeek.GetYear(L(e.AtUtc)) * 100 + ISOWeek.GetWeekOfYear(L(e.AtUtc))).Distinct().Count();
        var hours = day.Select(e => L(e.AtUtc).Hour).ToList();
        if (weeks < MinTimes || Spread(hours) > 4) return null;
        return (RoutineRepeat.Weekly, Median(hours), day.Key, day.Count());
    }

    /// <summary>
    /// The prompt a routine would turn into. <c>null</c> when it can't be drawn.
    /// Only things Dalrovan can already do on its own are ever offered, so the prompt is one the
    /// model already knows how to do today: no new capability rides in on a workflow.
    /// </summary>
    public static string? DraftStep(Routine r)
    {
        if (!r.Key.StartsWith("audit:", StringComparison.Ordinal)) return null;
        // The slice removes the six-character "audit:" prefix before parsing the kind.
        if (!Enum.TryParse<CleanupKind>(r.Key[6..], out var k)) return null;
        return AgentMemory.StepFor(k)?.Prompt;
    }

    /// <summary>
    /// A manual workflow with the same prompt does not block an offer.
    /// </summary>
    public static List<Routine> Offers(IEnumerable<Routine> routines, AgentMemory memory, IReadOnlyList<Workflow> workflows) =>
        routines.Where(r => !memory.DeclinedRoutines.Contains(r.Key) &&
                            DraftStep(r) is { } step &&
                            !workflows.Any(w => w.Schedule != WorkflowSchedule.None && w.Prompt == step)).ToList();

    public static Workflow? Draft(Routine r, DateTime now)
    {
        // Weekly routines get a weekly schedule; Daily and Weekdays both become Daily. The id
        // comes from the current ticks.
        return DraftStep(r) is { } step
            ? new Workflow($"custom-{now.Ticks}", r.Title, step, r.Repeats == RoutineRepeat.Weekly ? WorkflowSchedule.Weekly : WorkflowSchedule.Daily, true, null, null)
            : null;
    }
}
