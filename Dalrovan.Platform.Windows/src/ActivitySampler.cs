/*
 * Takes one SystemSample of the whole machine: system CPU times, memory and commit, network bytes,
 * battery, CPU package energy, temperatures and every process. Counters are raw and cumulative;
 * ActivityMonitor turns two samples into rates. Who owns a process and its file description are
 * read once per process id and kept while it runs. Quit closes or ends an app's processes once
 * ProcessGuard has no objection. Readings Windows alone gives (CPU times, commit, battery, disk
 * bytes) stay empty elsewhere; memory, network and processes use portable .NET.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Dalrovan.Core.Activity;
using Microsoft.Win32.SafeHandles;

namespace Dalrovan.Platform.Windows;

/// <summary>Samples the machine and its processes for the activity page and the CLI.</summary>
public sealed class ActivitySampler
{
    private sealed record Known(string Name, bool IsOwn, string? Description);
    private sealed record Cycles(DateTime AtUtc, int? Count);

    private readonly Dictionary<int, Known> _known = new();
    private static Cycles? _cycles;
    private static readonly SecurityIdentifier? Me = OperatingSystem.IsWindows() ? WindowsIdentity.GetCurrent().User : null;

    /// <summary>Temperatures from the elevated helper; when it gives none, the thermal counters are read.</summary>
    public Func<IReadOnlyList<TemperatureReading>>? ElevatedTemperatures { get; set; }

    /// <summary>CPU package energy for each sample; the owner disposes it.</summary>
    public PowerMeter PowerMeter { get; } = new();

    public SystemSample Sample()
    {
        var now = DateTime.UtcNow;
        long idle = 0, kernel = 0, user = 0;
        if (OperatingSystem.IsWindows()) GetSystemTimes(out idle, out kernel, out user);
        var (total, available, commit, limit, cache) = Memory();
        var (received, sent) = Network();
        var (battery, watts) = ReadBattery();
        var elevated = ElevatedTemperatures?.Invoke();
        return new SystemSample
        {
            TimeUtc = now,
            IdleTicks = idle,
            KernelTicks = kernel,
            UserTicks = user,
            LogicalProcessors = Environment.ProcessorCount,
            MemoryTotal = total,
            MemoryAvailable = available,
            CommitTotal = commit,
            CommitLimit = limit,
            SystemCache = cache,
            NetReceived = received,
            NetSent = sent,
            Battery = battery,
            BatteryDischargeWatts = watts,
            CpuEnergyJoules = PowerMeter.ReadEnergyJoules(now),
            Temperatures = elevated is { Count: > 0 } ? elevated : Thermal.ReadCounters(),
            Processes = Processes(),
        };
    }

    // ── machine ──────────────────────────────────────────────────────

    [DllImport("kernel32.dll")]
    private static extern bool GetSystemTimes(out long idle, out long kernel, out long user);

    [StructLayout(LayoutKind.Sequential)]
    private struct PerformanceInformation
    {
        public int Size;
        public nuint CommitTotal, CommitLimit, CommitPeak, PhysicalTotal, PhysicalAvailable, SystemCache,
            KernelTotal, KernelPaged, KernelNonpaged, PageSize;
        public int HandleCount, ProcessCount, ThreadCount;
    }

    [DllImport("psapi.dll", SetLastError = true)]
    private static extern bool GetPerformanceInfo(out PerformanceInformation info, int size);

    /// <summary>Physical memory, commit and file cache in bytes; Windows counts them in pages.</summary>
    private static (long Total, long Available, long Commit, long Limit, long Cache) Memory()
    {
        if (OperatingSystem.IsWindows() && GetPerformanceInfo(out var i, Marshal.SizeOf<PerformanceInformation>()))
        {
            long Bytes(nuint pages) => (long)pages * (long)i.PageSize;
            return (Bytes(i.PhysicalTotal), Bytes(i.PhysicalAvailable), Bytes(i.CommitTotal), Bytes(i.CommitLimit), Bytes(i.SystemCache));
        }
        var gc = GC.GetGCMemoryInfo();
        return (gc.TotalAvailableMemoryBytes, Math.Max(0, gc.TotalAvailableMemoryBytes - gc.MemoryLoadBytes), 0, 0, 0);
    }

    /// <summary>Bytes received and sent since boot over every working adapter except loopback and tunnels.</summary>
    private static (long Received, long Sent) Network()
    {
        long received = 0, sent = 0;
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up
                    || nic.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
                    continue;
                var stats = nic.GetIPStatistics();
                received += stats.BytesReceived;
                sent += stats.BytesSent;
            }
        }
        catch (Exception e) when (e is NetworkInformationException or PlatformNotSupportedException) { }
        return (received, sent);
    }

    // ── battery ──────────────────────────────────────────────────────

    [StructLayout(LayoutKind.Sequential)]
    private struct PowerStatus { public byte AcLine, Flags, Percent, SaverOn; public int SecondsLeft, SecondsFull; }

    [DllImport("kernel32.dll")]
    private static extern bool GetSystemPowerStatus(out PowerStatus status);

    /// <summary>The battery right now; null on a PC without one.</summary>
    public static BatterySample? ReadBatteryNow() => ReadBattery().Sample;

    /// <summary>True while Windows' battery saver is on.</summary>
    public static bool BatterySaverOn() =>
        OperatingSystem.IsWindows() && GetSystemPowerStatus(out var s) && s.SaverOn == 1;

    private static (BatterySample? Sample, double? DischargeWatts) ReadBattery()
    {
        // Flag 128 is "no system battery" and 255 "unknown".
        if (!OperatingSystem.IsWindows() || !GetSystemPowerStatus(out var s) || (s.Flags & 128) != 0 || s.Flags == 255)
            return (null, null);
        int? design = null, full = null, remaining = null, rate = null;
        try
        {
            var report = global::Windows.Devices.Power.Battery.AggregateBattery.GetReport();
            (design, full, remaining, rate) = (report.DesignCapacityInMilliwattHours, report.FullChargeCapacityInMilliwattHours,
                report.RemainingCapacityInMilliwattHours, report.ChargeRateInMilliwatts);
        }
        catch (Exception e) when (e is COMException or InvalidOperationException or UnauthorizedAccessException) { }
        var percent = s.Percent <= 100 ? s.Percent
            : remaining is { } r && full is > 0 ? (int)Math.Round(100.0 * r / full.Value) : 0;
        var onAc = s.AcLine == 1;
        var sample = new BatterySample(Math.Clamp(percent, 0, 100), onAc, (s.Flags & 8) != 0,
            !onAc && s.SecondsLeft >= 0 ? TimeSpan.FromSeconds(s.SecondsLeft) : null,
            design, full, CycleCount());
        // A negative charge rate is the battery discharging, in milliwatts.
        return (sample, !onAc && rate is < 0 ? -rate.Value / 1000.0 : null);
    }

    /// <summary>Charge cycles from WMI, read at most every ten minutes; null where not reported.</summary>
    private static int? CycleCount()
    {
        if (_cycles is { } c && DateTime.UtcNow - c.AtUtc < TimeSpan.FromMinutes(10)) return c.Count;
        int? count = null;
        try
        {
            using var searcher = new ManagementObjectSearcher(@"root\WMI", "SELECT CycleCount FROM BatteryCycleCount");
            using var found = searcher.Get();
            foreach (ManagementObject battery in found)
                using (battery)
                    if (battery["CycleCount"] is { } v && Convert.ToInt32(v) is > 0 and var n)
                        count = Math.Max(count ?? 0, n);
        }
        catch (Exception e) when (e is ManagementException or UnauthorizedAccessException or COMException) { }
        _cycles = new Cycles(DateTime.UtcNow, count);
        return count;
    }

    // ── processes ────────────────────────────────────────────────────

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(SafeProcessHandle process, uint access, out SafeAccessTokenHandle token);

    private List<ProcessSample> Processes()
    {
        var samples = new List<ProcessSample>();
        lock (_known)
        {
            foreach (var p in Process.GetProcesses())
                using (p)
                    try { samples.Add(Read(p)); }
                    catch (InvalidOperationException) { /* exited meanwhile */ }
            // Forget processes that have gone, so a reused id is identified afresh.
            var alive = samples.Select(s => s.Pid).ToHashSet();
            foreach (var pid in _known.Keys.Where(k => !alive.Contains(k)).ToList()) _known.Remove(pid);
        }
        return samples;
    }

    /// <summary>One process: CPU time and disk bytes through a limited handle, which Windows gives for most.</summary>
    private ProcessSample Read(Process p)
    {
        var (pid, name) = (p.Id, p.ProcessName);
        TimeSpan? cpu = null;
        long? read = null, write = null;
        using var handle = ProcessNative.Open(pid);
        if (handle is not null)
        {
            if (ProcessNative.GetProcessTimes(handle, out _, out _, out var kernel, out var user)) cpu = TimeSpan.FromTicks(kernel + user);
            if (ProcessNative.GetProcessIoCounters(handle, out var io)) (read, write) = ((long)io.ReadBytes, (long)io.WriteBytes);
        }
        else if (!OperatingSystem.IsWindows())
            cpu = Try(() => (TimeSpan?)p.TotalProcessorTime);
        var known = Identify(p, pid, name, handle);
        return new ProcessSample(pid, name, cpu, read, write, p.WorkingSet64, known.IsOwn, known.Description);
    }

    /// <summary>Whether the process runs as this user, and its file description, read once per id.</summary>
    private Known Identify(Process p, int pid, string name, SafeProcessHandle? handle)
    {
        if (_known.TryGetValue(pid, out var known) && known.Name == name) return known;
        var path = handle is not null ? ProcessNative.ImagePath(handle) : Try(() => p.MainModule?.FileName);
        var description = path is null ? null : Try(() => FileVersionInfo.GetVersionInfo(path).FileDescription?.Trim());
        var own = pid == Environment.ProcessId || handle is not null && RunsAsMe(handle);
        return _known[pid] = new Known(name, own, string.IsNullOrEmpty(description) ? null : description);
    }

    private static bool RunsAsMe(SafeProcessHandle handle)
    {
        const uint TokenQuery = 8;
        if (Me is null || !OpenProcessToken(handle, TokenQuery, out var token)) return false;
        using (token)
        {
            try
            {
                using var identity = new WindowsIdentity(token.DangerousGetHandle());
                return identity.User is { } user && Me.Equals(user);
            }
            catch (Exception e) when (e is ArgumentException or System.Security.SecurityException or UnauthorizedAccessException) { return false; }
        }
    }

    private static T? Try<T>(Func<T?> read)
    {
        try { return read(); }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException or NotSupportedException
                                      or UnauthorizedAccessException or IOException) { return default; }
    }

    // ── quitting ─────────────────────────────────────────────────────

    /// <summary>
    /// Asks an app's windows to close, or ends its processes when forced. A reason with nothing
    /// failed means nothing was tried: the guard said no, it has no window, or it had already gone.
    /// </summary>
    public (int failed, string? reason) Quit(AppActivity app, bool force)
    {
        var processes = app.Pids.Select(Running).OfType<Process>().ToList();
        try
        {
            // Only processes still carrying the app's name: an id may have been reused since the sample.
            processes.RemoveAll(p =>
            {
                var stale = Try(() => p.ProcessName) is not { } n || !n.Equals(app.Name, StringComparison.OrdinalIgnoreCase);
                if (stale) p.Dispose();
                return stale;
            });
            if (ProcessGuard.WhyNot(app, processes.Any(p => IsCritical(p.Id))) is { } why) return (0, why);
            if (processes.Count == 0) return (0, $"{app.Title} has already closed.");
            int failed = 0, asked = 0;
            foreach (var p in processes)
            {
                try
                {
                    if (force) p.Kill();
                    else if (p.CloseMainWindow()) asked++;
                }
                catch (Exception e) when (e is Win32Exception or InvalidOperationException or NotSupportedException)
                {
                    if (Try(() => (bool?)p.HasExited) != true) failed++;
                }
            }
            if (!force && asked == 0 && failed == 0)
                return (0, $"{app.Title} has no window to close. Use Force quit to end it.");
            return (failed, failed > 0 ? $"Windows didn't let Dalrovan end {failed} of {processes.Count} {app.Title} processes." : null);
        }
        finally { processes.ForEach(p => p.Dispose()); }
    }

    private static Process? Running(int pid)
    {
        try { return Process.GetProcessById(pid); }
        catch (ArgumentException) { return null; }   // gone since the sample
    }

    private static bool IsCritical(int pid)
    {
        using var handle = ProcessNative.Open(pid);
        return handle is not null && ProcessNative.IsProcessCritical(handle, out var critical) && critical;
    }
}
