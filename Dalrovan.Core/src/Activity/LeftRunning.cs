/*
 * Sorts already-collected processes and containers into rows for things a developer may have left
 * running, each with a kind, title, detail text, pids, memory and start time. Find passes each
 * process through an ordered chain of checks: emulator, then build daemon, then Jupyter, then
 * listening server runtime. The first match wins, and a process that matches none is dropped.
 * Split tokenizes command lines for both Arg and Describe, and Join builds the detail text from
 * whichever age, memory and name pieces are non-empty. Containers are appended without filtering,
 * and the whole list is ordered oldest first.
 */
using System.Text;
using Dalrovan.Core.Models;

namespace Dalrovan.Core.Activity;

/// <summary>
/// RunningFor and Ports are shown verbatim in the row's detail text, so any format the caller
/// supplies passes straight through.
/// </summary>
public sealed record RunningContainer(string Id, string Name, string Image, string RunningFor, string Ports);

/// <summary>One running-program row.</summary>
public sealed record LeftRunningItem(LeftRunningKind Kind, string Title, string Detail, IReadOnlyList<int> Pids, long Memory, DateTime? StartedUtc)
{
    /// <summary>
    /// Only container rows set this; process rows leave it null and rely on Pids instead.
    /// </summary>
    public string? ContainerId { get; init; }   // carried so End can Stop the container
    public string Glyph => Kind switch
    {
        LeftRunningKind.DevServer   => "\uE968",
        LeftRunningKind.BuildDaemon => "\uE90F",
        LeftRunningKind.Emulator    => "\uE8EA",
        LeftRunningKind.Container   => "\uE7B8",
        LeftRunningKind.Wsl         => "\uE756",
        _                           => "\uE736",
    };
    /// <summary>
    /// Each kind's label is chosen here, so every row's action wording follows from its Kind alone.
    /// </summary>
    public string ActionText => Kind switch { LeftRunningKind.Container => "Stop", LeftRunningKind.Wsl => "Shut Down", _ => "End" };
}

/// <summary>
/// Dev servers, emulators, containers and daemons you forgot were running. Pure: it's handed
/// everything and just sorts. The one rule against crying wolf — nothing inside its
/// first ten minutes, because that's just the build you started today.
/// </summary>
public static class LeftRunning
{
    // Processes that are never reported.
    private static readonly HashSet<string> Ignored = new(StringComparer.OrdinalIgnoreCase)
    {
        "ollama", "ollama app", "LM Studio", "lms",
        "Dalrovan", "dalrovan-cli",
    };

