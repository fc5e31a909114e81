/*
 * Knows where the WSL and Docker Desktop virtual disks sit, and checks any path before it reaches
 * diskpart. DockerLocations only builds candidate paths and never checks that they exist. WhyNot
 * is the one gate: it refuses blank paths, control characters, quotes and percent signs, paths
 * that fail normalization, network shares, and any file name outside KnownFileNames.
 * DiskpartScript calls WhyNot itself and throws rather than return a script for a refused path, so
 * a caller can't skip the check. LooksCompacted reads diskpart's output afterwards.
 */
using Dalrovan.Core.Safety;

namespace Dalrovan.Core.Storage;

/// <summary>
/// Shrinking WSL and Docker Desktop's virtual disks.
///
/// These files only ever grow: a VHDX starts small and expands as you write. When you delete
/// things inside WSL or an image in Docker, the space goes back to *their* filesystem, but the
/// file on your Windows disk stays the high-water size. Compacting it gives the space back to
/// Windows.
///
/// Compacting uses `diskpart`, which is built into Windows. The disk is attached read-only for
/// it, and Windows refuses to compact a disk another process has open, so the worst case is a
/// clean refusal that deletes nothing.
///
/// This file holds the knowledge - where the disks live and which paths may be handed over.
/// </summary>
public static class VirtualDisks
{
    /// <summary>
    /// What Dalrovan tells the person, in the order things happen.
    /// </summary>
    public const string Explanation =
        "Dalrovan will first ask each Linux distribution to mark deleted space as free (fstrim), " +
        "then stop WSL and Docker Desktop, and finally compact the disks with Windows' own " +
        "diskpart tool, which needs administrator rights. Nothing inside the disks is deleted: " +
        "they're attached read-only while they're compacted. Save your work in Linux and Docker " +
        "first; you can start them again straight afterwards.";

    /// <summary>
    /// Well-known locations of the Docker Desktop disks. Docker has moved these between releases,
    /// so rather than depend on one layout we list every place they've been and the caller takes
    /// whichever exist. The shape rule in <see cref="WhyNot"/> still does the real gating.
    ///
    /// Each entry pairs the path with which disk it is: Docker's data disk or its engine.
    /// </summary>
    public static IEnumerable<(string Path, string Kind)> DockerLocations(UserFolders f)
    {
        // Docker Desktop's own disks.
        var docker = Path.Combine(f.LocalAppData, "Docker", "wsl");
        // Nothing here touches the disk: entries are built lazily as the caller enumerates them,
        // and each one ends in a name from KnownFileNames, so WhyNot accepts its shape.
        yield return (Path.Combine(docker, "disk", "docker_data.vhdx"), "data");
        yield return (Path.Combine(docker, "data", "ext4.vhdx"), "data");
        yield return (Path.Combine(docker, "main", "ext4.vhdx"), "engine");
        yield return (Path.Combine(docker, "distro", "ext4.vhdx"), "engine");
    }

    /// <summary>True for WSL distributions owned by Docker Desktop or Rancher Desktop - the
    /// ones whose filesystem lives in a disk we can see and act on.</summary>
    public static bool IsDockerDistro(string name)
        => name.StartsWith("docker-desktop", StringComparison.OrdinalIgnoreCase)
        || name.StartsWith("rancher-desktop", StringComparison.OrdinalIgnoreCase);

    /// <summary>Why we will not give <paramref name="path"/> to diskpart, or null if it is
    /// ours. <see cref="DiskpartScript"/> runs the same check.</summary>
    public static string? WhyNot(string path)
    {
        // diskpart reads a line at a time and a quote ends its filename early, so a control
        // character as subtle as \r ends the command. Refuse - a real disk path has no business
        // having one.
        if (string.IsNullOrWhiteSpace(path) || path.Any(c => char.IsControl(c) || c == '"' || c == '%'))
            return string.IsNullOrWhiteSpace(path) ? "No path." : "The path has characters Dalrovan won't pass to diskpart.";

        // If normalization fails without giving its own reason, the path is still refused, with a
        // generic message.
        if (!WinPath.TryNormalize(path, out var full, out var why))
            return why ?? "Not a valid Windows path.";

        // A leading double backslash means a share, as in \\server\share\ext4.vhdx, which is
        // refused; the \\?\ prefix is let through, so \\?\C:\wsl\ext4.vhdx goes on to the name
        // check.
        if (full.StartsWith(@"\\", StringComparison.Ordinal)
            && !full.StartsWith(@"\\?\", StringComparison.Ordinal))
            return "Network disks aren't compacted.";

        // The shape rule: only the file names WSL and Docker Desktop use for their disks.
        var file = WinPath.FileName(full);
        // Only the final file name counts and case is ignored, so D:\anywhere\EXT4.VHDX passes
        // while ext4.vhdx.bak or a .vhd file does not.
        if (!KnownFileNames.Contains(file))
            return "Only WSL and Docker Desktop disks (ext4.vhdx, docker_data.vhdx) are compacted.";
        return null;
    }

    /// <summary>The exact diskpart script, handed to diskpart.exe.
    /// readonly on attach means even a failure in the middle can't modify the disk.
    ///
    /// The path is double-quoted, diskpart's documented form for paths with spaces. The quote
    /// character is barred from the path outright, so the name can't end early.
    /// </summary>
    public static string DiskpartScript(string path)
    {
        // This is the same check as WhyNot, so a refused path throws ArgumentException here
        // instead of reaching diskpart. The script then embeds the path as given, with each
        // command on its own \n-terminated line. select comes first because the commands after it
        // act on the selected disk.
        var why = WhyNot(path);
        if (why != null) throw new ArgumentException(why, nameof(path));
        return $"select vdisk file=\"{path}\"\nattach vdisk readonly\ncompact vdisk\ndetach vdisk\nexit\n";
    }

    /// <summary>Whether diskpart's output reports a successful compaction.</summary>
    public static bool LooksCompacted(string output)
        => output.Contains("successfully compacted", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// WhyNot's name check uses this set; the ignore-case comparer matches the way Windows compares
    /// file names.
    /// </summary>
    public static readonly IReadOnlySet<string> KnownFileNames =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "ext4.vhdx", "docker_data.vhdx" };
}
