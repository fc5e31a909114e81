/*
 * Decides which folders may be compressed and which are worth it. WhyNot checks a path against the
 * allowed roots and a series of excluded locations, and returns the first reason that applies or
 * null. Find walks an existing storage tree and asks the supplied whyNot about each folder that is
 * cold or already known as a stale project or unused app, keeping the highest such folder. It then
 * groups the scanned files under those folders to estimate savings and rank them.
 */
using Dalrovan.Core.Safety;
using Dalrovan.Core.Scan;

namespace Dalrovan.Core.Storage;

/// <summary>
/// Finds the folders a person can actually recover space from by compressing them.
///
/// <para>
/// Compression is transparent: the folder keeps its paths and apps open its files normally,
/// and it can be switched off again. That makes it the right tool for large folders that
/// simply aren't used any more, such as a project untouched for months or an app nobody runs.
/// </para>
/// </summary>
public static class CompressionAdvisor
{
    /// <summary>Smallest folder worth compressing. Below this the saving rounds to nothing.</summary>
    public const long MinimumFolder = 200L * 1024 * 1024;

    /// <summary>Smallest estimated saving worth offering.</summary>
    public const long MinimumSaving = 50L * 1024 * 1024;

    /// <summary>
    /// Everything that would be wrong to touch, given where it lives.
    ///
    /// <para>
    /// This is *why not*, not *whether it qualifies*. Returns null when the folder may be
    /// compressed, otherwise the reason it may not.
    /// </para>
    /// </summary>
    public static string? WhyNot(string path, UserFolders f, IEnumerable<string> extraRoots, string dataDirectory)
    {
        // A path that fails to normalize returns its error, or a generic message when none is
        // given. Every later comparison uses the normalized form p.
        if (!WinPath.TryNormalize(path, out var p, out var err)) return err ?? "Not a valid path.";
        // The profile home is always an allowed root and is placed first, with the added drives
        // after it.
        var roots = extraRoots.Select(Normalize).Prepend(Normalize(f.Home)).ToList();
        if (!roots.Any(r => WinPath.IsInside(p, r)))
            return "Dalrovan only compresses folders in your profile and the drives you added in Settings.";

        // This check comes before the whole-folder test, so a system folder gets this reason
        // rather than the broader one.
        foreach (var g in new[] { f.WindowsDir, f.ProgramFiles, f.ProgramFilesX86, f.ProgramData })
            if (WinPath.IsInside(p, Normalize(g)) || WinPath.Comparer.Equals(p, Normalize(g)))
                return "Windows and installed programs are left alone.";

        // A root or a well-known folder is too broad to compress as a whole.
        var whole = new[] { f.Home, f.LocalAppData, f.RoamingAppData, f.LocalLow, Path.Combine(f.Home, "AppData"),
            f.Downloads, f.Desktop, f.Documents, f.Pictures, f.Music, f.Videos, f.Temp, Path.Combine(f.LocalAppData, "Programs") }
            .Concat(roots);
        // Only exact matches are refused here. A folder inside Documents, for example, goes on to
        // the remaining checks.
        if (whole.Any(k => WinPath.Comparer.Equals(p, Normalize(k))))
            return "Choose a folder inside it rather than the whole folder.";

        // Temp itself is already refused by the whole-folder check, so only folders beneath it
        // reach this.
        if (WinPath.IsInside(p, Normalize(f.Temp))) return "Temporary files are cleaned, not compressed.";
        if (WinPath.IsInside(p, Normalize(dataDirectory)) || WinPath.Comparer.Equals(p, Normalize(dataDirectory)))
            return "That's Dalrovan's own data.";
        // Cloud-synced folders are freed up by the cloud app instead.
        if (f.CloudRoots.Any(c => WinPath.IsInside(p, Normalize(c)) || WinPath.Comparer.Equals(p, Normalize(c))))
            return "Cloud-synced folders aren't compressed; free them up from the cloud app instead.";

        // App and system data under AppData\Local belongs to the app that keeps it there.
        foreach (var part in new[] { "Packages", "Docker", "wsl", "Microsoft", "Temp" })
            if (WinPath.IsInside(p, Normalize(Path.Combine(f.LocalAppData, part)))
                || WinPath.Comparer.Equals(p, Normalize(Path.Combine(f.LocalAppData, part))))
                return $"App and system data in AppData\\Local\\{part} is left alone.";
        // Reaching here means the path is under an allowed root and matched no exclusion.
        return null;
    }

