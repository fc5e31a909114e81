/*
 * Walks each configured project root looking for folders that hold a known project manifest and
 * also contain that ecosystem's generated output folders. A project counts as stale when the
 * newest of its own top-level entries is at least the configured number of days old. Each output
 * folder of a stale project is then reported as a Review item with a note on how to rebuild it.
 * Recursion continues below project folders, so nested projects are found too, but output,
 * dependency and dot-prefixed folders are never entered.
 */
using Dalrovan.Core.Models;
using Dalrovan.Core.Scan;

namespace Dalrovan.Core.Cleanup;

/// <summary>
/// Build output folders that every ecosystem producing them can recreate with its own
/// package manager / build tool, and says so. Gated on the project manifest AND on the project
/// being stale. Only output folders are offered, never the project under them.
/// </summary>
internal static class StaleProjects
{
    /// <summary>
    /// Exact file-name match, ignoring case, against the names of one folder's files.
    /// </summary>
    private static bool Has(IReadOnlyCollection<string> files, string name) =>
        files.Contains(name, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Suffix match, so any project file name with one of the given extensions counts.
    /// </summary>
    private static bool HasExt(IReadOnlyCollection<string> files, params string[] exts) =>
        files.Any(f => exts.Any(e => f.EndsWith(e, StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// A folder can match several entries; array order decides which rebuild note an output gets
    /// when two matched ecosystems share a name, such as "build" for Gradle and CMake, where Gradle
    /// wins.
    /// </summary>
    private static readonly Ecosystem[] Ecosystems =
    [
        new("Node", f => Has(f, "package.json"),
            ["node_modules", ".next", ".nuxt", ".turbo", ".parcel-cache", ".svelte-kit", ".angular"],
            "Run npm install (or pnpm / yarn) to get them back."),

        new(".NET", f => HasExt(f, ".csproj", ".fsproj", ".vbproj"),
            ["bin", "obj"], "The next build recreates them."),

        new("Rust", f => Has(f, "Cargo.toml"),
            ["target"], "cargo build recreates it."),

        new("Maven", f => Has(f, "pom.xml"),
            ["target"], "mvn package recreates it."),

        new("Gradle", f => Has(f, "build.gradle") || Has(f, "build.gradle.kts") || Has(f, "settings.gradle") || Has(f, "settings.gradle.kts"),
            ["build", ".gradle"], "The next Gradle build recreates them."),

        new("Python", f => Has(f, "pyproject.toml") || Has(f, "requirements.txt") || Has(f, "setup.py"),
            [".venv", "venv", ".tox", ".pytest_cache", ".mypy_cache", ".ruff_cache"],
            "Recreate the virtual environment and reinstall requirements."),

        new("CMake", f => Has(f, "CMakeLists.txt"),
            ["build", "out", "cmake-build-debug", "cmake-build-release"], "Reconfigure and build with CMake.")
    ];

    // Never descended into while looking for projects: dependency trees and version control, and
    // the build output folders themselves (walking into those just repeats the work).
    private static readonly HashSet<string> NeverDescend = new(StringComparer.OrdinalIgnoreCase)
    {
        "node_modules", ".git", ".hg", ".svn", "bin", "obj", "target", "build", ".venv", "venv", "packages", "vendor"
    };

    /// <summary>
    /// Roots are depth 0, so folders up to five levels below a root are examined.
    /// </summary>
    private const int MaxDepth = 5;

    public static void Collect(CleanupContext ctx, JunkCategory c, ScanProgress p, CancellationToken ct)
    {
        // Missing roots are dropped, and roots differing only in case are visited once.
        var roots = ctx.ProjectRoots.Where(Directory.Exists).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Shared across all roots, so a root nested inside another is not reported twice.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var root in roots) Visit(ctx, c, p, root, 0, seen, ct);
    }

    private static void Visit(CleanupContext ctx, JunkCategory c, ScanProgress p, string dir, int depth,
                              HashSet<string> seen, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Depth is checked before marking, so a folder skipped for depth stays unmarked.
        if (depth > MaxDepth || !seen.Add(dir)) return;

        var entries = Rules.SafeEntries(dir).ToList();
        // Only file names feed the manifest tests; folders are handled separately below.
        var files = entries.OfType<FileInfo>().Select(f => f.Name).ToList();
        var outputs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        var matched = Ecosystems.Where(e => e.Matches(files)).ToList();
        if (matched.Count > 0)
        {
            // Union of output names from every matched ecosystem.
            foreach (var e in matched) foreach (var o in e.Outputs) outputs.Add(o);

            var outputDirs = entries.OfType<DirectoryInfo>().Where(d => outputs.Contains(d.Name)).ToList();
            if (outputDirs.Count > 0)
            {
                // Staleness is judged from the project's own sources, not the generated folders:
                // node_modules gets rewritten by every install, so its timestamp says nothing.
                var newest = entries
                    .Where(e => !outputs.Contains(e.Name) && !e.Name.Equals(".git", StringComparison.OrdinalIgnoreCase))
                    .Select(e => e.LastWriteTimeUtc)
                    .DefaultIfEmpty(DateTime.MinValue)
                    .Max();

                // The manifest file itself is always among the entries considered, so the MinValue
                // fallback is not reached here. Only direct children's own timestamps are read.
                var idle = Formatting.DaysAgo(newest, ctx.NowUtc);
                // The comparison is inclusive: with StaleProjectDays of 90, an idle of exactly 90
                // qualifies.
                if (idle >= ctx.StaleProjectDays)
                {
                    var project = Path.GetFileName(dir);
                    foreach (var d in outputDirs)
                    {
                        // Picks the first matched ecosystem, in array order, that lists this
                        // folder's name.
                        var e = matched.First(m => m.Outputs.Contains(d.Name, StringComparer.OrdinalIgnoreCase));
                        // One item per output folder, labelled with the project folder name and
                        // the output name.
                        Rules.AddItem(ctx, c, p, ct, [d.FullName], project + " › " + d.Name,
                            RiskLevel.Review, $"{e.Name} project untouched for {idle} days. {e.HowToRebuild}", null);
                    }
                }
            }
        }

        foreach (var d in entries.OfType<DirectoryInfo>())
        {
            // The outputs set is empty unless this folder matched, so a plain folder's children
            // are all candidates apart from the fixed skip list and dot-folders.
            if (outputs.Contains(d.Name) || NeverDescend.Contains(d.Name) || d.Name.StartsWith('.')) continue;
            Visit(ctx, c, p, d.FullName, depth + 1, seen, ct);
        }
    }

    private sealed record Ecosystem(string Name, Func<IReadOnlyCollection<string>, bool> Matches, string[] Outputs, string HowToRebuild);
}
