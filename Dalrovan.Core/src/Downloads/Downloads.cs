/*
 * Turns each visible top-level entry of a Downloads folder into a DownloadItem with a size, an
 * effective modified time, a kind, a source site, a risk level and readable reasons. Analyze first
 * measures every entry the isRemovable callback accepts. It then marks re-downloads by grouping
 * files on their copy-suffix-free name and size. Last it builds the reasons and asks sourceOf for
 * each file's origin, which ParseZoneIdentifier can read from Mark-of-the-Web text. KindOf, the
 * Title extensions and DownloadAge.Matches serve the labels and filters over the result, which
 * comes back largest first.
 */
using System.IO;
using System.Text.RegularExpressions;
using Dalrovan.Core.Cleanup;
using Dalrovan.Core.Models;
using Dalrovan.Core.Scan;

namespace Dalrovan.Core.Downloads;

/// <summary>
/// One entry of a Downloads folder, with an age, a size, a kind, and a guess at whether it is
/// safe to remove.
///
/// Nothing here deletes anything. The heuristics exist to rank candidates.
/// </summary>
public sealed record DownloadItem(
    string Path,
    string Name,
    DownloadKind Kind,
    long Size,
    DateTime ModifiedUtc,
    string? Source,
    bool IsDuplicate,
    RiskLevel Risk,
    IReadOnlyList<string> Reasons)
{
    /// <summary>
    /// 500 MiB means 524,288,000 bytes or more.
    /// </summary>
    public bool IsLarge => Size >= 500L * 1024 * 1024;

    public bool IsOld(int days, DateTime nowUtc) => Formatting.DaysAgo(ModifiedUtc, nowUtc) >= days;
}

public enum DownloadAge
{
    Any,
    Last7,
    Last30,
    Last90,
    Older6Months,
    Older1Year
}

public static partial class DownloadsAnalyzer
{
    public static string Title(this DownloadKind k) => k switch
    {
        DownloadKind.Installer => "Installer",
        DownloadKind.DiskImage => "Disk image",
        DownloadKind.Archive => "Archive",
        DownloadKind.Incomplete => "Incomplete download",
        DownloadKind.Document => "Document",
        DownloadKind.Media => "Media",
        DownloadKind.Folder => "Folder",
        _ => "Other"
    };

    /// <summary>
    /// Older1Year, and any value not listed, reads "Older than 1 year".
    /// </summary>
    public static string Title(this DownloadAge a) => a switch
    {
        DownloadAge.Any => "Any time",
        DownloadAge.Last7 => "Last 7 days",
        DownloadAge.Last30 => "Last 30 days",
        DownloadAge.Last90 => "Last 90 days",
        DownloadAge.Older6Months => "Older than 6 months",
        _ => "Older than 1 year"
    };

    public static bool Matches(this DownloadAge a, DateTime utc, DateTime nowUtc)
    {
        // Recent windows are inclusive upper bounds and older ones inclusive lower bounds, with
        // six months taken as 182 days. An item DaysAgo puts at 7 matches Last7, Last30 and
        // Last90.
        int days = Formatting.DaysAgo(utc, nowUtc);
        return a switch
        {
            DownloadAge.Any => true,
            DownloadAge.Last7 => days <= 7,
            DownloadAge.Last30 => days <= 30,
            DownloadAge.Last90 => days <= 90,
            DownloadAge.Older6Months => days >= 182,
            _ => days >= 365
        };
    }

    private static readonly HashSet<string> Incomplete = new(StringComparer.OrdinalIgnoreCase)
    { ".crdownload", ".part", ".partial", ".download", ".opdownload", ".tmp", ".!ut", ".aria2" };

    private static readonly HashSet<string> Installers = new(StringComparer.OrdinalIgnoreCase)
    { ".exe", ".msi", ".msix", ".msixbundle", ".appx", ".appxbundle", ".msu" };

    private static readonly HashSet<string> Images = new(StringComparer.OrdinalIgnoreCase)
    { ".iso", ".img", ".vhd", ".vhdx" };

    public static DownloadKind KindOf(string name, bool isDirectory)
    {
        if (isDirectory)
        {
            return DownloadKind.Folder;
        }
        // Only the last extension counts, and the incomplete test runs first, so
        // "setup.exe.crdownload" is Incomplete rather than Installer.
        string ext = Path.GetExtension(name);
        if (Incomplete.Contains(ext))
        {
            return DownloadKind.Incomplete;
        }
        if (Installers.Contains(ext))
        {
            return DownloadKind.Installer;
        }
        if (Images.Contains(ext))
        {
            return DownloadKind.DiskImage;
        }
        // Names missed by the three sets fall to FileCategories.Classify, and unmapped categories
        // become Other.
        return FileCategories.Classify(name) switch
        {
            FileCategory.Archives => DownloadKind.Archive,
            FileCategory.Documents => DownloadKind.Document,
            FileCategory.Images or FileCategory.Videos or FileCategory.Audio => DownloadKind.Media,
            _ => DownloadKind.Other
        };
    }

    /// <summary>"app (1).exe" -> "app.exe", so re-downloads can be paired up.</summary>
    [GeneratedRegex(@"^(?<stem>.+?)\s?\((?<n>\d{1,3})\)(?<ext>\.[^.]+)?$")]
    private static partial Regex CopySuffix();

    public static string BaseName(string name)
    {
        Match m = CopySuffix().Match(name);
        // "app (1).exe" gives stem "app" and ext ".exe", so it returns "app.exe". "notes(2)" has
        // no extension and gives "notes". Four digits, as in "a (1000).txt", don't match, so the
        // name comes back unchanged. TrimEnd drops a space the lazy stem kept when two spaces came
        // before the bracket.
        return m.Success ? m.Groups["stem"].Value.TrimEnd() + m.Groups["ext"].Value : name;
    }

