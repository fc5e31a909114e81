/*
 * Turns an installed program into candidate folder names and checks which of them exist as
 * directories under the user's Local, Roaming and LocalLow app-data roots. NamesFor builds the
 * names from the cleaned display name, a copy with its spaces removed, the raw name, the last
 * segment of the install location and the executable's base name. Find then probes each name
 * directly under each root and inside a cleaned publisher folder. Any name another installed app
 * also produces is dropped, and each found path is reported once.
 */
using System.Text.RegularExpressions;
using Dalrovan.Core.Safety;

namespace Dalrovan.Core.Apps;

/// <summary>
/// A folder a program left behind, found afterwards by its name.
/// </summary>
/// <param name="Path">The folder, fully qualified.</param>
/// <param name="Reason">What it matched, in words.</param>
/// <param name="ExactName">True when the folder is named exactly as the app, or sits in the publisher's folder.</param>
public sealed record Leftover(string Path, string Reason, bool ExactName);

/// <summary>
/// Finds the folders a program leaves behind in the user's app-data folders after it's removed, and
/// turns them into a checklist. Nothing is deleted here.
/// </summary>
public static partial class LeftoverFinder
{
    // Folder names that must never be turned into search terms, because guessing one matches
    // hundreds of unrelated directories.
    private static readonly HashSet<string> Generic = new(StringComparer.OrdinalIgnoreCase)
    {
        "Microsoft", "Windows", "Google", "Apple", "Adobe", "Intel", "NVIDIA", "AMD", "Mozilla",
        "Common Files", "Temp", "Packages", "Programs", "Program Files", "Application Data",
        "Local", "Roaming", "LocalLow", "Software", "Data", "App", "Apps",
        // Words that describe folders programs have everywhere, named after no particular one.
        "Cache", "Logs", "Updater", "Update", "Setup", "Installer", "Tools", "Bin", "Users",
        "Public", "Default", "Dalrovan", "Microsoft Corporation", "Python", "Java", "Steam", "Games",
        "Electron", "node", "npm", "System32",
    };

    /// <summary>
    /// Trailing noise the publisher put in the display name: "GitHub Desktop 3.2.1 (x64)" names the
    /// folder "GitHub Desktop". Every marker is anchored at the end.
    /// </summary>
    [GeneratedRegex(@"\s*(\(.*?\)|\bversion\b.*|\bv?\d+(\.\d+)+.*|\b(x64|x86|64-bit|32-bit|arm64)\b)\s*$", RegexOptions.IgnoreCase)]
    private static partial Regex Suffix();

    /// <summary>
    /// Matches one company-form ending such as ", Inc." or " GmbH", with an optional leading comma,
    /// anchored at the end.
    /// </summary>
    [GeneratedRegex(@",?\s*(Inc\.?|LLC|Ltd\.?|Limited|Corporation|Corp\.?|GmbH|AG|S\.?A\.?|s\.r\.o\.|Co\.?|B\.V\.|Pty)\s*$", RegexOptions.IgnoreCase)]
    private static partial Regex Company();

    /// <summary>
    /// The display name with trailing version and architecture noise removed, looped, because some
    /// are stacked: "GitHub Desktop 3.2.1 (x64)".
    /// </summary>
    public static string CleanName(string name)
    {
        var result = name.Trim();
        // Capped at four passes. It stops early once nothing changes, or when stripping would
        // leave nothing, so a name that is only "1.0" is returned unchanged rather than emptied.
        // For "GitHub Desktop 3.2.1 (x64)", the version alternative swallows "3.2.1 (x64)" in one
        // pass, giving "GitHub Desktop".
        for (var pass = 0; pass < 4; pass++)
        {
            var stripped = Suffix().Replace(result, "").Trim();
            if (stripped == result || stripped.Length == 0) break;
            result = stripped;
        }
        return result;
    }

    /// <summary>
    /// Strips company endings repeatedly, up to three passes. For "Acme, Inc, LLC", the first pass
    /// removes ", LLC" and the second removes ", Inc", leaving "Acme". A publisher that would strip
    /// to nothing keeps its last non-empty form.
    /// </summary>
    public static string CleanPublisher(string publisher)
    {
        var result = publisher.Trim();
        for (var pass = 0; pass < 3; pass++)
        {
            var stripped = Company().Replace(result, "").Trim().TrimEnd(',');
            if (stripped == result || stripped.Length == 0) break;
            result = stripped;
        }
        return result;
    }

