/*
 * Scan walks the fixed browser table and skips any browser whose data root folder is absent. For
 * each remaining browser it lists the profiles and hands each kind of data to Add as a set of
 * candidate paths. Add keeps the paths that exist and pass the caller's isRemovable filter,
 * measures them, and appends one item only if they hold bytes. Each browser's report gathers its
 * profile names and items, and is flagged as running when any of its process names is in the
 * caller's set.
 */
using Dalrovan.Core.Cleanup;
using Dalrovan.Core.Models;
using Dalrovan.Core.Safety;
using Dalrovan.Core.Scan;

namespace Dalrovan.Core.Browsers;

/// Per-browser storage, split by what it is rather than lumped together. A user who wants a
/// faster browser wants the cache; one who wants a private history wants the history. They
/// are different decisions, so they are different items — each with its own size, each ticked
/// (or not) on its own.
public static class BrowserCleaner
{
    /// <summary>
    /// Both helpers put the app-data folder first and spread the given segments after it, so L(f,
    /// "Vivaldi", "User Data") yields LocalAppData\Vivaldi\User Data.
    /// </summary>
    static string L(UserFolders f, params string[] p) => Path.Combine([f.LocalAppData, .. p]);
    static string R(UserFolders f, params string[] p) => Path.Combine([f.RoamingAppData, .. p]);

    /// <summary>
    /// Each entry holds an id, a display name, an engine, process names and a data-root function.
    /// Only Opera also supplies a cache-root function, and Scan checks the id "opera" to pick its
    /// single-profile layout.
    /// </summary>
    public static readonly IReadOnlyList<BrowserDefinition> Browsers =
    [
        // Every Chromium browser keeps its data under its vendor's name.
        new("edge", "Microsoft Edge", BrowserEngine.Chromium, ["msedge"],
            f => L(f, "Microsoft", "Edge", "User Data")),
        new("chrome", "Google Chrome", BrowserEngine.Chromium, ["chrome"],
            f => L(f, "Google", "Chrome", "User Data")),
        new("brave", "Brave", BrowserEngine.Chromium, ["brave"],
            f => L(f, "BraveSoftware", "Brave-Browser", "User Data")),
        new("vivaldi", "Vivaldi", BrowserEngine.Chromium, ["vivaldi"],
            f => L(f, "Vivaldi", "User Data")),

        // Opera is the exception of the family: its profile is the data folder itself, under
        // Roaming, and its cache lives in a matching folder under Local.
        new("opera", "Opera", BrowserEngine.Chromium, ["opera"],
            f => R(f, "Opera Software", "Opera Stable"), f => L(f, "Opera Software", "Opera Stable")),

        new("chromium", "Chromium", BrowserEngine.Chromium, ["chromium"],
            f => L(f, "Chromium", "User Data")),

        new("firefox", "Firefox", BrowserEngine.Firefox, ["firefox"],
            f => L(f, "Mozilla", "Firefox", "Profiles")),
    ];

    // The cache subfolders a Chromium profile keeps. Every one is rebuilt by the browser on
    // demand; the first page that needs one pays the rebuild.
    static readonly string[] ProfileCache =
    [
        "Cache", "Code Cache", "GPUCache",
        "DawnCache", "DawnGraphiteCache", "DawnWebGPUCache",
        "Media Cache",
        Path.Combine("Service Worker", "CacheStorage"),
        Path.Combine("Service Worker", "ScriptCache"),
    ];

    // The User Data root also carries the browser's own shader caches, shared by all
    // profiles, and Crashpad's reports. Rebuilt on the next launch.
    static readonly string[] BrowserCache =
    [
        "GrShaderCache", "ShaderCache", "GraphiteDawnCache",
        Path.Combine("Crashpad", "reports"),
    ];

    // The history files and their SQLite journals — the browsing record itself.
    static readonly string[] HistoryFiles =
        ["History", "History-journal", "Visited Links", "Top Sites", "Top Sites-journal"];

    // Storage the sites wrote, which is what "clear browsing data" clears. Signing in is
    // the cost, and saying so is how this stays on the user's side of that line.
    static readonly string[] SiteData =
    [
        Path.Combine("Network", "Cookies"), Path.Combine("Network", "Cookies-journal"),
        "Cookies", "Cookies-journal",
        "Local Storage", "Session Storage", "IndexedDB",
        Path.Combine("Service Worker", "Database"),
    ];

    // The caches Firefox keeps in its local profile folders.
    static readonly string[] FirefoxCache = ["cache2", "startupCache", "thumbnails", "jumpListCache"];

