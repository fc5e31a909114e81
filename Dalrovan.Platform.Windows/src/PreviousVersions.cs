/*
 * Finds earlier copies of a file in the volume shadow copies Windows keeps (System Restore and
 * Previous Versions). Reading the list of shadow copies needs administrator rights, so the app asks
 * the elevated helper for it; finding the file inside each copy doesn't. A snapshot's Volume here
 * is the volume's GUID path (\\?\Volume{…}\), the form WMI reports and VolumeOf returns.
 */
using System.Management;
using System.Runtime.InteropServices;
using Dalrovan.Core.Recovery;

namespace Dalrovan.Platform.Windows;

/// <summary>Earlier versions of a file from the shadow copies of its drive.</summary>
public static class PreviousVersions
{
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetVolumePathNameW(string fileName, char[] volumePath, int length);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetVolumeNameForVolumeMountPointW(string mountPoint, char[] volumeName, int length);

    /// <summary>Every shadow copy on the PC, newest first. Needs administrator rights; none off Windows.</summary>
    public static List<ShadowSnapshot> ReadSnapshots()
    {
        var list = new List<ShadowSnapshot>();
        if (!OperatingSystem.IsWindows()) return list;
        using var searcher = new ManagementObjectSearcher("SELECT DeviceObject, InstallDate, VolumeName FROM Win32_ShadowCopy");
        using var results = searcher.Get();
        foreach (ManagementBaseObject o in results)
        {
            using (o)
            {
                if (o["DeviceObject"] is not string device || o["VolumeName"] is not string volume || o["InstallDate"] is not string date) continue;
                DateTime created;
                try { created = ManagementDateTimeConverter.ToDateTime(date).ToUniversalTime(); }
                catch (Exception e) when (e is ArgumentException or FormatException) { continue; }
                list.Add(new ShadowSnapshot(volume, device, created));
            }
        }
        return list.OrderByDescending(s => s.CreatedUtc).ToList();
    }

    /// <summary>The GUID path (<c>\\?\Volume{…}\</c>) of the volume holding <paramref name="path"/>, or null.</summary>
    public static string? VolumeOf(string path)
    {
        if (!OperatingSystem.IsWindows()) return null;
        try { path = Path.GetFullPath(path); }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException) { return null; }
        var mount = new char[1024];
        if (!GetVolumePathNameW(path, mount, mount.Length)) return null;
        var name = new char[64];
        return GetVolumeNameForVolumeMountPointW(new string(mount).TrimEnd('\0'), name, name.Length)
            ? new string(name).TrimEnd('\0') : null;
    }

    /// <summary>
    /// The file as each shadow copy of its volume holds it, newest first, one row per distinct
    /// version (copies with the same size and modified time are the same version). Without a
    /// volume or a snapshot list they are read here, which needs administrator rights for the list.
    /// </summary>
    public static List<LostFile> Find(string path, string? volume, List<ShadowSnapshot>? snapshots, CancellationToken ct)
    {
        var found = new List<LostFile>();
        var full = Path.GetFullPath(path);
        volume ??= VolumeOf(full);
        if (volume is null) return found;
        var seen = new HashSet<(long, DateTime)>();
        foreach (var snapshot in (snapshots ?? ReadSnapshots())
                     .Where(s => string.Equals(s.Volume, volume, StringComparison.OrdinalIgnoreCase))
                     .OrderByDescending(s => s.CreatedUtc))
        {
            ct.ThrowIfCancellationRequested();
            if (snapshot.FilePath(full) is not { } copy) continue;
            try
            {
                var info = new FileInfo(copy);
                if (!info.Exists || !seen.Add((info.Length, info.LastWriteTimeUtc))) continue;
                found.Add(new LostFile(LostFileSource.PreviousVersion, Path.GetFileName(full), full,
                    snapshot.CreatedUtc, info.Length, copy, null));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        return found;
    }
}
