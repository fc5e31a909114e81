/*
 * Finds reclaimable space with a fixed list of rules and a few shared collectors that turn folder
 * listings into graded junk items. Each rule pairs a category built by Cat with a delegate that
 * receives the context, that same category, the progress sink and a cancellation token. The
 * delegate fills the category either through AddItem or, for system areas and virtual disks, only
 * through its Informational text and size. All listing goes through SafeEntries, so missing or
 * unreadable folders and entries IsLink reports yield nothing instead of throwing. AddItem is the
 * single funnel: it keeps only paths the context allows, measures them, drops empty or too-young
 * finds, raises risk for recent changes or running owners, and appends under a lock.
 */
using Dalrovan.Core.Models;
using Dalrovan.Core.Scan;

namespace Dalrovan.Core.Cleanup;

// The catalogue of things Dalrovan knows how to recognise. Every path built here is a hard-coded
// join off a known Windows folder, never string concatenation of user input, and everything
// that comes back goes through CleanupContext.IsRemovable before it's offered.
//
// The bar for a rule: another tool (ideally the app itself) keeps exactly this data on disk,
// and deleting it is something the next app launch or the next restore can undo.
internal static class Rules
{
    /// <summary>
    /// Each entry is a Rule built from a category and a collector delegate; the delegate's c is
    /// that same category, so every AddItem call made from it lands in that category's Items.
    /// </summary>
    public static readonly IReadOnlyList<Rule> All =
    [
        // ---------------------------------------------------------------- Windows
        new(Cat("temp", JunkGroup.System, "Temporary Files",
                "Your own temporary folder. Only items nobody has touched for a few days are listed.",
                RiskLevel.Review),
            (ctx, c, p, ct) => Children(ctx, c, p, ct, ctx.Folders.Temp, RiskLevel.Review,
                $"Temporary item not changed for {ctx.TempFileAgeDays}+ days. Apps normally delete these themselves.",
                minAgeDays: ctx.TempFileAgeDays,
                filter: name => !name.Contains("dalrovan", StringComparison.OrdinalIgnoreCase))),

        new(Cat("errorReports", JunkGroup.System, "Error Reports & Crash Dumps",
                "Reports Windows Error Reporting has already processed, and memory dumps from apps that crashed.",
                RiskLevel.Safe),
            (ctx, c, p, ct) =>
            {
                // Aggregate turns each error-report folder into a single line, so individual
                // reports are never offered one by one; a folder that is missing or empty adds
                // nothing.
                Aggregate(ctx, c, p, ct, ctx.L(@"Microsoft\Windows\WER\ReportArchive"),
                    "Archived error reports", RiskLevel.Safe,
                    "Already sent or processed by Windows Error Reporting.");
                Aggregate(ctx, c, p, ct, ctx.L(@"Microsoft\Windows\WER\ReportQueue"),
                    "Queued error reports", RiskLevel.Safe,
                    "Reports waiting to be sent. Windows stops retrying old ones anyway.");
                // Dumps go through Children instead, one item per dump at Review, so a single dump
                // the user still needs can be kept while the rest are removed.
                Children(ctx, c, p, ct, ctx.L("CrashDumps"), RiskLevel.Review,
                    "Crash dump. Keep it if you plan to send it to the app's developer.");
            }),

        new(Cat("thumbnails", JunkGroup.System, "Thumbnail & Icon Cache",
                "Previews File Explorer keeps for pictures, videos and icons.",
                RiskLevel.Safe),
            (ctx, c, p, ct) => AggregateFiles(ctx, c, p, ct, ctx.L(@"Microsoft\Windows\Explorer"),
                "Thumbnail and icon cache", RiskLevel.Safe,
                "File Explorer rebuilds previews as you browse. Files it's using right now are skipped.",
                name => (name.StartsWith("thumbcache_", StringComparison.OrdinalIgnoreCase) ||
                         name.StartsWith("iconcache_", StringComparison.OrdinalIgnoreCase)) &&
                        name.EndsWith(".db", StringComparison.OrdinalIgnoreCase))),

        new(Cat("webCache", JunkGroup.System, "Windows Web Cache",
                "Downloaded web content kept by Windows components, Office and embedded web views.",
                RiskLevel.Safe),
            (ctx, c, p, ct) => Aggregate(ctx, c, p, ct, ctx.L(@"Microsoft\Windows\INetCache"),
                "Internet cache", RiskLevel.Safe,
                "Web content cache. It downloads again when needed.")),

        new(Cat("shaderCaches", JunkGroup.System, "Graphics Shader Caches",
                "Compiled shaders kept by DirectX and the graphics driver. Games rebuild them, sometimes with a short stutter.",
                RiskLevel.Safe),
            (ctx, c, p, ct) =>
            {
                // Each cache location is tried independently; a vendor folder that does not exist
                // yields no item, so a machine with only one graphics vendor gets only that
                // vendor's lines.
                Aggregate(ctx, c, p, ct, ctx.L("D3DSCache"), "DirectX shader cache", RiskLevel.Safe,
                    "Compiled graphics shaders. They're rebuilt the next time a game or app needs them.");
                Aggregate(ctx, c, p, ct, ctx.L(@"NVIDIA\DXCache"), "NVIDIA DirectX cache", RiskLevel.Safe,
                    "Compiled graphics shaders. They're rebuilt the next time a game or app needs them.");
                Aggregate(ctx, c, p, ct, ctx.L(@"NVIDIA\GLCache"), "NVIDIA OpenGL cache", RiskLevel.Safe,
                    "Compiled graphics shaders. They're rebuilt the next time a game or app needs them.");
                // This location is rooted in LocalLow, so it is joined with Path.Combine directly
                // instead of going through the helper the neighbouring lines use.
                Aggregate(ctx, c, p, ct, Path.Combine(ctx.Folders.LocalLow, "NVIDIA", "PerDriverVersion", "DXCache"),
                    "NVIDIA per-driver cache", RiskLevel.Safe,
                    "Compiled graphics shaders. They're rebuilt the next time a game or app needs them.");
                Aggregate(ctx, c, p, ct, ctx.L(@"AMD\DxCache"), "AMD DirectX cache", RiskLevel.Safe,
                    "Compiled graphics shaders. They're rebuilt the next time a game or app needs them.");
                Aggregate(ctx, c, p, ct, ctx.L(@"AMD\DxcCache"), "AMD shader compiler cache", RiskLevel.Safe,
                    "Compiled graphics shaders. They're rebuilt the next time a game or app needs them.");
                Aggregate(ctx, c, p, ct, ctx.L(@"AMD\GLCache"), "AMD OpenGL cache", RiskLevel.Safe,
                    "Compiled graphics shaders. They're rebuilt the next time a game or app needs them.");
                Aggregate(ctx, c, p, ct, ctx.L(@"Intel\ShaderCache"), "Intel shader cache", RiskLevel.Safe,
                    "Compiled graphics shaders. They're rebuilt the next time a game or app needs them.");
            }),

        new(Cat("systemAreas", JunkGroup.System, "Windows Update & System Temp",
                "System-wide files that need administrator rights to remove.",
                RiskLevel.Advanced),
            (ctx, c, p, ct) =>
            {
                // Informational only. Dalrovan never deletes system locations.
                long bytes = 0;
                // The four system paths are measured only when they exist, and their sizes are
                // summed into one figure; no JunkItem is ever created here, so nothing in these
                // locations can reach deletion.
                foreach (var path in new[]
                {
                    Path.Combine(ctx.Folders.WindowsDir, @"SoftwareDistribution\Download"),
                    Path.Combine(ctx.Folders.WindowsDir, "Temp"),
                    Path.Combine(ctx.Folders.ProgramData, @"Microsoft\Windows\WER"),
                    Path.Combine(ctx.Folders.SystemDrive, "Windows.old"),
                })
                {
                    if (Directory.Exists(path)) bytes += DiskUsage.Measure(path, p, ct).Bytes;
                }
                // When none of the paths exist, or all of them measure zero, the category gets no
                // informational size or text at all instead of showing zero.
                if (bytes <= 0) return;
                c.InformationalSize = bytes;
                c.Informational =
                    "At least this much is in Windows Update downloads, the system temp folder, system error reports and " +
                    "any previous Windows installation. Dalrovan doesn't remove these without administrator rights. " +
                    "Use Settings › System › Storage › Temporary files, which Windows runs safely.";
            }),

        // ---------------------------------------------------------------- Desktop apps
        new(Cat("appCaches", JunkGroup.Application, "Application Caches",
                "Cache folders of desktop apps such as Slack, Discord, Spotify, Zoom and other Electron apps.",
                RiskLevel.Safe),
            (ctx, c, p, ct) =>
            {
                // Three roots are scanned for top-level app folders; each folder yields at most
                // one item that bundles every cache folder found inside it, titled from the folder
                // name.
                foreach (var root in new[] { ctx.Folders.LocalAppData, ctx.Folders.RoamingAppData, ctx.Folders.LocalLow })
                foreach (var dir in SafeDirs(root))
                {
                    ct.ThrowIfCancellationRequested();
                    // Claimed names have their own rules, and -updater folders belong to the
                    // update-leftovers rule below, so skipping them keeps the same bytes from
                    // being listed twice.
                    if (ClaimedAppFolders.Contains(dir.Name) || dir.Name.EndsWith("-updater", StringComparison.OrdinalIgnoreCase)) continue;

                    var found = new List<string>();
                    // The search starts at depth 1 with maxDepth 4, so a matching folder counts
                    // only if it sits at most four levels below the app folder; serviceWorker also
                    // picks up the service-worker cache children.
                    FindNamed(dir.FullName, CacheFolderNames, depth: 1, maxDepth: 4, found, ct, serviceWorker: true);
                    if (found.Count == 0) continue;

                    // Owners gives both the lowercased name and its space-free form, so IsRunning
                    // is asked about both spellings before the item's risk is settled.
                    AddItem(ctx, c, p, ct, found,
                        title: AppTitle(dir.Name),
                        risk: RiskLevel.Safe,
                        reason: "App cache. The app downloads or rebuilds it when needed.",
                        owners: Owners(dir.Name));
                }
            }),

        new(Cat("appLogs", JunkGroup.Application, "Application Logs",
                "Log folders apps write while they run. Useful only when troubleshooting.",
                RiskLevel.Safe),
            (ctx, c, p, ct) =>
            {
                // Only the two AppData roots are searched for logs, and only three levels deep,
                // with log and logs as the wanted names.
                foreach (var root in new[] { ctx.Folders.LocalAppData, ctx.Folders.RoamingAppData })
                foreach (var dir in SafeDirs(root))
                {
                    if (ClaimedAppFolders.Contains(dir.Name)) continue;
                    var found = new List<string>();
                    FindNamed(dir.FullName, new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "logs", "log" },
                        depth: 1, maxDepth: 3, found, ct);

                    // Unlike caches, each log folder becomes its own item, so the LogAgeDays limit
                    // is judged per folder: one busy log folder does not hide an idle sibling.
                    foreach (var log in found)
                    {
                        AddItem(ctx, c, p, ct, [log], $"{AppTitle(dir.Name)} logs", RiskLevel.Safe,
                            $"No new log entries for {ctx.LogAgeDays}+ days. Apps start new logs as they run.",
                            owners: Owners(dir.Name), minAgeDays: ctx.LogAgeDays);
                    }
                }
            }),

