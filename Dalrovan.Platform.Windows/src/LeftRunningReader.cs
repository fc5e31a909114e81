/*
 * Collects what Core's LeftRunning sorts: every process with its command line, memory and start time
 * from WMI, the ports each one listens on from the TCP tables (IPv4 and IPv6), and the containers
 * `docker ps` reports when docker is installed. Adds one row for WSL's virtual machine while it runs.
 * Also ends a row: a process tree is killed, a container is stopped through docker.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Management;
using System.Runtime.InteropServices;
using Dalrovan.Core.Activity;
using Dalrovan.Core.Models;

namespace Dalrovan.Platform.Windows;

/// <summary>Reads the running processes and containers for the Left Running list, and ends them.</summary>
public static class LeftRunningReader
{
    private const int AfInet = 2, AfInet6 = 23, TcpTableOwnerPidListener = 3, NoError = 0, InsufficientBuffer = 122;

    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern int GetExtendedTcpTable(IntPtr table, ref int size, bool sort, int family, int tableClass, int reserved);

    /// <summary>Everything that looks left running, oldest first.</summary>
    public static List<LeftRunningItem> Find()
    {
        var now = DateTime.UtcNow;
        var processes = Processes();
        var found = LeftRunning.Find(processes, Containers(), now);
        // WSL's VM is one process for every distribution; Core drops it, so it gets its own row.
        var vm = processes.Where(p => p.Name.Equals("vmmemWSL", StringComparison.OrdinalIgnoreCase)
                                      && (p.StartedUtc is not { } s || now - s >= LeftRunning.MinimumAge)).ToList();
        if (vm.Count > 0)
        {
            var started = vm.Min(p => p.StartedUtc);
            var memory = vm.Sum(p => p.Memory);
            var detail = string.Join(" · ", new[] { started is { } t ? "started " + LeftRunning.Since(now - t) : "", memory > 0 ? Formatting.Bytes(memory) : "" }.Where(x => x.Length > 0));
            found.Add(new(LeftRunningKind.Wsl, "Linux (WSL)", detail, vm.Select(p => p.Pid).ToList(), memory, started));
        }
        return found.OrderBy(i => i.StartedUtc ?? DateTime.MaxValue).ToList();
    }

    /// <summary>Process id → the TCP ports it listens on, IPv4 and IPv6 together, sorted.</summary>
    public static Dictionary<int, List<int>> ListeningPorts()
    {
        if (!OperatingSystem.IsWindows()) return new();
        var ports = new Dictionary<int, SortedSet<int>>();
        // MIB_TCPROW_OWNER_PID is 24 bytes (port at 8, pid at 20); MIB_TCP6ROW_OWNER_PID is 56 (port at 20, pid at 52).
        foreach (var (family, rowSize, portAt, pidAt) in new[] { (AfInet, 24, 8, 20), (AfInet6, 56, 20, 52) })
        {
            var size = 0;
            var rc = GetExtendedTcpTable(IntPtr.Zero, ref size, false, family, TcpTableOwnerPidListener, 0);
            for (var attempt = 0; attempt < 3 && rc == InsufficientBuffer; attempt++)
            {
                var buffer = Marshal.AllocHGlobal(size);
                try
                {
                    rc = GetExtendedTcpTable(buffer, ref size, false, family, TcpTableOwnerPidListener, 0);
                    if (rc != NoError) continue;
                    var count = Marshal.ReadInt32(buffer);
                    for (var i = 0; i < count; i++)
                    {
                        var row = buffer + 4 + i * rowSize;
                        var raw = Marshal.ReadInt32(row + portAt);
                        // The port is in network byte order in the low 16 bits.
                        var port = ((raw & 0xFF) << 8) | ((raw >> 8) & 0xFF);
                        var pid = Marshal.ReadInt32(row + pidAt);
                        if (pid <= 0) continue;
                        if (!ports.TryGetValue(pid, out var set)) ports[pid] = set = [];
                        set.Add(port);
                    }
                }
                finally { Marshal.FreeHGlobal(buffer); }
            }
        }
        return ports.ToDictionary(kv => kv.Key, kv => kv.Value.ToList());
    }

    /// <summary>Stops the row's container with <c>docker stop</c>; the container and its data stay.</summary>
    public static string StopContainer(LeftRunningItem item)
    {
        if (item.ContainerId is not { Length: > 0 } id) return "That row isn't a container.";
        var (code, output) = ExternalTool.Run("docker", ["stop", id], TimeSpan.FromSeconds(60));
        return code == 0 ? $"Stopped {item.Title.Replace("Container ", "")}." : $"Docker didn't stop it: {output}";
    }

    /// <summary>
    /// Ends each of the row's processes with everything it started. A pid that now belongs to a
    /// process started at another time is left alone: the original has gone and the id was reused.
    /// </summary>
    public static string End(LeftRunningItem item)
    {
        var problems = new List<string>();
        foreach (var pid in item.Pids)
        {
            try
            {
                using var p = Process.GetProcessById(pid);
                if (item.StartedUtc is { } s && Math.Abs((p.StartTime.ToUniversalTime() - s).TotalSeconds) > 2) continue;
                p.Kill(entireProcessTree: true);
                p.WaitForExit(5000);
            }
            catch (ArgumentException) { /* already gone */ }
            catch (Exception e) when (e is Win32Exception or InvalidOperationException or NotSupportedException)
            { problems.Add(e.Message); }
        }
        return problems.Count == 0 ? $"Ended {item.Title}." : $"{item.Title} couldn't be ended: {string.Join(" ", problems.Distinct())}";
    }

    /// <summary>Every process WMI can describe, with its listening ports; nothing off Windows.</summary>
    private static List<RunningProcess> Processes()
    {
        var list = new List<RunningProcess>();
        if (!OperatingSystem.IsWindows()) return list;
        var ports = ListeningPorts();
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT ProcessId, Name, CommandLine, WorkingSetSize, CreationDate FROM Win32_Process");
            using var results = searcher.Get();
            foreach (ManagementBaseObject o in results)
            {
                using (o)
                {
                    var pid = Convert.ToInt32(o["ProcessId"]);
                    if (pid <= 4) continue;   // Idle and System
                    DateTime? started = null;
                    if (o["CreationDate"] is string created)
                        try { started = ManagementDateTimeConverter.ToDateTime(created).ToUniversalTime(); }
                        catch (Exception e) when (e is ArgumentException or FormatException) { }
                    list.Add(new RunningProcess(pid, Path.GetFileNameWithoutExtension(o["Name"] as string ?? ""),
                        o["CommandLine"] as string ?? "", Convert.ToInt64(o["WorkingSetSize"] ?? 0L), started,
                        ports.TryGetValue(pid, out var p) ? p : []));
                }
            }
        }
        catch (Exception e) when (e is ManagementException or COMException or UnauthorizedAccessException) { }
        return list;
    }

    /// <summary>Running containers from <c>docker ps</c>; none when docker is absent or its engine is stopped.</summary>
    private static List<RunningContainer> Containers()
    {
        var (code, output) = ExternalTool.Run("docker", ["ps", "--no-trunc", "--format", "{{.ID}}\t{{.Names}}\t{{.Image}}\t{{.RunningFor}}\t{{.Ports}}"], TimeSpan.FromSeconds(15));
        if (code != 0) return [];
        var list = new List<RunningContainer>();
        foreach (var line in output.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            // A container with no published ports ends in an empty field, which may be trimmed off.
            var f = line.TrimEnd('\r').Split('\t');
            if (f.Length < 4) continue;
            // RunningFor reads "3 hours ago"; the row shows "up 3 hours".
            var runningFor = f[3].EndsWith(" ago", StringComparison.Ordinal) ? f[3][..^4] : f[3];
            list.Add(new RunningContainer(f[0], f[1], f[2], runningFor, f.Length > 4 ? f[4] : ""));
        }
        return list;
    }
}
