namespace Dalrovan.Core;

/// <summary>Path helpers shared by the recovery writers.</summary>
public static class Paths
{
    /// <summary>The path itself when nothing stands there yet, else "name (2).ext", "name (3).ext", ….</summary>
    public static string Unique(string path)
    {
        if (!File.Exists(path) && !Directory.Exists(path))
            return path;
        string dir = Path.GetDirectoryName(path) ?? "";
        string stem = Path.GetFileNameWithoutExtension(path);
        string ext = Path.GetExtension(path);
        for (int n = 2; ; n++)
        {
            string candidate = Path.Combine(dir, $"{stem} ({n}){ext}");
            if (!File.Exists(candidate) && !Directory.Exists(candidate))
                return candidate;
        }
    }
}
