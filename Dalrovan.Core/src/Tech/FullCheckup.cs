/*
 * Turns measured facts about a device into a sorted list of findings, a headline and a count of
 * what was checked. Check runs through fixed sections in order and builds findings with two local
 * helpers: add, which drops advice from Ok findings, and flag, which handles yes/no facts and
 * writes nothing when the fact is absent. Problems reported by a screen come last, and one is
 * skipped when Covered maps it to a fact that is present in the values. Report renders a Result as
 * plain text and runs it through Scrub, which hides user folder names and any names given to it.
 */
namespace Dalrovan.Core.Tech;

// The full health check — every score, every finding, in order of what
// needs doing. The part of Dalrovan that shows whether the free checkup is
// worth it.
//
// Pure: it gets the numbers some other way — DiagnosticsTools for a Mac,
// PowershellHealthCheck (or LinuxHealthCheck) for a PC — so one place
// decides what counts as a problem, and that place can be tested.
public static class FullCheckup
{
    /// <summary>
    /// Declaration order is the ranking: the Problems filter and the descending sort in Check both
    /// compare these values, so reordering them changes which findings are shown and which come
    /// first.
    /// </summary>
    public enum Severity
    {
        Ok,
        Info,
        Warn,
        Bad
    }

    // What the scorer says goes wrong: uptime and the pressure facts that
    // 'slowdown' needs. Given as a list, not by running the scorer, so
    // this stays pure.
    public sealed record Cause(string Title, string Severity, string Rule);

    // A screen that has sampled the machine already passes its findings in,
    // and they are checked here the same as any other fact. Otherwise a
    // condition the screen saw once — a Wi-Fi that wasn't there a moment
    // ago, battery the charge didn't show — would never reach a check-up
    // after it has gone.
    public sealed record Problem(string Id, string Title, string? Advice);

    /// <summary>
    /// Values holds facts keyed by name, and a missing key means the fact wasn't measured. When
    /// Slowdown is null, the whole slow-down section is skipped, including its Ok finding.
    /// </summary>
    public sealed record Facts(
        string Kind,
        IReadOnlyDictionary<string, double> Values,
        IReadOnlyList<Cause>? Slowdown,
        IReadOnlyList<Problem> Problems);

    /// <summary>
    /// Advice is always null on Ok findings, because add discards it for them.
    /// </summary>
    public sealed record Finding(
        string Id,
        string Area,
        Severity Severity,
        string Title,
        string? Advice);

    /// <summary>
    /// Check builds Findings already sorted worst first, and Shown depends on that order.
    /// </summary>
    public sealed record Result(
        IReadOnlyList<Finding> Findings,
        string Headline,
        int Checked)
    {
        /// <summary>
        /// Info counts as a problem here, so it reaches the report's "To look at" list but never
        /// affects the headline.
        /// </summary>
        public IEnumerable<Finding> Problems =>
            Findings.Where(f => f.Severity > Severity.Ok);

        // The free scan names what is wrong and how bad, and saves the
        // detail for Dalrovan. So a Bad thing is never hidden, but leaving
        // every warning out makes what is free pointless — enough to know
        // you need help, not enough to have done anything.
        public IEnumerable<Finding> Shown(bool pro) =>
            pro
                ? Problems
                : Problems.Take(Math.Max(1,
                    Problems.Count(f => f.Severity == Severity.Bad)));

        /// <summary>
        /// Only Ok findings are listed here, so Info findings appear under Problems and not here.
        /// </summary>
        public IEnumerable<Finding> Fine =>
            Findings.Where(f => f.Severity == Severity.Ok);
    }

    // Problems the sampling screen reports, and the fact that already
    // covers each of them when it arrives in the values.
    static readonly Dictionary<string, string> Covered = new()
    {
        ["app-crashes"] = "crashes_7d",
        ["drive-health"] = "drive_warning",
        ["battery-wear"] = "battery_health",
        ["usb-debugging"] = "usb_debugging",
        ["no-screen-lock"] = "screen_lock",
        ["old-security-patch"] = "patch_days",
        ["no-internet"] = "online",
    };

