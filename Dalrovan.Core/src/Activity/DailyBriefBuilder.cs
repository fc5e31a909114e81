/*
 * Turns gathered facts into a brief. Each fact is checked in a fixed order and adds at most one
 * item with its text, tone and page, or no item when the fact is missing. Attention items are then
 * counted for the headline, and the list is sorted by tone.
 */
namespace Dalrovan.Core.Activity;

using Dalrovan.Core.Models;

/// <summary>Pure assembly of the brief from already-gathered facts -> <see cref="DailyBrief"/>.
/// No I/O, no UI. All copy is born here in the core.</summary>
public static class DailyBriefBuilder
{
    public static DailyBrief Build(BriefFacts f, DateTime nowLocal)
    {
        var items = new List<BriefItem>();
        if (f.FreeNow is { } free)
        {
            var m = Formatting.Bytes(free) + " free";
            // The change is shown only when it is 500 MiB or more in either direction; a 300 MiB
            // drop leaves just the free figure.
            if (f.FreeYesterday is { } y && Math.Abs(free - y) >= 500L * 1024 * 1024)
            {
                var delta = free - y;
                // The growth name is added only for a drop.
                var suffix = delta < 0 && f.TopGrowth is { } tg ? ", mostly " + tg.Name : "";
                m += " (" + (delta < 0 ? "−" : "+") + Formatting.Bytes(Math.Abs(delta)) + " since yesterday" + suffix + ")";
            }
            // Low means under a tenth of capacity: with 500 GB capacity and 40 GB free, the item
            // becomes Attention and points to Smart Cleanup.
            bool low = f.Capacity is { } cap && free < cap / 10;
            items.Add(new("space", "\uEDA2", m + ".", low ? BriefTone.Attention : BriefTone.Good,
                low ? "Smart Cleanup" : "Growth"));
        }
        // Top growth of 2 GiB or more gets its own item only when yesterday's free space is
        // unknown.
        if (f.TopGrowth is { Growth: >= 2L * 1024 * 1024 * 1024 } top && f.FreeYesterday is null)
            items.Add(new("growth", "\uE9D2", top.Name + " grew " + Formatting.Bytes(top.Growth) + " since yesterday.",
                BriefTone.Info, "Growth"));
        if (f.LeftRunning.Count > 0)
        {
            int n = f.LeftRunning.Count;
            long totalMemory = f.LeftRunning.Sum(i => i.Memory);
            // A tool with no start time, or one started over 12 hours ago, makes the whole item
            // Attention.
            bool stranded = f.LeftRunning.Any(i => i.StartedUtc is not { } t || (nowLocal.ToUniversalTime() - t).TotalHours > 12);
            var names = string.Join(", ", f.LeftRunning.Take(2).Select(i => i.Title)) + (n > 2 ? "…" : "");
            string mem = totalMemory > 0 ? ", using " + Formatting.Bytes(totalMemory) + "." : ".";
            items.Add(new("running", "\uE968", $"{n} dev tool{(n == 1 ? "" : "s")} still running ({names})" + mem,
                stranded ? BriefTone.Attention : BriefTone.Info, "Left Running"));
        }
        if (f.FinishedInstallers > 0)
            items.Add(new("installers", "\uE896", $"{f.FinishedInstallers} installer{(f.FinishedInstallers == 1 ? "" : "s")} in Downloads you've probably finished with ({Formatting.Bytes(f.FinishedInstallerBytes)}).",
                f.FinishedInstallerBytes >= (1L << 30) ? BriefTone.Attention : BriefTone.Info, "Downloads"));
        if (f.RecycleBinBytes >= 2L * 1024 * 1024 * 1024)
            items.Add(new("bin", "\uE74D", Formatting.Bytes(f.RecycleBinBytes) + " waiting in the Recycle Bin.", BriefTone.Info, "Recycle Bin & History"));
        if (f.BatteryPercent is { } pct)
        {
            // && binds first, so this reads as under 20% while off AC, or health below 80; unknown
            // health never triggers it.
            bool needsLook = pct < 20 && !f.OnAC || f.BatteryHealth is < 80;
            items.Add(new("battery", "\uE83F", $"Battery {pct}%" + (f.BatteryHealth is { } h ? $", health {h}%" : "") + ".",
                needsLook ? BriefTone.Attention : BriefTone.Good, "Activity"));
        }
        if (f.DriveWarning is { } dw)
            items.Add(new("drive", "\uE9F9", dw, BriefTone.Attention, "Drive Health"));
        if (f.Backup is { } bk)
            items.Add(new("backup", "\uE8F7", bk.Text, bk.Tone, "Backup"));

        int attention = items.Count(i => i.Tone == BriefTone.Attention);
        // Hours before 12 give morning, 12 to 17 give afternoon, and 18 onward give evening.
        var greeting = nowLocal.Hour < 12 ? "Good morning." : nowLocal.Hour < 18 ? "Good afternoon." : "Good evening.";
        var headline = attention == 0 ? greeting + " Nothing needs your attention today."
            : $"{greeting} {attention} thing{(attention == 1 ? "" : "s")} worth a look today.";
        return new DailyBrief(DateTime.UtcNow, headline,
            items.OrderBy(i => i.Tone).ToList());
    }
}