    /// <summary>Long enough that a fresh build isn't one.</summary>
    public static readonly TimeSpan MinimumAge = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Everything running that might be forgotten. Ports (already assigned to pids by whoever
    /// owns the listening sockets) decide the dev servers; the rest are matched by command line.
    /// </summary>
    public static List<LeftRunningItem> Find(IEnumerable<RunningProcess> processes, IEnumerable<RunningContainer> containers, DateTime nowUtc)
    {
        // Both helpers return an empty string when there is nothing to show (no start time, or
        // memory of zero or less), and Join then drops that piece.
        string Age(DateTime? p) => p is { } dt ? "started " + Since(nowUtc - dt) : "";
        string Mem(long m)      => m > 0 ? Formatting.Bytes(m) : "";
        var found = new List<LeftRunningItem>();

        foreach (var p in processes)
        {
            // A process with no known start time is never skipped here, so it can still be
            // reported.
            if (p.StartedUtc is { } s && nowUtc - s < MinimumAge) continue;
            // The ignore list is case-insensitive and is checked against the raw name before
            // lowercasing.
            if (Ignored.Contains(p.Name)) continue;
            var cmd = p.CommandLine;
            var name = p.Name.ToLowerInvariant();

            // Emulator: the qemu binary name, or the `emulator` launcher.
            var emu = name.StartsWith("qemu-system") || name == "emulator";
            // A match skips the remaining checks through continue, so an emulator is never also
            // listed as a dev server.
            if (emu)
            {
                // For a command line containing -avd Pixel_7, the title becomes "Android emulator
                // (Pixel_7)"; a missing flag leaves just "Android emulator".
                var avd = Arg(cmd, "-avd");
                found.Add(new(LeftRunningKind.Emulator, "Android emulator" + (avd is null ? "" : $" ({avd})"),
                    Join(Age(p.StartedUtc), Mem(p.Memory)), new[] { p.Pid }, p.Memory, p.StartedUtc));
                continue;
            }

            // Build daemons: the thing that only keeps a build warm
            var daemon = cmd.Contains("GradleDaemon")                                ? "Gradle daemon"
                       : cmd.Contains("KotlinCompileDaemon") || cmd.Contains("kotlin.daemon") ? "Kotlin compile daemon"
                       : name == "vbcscompiler"                                      ? ".NET compiler server"
                       : cmd.Contains("MSBuild.dll", StringComparison.OrdinalIgnoreCase) && cmd.Contains("/nodemode", StringComparison.OrdinalIgnoreCase) ? "MSBuild node"
                       : name == "sccache"                                              ? "sccache server"
                       : null;
            // Most of the daemon tests are ordinal and case-sensitive, but the MSBuild one ignores
            // case and needs both MSBuild.dll and /nodemode.
            if (daemon is not null)
            {
                found.Add(new(LeftRunningKind.BuildDaemon, daemon, Join(Age(p.StartedUtc), Mem(p.Memory)),
                    new[] { p.Pid }, p.Memory, p.StartedUtc));
                continue;
            }

            // Jupyter is a runtime launched through another runtime — match the command line first
            if (cmd.Contains("jupyter-lab") || cmd.Contains("jupyter-notebook") || cmd.Contains("jupyter lab") || cmd.Contains("jupyter notebook"))
            {
                // This check must run before the dev-server check, because a notebook server is a
                // listening python process and would otherwise be labelled as one. Only the first
                // port in the caller's order is shown.
                found.Add(new(LeftRunningKind.Notebook, "Jupyter" + (p.Ports.Count > 0 ? $" on :{p.Ports[0]}" : ""),
                    Join(Age(p.StartedUtc), Mem(p.Memory)), new[] { p.Pid }, p.Memory, p.StartedUtc));
                continue;
            }

            // Dev server: something listening on a port whose process is a known server runtime.
            if (p.Ports.Count > 0 && (ServerRuntimes.Contains(name) || name.StartsWith("python") || name.StartsWith("node")))
            {
                var descr  = Describe(p);
                // Ports are sorted and capped at three, so [8080, 3000, 5173, 9229] becomes
                // ":3000, :5173, :8080".
                var ports  = string.Join(", ", p.Ports.Order().Take(3).Select(x => $":{x}"));
                found.Add(new(LeftRunningKind.DevServer, $"{descr} on {ports}", Join(p.Name, Age(p.StartedUtc), Mem(p.Memory)),
                    new[] { p.Pid }, p.Memory, p.StartedUtc));
                continue;
            }
        }

        // Containers skip the ten-minute rule and have no pids and zero memory, so their detail
        // shows image, uptime and ports only.
        foreach (var c in containers)
            found.Add(new(LeftRunningKind.Container, $"Container {c.Name}", Join(c.Image, $"up {c.RunningFor}", c.Ports), [], 0, null) { ContainerId = c.Id });

        // Rows with no start time, which always includes containers, sort as DateTime.MaxValue and
        // land last. OrderBy is stable, so they keep their input order.
        return found.OrderBy(i => i.StartedUtc ?? DateTime.MaxValue).ToList();
    }

    /// <summary>How long ago, in minutes, hours or days.</summary>
    public static string Since(TimeSpan t)
    {
        // At 90 minutes this test fails, and the next line gives TotalHours 1.5, which truncates
        // to "1 hour ago"; at 50 hours the result is "2 days ago".
        if (t.TotalMinutes < 60) return $"{Math.Max(1, (int)t.TotalMinutes)} minutes ago";
        if (t.TotalHours < 48) return $"{(int)t.TotalHours} hour{((int)t.TotalHours == 1 ? "" : "s")} ago";
        return $"{(int)t.TotalDays} days ago";
    }

    /// <summary>
    /// Empty or null parts are removed before joining, so no doubled or trailing separators appear.
    /// </summary>
    internal static string Join(params string[] parts) => string.Join(" · ", parts.Where(p => !string.IsNullOrEmpty(p)));

    /// <summary><c>-avd Pixel_7</c> style flag's value, or null.</summary>
    static string? Arg(string cmd, string flag)
    {
        var parts = Split(cmd);
        var at = parts.IndexOf(flag);
        // The flag must match a whole token exactly, including case. Null is returned when the
        // flag is absent or is the last token.
        return at < 0 || at + 1 >= parts.Count ? null : parts[at + 1];
    }

    /// <summary>Split respecting double quotes — Windows command lines quote executables that contain spaces.</summary>
    public static List<string> Split(string cmd)
    {
        var parts = new List<string>();
        var cur = new StringBuilder();
        var quoted = false;
        foreach (var ch in cmd)
        {
            // Quote characters toggle the mode and are dropped, so "C:\Program Files\node.exe"
            // vite yields the path without quotes, then vite.
            if (ch == '"') { quoted = !quoted; continue; }
            // Only spaces split tokens, and runs of spaces yield no empty tokens.
            if (ch == ' ' && !quoted) { if (cur.Length > 0) { parts.Add(cur.ToString()); cur.Clear(); } continue; }
            cur.Append(ch);
        }
        if (cur.Length > 0) parts.Add(cur.ToString());
        return parts;
    }

    /// <summary>
    /// A short human name for WHAT a server is, from its command line: `node vite`,
    /// `uvicorn app:app`, `php artisan serve`. Falls back to the process name.
    /// </summary>
    public static string Describe(RunningProcess p)
    {
        var parts = Split(p.CommandLine).Select(x => { var s = x.TrimEnd('\\', '/').Split('\\', '/'); return s[^1] is { Length: > 0 } t ? t : x; }).ToList();
        string[] Tools = ["vite", "next", "nuxt", "astro", "webpack", "webpack-dev-server", "react-scripts", "ng", "remix", "expo", "metro", "storybook", "nodemon", "tsx", "ts-node"];
        foreach (var tool in Tools)
        {
            var at = parts.FindIndex(x => x.Equals(tool, StringComparison.OrdinalIgnoreCase) || x.Equals(tool + ".js", StringComparison.OrdinalIgnoreCase) || x.Equals(tool + ".cmd", StringComparison.OrdinalIgnoreCase) || x.Equals(tool + ".mjs", StringComparison.OrdinalIgnoreCase));
            // The tool list's order decides the winner, not the command line's order. The next
            // token is appended unless it is a flag: node vite.js dev gives "vite dev", and node
            // next --port gives "next".
            if (at >= 0) return string.Join(' ', new[] { tool }.Concat(parts.Skip(at + 1).Take(1).Where(x => !x.StartsWith('-'))));
        }

        var py = parts.FindIndex(x => x.Equals("manage.py", StringComparison.OrdinalIgnoreCase));
        // This gives the script plus its subcommand, for example "manage.py runserver".
        if (py >= 0) return string.Join(' ', parts.Skip(py).Take(2));

        string[] Servers = ["uvicorn", "gunicorn", "flask", "rails", "puma", "hugo", "jekyll", "http.server", "streamlit"];
        foreach (var tool in Servers)
            if (parts.Any(x => x.StartsWith(tool, StringComparison.OrdinalIgnoreCase))) return tool;

        // For python app.py --debug this returns "app.py". An empty command line, or one with only
        // flags and key=value pairs, falls back to the process name.
        return parts.Skip(1).FirstOrDefault(x => !x.StartsWith('-') && !x.Contains('=')) ?? p.Name;
    }

    /// <summary>
    /// Find checks this set against the lowercased process name. Names starting with python or node
    /// are accepted separately, which covers versioned binaries.
    /// </summary>
    static readonly HashSet<string> ServerRuntimes = new(StringComparer.OrdinalIgnoreCase)
    {
        "node", "bun", "deno", "python", "python3", "pythonw", "py", "ruby", "php", "php-cgi",
        "java", "dotnet", "uvicorn", "gunicorn", "hypercorn", "rails", "puma", "flask",
        "vite", "esbuild", "hugo", "jekyll", "caddy", "http-server", "serve",
    };
}
