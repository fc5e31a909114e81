/*
 * Images a physical drive to a file by reading it in 1 MiB chunks, hashing the stream with SHA-256
 * and publishing progress as a JSON status file beside the image. Run first calls Refusal, then
 * streams the whole drive, zero-filling and remembering any chunk that fails to read. Afterwards
 * it rereads those chunks one sector at a time and overwrites them in place. Every exit path
 * writes a final status through Write, so a watcher polling ReadStatus sees Done with either a
 * hash or an error. StartElevated launches the command-line executable with the runas verb so Run
 * can execute with administrator rights.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using Dalrovan.Core.Health;

namespace Dalrovan.Platform.Windows;

/// <summary>Progress of a running image, written next to the image for the GUI to show.</summary>
public sealed record ImagingStatus(
    long BytesDone, long Total, long BadSectors, bool Done, string? Sha256, string? Error);

/// <summary>
/// Makes a raw image of a drive. It reads the drive and writes the file itself, so it
/// can count bad sectors and keep going past them.
/// </summary>
public static class DiskImager
{
    /// <summary>
    /// Passed to OpenDevice so Run opens the source drive for reading only.
    /// </summary>
    const uint GenericRead = 0x80000000;

    /// <summary>The status file beside the image, so the GUI can watch without a handle.</summary>
    public static string StatusPath(string image) => image + ".status.json";

    /// <summary>Why imaging this disk should be refused, or null when it's allowed.</summary>
    public static string? Refusal(int disk, string output)
    {
        // Checks run in order and the first failure wins: the disk must open and report external
        // media, it must not hold the Windows folder or the output, and the output must be a new
        // file in an existing folder.
        using var h = Native.OpenDevice($"\\\\.\\PhysicalDrive{disk}");
        if (h.IsInvalid) return "That disk doesn't exist.";
        var desc = Drives.Descriptor(h);
        if (desc is null || !desc.IsExternalMedia)
            return "Dalrovan only images USB drives and memory cards.";

        var system = Drives.DiskNumberOf(Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)) ?? "C:\\");
        if (disk == system) return "That's the Windows disk.";

        var outRoot = Path.GetPathRoot(Path.GetFullPath(output));
        if (outRoot is not null && Drives.DiskNumberOf(outRoot) == disk)
            return "The image must be saved to a different drive.";
        if (File.Exists(output)) return "A file with that name already exists.";
        if (!Directory.Exists(Path.GetDirectoryName(Path.GetFullPath(output))))
            return "The destination folder doesn't exist.";
        return null;
    }

    /// <summary>Images the disk; opening it needs administrator rights.</summary>
    public static ImagingStatus Run(int disk, string output, CancellationToken ct)
    {
        try
        {
            return RunCore(disk, output, ct);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return Write(output, new ImagingStatus(0, 0, 0, true, null, e.Message));
        }
    }

    static ImagingStatus RunCore(int disk, string output, CancellationToken ct)
    {
        // Even a refusal goes to the status file, so a watcher sees Done with the reason instead
        // of finding no file.
        if (Refusal(disk, output) is { } why)
            return Write(output, new ImagingStatus(0, 0, 0, true, null, why));

        using var h = Native.OpenDevice($"\\\\.\\PhysicalDrive{disk}",
            GenericRead);
        if (h.IsInvalid)
            return Write(output, new ImagingStatus(0, 0, 0, true, null,
                "Windows refused to open the disk. Imaging needs administrator rights."));

        var geo = new byte[256];
        // The return value is ignored: a failed call leaves geo zeroed, so total reads 0 and the
        // size error below is returned.
        Native.DeviceIoControl(h, Drives.IoctlDiskGetDriveGeometryEx, null, 0, geo, geo.Length, out _, IntPtr.Zero);
        var total = BitConverter.ToInt64(geo, 24);
        // The int at offset 20 is used as the sector size, floored at 512 so that a zero value
        // still gives whole-sector rereads.
        var sector = Math.Max(512, BitConverter.ToInt32(geo, 20));
        if (total <= 0) return Write(output, new ImagingStatus(0, 0, 0, true, null, "Couldn't read the disk's size."));

        // A buffer size of 0 makes the stream pass each read straight to the handle.
        using var src = new FileStream(h, FileAccess.Read, 0, isAsync: false);
        // CreateNew throws if the file appeared after Refusal checked it, and FileShare.Read lets
        // the final rehash open the file while this stream is still open.
        using var dst = new FileStream(output, FileMode.CreateNew, FileAccess.Write, FileShare.Read, 1 << 20);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

        const int chunk = 1 << 20;
        var buf = new byte[chunk];
        long done = 0, bad = 0;
        var badRegions = new List<long>();
        var lastPublish = DateTime.UtcNow;

        while (done < total)
        {
            if (ct.IsCancellationRequested) return Write(output, new ImagingStatus(done, total, bad, true, null, "Cancelled."));

            // Example: a 3.5 MiB drive is read as 1, 1, 1 and then 0.5 MiB.
            var want = (int)Math.Min(chunk, total - done);
            int got;
            try
            {
                // Position is set before every read because a failed read leaves it unknown; a
                // chunk that throws still counts as done, so the streamed hash covers its zeros.
                src.Position = done;
                got = src.ReadAtLeast(buf.AsSpan(0, want), want, throwOnEndOfStream: false);
            }
            catch (IOException)
            {
                // A whole bad region: record it and keep going.
                got = want;
                Array.Clear(buf, 0, want);
                badRegions.Add(done);
            }
            // Zero bytes without an error means the stream ended early; the loop stops and the
            // final status reports done below total.
            if (got <= 0) break;

            dst.Write(buf, 0, got);
            hash.AppendData(buf, 0, got);
            done += got;

            if ((DateTime.UtcNow - lastPublish).TotalSeconds >= 1)
            {
                Write(output, new ImagingStatus(done, total, bad, false, null, null));
                lastPublish = DateTime.UtcNow;
            }
        }

        // Damaged regions, reread one sector at a time with zeros where they fail.
        foreach (var region in badRegions)
        {
            // Cancelling here leaves the regions not yet visited zero-filled in the image.
            if (ct.IsCancellationRequested) return Write(output, new ImagingStatus(done, total, bad, true, null, "Cancelled."));
            // len matches what the first pass wrote at this offset. Example: with 512-byte sectors
            // a full region takes 2048 reads, and three failures add 3 to bad; only this pass
            // counts bad sectors.
            var len = (int)Math.Min(chunk, total - region);
            for (var off = 0; off < len; off += sector)
            {
                var n = Math.Min(sector, len - off);
                var span = buf.AsSpan(off, n);
                try
                {
                    src.Position = region + off;
                    // A short read is treated like a failed one, so that sector stays zeroed.
                    if (src.ReadAtLeast(span, n, throwOnEndOfStream: false) < n) throw new IOException();
                }
                catch (IOException)
                {
                    span.Clear();
                    bad++;
                }
            }
            // Seeking back overwrites the first pass's zeros for this region; nothing is appended
            // afterwards, so the stream's end position doesn't matter.
            dst.Position = region;
            dst.Write(buf, 0, len);
            Write(output, new ImagingStatus(done, total, bad, false, null, null));
        }

        dst.Flush(flushToDisk: true);

        var sha = hash.GetHashAndReset();
        // The file is opened with FileShare.ReadWrite because dst still holds it open for writing.
        if (badRegions.Count > 0)
        {
            // A rewritten region invalidates the streamed hash.
            using var written = new FileStream(output, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            sha = SHA256.HashData(written);
        }

        return Write(output, new ImagingStatus(done, total, bad, true, Convert.ToHexStringLower(sha), null));
    }

    /// <summary>
    /// Failures to write the status are swallowed, so reporting never stops the imaging; the status
    /// is returned so callers can return Write(...) directly.
    /// </summary>
    static ImagingStatus Write(string output, ImagingStatus s)
    {
        try
        {
            // Each write replaces the whole file, so a concurrent reader can catch it
            // half-written.
            File.WriteAllText(StatusPath(output), JsonSerializer.Serialize(s));
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
        return s;
    }

    public static ImagingStatus? ReadStatus(string output)
    {
        try
        {
            // A missing file, a failed read and half-written JSON all give null, so a failed poll
            // looks the same as no status yet.
            return File.Exists(StatusPath(output))
                ? JsonSerializer.Deserialize<ImagingStatus>(File.ReadAllText(StatusPath(output)))
                : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Starts the command-line tool elevated to image the disk, since opening a physical
    /// drive needs administrator rights. Returns false when the prompt is declined.
    /// </summary>
    public static bool StartElevated(int disk, string output)
    {
        // The executable is looked for in the application's base directory; if it is absent this
        // throws rather than returning false.
        var cli = Path.Combine(AppContext.BaseDirectory, "dalrovan-cli.exe");
        if (!File.Exists(cli))
            throw new FileNotFoundException("dalrovan-cli.exe is missing next to Dalrovan.", cli);

        // The runas verb needs the shell, hence UseShellExecute; the child process reports only
        // through the status file.
        var psi = new ProcessStartInfo(cli)
        {
            ArgumentList = { "image", "--disk", disk.ToString(), "--out", output },
            UseShellExecute = true,
            Verb = "runas",
            WindowStyle = ProcessWindowStyle.Hidden,
        };
        try
        {
            Process.Start(psi);
            // True means the process started, not that imaging finished; completion is seen
            // through ReadStatus.
            return true;
        }
        catch (System.ComponentModel.Win32Exception e) when (e.NativeErrorCode == 1223)
        {
            return false; // cancelled the prompt
        }
    }
}
