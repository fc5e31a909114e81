/*
 * Estimates what Windows' transparent compression would free in a set of files. Formats that are
 * compressed already gain nothing; text, code and documents shrink the most, programs about half as
 * much, and anything else by a modest share. Files of one cluster or less gain nothing either way.
 */
namespace Dalrovan.Core.Storage;

public static class CompressionEstimate
{
    private const long Cluster = 4096;

    private static readonly HashSet<string> Never = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".png", ".gif", ".webp", ".heic", ".heif", ".avif", ".jxl",
        ".mp4", ".m4v", ".mov", ".mkv", ".webm", ".avi", ".wmv", ".mp3", ".m4a", ".aac", ".ogg", ".opus", ".flac",
        ".zip", ".7z", ".rar", ".gz", ".tgz", ".bz2", ".xz", ".zst", ".cab", ".jar", ".nupkg", ".whl",
        ".docx", ".xlsx", ".pptx", ".msi", ".msix", ".appx", ".vhdx", ".iso", ".pdf",
    };

    private static readonly HashSet<string> Text = new(StringComparer.OrdinalIgnoreCase)
    {
        ".txt", ".log", ".csv", ".json", ".xml", ".html", ".htm", ".css", ".js", ".ts", ".md", ".cs", ".c", ".h",
        ".cpp", ".py", ".java", ".sql", ".yaml", ".yml", ".ini", ".config", ".svg", ".map", ".doc", ".xls", ".ppt",
    };

    private static readonly HashSet<string> Programs = new(StringComparer.OrdinalIgnoreCase)
    {
        ".exe", ".dll", ".sys", ".pdb", ".lib", ".obj", ".o", ".so", ".node", ".pyd", ".bin", ".dat",
    };

    /// <summary>Formats that are compressed already, so compressing them again frees nothing.</summary>
    public static bool IsNeverCompressed(string path) => Never.Contains(Path.GetExtension(path));

    /// <summary>Bytes the files would free once compressed.</summary>
    public static long Saving(List<(string Path, long Size)> files)
    {
        double total = 0;
        foreach (var (path, size) in files)
        {
            if (size <= Cluster || IsNeverCompressed(path)) continue;
            var ext = Path.GetExtension(path);
            total += size * (Text.Contains(ext) ? 0.6 : Programs.Contains(ext) ? 0.4 : 0.25);
        }
        return (long)total;
    }
}
