/*
 * Turns a snapshot of a device plus per-app activity into a ranked list of plain-language causes
 * for slowness. FromWindows condenses sampled activity windows into one Input, and Diagnose runs
 * eight rule groups over it, each adding zero or more Causes tagged with its rule order. The
 * causes are then sorted by severity, rule order and discovery order, and the first one becomes
 * the headline. KindOf sorts process names into OS housekeeping categories; Diagnose uses it to
 * keep those processes out of the runaway and memory rules and to group them in the housekeeping
 * rule. Turning byte counts into text is left to the caller's size function.
 */
namespace Dalrovan.Core.Activity;

/// <summary>
/// Plain-language answers to "why is my computer slow in this window?".
/// 
/// Kept free of device and time types so it's testable and shared between the Windows and Mac apps.
/// </summary>
public static class SlowdownDiagnosis
{
    /// <summary>
    /// Diagnose walks these values in declared order, so when background causes tie, Indexer comes
    /// before Backup and so on.
    /// </summary>
    public enum Background
    {
        Indexer,
        Backup,
        Update,
        Sync,
        Antivirus
    }

    // Exact names of things the OS itself runs. Exact matches only, so a person's own program called e.g. "BackupAssistant.exe" is never mistaken for the OS.
    static readonly Dictionary<string, Background> Exact = new()
    {
        ["mds"] = Background.Indexer,
        ["mds_stores"] = Background.Indexer,
        ["photoanalysisd"] = Background.Indexer,
        ["mediaanalysisd"] = Background.Indexer,
        ["searchindexer"] = Background.Indexer,
        ["searchprotocolhost"] = Background.Indexer,
        ["searchfilterhost"] = Background.Indexer,

        ["backupd"] = Background.Backup,
        ["backupd-helper"] = Background.Backup,
        ["fhsvc"] = Background.Backup,
        ["filehistory"] = Background.Backup,

        ["softwareupdated"] = Background.Update,
        ["tiworker"] = Background.Update,
        ["trustedinstaller"] = Background.Update,
        ["wuauclt"] = Background.Update,
        ["usoclient"] = Background.Update,
        ["mousocoreworker"] = Background.Update,

        // A cloud drive scanning itself is the single commonest reason a Dropbox folder feels slow.
        ["bird"] = Background.Sync,
        ["cloudd"] = Background.Sync,
        ["fileproviderd"] = Background.Sync,
        ["onedrive"] = Background.Sync,
        ["dropbox"] = Background.Sync,
        ["googledrivefs"] = Background.Sync,

        ["msmpeng"] = Background.Antivirus,
        ["mpdefendercoreservice"] = Background.Antivirus,
        ["nissrv"] = Background.Antivirus
    };

    // Prefixes, for the handful that macOS names per user or with a version suffix.
    static readonly (string prefix, Background kind)[] Prefixes =
    [
        ("mdworker", Background.Indexer),
        ("xprotect", Background.Antivirus)
    ];

    /// <summary>
    /// Lowercases the name, strips one trailing ".exe", then tries an exact match before any
    /// prefix. For example "MDWorker_Shared.exe" becomes "mdworker_shared", which has no exact
    /// entry, so the "mdworker" prefix makes it Indexer; an unmatched name gives null.
    /// </summary>
    public static Background? KindOf(string name)
    {
        var n = name.ToLowerInvariant();
        // Only a final ".exe" is removed, so "TiWorker.exe" matches "tiworker" but
        // "tiworker.exe.old" does not.
        if (n.EndsWith(".exe", StringComparison.Ordinal)) n = n[..^4];

        if (Exact.TryGetValue(n, out var kind)) return kind;
        // Prefixes are checked only after the exact lookup fails, so an exact entry always wins.
        foreach (var (prefix, k) in Prefixes)
            if (n.StartsWith(prefix, StringComparison.Ordinal)) return k;
        return null;
    }

    /// <summary>
    /// What the user is asking about: how the device is on this past stretch of the timeline, and what was running while a slowdown window is selected.
    /// </summary>
    public sealed record Input(
        string Device,
        int Cores,
        double CpuTotal,
        string MemoryPressure,
        long MemoryTotal,
        long SwapUsed,
        long DiskFree,
        long DiskTotal,
        double DiskReadPerSec,
        double DiskWritePerSec,
        string Thermal,
        bool LowPower,
        double UptimeDays,
        IReadOnlyList<App> Apps);

    /// <summary>
    /// Cpu is a percent of one core and can exceed 100 on multi-core machines. System is set from
    /// !IsOwn in FromWindows, and DiskPerSec is bytes per second.
    /// </summary>
    public sealed record App(string Key, string Name, double Cpu, long Memory, double DiskPerSec, bool System);

