/*
 * Compresses a folder's files in place with the Windows Overlay Filter, the same per-file
 * compression `compact /exe` uses: each file stays where it is, reads as usual, and goes back to
 * normal by itself if something writes to it. Skips files that gain nothing (tiny, already
 * compressed formats, files apps keep rewriting), files that are open, and links and cloud
 * placeholders. Measures the size on disk of every file before and after. Decompress removes the
 * compression again. Saving what was done to the compression journal is the caller's part.
 */
using System.Runtime.InteropServices;
using Dalrovan.Core.Scan;
using Dalrovan.Core.Storage;
using Microsoft.Win32.SafeHandles;

namespace Dalrovan.Platform.Windows;

/// <summary>Transparent per-file compression of a folder, and its undo.</summary>
public static class WofCompressor
{
    private const uint SetExternalBacking = 0x9030C, DeleteExternalBacking = 0x90314;   // FSCTL_*_EXTERNAL_BACKING
    private const int WofCurrentVersion = 1, WofProviderFile = 2, FileProviderCurrentVersion = 1;
    private const int Xpress8K = 2;   // FILE_PROVIDER_COMPRESSION_XPRESS8K: a good ratio that still opens fast
    private const int ErrorInvalidFunction = 1, ErrorNotSupported = 50, ErrorNotExternallyBacked = 342,
        ErrorCompressionNotBeneficial = 344;
    private const long Cluster = 4096;

    /// <summary>Formats apps rewrite in place; compressing them only costs a decompression on the next write.</summary>
    private static readonly HashSet<string> Rewritten = new(StringComparer.OrdinalIgnoreCase)
    {
        ".vhd", ".vhdx", ".vmdk", ".vdi", ".qcow2", ".db", ".db-wal", ".sqlite", ".sqlite3", ".mdf", ".ldf",
        ".pst", ".ost", ".edb", ".log", ".lock",
    };

    // Cloud files that aren't on the disk yet: FILE_ATTRIBUTE_RECALL_ON_OPEN and RECALL_ON_DATA_ACCESS.
    private const FileAttributes NotHere = FileAttributes.Offline | (FileAttributes)0x40000 | (FileAttributes)0x400000;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(SafeFileHandle file, uint code, byte[]? inBuffer, int inSize,
        IntPtr outBuffer, int outSize, out int returned, IntPtr overlapped);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetCompressedFileSizeW(string path, out uint high);

    /// <summary>Compresses every suitable file under <paramref name="path"/>.</summary>
    public static CompressionResult Compress(string path, ScanProgress progress, CancellationToken ct)
        => Run(path, compress: true, progress, ct);

    /// <summary>Removes the compression from every file under <paramref name="path"/> that has it.</summary>
    public static CompressionResult Decompress(string path, ScanProgress progress, CancellationToken ct)
        => Run(path, compress: false, progress, ct);