    /// <summary>
    /// The result holds one report per browser whose data root exists, in table order, so it is
    /// empty when no browser folder is found. isRemovable sees only paths that already exist.
    /// </summary>
    public static List<BrowserReport> Scan(UserFolders folders, IReadOnlySet<string> running,
        Func<string, bool> isRemovable, ScanProgress? progress = null, CancellationToken ct = default)
    {
        var reports = new List<BrowserReport>();

        foreach (var b in Browsers)
        {
            // Cancellation is checked once per browser, and the token also goes into every
            // measurement inside Add.
            ct.ThrowIfCancellationRequested();

            var root = b.DataRoot(folders);
            if (!Directory.Exists(root)) continue;

            var items = new List<BrowserItem>();
            // Profile names are recorded even when a profile yields no items, so the report lists
            // every profile found.
            var names = new List<string>();

            if (b.Engine == BrowserEngine.Chromium)
            {
                // Opera's data folder is its single profile; the others hold Default and
                // Profile N under User Data.
                IEnumerable<string> dirs = b.Id == "opera" ? [root] : Profiles(root);
                // Apart from Opera, the profiles are subfolders named exactly "Default" or
                // starting with "Profile " under an ordinal, case-sensitive match. "Profile 1"
                // counts, while "System Profile" and "Guest Profile" do not.
                foreach (var dir in dirs)
                {
                    // Opera's folder is named "Opera Stable", so its one profile is labelled
                    // "Default" instead.
                    var profile = b.Id == "opera" ? "Default" : Path.GetFileName(dir);
                    names.Add(profile);

                    // CacheRoot is null for every browser except Opera, so cacheBase falls back to
                    // the profile folder. Both concatenated lists are then identical, and Distinct
                    // in Add collapses them. For Opera, cache is looked for under both Local and
                    // Roaming.
                    var cacheBase = b.CacheRoot?.Invoke(folders) ?? dir;

                    // Cache, history and site data get rising risk levels (Safe, Review, Advanced)
                    // and stay three separate items per profile.
                    Add(items, b, profile, BrowserDataKind.Cache,
                        ProfileCache.Select(p => Path.Combine(cacheBase, p))
                            .Concat(ProfileCache.Select(p => Path.Combine(dir, p))),
                        RiskLevel.Safe, isRemovable, progress, ct);

                    Add(items, b, profile, BrowserDataKind.History,
                        HistoryFiles.Select(p => Path.Combine(dir, p)), RiskLevel.Review, isRemovable, progress, ct);

                    Add(items, b, profile, BrowserDataKind.SiteData,
                        SiteData.Select(p => Path.Combine(dir, p)), RiskLevel.Advanced, isRemovable, progress, ct);
                }

                // Shared by all profiles, so reported as its own item; Opera has no
                // User Data root above its profile.
                if (b.Id != "opera")
                    Add(items, b, "All profiles", BrowserDataKind.Cache,
                        BrowserCache.Select(p => Path.Combine(root, p)), RiskLevel.Safe, isRemovable, progress, ct);
            }
            else
            {
                // Firefox's profiles are named <random>.<name>, so there is no fixed
                // folder to look for the way Chromium has Default.
                foreach (var dir in Rules.SafeDirs(root))
                {
                    // The whole folder name, such as a random prefix plus ".default-release",
                    // serves as the profile label.
                    names.Add(dir.Name);
                    Add(items, b, dir.Name, BrowserDataKind.Cache,
                        FirefoxCache.Select(p => Path.Combine(dir.FullName, p)), RiskLevel.Safe, isRemovable, progress, ct);
                }
            }

            // A running browser still gets a report, with what it holds, because that is
            // exactly when a user most wants to know what they are being asked to close.
            reports.Add(new BrowserReport(b,
                Running: b.ProcessNames.Any(running.Contains),
                Profiles: names,
                Items: items));
        }

        return reports;
    }

    // The profiles of a Chromium User Data folder: Default and Profile N. Everything else
    // there is shared by the browser as a whole — not one profile's browsing data.
    static IEnumerable<string> Profiles(string userData) =>
        Rules.SafeDirs(userData)
             .Where(d => d.Name == "Default" ||
                         d.Name.StartsWith("Profile ", StringComparison.Ordinal))
             .Select(d => d.FullName)
             .ToList();

    /// <summary>
    /// Add turns one profile's candidate paths for one data kind into at most one item.
    /// </summary>
    static void Add(List<BrowserItem> items, BrowserDefinition b, string profile, BrowserDataKind kind,
        IEnumerable<string> candidates, RiskLevel risk, Func<string, bool> isRemovable,
        ScanProgress? progress, CancellationToken ct)
    {
        // Duplicates are removed without regard to case, keeping the first spelling. Existence is
        // tested before isRemovable, so the filter never sees missing paths.
        var paths = candidates.Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(p => File.Exists(p) || Directory.Exists(p))
            .Where(isRemovable)
            .ToList();

        // No item is produced when none of the candidates exist or all are rejected.
        if (paths.Count == 0) return;

        // Measured per path, so an item's size is its own bytes rather than a share of the
        // whole browser's.
        var bytes = paths.Sum(p => DiskUsage.Measure(p, progress, ct).Bytes);
        // Existing but empty paths are dropped too. A profile whose Cache and GPUCache folders
        // measure 0 bytes adds no cache item.
        if (bytes <= 0) return;

        // The item carries the exact surviving paths, so only what was measured is later cleared.
        items.Add(new BrowserItem(b.Id, profile, kind, paths, bytes, risk, BrowserDataKinds.Explanation(kind)));
    }
}
