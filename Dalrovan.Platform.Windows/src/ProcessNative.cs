/*
 * The per-process Win32 calls the activity classes share: opening a process for limited queries,
 * its executable path, I/O counters, CPU times, critical flag and efficiency mode. Opening asks
 * only for what the call needs, so most processes of other users can still be read.
 */
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace Dalrovan.Platform.Windows;

internal static class ProcessNative
{
    public const uint QueryLimited = 0x1000, SetInformation = 0x200;

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern SafeProcessHandle OpenProcess(uint access, bool inherit, int pid);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool QueryFullProcessImageNameW(SafeProcessHandle process, int flags, StringBuilder path, ref int size);

    [StructLayout(LayoutKind.Sequential)]
    public struct IoCounters
    {
        public ulong ReadOperations, WriteOperations, OtherOperations, ReadBytes, WriteBytes, OtherBytes;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool GetProcessIoCounters(SafeProcessHandle process, out IoCounters counters);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool GetProcessTimes(SafeProcessHandle process, out long created, out long exited, out long kernel, out long user);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool IsProcessCritical(SafeProcessHandle process, out bool critical);

    /// <summary>PROCESS_POWER_THROTTLING_STATE: version 1, which throttling to control, and whether it is on.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct PowerThrottling { public uint Version, ControlMask, StateMask; }

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool SetProcessInformation(SafeProcessHandle process, int infoClass, ref PowerThrottling info, int size);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool SetPriorityClass(SafeProcessHandle process, uint priority);

    /// <summary>A process opened for limited queries, or null when Windows refuses or it has gone.</summary>
    public static SafeProcessHandle? Open(int pid, uint access = QueryLimited)
    {
        if (!OperatingSystem.IsWindows()) return null;
        var handle = OpenProcess(access, false, pid);
        if (!handle.IsInvalid) return handle;
        handle.Dispose();
        return null;
    }

    /// <summary>The full path of a process's executable, or null when it can't be read.</summary>
    public static string? ImagePath(int pid)
    {
        using var handle = Open(pid);
        return handle is null ? null : ImagePath(handle);
    }

    public static string? ImagePath(SafeProcessHandle handle)
    {
        var size = 1024;
        var path = new StringBuilder(size);
        return QueryFullProcessImageNameW(handle, 0, path, ref size) ? path.ToString(0, size) : null;
    }
}
