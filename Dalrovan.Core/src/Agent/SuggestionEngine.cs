/*
 * Turns one PcState into a short list of Suggestions ordered by priority, from 3 down to 1, each
 * with a title, a detail line, an action and a button label. Every check reads only the snapshot,
 * so the same state always yields the same list.
 */
namespace Dalrovan.Core.Agent;

/// <summary>
/// The findings — the same listing the header bell uses — with an action and
/// a justification grafted on. Pure. So the notification and the bell behind
/// it cannot ever disagree about what's actionable.
/// </summary>
public static class SuggestionEngine
{
    /// <summary>
    /// GB is built from MB, so both are binary units: 1,048,576 and 1,073,741,824 bytes.
    /// </summary>
    private const long MB = 1024L * 1024, GB = 1024 * MB;

    /// <summary>
    /// What Dalrovan would mention if someone opened the app: one line, one
    /// action, worked out from what it can actually see and ranked by
    /// priority. <paramref name="limit"/>
    /// is the most that should ever be shown, not a target — five nudges
    /// ignored today is how a tool stops being listened to.
    /// </summary>
    public static List<Suggestion> Suggestions(PcState s, int limit = 6)
    {
        var list = new List<Suggestion>();
        // Local helper that appends in check order; every suggestion passes null as its last
        // argument.
        void Add(string id, string title, string detail, int pri, SuggestionAction a, string at)
            => list.Add(new Suggestion(id, title, detail, pri, a, at, null));

        // Trouble outranks tidiness: a full disk and a flat battery beat
        // seven days of piled-up caches, however much they're worth.
        if (s.Free is { } free && s.Capacity is { } cap && cap > 0 && (free < cap / 10 || free < 10 * GB))
            Add("disk-low", "Your drive is almost full",
                $"Only {Dalrovan.Core.Models.Formatting.Bytes(free)} free. Windows slows down and updates fail when it runs out.",
                3, new SuggestionAction.Page("Smart Cleanup"), "Free Up Space");

        // Needs a reading under 20% and no AC power. Because OnAC defaults to true, a snapshot
        // with no power-source reading never raises this.
        if (s.BatteryPercent is { } pct && pct < 20 && !s.OnAC)
            Add("battery-low", $"Battery at {pct}%",
                "Plug in soon. Dalrovan holds back background work until you do.",
                3, new SuggestionAction.Page("Activity"), "See Battery");

        if (s.DriveWarning is { } dv)
            Add("drive", "Your drive reports a problem", dv, 3, new SuggestionAction.Page("Drive Health"), "See Drive");

        // Appears from 200 MB. At 1 GB or more the priority rises from 1 to 2, so 1.5 GB of junk
        // ranks alongside the hot and due-workflow items.
        if (s.SafeJunk is { } junk && junk >= 200 * MB)
            Add("junk", $"{Dalrovan.Core.Models.Formatting.Bytes(junk)} of safe junk",
                "Temporary files, caches and logs that Windows and apps recreate.",
                junk >= 1 * GB ? 2 : 1, new SuggestionAction.Page("Smart Cleanup"), "Review");

        // Needs a nonzero count and at least 100 MB. For example, 3 installers totalling 600 MB
        // give priority 2, while 300 MB gives 1.
        if (s.InstallerBytes is { } inst && s.Installers > 0 && inst >= 100 * MB)
            Add("installers", $"{s.Installers} installer{(s.Installers == 1 ? "" : "s")} in Downloads",
                $"{Dalrovan.Core.Models.Formatting.Bytes(inst)} of setup files you've probably finished with.",
                inst >= 500 * MB ? 2 : 1, new SuggestionAction.Page("Downloads"), "Review");

        if (s.Hot)
            Add("hot", "Your PC is running hot", "Something is working hard. See what's using the processor.",
                2, new SuggestionAction.Page("Activity"), "See Activity");

        if (s.LeftRunning > 0)
            Add("running", $"{s.LeftRunning} dev tool{(s.LeftRunning == 1 ? "" : "s")} still running",
                s.LeftRunningMemory > 0
                    ? $"Using {Dalrovan.Core.Models.Formatting.Bytes(s.LeftRunningMemory)} of memory."
                    : "Servers, daemons or containers you may have forgotten.",
                s.LeftRunningMemory >= 2 * GB ? 2 : 1, new SuggestionAction.Page("Left Running"), "Review");

        // Each due workflow becomes its own suggestion with an id prefixed by "wf-". Several can
        // appear, and together they can use up the limit.
        foreach (var (id, name) in s.DueWorkflows)
            Add("wf-" + id, $"“{name}” is ready", "Its scheduled time has come. It asks before it runs.",
                2, new SuggestionAction.RunWorkflow(id), "Run");

        if (s.RecycleBinBytes is { } bin && bin >= 2 * GB)
            Add("bin", $"{Dalrovan.Core.Models.Formatting.Bytes(bin)} in the Recycle Bin", "Still taking space until it's emptied.",
                1, new SuggestionAction.Page("Recycle Bin & History"), "Review");

        if (s.DuplicatesWasted is { } dups && dups >= 1 * GB)
            Add("dups", $"{Dalrovan.Core.Models.Formatting.Bytes(dups)} in duplicate files", "Extra copies of the same files.",
                1, new SuggestionAction.Page("Duplicates"), "Review");

        if (s.BatteryHealth is { } health && health < 80)
            Add("battery-health", $"Battery health {health}%", "It holds noticeably less charge than when new.",
                1, new SuggestionAction.Page("Activity"), "See Battery");

        // Matches null or any value of 7 or more, so a PC that was never scanned gets the same
        // nudge as one last scanned a week ago.
        if (s.DaysSinceScan is null or >= 7)
            Add("scan", "Time for a Smart Scan", s.DaysSinceScan is { } d ? $"The last one was {d} days ago." : "Dalrovan hasn't scanned this PC yet.",
                1, new SuggestionAction.Page("Smart Cleanup"), "Scan");

        // OrderByDescending is a stable sort, so items with equal priority keep the order in which
        // their checks ran. Take then cuts the list to limit, and a limit of zero or less returns
        // an empty list.
        return list.OrderByDescending(x => x.Priority).Take(limit).ToList();
    }
}