        new(Cat("updaterLeftovers", JunkGroup.Application, "App Update Leftovers",
                "Installers that apps downloaded to update themselves and left behind.",
                RiskLevel.Safe),
            (ctx, c, p, ct) =>
            {
                // The updater temp folder is aggregated with no age limit, so everything in it is
                // offered whenever it holds anything.
                Aggregate(ctx, c, p, ct, ctx.L("SquirrelTemp"), "Squirrel installer temp", RiskLevel.Safe,
                    "Temporary files from app updaters. The update has already been applied.");

                // <App>-updater folders directly under %LocalAppData%
                foreach (var app in SafeDirs(ctx.Folders.LocalAppData))
                {
                    // For a folder named foo-updater, the range slice drops the -updater suffix,
                    // AppTitle turns foo into Foo, and the item is titled Foo update files;
                    // minAgeDays 1 drops the whole folder when DaysAgo for its newest change is
                    // below 1.
                    if (app.Name.EndsWith("-updater", StringComparison.OrdinalIgnoreCase))
                        Aggregate(ctx, c, p, ct, app.FullName, $"{AppTitle(app.Name[..^"-updater".Length])} update files",
                            RiskLevel.Safe,
                            "Downloaded update installer. The app downloads a fresh one for its next update.",
                            minAgeDays: 1);
                }
            }),

