/*
 * Windows path rules in one place: names compare case-insensitively, '\' and '/' are both
 * separators, and a path must be fully qualified (a drive root, a UNC share, or on other systems
 * the file system's root). Normalize resolves "." and ".." and drops doubled and trailing
 * separators, so two spellings of one place compare equal. Results use the running system's
 * separator, so the same calls give real paths wherever the program runs.
 */
namespace Dalrovan.Core.Safety;

public static class WinPath
{
    private static readonly char Sep = Path.DirectorySeparatorChar;

    /// <summary>Windows compares names without regard to case.</summary>
    public static StringComparer Comparer { get; } = StringComparer.OrdinalIgnoreCase;

    /// <summary>The canonical form of a fully qualified path, or false with the reason it has none.</summary>
    public static bool TryNormalize(string? path, out string normalized, out string? reason)
    {
        normalized = "";
        reason = null;
        if (string.IsNullOrWhiteSpace(path)) { reason = "empty"; return false; }
        // The extended-length prefix only lifts the length limit: \\?\C:\x is C:\x.
        if (path.StartsWith(@"\\?\", StringComparison.Ordinal) && !path.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase))
            path = path[4..];
        if (path.IndexOfAny(['\0', '"', '<', '>', '|', '*', '?']) >= 0) { reason = "invalid characters"; return false; }
        // Device paths (\\.\, \\?\UNC\ and the like) reach past the checks that paths get.
        if (path.StartsWith(@"\\?\", StringComparison.Ordinal) || path.StartsWith(@"\\.\", StringComparison.Ordinal))
        {
            reason = "device path";
            return false;
        }
        string native = path.Trim().Replace('\\', Sep).Replace('/', Sep);
        if (!Path.IsPathFullyQualified(native)) { reason = "not a full path"; return false; }
        try
        {
            normalized = Path.GetFullPath(native);
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
        {
            reason = "invalid";
            return false;
        }
        if (!IsRoot(normalized))
            normalized = normalized.TrimEnd(Sep);
        return true;
    }

    /// <summary>Throws ArgumentException for a path that has no canonical form.</summary>
    public static string Normalize(string path) =>
        TryNormalize(path, out var n, out var reason) ? n : throw new ArgumentException($"Not a valid path ({reason}): {path}", nameof(path));

    /// <summary>Joins a relative part written with either separator onto a base path.</summary>
    public static string Combine(string basePath, string relative)
    {
        string rel = relative.Replace('\\', Sep).Replace('/', Sep).Trim(Sep);
        string b = IsRoot(basePath) ? basePath : basePath.TrimEnd('\\', '/');
        if (rel.Length == 0) return b;
        return b.EndsWith(Sep) ? b + rel : b + Sep + rel;
    }

    /// <summary>The folder holding the path, or null for a root.</summary>
    public static string? Parent(string path) => IsRoot(path) ? null : Path.GetDirectoryName(path);

    public static string FileName(string path) => Path.GetFileName(path.TrimEnd('\\', '/'));

    /// <summary>Each name along the path, the root left out.</summary>
    public static IEnumerable<string> Components(string path) =>
        path[(Path.GetPathRoot(path)?.Length ?? 0)..].Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries);

    /// <summary>True for the path itself and for anything below it.</summary>
    public static bool IsInside(string path, string root)
    {
        if (Comparer.Equals(path, root)) return true;
        string prefix = root.EndsWith(Sep) ? root : root + Sep;
        return path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsInsideAny(string path, IEnumerable<string> roots) => roots.Any(r => IsInside(path, r));

    public static bool IsDirectChild(string path, string parent) =>
        Parent(path) is { } p && Comparer.Equals(p, parent);

    /// <summary>A drive root, a UNC share's root, or the file system's root.</summary>
    public static bool IsRoot(string path)
    {
        var root = Path.GetPathRoot(path);
        return !string.IsNullOrEmpty(root) && root.TrimEnd('\\', '/').Length == path.TrimEnd('\\', '/').Length;
    }
}