    // Some facts arrive in more than one form. The slow-down list is what
    // the scorer concluded, and it says a disk is too full, where the
    // disk_free line already says how full it is. Saying the same
    // thing twice — under two different titles — is what makes a check-up
    // feel like noise, so rather than asking each caller to filter, the
    // doubles are collapsed here, in the one place that turns numbers into
    // findings.
    public static Result Check(Facts f)
    {
        // Every finding is appended to this list in section order, and that order survives among
        // findings of equal severity after the stable sort.
        var found = new List<Finding>();
        var v = f.Values;

        void add(string id, string area, Severity s, string title,
                 string? advice = null) =>
            found.Add(new Finding(id, area, s, title, s == Severity.Ok ? null : advice));

        // Any Kind other than "mac" or "phone" gets the label "PC". This label only appears in the
        // encryption advice.
        var kind = f.Kind == "mac" ? "Mac" : f.Kind == "phone" ? "phone" : "PC";

        // ---- Storage: the thing that stops a computer working at all. ----
        if (v.TryGetValue("disk_free", out var free) &&
            v.TryGetValue("disk_total", out var total) &&
            total > 0)
        {
            // The percentage is truncated, not rounded: 9.9 free of 100 gives 9 (Bad), and 19.9 of
            // 100 gives 19 (Warn). The total > 0 guard above prevents a division by zero.
            var pct = (int)(free / total * 100);
            if (pct < 20)
                add("disk", "Storage",
                    pct < 10 ? Severity.Bad : Severity.Warn,
                    $"Only {pct}% of the storage is free",
                    "Free up space: look at the largest files first. Below 10%, updates and apps start to fail.");
            else
                add("disk", "Storage", Severity.Ok, $"{pct}% of the storage is free");
        }

        // 1 means the drive reports a fault, 0 means it doesn't, and it's
        // absent where we can't ask — so absent must say nothing, not
        // "fine", since fine here isn't something we checked.
        void flag(string id, string area, double good, Severity s,
                  string wrong, string advice, string right)
        {
            // The value must equal good exactly, so for hosts_changed, where good is 0, any
            // nonzero count is flagged.
            if (!v.TryGetValue(id, out var x)) return;
            if (x == good) add(id, area, Severity.Ok, right);
            else add(id, area, s, wrong, advice);
        }

        // A good value of 0 means that any nonzero drive_warning counts as a fault and becomes
        // Bad.
        flag("drive_warning", "Storage", 0, Severity.Bad,
            "The drive reports a problem",
            "Back up now, then have the drive replaced.",
            "The drive reports no problems");

        // ---- Battery health, where we can measure it. ----
        if (v.TryGetValue("battery_health", out var hp))
        {
            // Below 80 is Warn, and the replacement advice is kept only in that case. At 80 or
            // above, add drops it.
            add("battery_health", "Battery",
                hp < 80 ? Severity.Warn : Severity.Ok,
                $"The battery holds {(int)hp}% of its original charge",
                "Plan a battery replacement.");
        }

        // ---- Why it's slow — the scorer's list, one finding each. ----
        if (f.Slowdown is { } slow)
        {
            // Each cause is dropped only when its matching value is present. Without disk_free or
            // uptime_days, the disk_full and long_uptime causes remain the only record of those
            // facts.
            var causes = slow.Where(c =>
                    // disk_free already says how full the disk is.
                    !(c.Rule == "disk_full" && v.ContainsKey("disk_free"))
                    // uptime_days is the same fact, said again as a 'cause'
                    // with a different name.
                    && !(c.Rule == "long_uptime"
                         && v.ContainsKey("uptime_days"))).ToList();
            // The id falls back to the Title when Rule is null. Any severity other than "high" or
            // "medium" becomes Info.
            foreach (var c in causes)
                add("slow:" + (c.Rule ?? c.Title), "Speed",
                    c.Severity == "high" ? Severity.Bad
                        : c.Severity == "medium" ? Severity.Warn : Severity.Info,
                    c.Title,
                    "Open Why Is It Slow? for the fix.");
            // The Ok finding appears whenever nothing is left after filtering, including when
            // every cause was a duplicate of a value above.
            if (causes.Count == 0)
                add("slow", "Speed", Severity.Ok, "Nothing is slowing it down right now");
        }

        if (v.TryGetValue("uptime_days", out var up))
        {
            // Thirty days or more is only Info: 45 gives "Not restarted for 45 days", and 29 gives
            // the Ok finding.
            if (up >= 30)
                add("uptime", "Speed", Severity.Info,
                    $"Not restarted for {(int)up} days",
                    "Restart to finish updates and clear anything stuck.");
            else
                add("uptime", "Speed", Severity.Ok, "Restarted in the last 30 days");
        }

        if (v.TryGetValue("startup_items", out var startup))
        {
            // Fifteen or more startup items is Info. Fewer produces an Ok title whose verb agrees
            // with the count through N.
            if (startup >= 15)
                add("startup_items", "Speed", Severity.Info,
                    $"{(int)startup} things open at startup",
                    "Turn off the ones you don't need.");
            else
                add("startup_items", "Speed", Severity.Ok, N(startup, "thing opens", "things open") + " at startup");
        }

        // ---- Crashes — the strongest single sign of trouble. ----
        if (v.TryGetValue("crashes_7d", out var crashes))
        {
            // One to four crashes is Info and five or more is Warn. For example, 3 gives "Apps
            // crashed 3 times this week".
            if (crashes >= 1)
                add("crashes_7d", "Stability",
                    crashes >= 5 ? Severity.Warn : Severity.Info,
                    "Apps crashed " + N(crashes, "time") + " this week",
                    "Update or reinstall the apps that crash.");
            else
                add("crashes_7d", "Stability", Severity.Ok, "No app crashed this week");
        }

        if (v.TryGetValue("unexpected_restarts_30d", out var resets))
        {
            // One or two unexpected stops is Warn and three or more is Bad.
            if (resets >= 1)
                add("unexpected_restarts_30d", "Stability",
                    resets >= 3 ? Severity.Bad : Severity.Warn,
                    "It stopped unexpectedly " + N(resets, "time") + " in 30 days",
                    $"Back up, then check for overheating, a failing battery or power supply, and updates.");
            else
                add("unexpected_restarts_30d", "Stability", Severity.Ok, "No unexpected restarts in 30 days");
        }

        // ---- Is it protected. ----
        if (v.TryGetValue("backup_configured", out var backup) && backup == 0)
            add("backup", "Backup", Severity.Bad,
                "No backup is set up",
                "Set one up: it's the only sure way to get files back.");
        else if (v.TryGetValue("backup_days", out var since))
        {
            // When backup_configured is exactly 0, this branch never runs and backup_days is
            // ignored. Otherwise 8 days gives Warn and 31 gives Bad, both under the same "backup"
            // id.
            if (since > 7)
                add("backup", "Backup",
                    since > 30 ? Severity.Bad : Severity.Warn,
                    $"The last backup was {(int)since} days ago",
                    "Run a backup now.");
            else
                add("backup", "Backup", Severity.Ok, "Backed up in the last 7 days");
        }

        // A good value of 1 means a stored 0 gives Warn. The advice names FileVault only for "mac"
        // and uses the kind label otherwise.
        flag("encryption", "Security", 1, Severity.Warn,
            "The storage isn't encrypted",
            f.Kind == "mac"
                ? "Turn on FileVault in System Settings, so a lost Mac can't be read."
                : $"Turn on encryption in Settings, so a lost {kind} can't be read.",
            "The storage is encrypted");

        // Severity is Bad only when Kind is exactly "pc". Every other kind gets Info, including
        // unknown kinds that the label calls a PC.
        flag("firewall", "Security", 1, f.Kind == "pc" ? Severity.Bad : Severity.Info,
            "The firewall is off",
            "Turn it on in " + (f.Kind == "pc" ? "Windows Security" : "System Settings › Network") + ".",
            "The firewall is on");

        // The Mac wording describes the same value as Gatekeeper, and both a 0 and any other non-1
        // value give Bad.
        flag("antivirus", "Security", 1, Severity.Bad,
            f.Kind == "mac" ? "Gatekeeper is off" : "Virus protection is off",
            f.Kind == "mac"
                ? "Turn it back on: it stops apps from unknown makers from opening."
                : "Turn it on in Windows Security.",
            f.Kind == "mac" ? "Gatekeeper is on" : "Virus protection is on");

        flag("system_protection", "Security", 1, Severity.Warn,
            "System Integrity Protection is off",
            "Turn it back on from Recovery unless you turned it off on purpose.",
            "System Integrity Protection is on");

        flag("secure_boot", "Security", 1, Severity.Info,
            "Secure Boot is off",
            "Turn it on in the PC's firmware settings if it supports it.",
            "Secure Boot is on");

        flag("auto_updates", "Security", 1, Severity.Warn,
            "Automatic updates are off",
            "Turn them on so security fixes arrive.",
            "Automatic updates are on");

        if (v.TryGetValue("patch_days", out var patch))
        {
            if (patch > 90)
                add("patch_days", "Security",
                    patch > 180 ? Severity.Bad : Severity.Warn,
                    $"The last security update is {(int)patch} days old",
                    "Check for updates. If there are none, the maker may have stopped making them.");
            else
                add("patch_days", "Security", Severity.Ok, "Security updates are recent");
        }

        // A missing screen lock is Bad, so it also puts the headline into "needs fixing".
        flag("screen_lock", "Security", 1, Severity.Bad,
            "There's no screen lock",
            "Set a PIN or password.",
            "The screen lock is on");

        // ---- Phone: the switches that change what an adult should do. ----
        flag("usb_debugging", "Security", 0, Severity.Warn,
            "USB debugging is on",
            "Turn it off unless you're developing apps.",
            "USB debugging is off");
        // For these switches a good value of 0 means off, which is the reverse of the security
        // flags above.
        flag("remote_access", "Security", 0, Severity.Info,
            "Remote access is on",
            "Turn it off if you don't use it.",
            "Remote access is off");

        // ---- Things that are changed and hidden. ----
        flag("hosts_changed", "Security", 0, Severity.Info,
            "The hosts file redirects " + N(
                v.GetValueOrDefault("hosts_changed"), "address", "addresses"),
            "Check you added these yourself. Unwanted software can use them to block or fake websites.",
            "The hosts file hasn't been changed");

        // ---- Connection — a quick internet check is part of this. ----
        flag("online", "Connection", 1, Severity.Warn,
            "Not connected to the internet",
            "Check Wi-Fi or the cable.",
            "Connected to the internet");

        // ---- What the sampling found, passed in by the screen.
        //
        // Skipped where the fact arrived some other way above — crashes_7d
        // already says what app-crashes would — so the two can't disagree.
        foreach (var p in f.Problems)
        {
            // A problem is skipped only when its id is in Covered and the matching value is
            // present. Every other problem is added as Warn with an id prefixed "problem:".
            if (Covered.TryGetValue(p.Id, out var key) && v.ContainsKey(key))
                continue;
            add("problem:" + p.Id, "Problems", Severity.Warn, p.Title, p.Advice);
        }

        // Only Bad and Warn shape the headline. Info findings never change it.
        var bad = found.Count(x => x.Severity == Severity.Bad);
        var warn = found.Count(x => x.Severity == Severity.Warn);
        // Bad outweighs Warn: 1 Bad and 4 Warn gives "1 thing needs fixing", and 0 Bad with 2 Warn
        // gives "2 things to look at".
        var headline = bad > 0 ? N(bad, "thing needs", "things need") + " fixing"
            : warn > 0 ? N(warn, "thing") + " to look at"
            : "Everything checked looks fine";

        // OrderByDescending is stable, so Bad findings come first and each severity keeps the
        // section order in which it was added.
        IReadOnlyList<Finding> sorted = [.. found.OrderByDescending(x => x.Severity)];

        // Checked counts distinct ids, so each "slow:" cause collapses into one. For example,
        // slow:cpu, slow:memory and uptime count as 2.
        var distinct = found.Select(x =>
        {
            // Slow-down causes arrive as "slow:<rule>" but they're all the
            // same kind of finding, so they count as one.
            return x.Id.StartsWith("slow:", StringComparison.Ordinal) ? "slow" : x.Id;
        }).Distinct().Count();

        // Findings gets the sorted list, while the headline and count come from the unsorted one.
        // Both give the same totals.
        return new Result(sorted, headline, distinct);
    }

