/*
 * The Win32 calls the platform layer makes directly: opening a disk or volume device, sending it
 * an IOCTL, naming the process for the shell, DPAPI for the licence vault, and the shell's move
 * to the Recycle Bin. Each is a thin declaration; callers check the results.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Dalrovan.Platform.Windows;

internal static class Native
{
    private const uint FileShareRead = 1, FileShareWrite = 2, OpenExisting = 3;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFileW(string name, uint access, uint share, IntPtr security,
        uint disposition, uint flags, IntPtr template);

    /// <summary>Opens a device such as \\.\PhysicalDrive0 or \\.\C: shared for reading and writing; access 0
    /// asks only for its attributes, which is enough for most IOCTLs and needs no administrator.</summary>
    public static SafeFileHandle OpenDevice(string path, uint access = 0) =>
        CreateFileW(path, access, FileShareRead | FileShareWrite, IntPtr.Zero, OpenExisting, 0, IntPtr.Zero);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool DeviceIoControl(SafeFileHandle device, uint code, byte[]? inBuffer, int inSize,
        byte[] outBuffer, int outSize, out int returned, IntPtr overlapped);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    public static extern int SetCurrentProcessExplicitAppUserModelID(string appId);

    [StructLayout(LayoutKind.Sequential)]
    private struct DataBlob { public int Size; public IntPtr Data; }

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(ref DataBlob input, string? description, IntPtr entropy,
        IntPtr reserved, IntPtr prompt, int flags, out DataBlob output);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptUnprotectData(ref DataBlob input, IntPtr description, IntPtr entropy,
        IntPtr reserved, IntPtr prompt, int flags, out DataBlob output);

    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr mem);

    /// <summary>DPAPI for the current user: only this Windows account on this PC can read it back.</summary>
    public static byte[] Protect(byte[] data) => Dpapi(data, true);

    /// <summary>Throws CryptographicException for data another account or PC protected.</summary>
    public static byte[] Unprotect(byte[] data) => Dpapi(data, false);

    private static byte[] Dpapi(byte[] data, bool protect)
    {
        var pin = GCHandle.Alloc(data, GCHandleType.Pinned);
        try
        {
            var input = new DataBlob { Size = data.Length, Data = pin.AddrOfPinnedObject() };
            // 1 is CRYPTPROTECT_UI_FORBIDDEN: never show a prompt.
            bool ok = protect
                ? CryptProtectData(ref input, null, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 1, out var output)
                : CryptUnprotectData(ref input, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 1, out output);
            if (!ok) throw new System.Security.Cryptography.CryptographicException(Marshal.GetLastWin32Error());
            try
            {
                var result = new byte[output.Size];
                Marshal.Copy(output.Data, result, 0, output.Size);
                return result;
            }
            finally { LocalFree(output.Data); }
        }
        finally { pin.Free(); }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ShFileOpStruct
    {
        public IntPtr Window;
        public uint Func;
        public string From;
        public string? To;
        public ushort Flags;
        public bool AnyOperationsAborted;
        public IntPtr NameMappings;
        public string? ProgressTitle;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHFileOperationW(ref ShFileOpStruct op);

    /// <summary>Moves one file or folder to its drive's Recycle Bin; 0 means done. The only dialog is
    /// Windows' warning for an item the bin can't hold; declining it gives 1223 (cancelled).</summary>
    public static int Recycle(string path)
    {
        // FO_DELETE with FOF_ALLOWUNDO | FOF_NOCONFIRMATION | FOF_SILENT | FOF_NOERRORUI | FOF_NOCONFIRMMKDIR | FOF_WANTNUKEWARNING.
        var op = new ShFileOpStruct { Func = 3, From = path + "\0\0", Flags = 0x0040 | 0x0010 | 0x0004 | 0x0400 | 0x0200 | 0x4000 };
        var code = SHFileOperationW(ref op);
        return code == 0 && op.AnyOperationsAborted ? 1223 : code;
    }
}
