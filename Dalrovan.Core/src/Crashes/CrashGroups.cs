/*
 * Collapses crash and freeze records into one entry per app and builds a short summary and an
 * assistant prompt from those entries. GroupAll keeps only records from the last WindowDays days
 * and groups them by key, ignoring case. For each group it picks the most common reason and the
 * most common outside module to blame. The resulting Group records compute their own explanation,
 * advice and signature from those fields. AssistantPrompt only reads a finished Result, so
 * GroupAll must run first.
 */
namespace Dalrovan.Core.Crashes;

/// <summary>Turns a pile of single crash findings into one entry per app,
/// with a reason someone can act on and, taken together, a sentence the
/// Assistant can tell.</summary>
public static class CrashGroups
{
    /// <summary>
    /// Key identifies the app and is compared without regard to case. Kind and Code feed ReasonFor.
    /// Module is the component the crash happened in, and may be empty or "unknown".
    /// </summary>
    public sealed record Record(
        string Key,
        string Name,
        string Version,
        DateTime AtUtc,
        string Kind,
        string Code,
        string Module);

    public const string RunbookId = "app-crashes";
    public const int WindowDays = 14;

    /// What the app did.
    public enum Reason { Memory, Abort, Bug, Stack, OutOfMemory, Hang, Unknown }

    /// <summary>One entry per app or driver.</summary>
    public sealed record Group(
        string Key,
        string Name,
        int Count,
        int Hangs,
        DateTime FirstUtc,
        DateTime LastUtc,
        IReadOnlyList<string> Versions,
        Reason Reason,
        string? Blamed)
    {
        /// <summary>Key, count, reason and blamed module in one string.</summary>
        public string Signature => $"{Key}:{Count}:{Wire(Reason)}:{Blamed ?? ""}";

        /// <summary>A plain-words explanation of the crash.</summary>
        public string Explanation
        {
            get
            {
                // Every enum value has wording here, and the default arm only covers Unknown. The
                // Blamed sentence is appended after this text rather than replacing it.
                var what = Reason switch
                {
                    Reason.Memory => $"{Name} tried to use memory it doesn't own. " +
                                     "That's usually a bug in the app or in something it loaded.",
                    Reason.Abort => $"{Name} stopped itself after something it didn't expect, " +
                                    "such as a missing file or a setting it couldn't read.",
                    Reason.Bug => $"{Name} failed one of its own checks. " +
                                  "That's a bug in the app, and an update usually fixes it.",
                    Reason.Stack => $"{Name} got stuck going round in circles until it ran out of room. " +
                                    "That's usually a bug set off by one file or setting.",
                    Reason.OutOfMemory => $"The device ran low on memory and closed {Name}.",
                    Reason.Hang => $"{Name} stopped responding and was closed.",
                    _ => $"{Name} closed unexpectedly.",
                };
                return Blamed is null
                    ? what
                    : what + $" The crash happened inside {Blamed}, which isn't part of {Name}. " +
                      "That's often a plug-in, add-on, driver or security tool.";
            }
        }

        /// <summary>
        /// Always holds one or two items, and the blamed-module advice comes first when there is a
        /// blamed module.
        /// </summary>
        public IReadOnlyList<string> Advice
        {
            get
            {
                var a = new List<string>();
                if (Blamed is not null)
                    a.Add($"Update or remove {Blamed}. If it came with another app or a driver, update that.");
                a.Add(Reason switch
                {
                    Reason.OutOfMemory => "Close apps you aren't using, or restart the device.",
                    Reason.Hang => $"Restart the device if it keeps freezing, and update {Name}.",
                    _ => $"Update {Name}, or reinstall it if it's already up to date.",
                });
                return a;
            }
        }
    }

    /// <summary>
    /// SystemWide is set only by GroupAll's threshold. Groups arrive already sorted for display.
    /// </summary>
    public sealed record Result(IReadOnlyList<Group> Groups, string Summary, bool SystemWide);

    // ---- wire -------------------------------------------------------------