    /// <summary>
    /// The explicit numbers let OrderByDescending in Diagnose put High first.
    /// </summary>
    public enum Severity
    {
        Low = 1,
        Medium = 2,
        High = 3
    }

    public enum FixKind
    {
        QuitApp,
        OpenStorage,
        Wait,
        CoolDown,
        PowerSettings,
        Restart,
        None
    }

    /// <summary>
    /// Target is the app Key for QuitApp, the lowercased Background name for Wait, or the busiest
    /// app's Key for disk_busy; otherwise it is null.
    /// </summary>
    public sealed record Fix(FixKind Kind, string? Target, string Label);

    public sealed record Cause(string Rule, Severity Severity, string Title, string Detail, Fix Fix)
    {
        /// <summary>
        /// Every kind not listed falls back to its lowercased enum name, so Wait gives "wait" and
        /// None gives "none".
        /// </summary>
        static string Snake(FixKind k) => k switch
        {
            FixKind.QuitApp => "quit_app",
            FixKind.OpenStorage => "open_storage",
            FixKind.CoolDown => "cool_down",
            FixKind.PowerSettings => "power_settings",
            _ => k.ToString().ToLowerInvariant()
        };

        /// <summary>
        /// Groups sessions where the cause and the fix amount to the same thing.
        /// The exact wording is not part of it.
        /// </summary>
        public string Signature =>
            string.Join(":", new[] { Rule, Severity.ToString().ToLowerInvariant(), Snake(Fix.Kind) }
                .Concat(Fix.Target is null ? [] : new[] { Fix.Target }));
    }

    /// <summary>
    /// Causes is already sorted worst first, and Headline repeats the Title of the first cause.
    /// </summary>
    public sealed record Result(string Headline, IReadOnlyList<Cause> Causes);

    /// <summary>A short, plain name for what is causing it.</summary>
    static string Title(Background b) => b switch
    {
        Background.Indexer => "Search indexing is running",
        Background.Backup => "A backup is running",
        Background.Update => "An update is installing",
        Background.Sync => "Cloud sync is running",
        _ => "A malware scan is running"
    };