    /// <summary>
    /// Everything the app can plausibly be called on disk. Each name needs at least three characters
    /// and must not be one of the generic folder names.
    /// </summary>
    public static HashSet<string> NamesFor(InstalledApp app)
    {
        // Case-insensitive, so variants that differ only in case collapse into one entry.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        void Add(string? n)
        {
            if (string.IsNullOrWhiteSpace(n)) return;
            n = n.Trim();
            if (n.Length < 3 || Generic.Contains(n)) return;
            names.Add(n);
        }

        var clean = CleanName(app.Name);
        Add(clean);
        // Adds a spaceless variant, e.g. "GitHub Desktop" also yields "GitHubDesktop".
        Add(clean.Replace(" ", ""));
        Add(app.Name);
        if (app.InstallLocation is { Length: > 0 } loc) Add(LastSegment(loc));
        // For an icon-style value such as "C:\Foo\foo.exe",0, the code drops the part after the
        // comma, trims the quotes, takes "foo.exe" and adds "foo".
        if (app.MainExecutable is { Length: > 0 } raw)
            Add(Path.GetFileNameWithoutExtension(LastSegment(raw.Split(',')[0].Trim('"'))));
        return names;
    }

    private static string LastSegment(string path)
    {
        // Trailing separators are trimmed first, so "C:\Program Files\Foo\" gives "Foo" rather
        // than an empty segment. A path made only of separators gives an empty string, which Add
        // rejects.
        return path.TrimEnd('\\', '/').Split('\\', '/')[^1];
    }

    /// <summary>
    /// Folders to offer for one app. Only directories are returned.
    /// </summary>
    /// <param name="app">The app whose name is being searched for.</param>
    /// <param name="folders">Where to look.</param>
    /// <param name="stillInstalled">
    /// Everything else that is installed right now. A name another app still uses is skipped
    /// entirely.
    /// </param>
    public static List<Leftover> Find(InstalledApp app, UserFolders folders,
        IEnumerable<InstalledApp> stillInstalled)
    {
        var names = NamesFor(app);
        // Excludes by Id, so every entry sharing this app's Id is left out of the names to
        // protect.
        var other = new HashSet<string>(stillInstalled.Where(a => a.Id != app.Id)
            .SelectMany(NamesFor), StringComparer.OrdinalIgnoreCase);

        var publisher = app.Publisher is { Length: > 0 } p ? CleanPublisher(p) : null;
        var cleanName = CleanName(app.Name);

        var roots = new[]
        {
            (folders.LocalAppData, "AppData\\Local"),
            (folders.RoamingAppData, "AppData\\Roaming"),
            (folders.LocalLow, "AppData\\LocalLow"),
        };

        var found = new List<Leftover>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        void Consider(string parent, string name, string where, bool underPublisher)
        {
            // A name claimed by any other installed app is skipped at both the root and the
            // publisher level.
            if (other.Contains(name)) return;
            var path = Path.Combine(parent, name);
            // Directory.Exists is false for files, so only folders are offered. The
            // case-insensitive seen set keeps one path from being reported twice.
            if (!Directory.Exists(path) || !seen.Add(path)) return;
            found.Add(new Leftover(path,
                underPublisher ? $"In the publisher's folder ({publisher}) in {where}."
                               : $"Named after the app, in {where}.",
                underPublisher || name.Equals(cleanName, StringComparison.OrdinalIgnoreCase)));
        }

        foreach (var (root, where) in roots)
        {
            foreach (var name in names)
            {
                Consider(root, name, where, false);
                // Only subfolders named after the app are offered inside the publisher folder,
                // never the publisher folder itself. "Microsoft Corporation" cleans to
                // "Microsoft", which is generic, so no publisher folder is probed for it.
                if (publisher is not null && !Generic.Contains(publisher))
                    Consider(Path.Combine(root, publisher), name, where, true);
            }
        }

        return found;
    }
}