    public static string Wire(Reason r) => r switch
    {
        Reason.Memory => "memory",
        Reason.Abort => "abort",
        Reason.Bug => "bug",
        Reason.Stack => "stack",
        Reason.OutOfMemory => "out_of_memory",
        Reason.Hang => "hang",
        _ => "unknown",
    };

    /// <summary>Maps Apple, Windows and Android reason codes.</summary>
    public static Reason ReasonFor(string kind, string code)
    {
        // Kind is matched case-sensitively, while the code is lowercased so its case doesn't
        // matter. A record is a Hang either through kind "hang" or through code "anr". Any code
        // not listed falls to Unknown.
        if (kind == "hang") return Reason.Hang;
        return code.ToLowerInvariant() switch
        {
            "exc_bad_access" or "0xc0000005" or "0xc0000374" or "native" => Reason.Memory,
            "0xc0000409" or "0xe0434352" or "0xe06d7363" or "0x40000015"
                or "exc_crash" or "java" => Reason.Abort,
            "exc_breakpoint" or "0x80000003" or "0xc000001d"
                or "exc_guard" or "exc_bad_instruction" => Reason.Bug,
            "0xc00000fd" => Reason.Stack,
            "low_memory" => Reason.OutOfMemory,
            "anr" => Reason.Hang,
            _ => Reason.Unknown,
        };
    }

    // ---- modules that don't mean the app is at fault ----------------------

    static readonly HashSet<string> SystemNames = new()
    {
        "corefoundation", "foundation", "appkit", "swiftui", "uikit",
        "dyld", "ntdll", "kernelbase", "kernel32", "ucrtbase", "msvcrt",
        "user32", "combase", "coreclr", "clr", "clrjit", "libcoreclr",
        "libclrjit", "jvm", "libjvm", "win32u", "libc", "libart",
        "libandroid_runtime", "libhwui",
    };

    /// <summary>
    /// A module counts as a system module if its base name starts with one of these prefixes, so
    /// "libsystem_kernel.dylib" becomes "libsystem_kernel" and matches.
    /// </summary>
    static readonly string[] SystemPrefixes =
    {
        "libsystem_", "libobjc", "libdispatch", "libc++", "libswift",
        "msvcp", "vcruntime",
    };

    /// <summary>
    /// Lowercases the name and strips at most one extension, the first in list order that matches.
    /// For example "NTDLL.dll" becomes "ntdll", but "a.so.dll" only loses ".dll".
    /// </summary>
    static string Base(string s)
    {
        var t = s.ToLowerInvariant();
        foreach (var ext in new[] { ".dll", ".dylib", ".exe", ".so", ".app", ".bundle", ".framework" })
            if (t.EndsWith(ext, StringComparison.Ordinal)) { t = t[..^ext.Length]; break; }
        return t;
    }

    public static bool IsSystemModule(string module)
    {
        var b = Base(module);
        return SystemNames.Contains(b) || SystemPrefixes.Any(p => b.StartsWith(p, StringComparison.Ordinal));
    }

    /// <summary>The most frequent value; on a tie, the one that appears last.</summary>
    internal static string? MostCommon(List<string> values)
    {
        // Finds every value that reaches the top count, then takes the last one in list order.
        // GroupAll passes lists sorted by time, so on a tie the most recent value wins: for
        // [abort, memory, memory, abort] the result is abort.
        if (values.Count == 0) return null;
        var counts = values.GroupBy(v => v).ToDictionary(g => g.Key, g => g.Count());
        int top = counts.Values.Max();
        return values.Last(v => counts[v] == top);
    }

    // ---- grouping ----------------------------------------------------------