        // ---------------------------------------------------------------- Developer
        new(Cat("packageCaches", JunkGroup.Developer, "Package Manager Caches",
                "Download caches for npm, Yarn, pnpm, pip, uv, NuGet, Gradle, Maven, Cargo, Go and Bun.",
                RiskLevel.Safe),
            (ctx, c, p, ct) =>
            {
                // Most caches are aggregated child by child, so the cache root folder itself stays
                // and only its contents are offered; the owners name processes whose running state
                // lifts an item to Review.
                Aggregate(ctx, c, p, ct, ctx.L("npm-cache"), "npm cache", RiskLevel.Safe,
                    "Download cache. Packages are fetched again the next time a project needs them.",
                    owners: [ "node", "npm" ]);
                Aggregate(ctx, c, p, ct, ctx.L(@"Yarn\Cache"), "Yarn cache", RiskLevel.Safe,
                    "Download cache. Packages are fetched again the next time a project needs them.",
                    owners: [ "node", "yarn" ]);
                Aggregate(ctx, c, p, ct, ctx.L(@"Yarn\Berry\cache"), "Yarn Berry cache", RiskLevel.Safe,
                    "Download cache. Packages are fetched again the next time a project needs them.",
                    owners: [ "node", "yarn" ]);
                // The store line is graded Review rather than Safe because projects link into it,
                // as its reason text says.
                Aggregate(ctx, c, p, ct, ctx.L(@"pnpm\store"), "pnpm store", RiskLevel.Review,
                    "pnpm links projects to this store. They reinstall what they need; `pnpm store prune` removes only unused packages.",
                    owners: [ "node", "pnpm" ]);
                Aggregate(ctx, c, p, ct, ctx.H(@".bun\install\cache"), "Bun cache", RiskLevel.Safe,
                    "Download cache. Packages are fetched again the next time a project needs them.",
                    owners: [ "bun" ]);
                Aggregate(ctx, c, p, ct, ctx.L(@"pip\cache"), "pip cache", RiskLevel.Safe,
                    "Download cache. Packages are fetched again the next time a project needs them.",
                    owners: [ "python", "pip" ]);
                Aggregate(ctx, c, p, ct, ctx.L(@"uv\cache"), "uv cache", RiskLevel.Safe,
                    "Download cache. Packages are fetched again the next time a project needs them.",
                    owners: [ "uv", "python" ]);
                Aggregate(ctx, c, p, ct, ctx.L(@"pypoetry\Cache"), "Poetry cache", RiskLevel.Safe,
                    "Download cache. Packages are fetched again the next time a project needs them.",
                    owners: [ "python", "poetry" ]);
                Aggregate(ctx, c, p, ct, ctx.L(@"NuGet\v3-cache"), "NuGet HTTP cache", RiskLevel.Safe,
                    "Download cache. Packages are fetched again the next time a project needs them.",
                    owners: [ "dotnet", "devenv", "rider64" ]);
                Aggregate(ctx, c, p, ct, ctx.L(@"NuGet\plugins-cache"), "NuGet plugins cache", RiskLevel.Safe,
                    "Download cache. Packages are fetched again the next time a project needs them.",
                    owners: [ "dotnet", "devenv" ]);
                // Whole offers the folder itself as one path rather than its children, and takes
                // no minAgeDays, so the folder is listed whatever the age of its newest change.
                Whole(ctx, c, p, ct, ctx.H(@".nuget\packages"), "NuGet global packages", RiskLevel.Review,
                    "Every package your .NET projects have restored. It's re-downloaded on the next restore; offline builds fail until then.",
                    owners: [ "dotnet", "devenv", "rider64" ]);
                Aggregate(ctx, c, p, ct, ctx.H(@".gradle\caches"), "Gradle caches", RiskLevel.Review,
                    "Gradle's dependency and build caches. The next build downloads and rebuilds them, which takes a while.",
                    owners: [ "java", "studio64", "idea64" ]);
                Aggregate(ctx, c, p, ct, ctx.H(@".gradle\wrapper\dists"), "Gradle wrapper distributions", RiskLevel.Review,
                    "Downloaded Gradle versions. Each project downloads the one it needs again.",
                    owners: [ "java", "studio64", "idea64" ]);
                Whole(ctx, c, p, ct, ctx.H(@".m2\repository"), "Maven repository", RiskLevel.Review,
                    "Maven's local repository. It's re-downloaded on the next build.",
                    owners: [ "java", "idea64" ]);
                Aggregate(ctx, c, p, ct, ctx.H(@".cargo\registry\cache"), "Cargo download cache", RiskLevel.Safe,
                    "Download cache. Packages are fetched again the next time a project needs them.",
                    owners: [ "cargo", "rustc" ]);
                Aggregate(ctx, c, p, ct, ctx.H(@".cargo\registry\src"), "Cargo unpacked sources", RiskLevel.Safe,
                    "Unpacked crate sources. Cargo unpacks them again from its cache or the registry.",
                    owners: [ "cargo", "rustc" ]);
                Aggregate(ctx, c, p, ct, ctx.L("go-build"), "Go build cache", RiskLevel.Safe,
                    "Go's build cache. `go build` rebuilds it.",
                    owners: [ "go" ]);
                Whole(ctx, c, p, ct, ctx.H(@"go\pkg\mod"), "Go module cache", RiskLevel.Review,
                    "Downloaded Go modules. They're fetched again on the next build.",
                    owners: [ "go" ]);
                Aggregate(ctx, c, p, ct, ctx.L(@"node-gyp\Cache"), "node-gyp headers", RiskLevel.Safe,
                    "Download cache. Packages are fetched again the next time a project needs them.",
                    owners: [ "node" ]);
                Aggregate(ctx, c, p, ct, ctx.L("ms-playwright"), "Playwright browsers", RiskLevel.Review,
                    "Browser builds for Playwright tests. Reinstall with `npx playwright install`.",
                    owners: [ "node" ]);
                Aggregate(ctx, c, p, ct, ctx.L(@"Cypress\Cache"), "Cypress binaries", RiskLevel.Review,
                    "Cypress test runner downloads. Reinstall with `npx cypress install`.",
                    owners: [ "cypress" ]);
            }),