    /// <summary>Subfolders that mark a folder as something someone works in.</summary>
    public static readonly IReadOnlySet<string> ProjectParts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "node_modules", ".git", ".next", ".nuxt", ".pnpm", ".pnpm-store", "target", "build", "dist", "out",
        ".gradle", ".vs", "bin", "obj", "packages", ".venv", "venv", "__pycache__", ".tox", ".dart_tool",
        ".angular", ".turbo", ".cache", "vendor",
    };

    /// <summary>
    /// Folders that are worth compressing, taken from the scan we already did rather than by
    /// scanning again.
    ///
    /// <para>
    /// Walks down from the top and takes the *highest* folder that qualifies, so a project
    /// folder with twenty subfolders is one entry rather than twenty near-copies of it.
    /// </para>
    /// </summary>
    public static List<CompressionCandidate> Find(
        StorageNode root, IReadOnlyList<FileRecord> records, Func<string, string?> whyNot,
        DateTime nowUtc, int coldDays,
        IReadOnlySet<string>? staleProjects = null, IReadOnlySet<string>? unusedApps = null)
    {
        // With coldDays = 90 the cutoff is 90 days before nowUtc, so a folder whose newest change
        // is 120 days old counts as cold.
        var cutoff = nowUtc.AddDays(-coldDays);
        var picked = new List<StorageNode>();
        void Descend(StorageNode n, int depth)
        {
            // Stops at files, at folders under MinimumFolder and at anything deeper than six
            // levels below root.
            if (!n.IsDirectory || n.Size < MinimumFolder || depth > 6) return;
            // Build and tool folders such as node_modules are never picked or entered, and neither
            // are dot-folders directly under root. The root itself is exempt from both tests.
            if (depth > 0 && (ProjectParts.Contains(n.Name) || (depth == 1 && n.Name.StartsWith('.')))) return;

            var known = staleProjects?.Contains(n.Path) == true || unusedApps?.Contains(n.Path) == true;
            // The root is never a candidate. A folder is picked when it is cold or already known
            // and whyNot allows it. The return means nothing below it is examined, so picked
            // folders never nest.
            if (depth > 0 && (n.NewestModifiedUtc < cutoff || known) && whyNot(n.Path) is null)
            {
                picked.Add(n);
                return;
            }
            // A folder that doesn't qualify is split into its children, and each child is judged
            // on its own.
            foreach (var c in n.Children) Descend(c, depth + 1);
        }
        Descend(root, 0);
        if (picked.Count == 0) return new List<CompressionCandidate>();

        // The files inside each picked folder, gathered in one pass over the records by walking
        // up from each file to the nearest picked folder.
        //
        // The boolean records whether the folder holds a large file that never compresses
        // (already compressed archives and the like). Such a folder is not a candidate.
        var index = picked.ToDictionary(
            p => p.Path,
            _ => (List: new List<(string Path, long Size)>(), NeverCompress: false),
            StringComparer.OrdinalIgnoreCase);
        foreach (var r in records)
        {
            // Walks up from the file's directory until it finds a picked folder or
            // GetDirectoryName returns null past the drive root. Because picked folders don't
            // nest, each file lands in at most one.
            for (var d = Path.GetDirectoryName(r.Path); d is not null; d = Path.GetDirectoryName(d))
                if (index.TryGetValue(d, out var entry))
                {
                    entry.List.Add((r.Path, r.Size));
                    // A single never-compressing file over 16 MB is enough to drop the whole
                    // folder.
                    if (CompressionEstimate.IsNeverCompressed(r.Path) && r.Size > 16L * 1024 * 1024)
                        entry.NeverCompress = true;
                    // The tuple is a value copy, so it must be written back for the NeverCompress
                    // flag to stick. The list is a shared reference and needs no write-back.
                    index[d] = entry;
                    break;
                }
        }

        // Candidates must promise at least MinimumSaving and come out largest saving first.
        // Folders returned as null are removed by OfType.
        return picked.Select(n =>
            {
                var (files, never) = index[n.Path];
                if (never) return null;
                // A stale project wins over an unused app when a path is in both sets. Otherwise
                // the folder is simply large and unused.
                var why = staleProjects?.Contains(n.Path) == true ? CompressionReason.StaleProject
                    : unusedApps?.Contains(n.Path) == true ? CompressionReason.UnusedApplication
                    : CompressionReason.LargeUnused;
                return new CompressionCandidate(n.Path, why, n.Size, CompressionEstimate.Saving(files), n.NewestModifiedUtc, files.Count);
            })
            .OfType<CompressionCandidate>()
            .Where(c => c.EstimatedSaving >= MinimumSaving)
            .OrderByDescending(c => c.EstimatedSaving)
            .ToList();
    }

    internal static string Normalize(string s) => WinPath.Normalize(s);
}

public sealed record CompressionResult(
    string Path, int Files, int Compressed, int Skipped,
    long SizeBefore, long OnDiskBefore, long OnDiskAfter, string? Error)
{
    /// <summary>
    /// This is negative when compression left the folder larger on disk.
    /// </summary>
    public long Saved => OnDiskBefore - OnDiskAfter;
}
