/*
 * Turns each system sample into figures by differencing it against the previous sample.
 * Per-process deltas are matched by PID and name, summed by process name into app rows, then added
 * into session-long per-app totals. Ingest expects samples in time order. The first call only
 * seeds the previous state, so Current stays null and History empty until a second sample arrives.
 * Apps and Current are replaced whole on each call, while History and Totals hand out copies taken
 * under the lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dalrovan.Core.Activity;

/// <summary>
/// Turns successive system samples into machine-wide rates, per-app activity,
/// a bounded history and running per-app totals. Ingestion and the history and
/// totals snapshots are guarded by one lock.
/// </summary>
public sealed class ActivityMonitor
{
    /// <summary>
    /// Once History holds more points than this, the oldest are dropped, so with the default of 900
    /// it keeps the latest 900 readings.
    /// </summary>
    private readonly int _historyLimit;
    private SystemSample? _last;
    /// <summary>
    /// Holds only the latest sample's processes, so a process gets rates only when it appears in
    /// two consecutive samples.
    /// </summary>
    private readonly Dictionary<int, ProcessSample> _lastProcesses = new();
    private readonly LinkedList<SystemPoint> _history = new();
    /// <summary>
    /// App names compare case-insensitively here, and entries are never removed, so totals cover
    /// the whole session.
    /// </summary>
    private readonly Dictionary<string, AppTotals> _totals = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _lock = new();

    public ActivityMonitor(int historyLimit = 900)
    {
        _historyLimit = historyLimit;
        Apps = Array.Empty<AppActivity>();
    }

    /// <summary>When the first sample was ingested — process run times count from here.</summary>
    public DateTime? StartedUtc { get; private set; }

    public SystemSample? Latest => _last;
    public IReadOnlyList<AppActivity> Apps { get; private set; }
    /// <summary>
    /// Stays null until the second Ingest call.
    /// </summary>
    public SystemPoint? Current { get; private set; }

    public IReadOnlyList<SystemPoint> History
    {
        // Returns a copy, so callers can enumerate it while ingestion continues.
        get { lock (_lock) return _history.ToList(); }
    }

    public IReadOnlyList<AppTotals> Totals
    {
        get { lock (_lock) return _totals.Values.ToList(); }
    }

    public void Ingest(SystemSample s)
    {
        lock (_lock)
        {
            // Set only by the first sample and never changed after.
            StartedUtc ??= s.TimeUtc;
            var prev = _last;
            _last = s;

            // Zero on the first sample, which leaves all per-app rates at zero and skips the
            // totals.
            var elapsed = prev == null ? 0.0 : (s.TimeUtc - prev.TimeUtc).TotalSeconds;

            double userFrac = 0, sysFrac = 0;
            if (prev != null)
            {
                // CPU time machine-wide: kernel includes idle, hence the subtraction
                var didle = s.IdleTicks - prev.IdleTicks;
                // Example: idle 600, kernel 800, user 200 gives a total of 1000, a user share of
                // 0.2 and a system share of (800−600)/1000 = 0.2.
                var dkern = s.KernelTicks - prev.KernelTicks;
                var duser = s.UserTicks - prev.UserTicks;
                var dtotal = dkern + duser;
                if (dtotal > 0)
                {
                    userFrac = Math.Clamp((double)duser / dtotal, 0, 1);
                    // The upper bound of 1 − userFrac keeps user plus system from going above 1.
                    sysFrac = Math.Clamp((double)(dkern - didle) / dtotal, 0, 1 - userFrac);
                }
            }

            // per-app: CPU as a share of the whole machine
            var byName = new Dictionary<string, (double cpu, long mem, double disk, List<int> pids, bool own, string? description)>(StringComparer.OrdinalIgnoreCase);
            double diskRead = 0, diskWrite = 0;
            // Available processor-seconds in the interval. Over 2 s on 8 logical processors this
            // is 16, so a process that used 4 CPU seconds gets a share of 0.25. Max(1, …) keeps
            // the count from being zero.
            var cpuDenominator = elapsed * Math.Max(1, s.LogicalProcessors);
            foreach (var p in s.Processes)
            {
                double cpu = 0, disk = 0;
                // The name check stops a reused PID from being differenced against a different
                // program.
                if (_lastProcesses.TryGetValue(p.Pid, out var prevP) && prevP.Name == p.Name && elapsed > 0)
                {
                    if (p.CpuTime is { } ct && prevP.CpuTime is { } pt && ct >= pt)
                        cpu = Math.Min(1, (ct - pt).TotalSeconds / cpuDenominator);
                    if (p.ReadBytes is { } rb && prevP.ReadBytes is { } prb && rb >= prb)
                    {
                        diskRead += (rb - prb) / elapsed;
                        disk += (rb - prb) / elapsed;
                    }
                    if (p.WriteBytes is { } wb && prevP.WriteBytes is { } pwb && wb >= pwb)
                    {
                        diskWrite += (wb - pwb) / elapsed;
                        disk += (wb - pwb) / elapsed;
                    }
                }

                // A new name yields the default tuple with null pids, which is why the list is
                // created here. The description is the first non-null one seen.
                byName.TryGetValue(p.Name, out var cur);
                cur.pids ??= new List<int>();
                cur.pids.Add(p.Pid);
                byName[p.Name] = (cur.cpu + cpu, cur.mem + p.WorkingSet, cur.disk + disk, cur.pids,
                                  cur.own || p.IsOwn, cur.description ?? p.Description);
            }

            // CPU power comes from the energy counter difference and is split across
            // apps by CPU share, so the per-app watts sum back to the same figure
            double? cpuWatts = null;
            // A counter that went backwards gives no power figure rather than a negative one.
            if (prev?.CpuEnergyJoules is { } prevJ && s.CpuEnergyJoules is { } nowJ && nowJ >= prevJ && elapsed > 0)
                cpuWatts = (nowJ - prevJ) / elapsed;

            var busy = userFrac + sysFrac;
            // Rebuilt on every call and ordered by CPU share, then by memory.
            Apps = byName.Select(kv =>
            {
                var (name, cpu, mem, disk, count, pids, isOwn, description) = (kv.Key, kv.Value.cpu, kv.Value.mem, kv.Value.disk, kv.Value.pids.Count, kv.Value.pids, kv.Value.own, kv.Value.description);
                var isIdle = IsIdle(kv.Key);
                // the idle process is all of the machine doing nothing —
                // crediting it with draw just turns it into a second total
                var watts = isIdle ? null : Power.AppWatts(cpuWatts, kv.Value.cpu, busy);
                return new AppActivity(name, description, cpu, mem, disk, count, pids, isOwn, watts);
            }).OrderByDescending(a => a.Cpu).ThenByDescending(a => a.Memory).ToList();

            // accumulated per app: how much CPU, energy, and disk it has cost over the run
            if (elapsed > 0)
                foreach (var a in Apps)
                {
                    if (!_totals.TryGetValue(a.Name, out var t)) _totals[a.Name] = t = new AppTotals { Name = a.Name };
                    t.Description ??= a.Description;
                    // Turns the share back into processor-seconds: 0.25 × 16 = 4 s.
                    t.CpuSeconds += a.Cpu * cpuDenominator;
                    t.PeakMemory = Math.Max(t.PeakMemory, a.Memory);
                    t.PeakCpu = Math.Max(t.PeakCpu, a.Cpu);
                    t.DiskBytes += a.DiskPerSec * elapsed;
                    // Watts × seconds / 3600 gives watt-hours. For example, 10 W over 2 s adds
                    // about 0.0056 Wh.
                    if (a.Watts is { } w) t.EnergyWh += w * elapsed / 3600.0;
                }

            // Replaced only after the totals are updated, so this sample becomes the baseline for
            // the next call.
            _lastProcesses.Clear();
            foreach (var p in s.Processes) _lastProcesses[p.Pid] = p;

            // Machine-wide rates need two readings; the first one only seeds the
            // previous state.
            if (prev == null) return;

            // A counter that dropped since the last reading counts as 0 instead of a negative
            // rate.
            var netDown = s.NetReceived >= prev.NetReceived ? (s.NetReceived - prev.NetReceived) / elapsed : 0;
            var netUp = s.NetSent >= prev.NetSent ? (s.NetSent - prev.NetSent) / elapsed : 0;
            // Used memory is total minus available. The commit ratio is 0 when no limit is
            // reported. Temperature is the hottest sensor, or null if there are none.
            Current = new SystemPoint(
                s.TimeUtc,
                userFrac,
                sysFrac,
                s.MemoryTotal - s.MemoryAvailable,
                s.MemoryTotal,
                s.CommitLimit > 0 ? (double)s.CommitTotal / s.CommitLimit : 0,
                netDown,
                netUp,
                diskRead,
                diskWrite,
                s.Battery?.Percent,
                cpuWatts,
                s.BatteryDischargeWatts,
                s.Temperatures.Count > 0 ? s.Temperatures.Max(t => t.Celsius) : null);

            // Appending and trimming in the same locked step keeps History within the limit.
            _history.AddLast(Current);
            while (_history.Count > _historyLimit) _history.RemoveFirst();
        }
    }

        // ── idle detection ───────────────────────────────────────────────
        // The idle pseudo-process, under either of the names it is reported by.
        private static bool IsIdle(string name) =>
            name == "Idle" || name == "System Idle Process";

    /// <summary>Memory held by a named process right now, 0 if not running.</summary>
    public long MemoryOf(string appName) =>
        Apps.FirstOrDefault(a => a.Name.Equals(appName, StringComparison.OrdinalIgnoreCase))?.Memory ?? 0;
}