        new(Cat("ideCaches", JunkGroup.Developer, "IDE Caches",
                "Caches kept by Visual Studio, VS Code and JetBrains IDEs. They're rebuilt when the IDE starts.",
                RiskLevel.Safe),
            (ctx, c, p, ct) =>
            {
                // IDE caches are taken as whole folders; a folder that is missing, or is itself a
                // link, is skipped by Whole's check.
                Whole(ctx, c, p, ct, ctx.R(@"Code\CachedExtensionVSIXs"), "VS Code extension downloads", RiskLevel.Safe,
                    "Copies of extension installers VS Code already installed.", owners: [ "code" ]);

                // Every version folder under this root gets its own component-cache line, titled
                // with that folder's name; versions without a ComponentModelCache add nothing.
                foreach (var vs in SafeDirs(ctx.L(@"Microsoft\VisualStudio")))
                    Whole(ctx, c, p, ct, Path.Combine(vs.FullName, "ComponentModelCache"),
                        $"Visual Studio {vs.Name} component cache", RiskLevel.Safe,
                        "Visual Studio rebuilds its component cache on the next start.", owners: [ "devenv" ]);

                // Each product folder under this root contributes its caches subfolder, and one
                // shared owner list is used for all of them, so any of those IDE processes running
                // raises every line here to Review.
                foreach (var jb in SafeDirs(ctx.L("JetBrains")))
                    Whole(ctx, c, p, ct, Path.Combine(jb.FullName, "caches"), $"{jb.Name} caches", RiskLevel.Safe,
                        "JetBrains IDE caches. The IDE re-indexes on the next start.",
                        owners: [ "idea64", "rider64", "pycharm64", "webstorm64", "clion64", "goland64", "phpstorm64", "rubymine64", "datagrip64" ]);

                Whole(ctx, c, p, ct, ctx.L(@"Microsoft\TypeScript"), "TypeScript type cache", RiskLevel.Safe,
                    "Type definitions VS Code downloaded for IntelliSense. They're fetched again when needed.",
                    owners: [ "code" ]);
            }),

