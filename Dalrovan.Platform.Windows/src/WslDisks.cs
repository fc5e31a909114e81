/*
 * Finds the virtual disks of WSL distributions (from the per-user Lxss registry key) and of Docker
 * Desktop (Core's known locations), and does what compacting them takes: fstrim inside a
 * distribution, wsl --shutdown, a check that nothing holds a disk open, and diskpart, which the
 * app runs through the command-line helper with administrator rights. Also turns on WSL's sparse
 * mode for a distribution. Off Windows only the Docker locations are looked at.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using Dalrovan.Core.Models;
using Dalrovan.Core.Safety;
using Dalrovan.Core.Storage;
using Microsoft.Win32;

namespace Dalrovan.Platform.Windows;

/// <summary>WSL and Docker Desktop disk files: finding, trimming, stopping and compacting them.</summary>
public static class WslDisks
{
    private const string LxssKey = @"Software\Microsoft\Windows\CurrentVersion\Lxss";
    private static readonly TimeSpan WslTimeout = TimeSpan.FromMinutes(3);

    /// <summary>Every WSL distribution disk and Docker Desktop disk that exists, each file once.</summary>
    public static List<VirtualDisk> Find(UserFolders folders)
    {
        var found = new List<VirtualDisk>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        void Add(string path, VirtualDiskKind kind, string name, string? distro)
        {
            try
            {
                var info = new FileInfo(path);
                if (!info.Exists || !seen.Add(info.FullName)) return;
                found.Add(new VirtualDisk(info.FullName, kind, name, info.Length)
                    { Distro = distro, IsSparse = info.Attributes.HasFlag(FileAttributes.SparseFile) });
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { }
        }
        // Registered distributions first: they carry the distribution name the fixes need. Docker
        // Desktop registers its own, so its known locations only add what the registry missed.
        foreach (var (name, basePath) in Distros())
            Add(Path.Combine(basePath, "ext4.vhdx"), VirtualDisks.IsDockerDistro(name) ? VirtualDiskKind.Docker : VirtualDiskKind.Wsl, name, name);
        foreach (var (path, kind) in VirtualDisks.DockerLocations(folders))
            Add(path, VirtualDiskKind.Docker, kind, null);
        return found;
    }

    /// <summary>
    /// Compacts each disk with diskpart in this process, which must already be elevated (the CLI's
    /// <c>vdisk-compact</c>). Returns how many disks couldn't be compacted.
    /// </summary>
    public static int CompactHelper(IEnumerable<string> paths, Action<string> log)
    {
        var failed = 0;
        foreach (var path in paths)
        {
            if (VirtualDisks.WhyNot(path) is { } why) { log($"{path}: {why}"); failed++; continue; }
            if (!File.Exists(path)) { log($"{path}: not found."); failed++; continue; }
            var script = Path.Combine(Path.GetTempPath(), $"dalrovan-diskpart-{Guid.NewGuid():N}.txt");
            try
            {
                // UTF-16 with its byte-order mark, so a profile path with any letters survives.
                File.WriteAllText(script, VirtualDisks.DiskpartScript(path), Encoding.Unicode);
                var before = new FileInfo(path).Length;
                log($"Compacting {path} ({Formatting.Bytes(before)})…");
                var (code, output) = ExternalTool.Run(ExternalTool.System32("diskpart.exe"), ["/s", script], TimeSpan.FromHours(2));
                if (code == 0 || VirtualDisks.LooksCompacted(output))
                    log($"{path}: compacted, {Formatting.Bytes(before)} → {Formatting.Bytes(new FileInfo(path).Length)}.");
                else
                {
                    failed++;
                    log($"{path}: diskpart couldn't compact it (exit code {code}).\n{output}");
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                failed++;
                log($"{path}: {e.Message}");
            }
            finally { try { File.Delete(script); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { } }
        }
        return failed;
    }

    /// <summary>Asks the distribution to hand its deleted blocks back to the disk (<c>fstrim /</c> as root).</summary>
    public static Task<(bool Ok, string Output)> TrimAsync(string distro, CancellationToken ct)
        => WslAsync(["-d", distro, "-u", "root", "fstrim", "/"], TimeSpan.FromMinutes(10), ct);

    /// <summary>Stops every distribution and WSL's virtual machine (<c>wsl --shutdown</c>).</summary>
    public static Task<(bool Ok, string Output)> ShutdownAsync(CancellationToken ct)
        => WslAsync(["--shutdown"], WslTimeout, ct);

    /// <summary>Lets the distribution's disk give deleted space back by itself (<c>wsl --manage … --set-sparse true</c>).</summary>
    public static Task<(bool Ok, string Output)> SetSparseAsync(string distro, CancellationToken ct)
        => WslAsync(["--manage", distro, "--set-sparse", "true"], WslTimeout, ct);

    /// <summary>True when no other process has the disk file open, tested by opening it exclusively.</summary>
    public static bool IsFree(string path)
    {
        try
        {
            using var _ = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None);
            return true;
        }
        catch (FileNotFoundException) { return true; }
        catch (DirectoryNotFoundException) { return true; }
        catch (IOException) { return false; }
        // Refused by permissions rather than by another process holding it.
        catch (UnauthorizedAccessException) { return true; }
    }

    /// <summary>
    /// Runs <c>dalrovan-cli vdisk-compact --path …</c> with administrator rights and waits for it.
    /// Returns its exit code (the number of disks it couldn't compact), or null when the prompt was declined.
    /// </summary>
    public static async Task<int?> CompactElevatedAsync(IReadOnlyList<string> paths, CancellationToken ct)
    {
        var cli = ElevatedReport.CliPath;
        if (!File.Exists(cli))
            throw new FileNotFoundException("dalrovan-cli.exe is missing next to Dalrovan.", cli);
        var psi = new ProcessStartInfo(cli) { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden };
        psi.ArgumentList.Add("vdisk-compact");
        foreach (var path in paths) { psi.ArgumentList.Add("--path"); psi.ArgumentList.Add(path); }
        try
        {
            using var process = Process.Start(psi);
            if (process is null) return null;
            await process.WaitForExitAsync(ct);
            return process.ExitCode;
        }
        catch (Win32Exception e) when (e.NativeErrorCode == 1223) { return null; }   // prompt declined
    }

    private static async Task<(bool Ok, string Output)> WslAsync(string[] args, TimeSpan timeout, CancellationToken ct)
    {
        var (code, output) = await ExternalTool.RunAsync(ExternalTool.System32("wsl.exe"), args, timeout, ct);
        return (code == 0, output);
    }

    /// <summary>Each registered distribution's name and folder; none off Windows.</summary>
    private static List<(string Name, string BasePath)> Distros()
    {
        var list = new List<(string, string)>();
        if (!OperatingSystem.IsWindows()) return list;
        using var lxss = Registry.CurrentUser.OpenSubKey(LxssKey);
        if (lxss is null) return list;
        foreach (var id in lxss.GetSubKeyNames())
        {
            using var key = lxss.OpenSubKey(id);
            if (key?.GetValue("BasePath") is not string basePath || key.GetValue("DistributionName") is not string name) continue;
            // WSL stores some folders in the \\?\ long-path form; the plain form is what the rest of Dalrovan compares.
            if (basePath.StartsWith(@"\\?\", StringComparison.Ordinal) && !basePath.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase))
                basePath = basePath[4..];
            list.Add((name, basePath));
        }
        return list;
    }
}
