/*
 * What the platform knows about this PC that the rest of the program asks for by name: the user's
 * known folders, the fixed drives, which processes run, a file's hard-link identity and download
 * origin, and the PC's model and Windows version. Known folders come from .NET's folder API; a
 * folder .NET has no name for takes the place Windows gives it by default.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Dalrovan.Core.Downloads;
using Dalrovan.Core.Safety;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace Dalrovan.Platform.Windows;

/// <summary>One fixed drive and its space.</summary>
public sealed record FixedDrive(string Root, string Label, string Format, long Total, long Free)
{
    public long Used => Total - Free;
}

public static class WindowsSystem
{
    public static UserFolders DiscoverFolders()
    {
        static string Known(Environment.SpecialFolder f) => Environment.GetFolderPath(f, Environment.SpecialFolderOption.DoNotVerify);
        static string Or(string value, string fallback) => string.IsNullOrEmpty(value) ? fallback : value;

        string home = Known(Environment.SpecialFolder.UserProfile);
        string windows = Known(Environment.SpecialFolder.Windows);
        string systemDrive = Or(Environment.GetEnvironmentVariable("SystemDrive") is { Length: > 0 } d ? d + @"\" : "",
                                Path.GetPathRoot(Or(windows, home)) ?? Path.GetPathRoot(Path.GetTempPath())!);
        string local = Or(Known(Environment.SpecialFolder.LocalApplicationData), Path.Combine(home, "AppData", "Local"));
        return new UserFolders
        {
            Home = home,
            SystemDrive = systemDrive,
            WindowsDir = Or(windows, Path.Combine(systemDrive, "Windows")),
            ProgramFiles = Or(Known(Environment.SpecialFolder.ProgramFiles), Path.Combine(systemDrive, "Program Files")),
            ProgramFilesX86 = Or(Known(Environment.SpecialFolder.ProgramFilesX86), Path.Combine(systemDrive, "Program Files (x86)")),
            ProgramData = Or(Known(Environment.SpecialFolder.CommonApplicationData), Path.Combine(systemDrive, "ProgramData")),
            LocalAppData = local,
            RoamingAppData = Or(Known(Environment.SpecialFolder.ApplicationData), Path.Combine(home, "AppData", "Roaming")),
            LocalLow = Path.Combine(home, "AppData", "LocalLow"),
            Temp = Path.GetTempPath().TrimEnd(Path.DirectorySeparatorChar),
            Desktop = Or(Known(Environment.SpecialFolder.Desktop), Path.Combine(home, "Desktop")),
            Documents = Or(Known(Environment.SpecialFolder.MyDocuments), Path.Combine(home, "Documents")),
            Downloads = DownloadsFolder() ?? Path.Combine(home, "Downloads"),
            Pictures = Or(Known(Environment.SpecialFolder.MyPictures), Path.Combine(home, "Pictures")),
            Music = Or(Known(Environment.SpecialFolder.MyMusic), Path.Combine(home, "Music")),
            Videos = Or(Known(Environment.SpecialFolder.MyVideos), Path.Combine(home, "Videos")),
            CloudRoots = CloudRoots(home),
            LaunchHistory = Path.Combine(local, "Dalrovan", "launch-history.json"),
        };
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHGetKnownFolderPath(in Guid id, uint flags, IntPtr token, out IntPtr path);

    /// <summary>.NET has no name for Downloads, so Windows is asked for FOLDERID_Downloads.</summary>
    private static string? DownloadsFolder()
    {
        if (!OperatingSystem.IsWindows()) return null;
        var downloads = new Guid("374DE290-123F-4565-9164-39C4925E467B");
        if (SHGetKnownFolderPath(downloads, 0, IntPtr.Zero, out var p) != 0) return null;
        try { return Marshal.PtrToStringUni(p); }
        finally { Marshal.FreeCoTaskMem(p); }
    }

    /// <summary>OneDrive's folders as Windows announces them, and the usual folders of other sync apps.</summary>
    private static List<string> CloudRoots(string home) =>
        new[] { "OneDrive", "OneDriveConsumer", "OneDriveCommercial" }
            .Select(Environment.GetEnvironmentVariable)
            .Concat(new[] { "Dropbox", "iCloudDrive", "Google Drive", "Box" }.Select(n => Path.Combine(home, n)))
            .OfType<string>()
            .Where(Directory.Exists)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    public static List<FixedDrive> FixedDrives()
    {
        var drives = new List<FixedDrive>();
        foreach (var d in DriveInfo.GetDrives())
        {
            try
            {
                if (d.DriveType != DriveType.Fixed || !d.IsReady) continue;
                drives.Add(new FixedDrive(d.RootDirectory.FullName, d.VolumeLabel, d.DriveFormat, d.TotalSize, d.AvailableFreeSpace));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { /* a drive that went away */ }
        }
        return drives;
    }

    /// <summary>Lower-case names of the processes running now.</summary>
    public static IReadOnlySet<string> RunningProcessNames()
    {
        var names = new HashSet<string>();
        foreach (var p in Process.GetProcesses())
        {
            using (p)
            {
                try { names.Add(p.ProcessName.ToLowerInvariant()); }
                catch (InvalidOperationException) { /* exited meanwhile */ }
            }
        }
        return names;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ByHandleFileInformation
    {
        public uint Attributes;
        public System.Runtime.InteropServices.ComTypes.FILETIME Created, Accessed, Written;
        public uint VolumeSerial, SizeHigh, SizeLow, Links, IndexHigh, IndexLow;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandle(SafeFileHandle file, out ByHandleFileInformation info);

    /// <summary>
    /// The volume serial and file index of a path, the same for every hard link to one file. A path
    /// Windows can't read keeps itself as its key.
    /// </summary>
    public static Func<string, string> HardLinkIdentity { get; } = path =>
    {
        if (!OperatingSystem.IsWindows()) return path;
        try
        {
            using var h = File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            return GetFileInformationByHandle(h, out var i) ? $"{i.VolumeSerial:x8}:{i.IndexHigh:x8}{i.IndexLow:x8}" : path;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return path; }
    };

    /// <summary>Where a downloaded file came from, from its Mark-of-the-Web stream; null when it has none.</summary>
    public static Func<string, string?> DownloadSource { get; } = path =>
    {
        try { return DownloadsAnalyzer.ParseZoneIdentifier(File.ReadAllText(path + ":Zone.Identifier")); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or NotSupportedException or ArgumentException) { return null; }
    };

    /// <summary>The PC's maker and model as its firmware names them, or null when unknown.</summary>
    public static string? ModelName()
    {
        if (!OperatingSystem.IsWindows()) return null;
        using var bios = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS");
        var name = string.Join(' ', new[] { bios?.GetValue("SystemManufacturer"), bios?.GetValue("SystemProductName") }
            .OfType<string>().Where(s => s.Trim().Length > 0 && !s.Contains("To be filled", StringComparison.OrdinalIgnoreCase)));
        return name.Length > 0 ? name : null;
    }

    /// <summary>"Windows 11 Pro 24H2" and the like.</summary>
    public static string OsName()
    {
        if (!OperatingSystem.IsWindows()) return RuntimeInformation.OSDescription;
        using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
        var product = key?.GetValue("ProductName") as string ?? "Windows";
        // Windows 11 still reports "Windows 10" here; its build number tells them apart.
        if (Environment.OSVersion.Version.Build >= 22000) product = product.Replace("Windows 10", "Windows 11");
        return key?.GetValue("DisplayVersion") is string v ? $"{product} {v}" : product;
    }
}