        new(Cat("staleProjects", JunkGroup.Developer, "Old Project Build Output",
                "node_modules, bin/obj, target and build folders in projects you haven't touched for a while.",
                RiskLevel.Review),
            StaleProjects.Collect),

        // Docker, WSL and the Android emulator keep their disk images where the user chose,
        // and Dalrovan can't tell a safe image from one a virtual machine still needs.
        new(Cat("virtualDisks", JunkGroup.Developer, "Virtual Disks (Docker, WSL, Android)",
                "Disk images that grow as you use them and don't shrink on their own.",
                RiskLevel.Advanced),
            (ctx, c, p, ct) =>
            {
                // total and parts are captured by the local Add function, and the emulator
                // measurement below feeds the same two variables.
                long total = 0;
                var parts = new List<string>();

                void Add(string label, IEnumerable<string> files)
                {
                    long bytes = 0;
                    foreach (var f in files)
                    {
                        // A file that vanishes or cannot be read between the existence check and
                        // this length read is counted as zero instead of failing the rule; only
                        // IOException is caught here.
                        try { bytes += new FileInfo(f).Length; } catch (IOException) { }
                    }
                    if (bytes <= 0) return;
                    total += bytes; parts.Add($"{label} {Formatting.Bytes(bytes)}");
                }

                // Docker Desktop has kept data-root under three names across versions.
                Add("Docker", new[]
                    {
                        ctx.L("Docker", "wsl", "disk", "docker_data.vhdx"),
                        ctx.L("Docker", "wsl", "data", "ext4.vhdx"),
                        ctx.L("Docker", "wsl", "main", "ext4.vhdx"),
                    }
                    .Where(File.Exists));

                // Linux disk images are looked for in two places: LocalState\ext4.vhdx inside each
                // folder under Packages, and ext4.vhdx inside each folder under wsl; both lists
                // are joined and summed as one WSL figure.
                Add("WSL", SafeDirs(ctx.L("Packages")).Select(d => Path.Combine(d.FullName, "LocalState", "ext4.vhdx")).Where(File.Exists)
                    .Concat(SafeDirs(ctx.L("wsl")).Select(d => Path.Combine(d.FullName, "ext4.vhdx")).Where(File.Exists)));

                // Emulator images are a whole folder tree, so they are measured with DiskUsage
                // instead of by per-file lengths.
                var avd = ctx.H(@".android\avd");
                if (Directory.Exists(avd))
                {
                    var bytes = DiskUsage.Measure(avd, p, ct).Bytes;
                    if (bytes > 0) { total += bytes; parts.Add($"Android emulators {Formatting.Bytes(bytes)}"); }
                }

                // With nothing found the category gets no informational text; otherwise the
                // labelled sizes, joined by commas, lead the message ahead of the manual cleanup
                // hints.
                if (total == 0) return;
                c.InformationalSize = total;
                c.Informational =
                    string.Join(", ", parts) + ". Dalrovan doesn't delete virtual disks. " +
                    "Docker: `docker system prune`. WSL: `wsl --manage <distro> --set-sparse true`, or compact the disk with Optimize-VHD. " +
                    "Android: remove emulators in Android Studio's Device Manager.";
            }),
    ];

    /// <summary>
    /// Lists one level only and skips nothing by attribute, so hidden and system entries, which
    /// .NET skips by default, are still listed; entries that cannot be opened are ignored instead
    /// of throwing.
    /// </summary>
    private static readonly EnumerationOptions Shallow = new()
    {
        IgnoreInaccessible = true,
        AttributesToSkip = FileAttributes.None,
        RecurseSubdirectories = false
    };

    /// <summary>
    /// Builds the JunkCategory every rule starts from; BaseRisk is the category-level grade, kept
    /// apart from each item's own risk.
    /// </summary>
    private static JunkCategory Cat(string id, JunkGroup g, string title, string summary, RiskLevel risk) =>
        new() { Id = id, Group = g, Title = title, Summary = summary, BaseRisk = risk };

    // ---------------------------------------------------------------- collectors

    /// Each child of <paramref name="dir"/> becomes its own item (e.g. each temp file).
    internal static void Children(CleanupContext ctx, JunkCategory c, ScanProgress p, CancellationToken ct,
        string dir, RiskLevel risk, string reason, int minAgeDays = 0, Func<string, bool>? filter = null, string[]? owners = null)
    {
        // Each entry is name-filtered, then measured and age-checked on its own, so with a limit
        // of 7 days an old temp file stays listed even when a sibling changed today.
        foreach (var entry in SafeEntries(dir))
        {
            ct.ThrowIfCancellationRequested();
            if (filter != null && !filter(entry.Name)) continue;
            AddItem(ctx, c, p, ct, [entry.FullName], entry.Name,
                risk, reason, owners, minAgeDays);
        }
    }

    /// The whole child listing becomes one line, for junk that's only safe in aggregate.
    internal static void Aggregate(CleanupContext ctx, JunkCategory c, ScanProgress p, CancellationToken ct,
        string dir, string title, RiskLevel risk, string reason, string[]? owners = null, int minAgeDays = 0)
    {
        // All children go into one AddItem call, so the age limit and the 24-hour check see only
        // the newest change among them: one child touched today makes the whole line Review, or
        // drops it when minAgeDays is set.
        var paths = SafeEntries(dir).Select(e => e.FullName).ToList();
        if (paths.Count == 0) return;
        AddItem(ctx, c, p, ct, paths, title, risk, reason, owners, minAgeDays);
    }

    /// Only the listed files, used for things like thumbnail databases.
    private static void AggregateFiles(CleanupContext ctx, JunkCategory c, ScanProgress p, CancellationToken ct,
        string dir, string title, RiskLevel risk, string reason, Func<string, bool> filter)
    {
        // Only plain files whose names pass the filter are kept, and subfolders are ignored;
        // escalateRecent is false, so a database changed within the day keeps the given risk
        // instead of being raised.
        var paths = SafeEntries(dir).Where(e => e is FileInfo && filter(e.Name)).Select(e => e.FullName).ToList();
        if (paths.Count == 0) return;
        AddItem(ctx, c, p, ct, paths, title, risk, reason, null, escalateRecent: false);
    }

    /// One whole folder. Used for things like NuGet's global package cache, where the folder itself is the unit.
    internal static void Whole(CleanupContext ctx, JunkCategory c, ScanProgress p, CancellationToken ct,
        string dir, string title, RiskLevel risk, string reason, string[]? owners = null)
    {
        // A missing folder, or a root that is itself a link, is skipped before anything is
        // measured, so a linked folder is never offered as a whole.
        if (!Directory.Exists(dir) || DirectoryWalker.IsLink(new DirectoryInfo(dir))) return;
        AddItem(ctx, c, p, ct, [dir], title, risk, reason, owners);
    }

    internal static void AddItem(
        CleanupContext ctx, JunkCategory c, ScanProgress p, CancellationToken ct,
        IReadOnlyList<string> paths, string title, RiskLevel risk, string reason,
        string[]? owners, int minAgeDays = 0, bool escalateRecent = true)
    {
        // Every path must pass IsRemovable before it is measured; if none pass, nothing is
        // measured and nothing is added.
        var kept = paths.Where(ctx.IsRemovable).ToList();
        if (kept.Count == 0) return;

        long bytes = 0;
        int files = 0;
        DateTime newest = DateTime.MinValue;
        foreach (var path in kept)
        {
            // Sizes and file counts add up across the kept paths, while the newest modification
            // time is the latest one among them all.
            var t = ctx.Measure(path, p, ct);
            bytes += t.Bytes;
            files += t.Files;
            if (t.NewestModifiedUtc > newest) newest = t.NewestModifiedUtc;
        }
        // Items that measure zero bytes, such as empty folders, are never offered.
        if (bytes <= 0) return;

        // An unreadable timestamp must never make something look years old.
        var datedKnown = newest > DateTime.MinValue.AddYears(1700);
        // newest stays at DateTime.MinValue when no timestamp came back, and anything not later
        // than the start of year 1701 counts as unknown, which skips the age limit entirely. For
        // example, minAgeDays 3 and a newest change DaysAgo reports as 2 gives 2 < 3, so the item
        // is dropped.
        if (minAgeDays > 0 && datedKnown && Formatting.DaysAgo(newest, ctx.NowUtc) < minAgeDays) return;

        // reasons starts with the caller's text; each escalation appends a sentence, and the list
        // is joined with spaces into the item's single reason string.
        var reasons = new List<string> { reason };
        var risk2 = risk;

        // A newest change under 24 hours before NowUtc, such as 5 hours, passes the risk through
        // Escalate with Review and adds the in-use note; undated items never get this.
        if (escalateRecent && datedKnown && (ctx.NowUtc - newest).TotalHours < 24)
        {
            risk2 = RiskLevelExtensions.Escalate(risk2, RiskLevel.Review);
            reasons.Add("Changed in the last day, so it may be in use.");
        }

        // Owners count only when at least one name is given; the same Escalate call is used, so an
        // item that is both recent and owned by a running app gets both notes.
        if (owners is { Length: > 0 } && ctx.IsRunning(owners))
        {
            risk2 = RiskLevelExtensions.Escalate(risk2, RiskLevel.Review);
            reasons.Add($"Its app is running. Close it first for a complete clean.");
        }

        // Collectors may run concurrently, so guard the list.
        lock (c.Items)
            c.Items.Add(new JunkItem(kept, title, bytes, files, datedKnown ? newest : null, risk2, string.Join(" ", reasons)));
    }

    // ---------------------------------------------------------------- app folder discovery

    // <Vendor>\<App>\<cache> is nested 2-3 deep (Spotify\Apps\browser\cache, Notion\Partitions\notion_partition\Cache),
    // so probe a small set of likely depths instead of walking whole AppData trees.
    private static void FindNamed(string dir, HashSet<string> names, int depth, int maxDepth, List<string> found,
        CancellationToken ct, bool serviceWorker = false)
    {
        // depth counts levels below the starting folder; once it passes maxDepth the branch ends
        // without listing anything.
        if (depth > maxDepth) return;
        foreach (var d in SafeDirs(dir))
        {
            ct.ThrowIfCancellationRequested();
            // A folder with a wanted name is recorded and not entered, so a cache nested inside
            // another cache is never collected twice.
            if (names.Contains(d.Name))
            {
                found.Add(d.FullName);
                continue;
            }
            // When serviceWorker is set, a Service Worker folder contributes only those of its
            // CacheStorage and ScriptCache children that exist, and the rest of it is not
            // searched.
            if (serviceWorker && d.Name.Equals("Service Worker", StringComparison.OrdinalIgnoreCase))
            {
                foreach (var child in new[] { "CacheStorage", "ScriptCache" })
                {
                    var path = Path.Combine(d.FullName, child);
                    if (Directory.Exists(path)) found.Add(path);
                }
                continue;
            }
            // node_modules trees are never descended into and never collected here.
            if (d.Name.Equals("node_modules", StringComparison.OrdinalIgnoreCase)) continue;

            // profile\User Data holds every profile; look inside it only once.
            if (d.Name.Equals("User Data", StringComparison.OrdinalIgnoreCase) && depth > 2) continue;
            // Recursion passes the same found list and flag down, so matches from every depth
            // accumulate in one list, in listing order.
            FindNamed(d.FullName, names, depth + 1, maxDepth, found, ct, serviceWorker);
        }
    }

    /// <summary>
    /// Only a lowercase first letter is raised: spotify becomes Spotify, while an empty name or one
    /// starting with a capital or a digit comes back unchanged.
    /// </summary>
    private static string AppTitle(string folder) =>
        folder is { Length: > 0 } && char.IsLower(folder[0]) ? char.ToUpperInvariant(folder[0]) + folder[1..] : folder;

    /// Folder names that belong to a known app or tool, so the generic app scan doesn't report
    /// the same files twice.
    private static readonly HashSet<string> ClaimedAppFolders = new(StringComparer.OrdinalIgnoreCase)
    {
        "Microsoft", "Google", "BraveSoftware", "Mozilla", "Opera Software", "Vivaldi",
        "Chromium", "Packages", "Temp", "Programs", "Dalrovan",
        "NVIDIA", "NVIDIA Corporation", "AMD", "Intel", "D3DSCache",
        "npm-cache", "npm", "Yarn", "pnpm", "pip", "uv", "pypoetry", "NuGet", "go-build", "JetBrains", "Docker", "CrashDumps", "SquirrelTemp",
        "ms-playwright", "Cypress", "node-gyp",
        "ConnectedDevicesPlatform", "Comms", "Application Data",
        "History", "Temporary Internet Files", "Package Cache",
    };

    /// Cache-shaped folder names looked for inside app folders.
    private static readonly HashSet<string> CacheFolderNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "Cache", "Code Cache", "GPUCache", "DawnCache", "DawnGraphiteCache", "DawnWebGPUCache",
        "GrShaderCache", "ShaderCache", "CachedData",
    };

    /// <summary>
    /// For My App this returns my app and myapp; a name without spaces gives the same string twice.
    /// </summary>
    private static string[] Owners(string folder) => [ folder.ToLowerInvariant(), folder.Replace(" ", "").ToLowerInvariant() ];

    // ---------------------------------------------------------------- helpers

    internal static IEnumerable<FileSystemInfo> SafeEntries(string dir)
    {
        // A missing folder yields an empty list, so every collector can call this on paths that
        // may not exist.
        if (!Directory.Exists(dir)) return [];
        try
        {
            // ToList runs the enumeration inside the try, so IO and access errors raised while
            // listing are caught here rather than later in the caller; entries IsLink reports are
            // dropped before the list is built.
            return new DirectoryInfo(dir).EnumerateFileSystemInfos("*", Shallow)
                .Where(e => !DirectoryWalker.IsLink(e))
                .ToList();
        }
        catch (Exception ex) when ((ex is IOException) || (ex is UnauthorizedAccessException)) { return []; }
    }

    /// <summary>
    /// The same listing filtered to directories, so missing folders, errors and links are handled
    /// exactly as in SafeEntries.
    /// </summary>
    internal static IEnumerable<DirectoryInfo> SafeDirs(string dir) => SafeEntries(dir).OfType<DirectoryInfo>();
}