    private static CompressionResult Run(string path, bool compress, ScanProgress progress, CancellationToken ct)
    {
        if (!Directory.Exists(path))
            return new CompressionResult(path, 0, 0, 0, 0, 0, 0, "The folder doesn't exist.");
        // Links to other folders are listed but never entered, so nothing outside the folder is touched.
        var files = new List<FileInfo>();
        var options = new EnumerationOptions { RecurseSubdirectories = false, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.None };
        var pending = new Stack<DirectoryInfo>([new DirectoryInfo(path)]);
        while (pending.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            var dir = pending.Pop();
            try
            {
                foreach (var entry in dir.EnumerateFileSystemInfos("*", options))
                    if (entry is FileInfo f) files.Add(f);
                    else if (entry is DirectoryInfo d && !d.Attributes.HasFlag(FileAttributes.ReparsePoint)) pending.Push(d);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }

        int count = 0, done = 0;
        long size = 0, before = 0, after = 0;
        string? error = null;
        foreach (var file in files)
        {
            ct.ThrowIfCancellationRequested();
            progress.Add(1, file.Length, file.FullName);
            progress.SetDetail(file.Name, (double)count / files.Count);
            var onDisk = OnDisk(file);
            count++;
            size += file.Length;
            before += onDisk;
            var code = OperatingSystem.IsWindows() ? (Suitable(file, compress) ? Apply(file, compress) : -1) : ErrorNotSupported;
            if (code == 0) done++;
            else if (code is ErrorInvalidFunction or ErrorNotSupported)
            {
                // The drive's file system (FAT, exFAT, a network share) has no overlay compression.
                after += onDisk;
                error = "This drive doesn't support Windows' file compression.";
                break;
            }
            after += code == 0 ? OnDisk(file) : onDisk;
        }
        progress.SetDetail("", 1);
        return new CompressionResult(path, count, done, count - done, size, before, after, error);
    }

    /// <summary>Whether the file is worth compressing (or, undoing, carries the compression).</summary>
    private static bool Suitable(FileInfo f, bool compress)
    {
        var a = f.Attributes;
        // Compressed files are reparse points themselves; links and placeholders are too.
        if (!compress)
        {
            // A symbolic link would be followed to its target, which may lie outside the folder.
            try { return a.HasFlag(FileAttributes.ReparsePoint) && f.LinkTarget is null; }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
        }
        if ((a & (FileAttributes.ReparsePoint | FileAttributes.Compressed | FileAttributes.Encrypted
                  | FileAttributes.SparseFile | FileAttributes.ReadOnly | NotHere)) != 0) return false;
        return f.Length > Cluster && !CompressionEstimate.IsNeverCompressed(f.FullName) && !Rewritten.Contains(f.Extension);
    }

    /// <summary>
    /// Sets or removes the file's compression; 0 on success, otherwise the Win32 error. A file that
    /// is open elsewhere can't be opened here and is left as it is.
    /// </summary>
    private static int Apply(FileInfo f, bool compress)
    {
        var written = f.LastWriteTimeUtc;
        int code;
        try
        {
            // Others may keep reading, but nothing may write while the file's data moves.
            using var handle = File.OpenHandle(f.FullName, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
            var ok = compress
                ? DeviceIoControl(handle, SetExternalBacking, Backing(), 20, IntPtr.Zero, 0, out _, IntPtr.Zero)
                : DeviceIoControl(handle, DeleteExternalBacking, null, 0, IntPtr.Zero, 0, out _, IntPtr.Zero);
            code = ok ? 0 : Marshal.GetLastWin32Error();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return -1; }
        // Not compressed after all (undo), or incompressible data (apply): nothing changed.
        if (code is ErrorNotExternallyBacked or ErrorCompressionNotBeneficial) return -1;
        // The data is the same, so the modified time stays what it was.
        try { if (code == 0 && File.GetLastWriteTimeUtc(f.FullName) != written) File.SetLastWriteTimeUtc(f.FullName, written); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        return code;
    }

    /// <summary>WOF_EXTERNAL_INFO followed by FILE_PROVIDER_EXTERNAL_INFO_V1, five ULONGs.</summary>
    private static byte[] Backing()
    {
        var b = new byte[20];
        BitConverter.TryWriteBytes(b.AsSpan(0), WofCurrentVersion);
        BitConverter.TryWriteBytes(b.AsSpan(4), WofProviderFile);
        BitConverter.TryWriteBytes(b.AsSpan(8), FileProviderCurrentVersion);
        BitConverter.TryWriteBytes(b.AsSpan(12), Xpress8K);
        BitConverter.TryWriteBytes(b.AsSpan(16), 0);   // flags
        return b;
    }

    /// <summary>Bytes the file takes on the disk: compressed size for compressed files, its length otherwise.</summary>
    private static long OnDisk(FileInfo f)
    {
        if (OperatingSystem.IsWindows())
        {
            var low = GetCompressedFileSizeW(f.FullName, out var high);
            if (low != uint.MaxValue || Marshal.GetLastWin32Error() == 0) return ((long)high << 32) | low;
        }
        try { f.Refresh(); return f.Length; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return 0; }
    }
}