    /// <summary>
    /// Each rule group reports through Add with a fixed order number from 1 to 8, and that number
    /// is used only to break ties in the final sort.
    /// </summary>
    public static Result Diagnose(Input i, Func<long, string> size)
    {
        var causes = new List<(int order, Cause cause)>();
        void Add(int order, string rule, Severity sev, string title, string detail, FixKind fix, string? target, string label) =>
            causes.Add((order, new Cause(rule, sev, title, detail, new Fix(fix, target, label))));

        var device = i.Device; // "phone" or "PC", already the name a person uses.

        // 1. Something individual is taking a processor. The user's own apps, not the OS, because the OS is the next group.
        var mine = i.Apps.Where(a => !a.System && KindOf(a.Name) is null).ToList();
        // Only the user's own apps at 80% of one core or more are reported, at most the three
        // busiest. Severity is High if the app itself passes 150% or the whole machine passes 70%.
        foreach (var hog in mine.Where(a => a.Cpu >= 80).OrderByDescending(a => a.Cpu).Take(3))
        {
            // Converts per-core percent into a share of the machine; for example 240% on 8 cores
            // gives 30%. Math.Max keeps a Cores of zero from dividing by zero.
            var pctOfMachine = (int)Math.Round(hog.Cpu / Math.Max(1, i.Cores));
            Add(1, "runaway_app",
                hog.Cpu >= 150 || i.CpuTotal >= 70 ? Severity.High : Severity.Medium,
                $"{hog.Name} is using a lot of processor",
                $"{hog.Name} has used {(int)Math.Round(hog.Cpu)}% of a processor core for the last few seconds, about {pctOfMachine}% of your whole {device}. If it isn't doing something you asked for, quitting it usually fixes the slowdown.",
                FixKind.QuitApp, hog.Key, $"Quit {hog.Name}");
        }

        // 2. Memory. A machine that has run out is slow for every program equally, which no amount of closing one app fixes.
        var swapping = i.MemoryTotal > 0 && i.SwapUsed > i.MemoryTotal * 0.5;
        {
            // The reported pressure level takes priority, and swapping only adds a Low cause when
            // pressure is neither critical nor warning. For example, 9 GB of swap on a 16 GB
            // machine counts as swapping.
            var pressure = i.MemoryPressure == "critical" ? Severity.High :
                           i.MemoryPressure == "warning" ? Severity.Medium :
                           swapping ? Severity.Low : (Severity?)null;
            if (pressure is { } p)
            {
                // Only the user's own apps are candidates, so an OS process is never suggested for
                // quitting; if none use memory, the fix becomes None with no target.
                var biggest = mine.Where(a => a.Memory > 0).OrderByDescending(a => a.Memory).FirstOrDefault();
                var detail = $"Your {device} has to move memory out to disk, which slows everything down.";
                if (biggest is not null) detail += $" {biggest.Name} is using the most ({size(biggest.Memory)}).";
                if (i.SwapUsed > 0) detail += $" {size(i.SwapUsed)} is swapped out right now.";

                Add(2, "memory_pressure", p,
                    $"Your {device} is short of memory",
                    detail,
                    biggest is not null ? FixKind.QuitApp : FixKind.None, biggest?.Key,
                    biggest is not null ? $"Quit {biggest.Name}" : "Close apps you're not using");
            }
        }

        // 3. Storage. Nearly full is slow for everyone, regardless of what a single program did.
        if (i.DiskTotal > 0)
        {
            // Free space as a fraction of the disk; the DiskTotal > 0 check above keeps this from
            // dividing by zero.
            var free = (double)i.DiskFree / i.DiskTotal;
            // An absolute floor of 5 GB catches large disks that are still above 5%. For example,
            // 40 GB free on a 1 TB disk (4%) is High, and 150 GB free on 2 TB (7.5%) is Medium.
            var diskSeverity = free < 0.05 || i.DiskFree < 5_000_000_000L ? Severity.High :
                               free < 0.1 ? Severity.Medium : (Severity?)null;
            if (diskSeverity is { } sev)
            {
                var where = device == "phone" ? "storage" : "disk";
                Add(3, "disk_full", sev,
                    $"Your {device}'s {where} is almost full",
                    $"Only {size(i.DiskFree)} is free ({(int)Math.Round(free * 100)}%). Your {device} needs free space for memory, caches and updates.",
                    FixKind.OpenStorage, null, "Free up space");
            }
        }

        // 4. The OS's own housekeeping. All of it just resolves on its own; answer it by telling the user to wait.
        var osApps = i.Apps.Select(a => (kind: KindOf(a.Name), app: a)).Where(x => x.kind is not null).ToList();
        // Gives at most one cause per category, however many of its processes are running.
        foreach (var kind in Enum.GetValues<Background>())
        {
            var running = osApps.Where(x => x.kind == kind).Select(x => x.app).ToList();
            // A category counts only if one of its processes reaches 30% of a core or 20 MB/s of
            // disk. After that, every process of that kind is listed and summed, even idle ones.
            if (!running.Any(a => a.Cpu >= 30 || a.DiskPerSec >= 20_000_000)) continue;

            // Summed per-core percent decides severity; for example 60% plus 50% gives 110, which
            // is Medium.
            var cpu = running.Sum(a => a.Cpu);
            Add(4, "background_work",
                cpu >= 100 ? Severity.Medium : Severity.Low,
                Title(kind),
                $"{string.Join(", ", running.Select(a => a.Name))} {(running.Count == 1 ? "is" : "are")} using {(int)Math.Round(cpu)}% of a processor core. It's temporary and stops by itself, so it's best not to quit it.",
                FixKind.Wait, kind.ToString().ToLowerInvariant(), "Let it finish");
        }

        // Matching ignores case, and any value other than serious, critical or fair adds nothing.
        if (i.Thermal.ToLowerInvariant() is "serious" or "critical")
        {
            Add(5, "hot", Severity.High,
                $"Your {device} is hot and has slowed itself down",
                "It's lowering its speed to protect itself. Close heavy apps, keep the vents clear and use it on a hard surface.",
                FixKind.CoolDown, null, "Let it cool down");
        }
        else if (i.Thermal.ToLowerInvariant() == "fair")
        {
            Add(5, "hot", Severity.Low,
                $"Your {device} is running warm",
                "It isn't slowing down yet, but heavy work will make it.",
                FixKind.CoolDown, null, "Let it cool down");
        }

        // Taken straight from the caller's flag; FromWindows passes batterySaver through.
        if (i.LowPower)
        {
            Add(6, "low_power", Severity.Low,
                "Battery saving is on",
                "Battery saving lowers speed to make the battery last. Turn it off when you need full speed.",
                FixKind.PowerSettings, null, "Open battery settings");
        }

        // Read and write are added together; for example 100 MB/s read plus 60 MB/s write is 160
        // MB/s, which passes the threshold.
        var disk = i.DiskReadPerSec + i.DiskWritePerSec;
        if (disk >= 150_000_000) // 150 MB/s is flat out for a laptop SSD.
        {
            // The busiest app is named only if it reaches 20 MB/s. Its Key becomes the target even
            // though the fix is None with an empty label.
            var busiest = i.Apps.Where(a => a.DiskPerSec >= 20_000_000).OrderByDescending(a => a.DiskPerSec).FirstOrDefault();
            var detail = $"Programs are reading and writing {size((long)disk)}/s, so everything else waits for the disk.";
            if (busiest is not null) detail += $" {busiest.Name} is the busiest ({size((long)busiest.DiskPerSec)}/s).";
            Add(7, "disk_busy", Severity.Medium,
                $"The disk is very busy",
                detail,
                FixKind.None, busiest?.Key, "");
        }

        // The cast in the title truncates, so 14.9 days shows as 14.
        if (i.UptimeDays >= 14)
        {
            Add(8, "long_uptime", Severity.Low,
                $"Your {device} hasn't restarted in {(int)i.UptimeDays} days",
                "A restart clears memory that apps didn't give back and finishes pending updates.",
                FixKind.Restart, null, "Restart when convenient");
        }

        // Worst first; ties keep the order the rules were written in, then the order they were found.
        var ordered = causes
            .Select((x, n) => (x.order, x.cause, n))
            .OrderByDescending(x => x.cause.Severity)
            .ThenBy(x => x.order)
            .ThenBy(x => x.n)
            .Select(x => x.cause)
            .ToList();

        // With no causes at all, the headline says that nothing is slowing the device down.
        var headline = ordered.Count > 0 ? $"Main cause: {ordered[0].Title}" : $"Nothing is slowing your {device} down right now";
        return new Result(headline, ordered);
    }