    public static Result GroupAll(IEnumerable<Record> records, DateTime nowUtc)
    {
        // The window is open at its start and closed at now, so a record exactly 14 days old is
        // dropped and one stamped at nowUtc is kept.
        var from = nowUtc.AddDays(-WindowDays);
        var groups = new List<Group>();

        foreach (var g in records.Where(r => r.AtUtc > from && r.AtUtc <= nowUtc)
                                 .GroupBy(r => r.Key.ToLowerInvariant()))
        {
            var list = g.OrderBy(r => r.AtUtc).ToList();
            // After sorting, the newest record supplies the display name, and the first record
            // supplies FirstUtc.
            var last = list[^1];
            // The reason goes through its enum name so it can reuse MostCommon. The list is never
            // empty inside a group, so the null-forgiving operator holds and Parse gets a valid
            // name.
            var reason = Enum.Parse<Reason>(MostCommon(list.Select(r => ReasonFor(r.Kind, r.Code).ToString()).ToList())!);

            var mod = MostCommon(list.Select(r => r.Module).Where(m => m.Length > 0 && !m.Equals("unknown", StringComparison.OrdinalIgnoreCase)).ToList());
            // No module is blamed for Abort or OutOfMemory, when there is no usable module, for
            // system modules, or when the module is the app itself after stripping extensions:
            // "Foo.dll" inside app "foo.exe" both become "foo".
            string? blamed = (reason is Reason.Abort or Reason.OutOfMemory) || mod is null || IsSystemModule(mod) || Base(mod) == Base(last.Name)
                ? null
                : mod;

            // Versions keep the order they first appear in time, with blanks and duplicates
            // removed.
            var versions = list.Select(r => r.Version).Where(v => v.Length > 0).Distinct().ToList();
            groups.Add(new Group(
                g.Key, last.Name, list.Count,
                list.Count(r => ReasonFor(r.Kind, r.Code) == Reason.Hang),
                list[0].AtUtc, last.AtUtc, versions, reason, blamed));
        }

        // Sorted by count, then by most recent crash, then by name ignoring case with ordinal
        // order, so the output is stable for equal counts.
        groups = groups.OrderByDescending(g => g.Count)
                       .ThenByDescending(g => g.LastUtc)
                       .ThenBy(g => g.Name.ToLowerInvariant(), StringComparer.Ordinal)
                       .ToList();

        int total = groups.Sum(g => g.Count);
        int hangs = groups.Sum(g => g.Hangs);
        // Example: 5 events with 2 hangs gives "crashed or stopped responding". 3 hangs out of 3
        // gives "stopped responding".
        string how = hangs == 0 ? "crashed"
            : hangs == total ? "stopped responding"
            : "crashed or stopped responding";
        string when = $"{total} {(total == 1 ? "time" : "times")} in the last 2 weeks";

        string summary = groups.Count == 0
            ? "No app crashed in the last 2 weeks"
            : groups.Count == 1
                ? $"{groups[0].Name} {how} {when}"
                : $"{groups.Count} apps {how} {when}";

        // Widespread means at least 4 apps and at least 10 non-hang events. For instance, 4 apps
        // with 12 events of which 3 are hangs gives 9, which is not enough.
        return new Result(groups, summary,
            SystemWide: groups.Count >= 4 && total - hangs >= 10);
    }

    public static string AssistantPrompt(Result r)
    {
        var lines = new List<string>
        {
            "Explain these app crashes from the last 2 weeks in plain words " +
            "and say what I should do first. " + r.Summary + ".",
        };
        // Only the first 8 groups are listed, and because of the sort these are the most frequent.
        foreach (var g in r.Groups.Take(8))
        {
            var blame = g.Blamed is null ? "" : $", inside {g.Blamed}";
            var vers = g.Versions.Count == 0 ? "" : $", versions {string.Join(", ", g.Versions)}";
            lines.Add($"- {g.Name}: {g.Count} {(g.Count == 1 ? "time" : "times")}, reason {Wire(g.Reason)}{blame}{vers}");
        }
        if (r.SystemWide)
            lines.Add("Many different apps are crashing.");
        // Lines are joined with bare newlines. The summary is given a trailing period in the first
        // line.
        return string.Join("\n", lines);
    }

    // ---- codes -------------------------------------------------------------

    public static string NormalizeCode(string? code)
    {
        // Null and whitespace both come back as an empty string. Other input is lowercased, and
        // "0x" is added only when it is missing, so "ABC" becomes "0xabc" and "0xABC" becomes
        // "0xabc".
        var c = (code ?? "").Trim().ToLowerInvariant();
        return c.Length == 0 || c.StartsWith("0x", StringComparison.Ordinal) ? c : "0x" + c;
    }
}