    public static List<DownloadItem> Analyze(
        string downloadsDir,
        Func<string, bool> isRemovable,
        Func<string, string?> sourceOf,
        DateTime nowUtc,
        ScanProgress? progress = null,
        CancellationToken ct = default)
    {
        // Hidden entries, system entries and desktop.ini are skipped before anything is measured.
        var raw = Rules.SafeEntries(downloadsDir)
            .Where(e => !e.Attributes.HasFlag(FileAttributes.Hidden) &&
                        !e.Attributes.HasFlag(FileAttributes.System) &&
                        !e.Name.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase))
            .ToList();

        // Size and age for everything first, so the duplicate pass has every candidate in one list.
        var rows = new List<(FileSystemInfo Info, DownloadKind Kind, long Size, DateTime Modified)>();
        foreach (FileSystemInfo info in raw)
        {
            ct.ThrowIfCancellationRequested();
            bool isDir = info is DirectoryInfo;
            // Rejected entries never reach the result, not even as duplicate candidates.
            if (!isRemovable(info.FullName))
            {
                continue;
            }
            DiskUsage.Totals usage = DiskUsage.Measure(info.FullName, progress, ct);
            // A folder's time is the later of its own write time and the newest time DiskUsage
            // reports inside it, so one recently changed file makes the folder recent.
            DateTime modified = isDir
                ? (usage.NewestModifiedUtc > info.LastWriteTimeUtc ? usage.NewestModifiedUtc : info.LastWriteTimeUtc)
                : info.LastWriteTimeUtc;
            rows.Add((info, KindOf(info.Name, isDir), usage.Bytes, modified));
        }

        // "report (1).pdf" repeated while the browser was flaking is the classic duplicate here.
        var dupes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Only files take part. The key is the lower-cased base name plus the exact byte size, so
        // "report.pdf" and "Report (1).pdf" pair up only when their sizes are equal.
        foreach (var grp in rows.Where(r => r.Info is FileInfo)
            .GroupBy(r => (Name: BaseName(r.Info.Name).ToLowerInvariant(), r.Size))
            .Where(g => g.Count() > 1))
        {
            // The oldest copy stays unmarked and every later one joins the set. Equal times keep
            // enumeration order.
            foreach (var r in grp.OrderBy(r => r.Modified).Skip(1))
            {
                dupes.Add(r.Info.FullName);
            }
        }

        var items = new List<DownloadItem>();
        foreach (var (info, kind, size, modified) in rows)
        {
            var reasons = new List<string>();
            // Every item starts at Review. Only an incomplete download at least a day old, or a
            // marked duplicate, is raised to RiskLevel.Safe. Installers, disk images and age add
            // reasons but don't change the level.
            RiskLevel risk = RiskLevel.Review;
            bool isDup = dupes.Contains(info.FullName);

            if (kind == DownloadKind.Incomplete && Formatting.DaysAgo(modified, nowUtc) >= 1)
            {
                risk = RiskLevel.Safe;
                reasons.Add("Unfinished download that is no longer in progress.");
            }

            if (kind == DownloadKind.Installer)
            {
                reasons.Add("Installer. Once the app is installed it's usually no longer needed.");
            }

            if (kind == DownloadKind.DiskImage)
            {
                reasons.Add("Disk image. Usually only needed once.");
            }

            if (isDup)
            {
                risk = RiskLevel.Safe;
                reasons.Add("Another copy of the same download.");
            }

            if (Formatting.DaysAgo(modified, nowUtc) >= 180)
            {
                reasons.Add($"Not changed for {Formatting.DaysAgo(modified, nowUtc)} days.");
            }

            string? source = null;
            // Folders get no source. IO and access errors from the callback leave the source null
            // instead of ending the scan.
            if (info is FileInfo && sourceOf is not null)
            {
                try
                {
                    source = sourceOf(info.FullName);
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }

            items.Add(new DownloadItem(info.FullName, info.Name, kind, size, modified, source,
                isDup, risk, reasons));
        }

        return items.OrderByDescending(i => i.Size).ToList();
    }

    /// <summary>
    /// The site the file came from, read off the Mark-of-the-Web stream that the browser attaches.
    /// </summary>
    /// <remarks>
    /// Windows writes a "Zone.Identifier" stream when a file arrives over the network:
    /// <code>
    /// [ZoneTransfer]
    /// ZoneId=3
    /// ReferrerUrl=https://example.com/some/page
    /// HostUrl=https://example.com/file.exe
    /// </code>
    /// ReferrerUrl wins whenever it is present; HostUrl is the fallback.
    /// </remarks>
    public static string? ParseZoneIdentifier(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return null;
        }

        string? referrer = null;
        string? host = null;
        // Splitting on '\n' and trimming each line also strips the '\r' from CRLF text.
        foreach (string raw in text.Split('\n'))
        {
            string line = raw.Trim();
            if (line.StartsWith("HostUrl=", StringComparison.OrdinalIgnoreCase))
            {
                // 8 and 12 are the lengths of "HostUrl=" and "ReferrerUrl=". Keys match
                // case-insensitively, and a later line with the same key replaces an earlier one.
                host = line[8..];
            }
            else if (line.StartsWith("ReferrerUrl=", StringComparison.OrdinalIgnoreCase))
            {
                referrer = line[12..];
            }
        }

        // Only an absolute http or https URI gives a result, and only its host name, with the path
        // and query dropped. Anything else, such as a file URI, gives null.
        string? candidate = referrer ?? host;
        return candidate is not null && Uri.TryCreate(candidate, UriKind.Absolute, out Uri? uri) &&
            uri.Scheme is "http" or "https"
            ? uri.Host
            : null;
    }
}