    /// <summary>One activity window of the selected time span, used to build the input.</summary>
    public sealed record WindowSample(SystemPoint Point, IReadOnlyList<AppActivity> Apps, long CommitTotal);

    public static Input FromWindows(IReadOnlyList<WindowSample> window, int cores, long diskFree, long diskTotal, bool batterySaver, double uptimeDays)
    {
        // The floor of 1 keeps every average below from dividing by zero when there are no
        // windows.
        var count = Math.Max(1, window.Count);
        // Apps are grouped by Name across all windows. Per-sample Cpu is summed, scaled by 100 and
        // the core count, and divided by the window count. For example, 0.25 in each of 4 windows
        // on 8 cores gives 200%. Memory takes the peak, and disk is averaged over all windows,
        // including ones where the app is absent. OS background tasks keep their raw name so
        // Diagnose's KindOf still matches; other apps show the first sample's Title.
        var all = window.SelectMany(w => w.Apps).Where(a => a.Name != "Idle").ToList();

        // Group by what the task is, the same grouping the chart uses, so this doesn't contradict it.
        var byKey = all.GroupBy(a => a.Name)
            .Select(g => new App(
                g.Key,
                KindOf(g.Key) is not null ? g.Key : g.First().Title,
                g.Sum(a => a.Cpu) * 100 * cores / count, // percent of that window, expressed as percent of ONE core so it matches Activity Monitor and Task Manager.
                g.Max(a => a.Memory),
                g.Sum(a => a.DiskPerSec) / count,
                !g.First().IsOwn))
            .OrderBy(a => a.Key, StringComparer.Ordinal)
            .ToList();

        // Uses the worst of memory fraction or commit fraction in any window, so a single bad
        // window is enough to raise critical (0.95) or warning (0.85).
        var fraction = window.Count == 0 ? 0 : window.Max(w => Math.Max(w.Point.MemoryFraction, w.Point.CommitFraction));
        var pressure = fraction >= 0.95 ? "critical" : fraction >= 0.85 ? "warning" : "normal";
        // Memory total and swap come only from the final window, not from an average.
        var last = window.Count > 0 ? window[^1] : null;

        // A missing temperature counts as 0. This never produces "critical", only serious at 95 or
        // above and fair at 85 or above.
        var hottest = window.Select(w => w.Point.MaxTemperature ?? 0).DefaultIfEmpty(0).Max();
        var thermal = hottest >= 95 ? "serious" : hottest >= 85 ? "fair" : "nominal";

        // Device is always "PC" here. CpuTotal is the machine-wide average in percent. Swap is
        // estimated as commit total minus used memory in the last window, floored at zero.
        return new Input(
            "PC",
            cores,
            window.Sum(w => w.Point.Cpu) * 100 / count,
            pressure,
            last?.Point.MemoryTotal ?? 0,
            last is null ? 0 : Math.Max(0, last.CommitTotal - last.Point.MemoryUsed),
            diskFree,
            diskTotal,
            window.Sum(w => w.Point.DiskReadPerSec) / count,
            window.Sum(w => w.Point.DiskWritePerSec) / count,
            thermal,
            batterySaver,
            uptimeDays,
            byKey);
    }
}