    // A readout that shows what Dalrovan found, without showing the only
    // copy of the thing it found it on — seeing that the Downloads folder
    // is big is half the problem, and the half it just takes away.
    public static string Scrub(string text, params string[] names)
    {
        // Only the first folder name after the user root is replaced: "/Users/someone/Downloads"
        // becomes "/Users/•••/Downloads". If matching takes longer than two seconds, a
        // RegexMatchTimeoutException is thrown.
        text = System.Text.RegularExpressions.Regex.Replace(text,
            @"(/Users/|/home/|[A-Za-z]:\\Users\\)[^/\\\r\n]+",
            "$1•••", System.Text.RegularExpressions.RegexOptions.None,
            TimeSpan.FromSeconds(2));
        foreach (var name in names)
        {
            // Names shorter than three characters are skipped. Longer names are replaced wherever
            // they appear, ignoring case.
            if (name.Length >= 3)
                text = text.Replace(name, "•••", StringComparison.OrdinalIgnoreCase);
        }
        return text;
    }

    // Words for a count, agreeing with it. The title for something that
    // didn't happen still has to be true — "0 times this week" leaves it
    // to be read as the advice it isn't.
    static string N(double v, string one, string? many = null) =>
        (long)v + " " + ((long)v == 1 ? one : (many ?? one + "s"));

    // The same summary for the clipboard — when someone is getting help
    // over the phone, reading this out beats reading numbers to them.
    public static string Report(Result r, string system, string date,
        params string[] names)
    {
        // Checked is the distinct count from Check, not the number of lines that follow.
        var text = new System.Text.StringBuilder(
            $"Dalrovan Diagnose\n{system} · {date}\n{r.Headline}. Checked {r.Checked} things.\n");
        // This list covers every finding above Ok, including Info, in the sorted order. It is not
        // limited the way Shown is for free users.
        if (r.Problems.Any())
        {
            text.Append("\nTo look at\n").AppendJoin('\n',
                r.Problems.Select(f => $"- [{f.Area}] {f.Title}" +
                    (f.Advice == null ? "" : ". " + f.Advice))).Append('\n');
        }
        if (r.Fine.Any())
        {
            text.Append("\nFine\n").AppendJoin('\n',
                r.Fine.Select(f => "- " + f.Title)).Append('\n');
        }
        // The whole text is scrubbed, including the system and date strings passed in.
        return Scrub(text.ToString(), names);
    }
}
