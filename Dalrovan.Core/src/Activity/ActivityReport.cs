/*
 * Turns a time-ordered list of system samples and per-app totals into an immutable summary record,
 * then renders that record as clipboard text or as an HTML page. Build computes averages, peaks,
 * byte totals and three top-eight app lists from the inputs. It then passes the finished record to
 * BuildFindings and returns a copy with the findings attached. ToText and ToHtml only read
 * properties, so either can be called any number of times after Build. The first and last samples
 * set the period's bounds and the sampling interval, so the history must be in time order.
 */
using System.Net;
using System.Text;
using Dalrovan.Core.Models;

namespace Dalrovan.Core.Activity;

/// <summary>A compact summary of a period: what ran, what it used, and where the trouble was.</summary>
public sealed record ActivityReport
{
    /// <summary>
    /// Set from the first and last sample times; Duration subtracts them, so a single sample gives
    /// a zero-length period.
    /// </summary>
    public required DateTime FromUtc { get; init; }
    public required DateTime ToUtc { get; init; }
    /// <summary>
    /// CPU and memory values are fractions printed with P0, so 0.5 shows as 50%.
    /// </summary>
    public double AverageCpu { get; init; }
    public double PeakCpu { get; init; }
    public double AverageMemory { get; init; }
    public double PeakMemory { get; init; }
    public long MemoryTotal { get; init; }
    /// <summary>
    /// Byte totals are estimates built from per-second rates times the average sample interval;
    /// they are truncated to whole bytes only when printed.
    /// </summary>
    public double NetInBytes { get; init; }
    public double NetOutBytes { get; init; }
    public double DiskBytes { get; init; }
    public IReadOnlyList<AppTotals> TopCpu { get; init; } = [];
    public IReadOnlyList<AppTotals> TopMemory { get; init; } = [];
    public IReadOnlyList<AppTotals> TopEnergy { get; init; } = [];
    /// <summary>
    /// Null when no sample carried a reading, and the text and HTML output then skip that line.
    /// </summary>
    public double? AverageCpuWatts { get; init; }
    public double? AverageSystemWatts { get; init; }
    public double? PeakTemperature { get; init; }
    public BatterySample? Battery { get; init; }
    public IReadOnlyList<string> Findings { get; init; } = [];
    /// <summary>
    /// Build clamps this to at least 1, so the CPU-share division in BuildFindings never multiplies
    /// the span by zero.
    /// </summary>
    public int Processors { get; init; } = 1;

    public TimeSpan Duration => ToUtc - FromUtc;

    /// <summary>Builds a report from recorded data.</summary>
    public static ActivityReport Build(
        IReadOnlyList<SystemPoint> history,
        IReadOnlyList<AppTotals> totals,
        BatterySample? battery,
        int processors)
    {
        // With no samples, both times are the current moment, every figure keeps its default, and
        // the only finding is the placeholder message.
        if (history.Count == 0)
        {
            return new ActivityReport
            {
                FromUtc = DateTime.UtcNow,
                ToUtc = DateTime.UtcNow,
                Findings = ["Not enough data yet. Leave Dalrovan open for a minute."],
            };
        }
        // Average interval between samples: for example, 31 samples spanning 60 seconds give 60 /
        // 30 = 2 s. A lone sample falls back to 2 s.
        double seconds = history.Count > 1
            ? (history[^1].TimeUtc - history[0].TimeUtc).TotalSeconds / (history.Count - 1)
            : 2;
        // For example, a steady 1,000 B/s over 30 samples at 2 s adds up to 60,000 bytes. The top
        // lists skip idle entries, rank descending and keep at most eight. TopCpu and TopEnergy
        // also drop zero values, while TopMemory keeps them. For temperature, DefaultIfEmpty
        // yields a single null and Max ignores nulls, so the result is null when no sample had a
        // reading.
        var report = new ActivityReport
        {
            FromUtc = history[0].TimeUtc,
            ToUtc = history[^1].TimeUtc,
            AverageCpu = history.Average(p => p.Cpu), PeakCpu = history.Max(p => p.Cpu),
            AverageMemory = history.Average(p => p.MemoryFraction), PeakMemory = history.Max(p => p.MemoryFraction),
            MemoryTotal = history[^1].MemoryTotal,
            NetInBytes = history.Sum(p => p.NetInPerSec * seconds),
            NetOutBytes = history.Sum(p => p.NetOutPerSec * seconds),
            DiskBytes = history.Sum(p => (p.DiskReadPerSec + p.DiskWritePerSec) * seconds),
            TopCpu = totals.Where(t => t.CpuSeconds > 0 && !IsIdle(t.Name))
                .OrderByDescending(t => t.CpuSeconds).Take(8).ToList(),
            TopMemory = totals.Where(t => !IsIdle(t.Name))
                .OrderByDescending(t => t.PeakMemory).Take(8).ToList(),
            Battery = battery,
            Processors = Math.Max(1, processors),
            TopEnergy = totals.Where(t => t.EnergyWh > 0 && !IsIdle(t.Name))
                .OrderByDescending(t => t.EnergyWh).Take(8).ToList(),
            AverageCpuWatts = Avg(history.Select(p => p.CpuWatts)),
            AverageSystemWatts = Avg(history.Select(p => p.SystemWatts)),
            PeakTemperature = history.Select(p => p.MaxTemperature).Where(t => t.HasValue).DefaultIfEmpty().Max(),
        };
        // The findings read the computed figures, so the record is built first and then copied
        // with them via `with`.
        return report with { Findings = BuildFindings(report, history, seconds) };
    }

    /// <summary>
    /// OfType&lt;double&gt; drops the null entries. Returning null for an empty list avoids Average
    /// throwing on an empty sequence.
    /// </summary>
    private static double? Avg(IEnumerable<double?> values)
    {
        var present = values.OfType<double>().ToList();
        return present.Count == 0 ? null : present.Average();
    }

    /// <summary>
    /// Case-insensitive match on exactly these two names; these entries are left out of every top
    /// list.
    /// </summary>
    private static bool IsIdle(string name) =>
        name.Equals("Idle", StringComparison.OrdinalIgnoreCase)
        || name.Equals("System Idle Process", StringComparison.OrdinalIgnoreCase);

    private static List<string> BuildFindings(
        ActivityReport r, IReadOnlyList<SystemPoint> history, double seconds)
    {
        var findings = new List<string>();
        double span = r.Duration.TotalSeconds;

        var topCpu = r.TopCpu.FirstOrDefault();
        if (topCpu is not null && span > 0)
        {
            // Share of all processors together: for example, 240 CPU-seconds over 600 s on 4
            // processors is 240 / 2400 = 0.10, which is below the 0.25 threshold.
            double share = topCpu.CpuSeconds / (span * r.Processors);
            if (share >= 0.25)
            {
                findings.Add(
                    $"{topCpu.Description ?? topCpu.Name} kept the processor busy: {share:P0} of the whole CPU on average. If it should be idle, quit it.");
            }
        }

        // Sample count is converted to time with the average interval: for example, 60 samples at
        // 2 s make 2 minutes, which just meets the threshold.
        int hot = history.Count(p => p.MemoryFraction >= 0.9);
        double hotMinutes = hot * seconds / 60;
        if (hotMinutes >= 2)
        {
            findings.Add(
                $"Memory was over 90% full for {hotMinutes:0} minutes. Windows slows down when it has to move memory to disk; close apps you aren't using.");
        }
        // History is never empty here because Build returns early for no samples, so Max cannot
        // throw.
        if (history.Max(p => p.CommitFraction) >= 0.9)
        {
            findings.Add("Committed memory came close to the limit. Apps may fail to open; consider closing some or letting Windows manage the page file size.");
        }

        var topEnergy = r.TopEnergy.FirstOrDefault();
        if (topEnergy is not null)
        {
            // The share is taken against the listed apps only, not every app: for example, 3 Wh
            // out of 6 Wh listed is 0.5, which passes 0.4.
            double total = r.TopEnergy.Sum(t => t.EnergyWh);
            if (total > 0 && topEnergy.EnergyWh / total >= 0.4)
            {
                findings.Add(
                    $"{topEnergy.Description ?? topEnergy.Name} used about {topEnergy.EnergyWh / total:P0} of the CPU's energy (estimated from its CPU time). Closing it helps battery life most.");
            }
        }

        // A null peak fails this pattern, so no finding is added when there were no temperature
        // readings.
        if (r.PeakTemperature is >= 90)
        {
            findings.Add($"The hottest sensor reached {r.PeakTemperature:0} °C. Check that the vents are clear; sustained heat makes the CPU slow itself down.");
        }

        // Fires only when a high peak pairs with a low average, flagging brief spikes as normal.
        if (r.PeakCpu >= 0.95 && r.AverageCpu < 0.3)
        {
            findings.Add("The CPU had short bursts at full load. That's normal when apps start or pages load.");
        }

        // Health is a fraction, with 0.8 as the cutoff. The cycle count is appended only when it
        // is known.
        if (r.Battery?.Health is { } health)
        {
            if (health < 0.8)
            {
                findings.Add($"The battery holds {health:P0} of its original capacity{(r.Battery.CycleCount is { } c ? $" after {c:N0} charge cycles" : "")}. Below 80% it's worth considering a replacement.");
            }
            else
            {
                findings.Add($"The battery holds {health:P0} of its original capacity.");
            }
        }

        // Guarantees at least one finding, so the findings section is never empty.
        if (findings.Count == 0)
        {
            findings.Add("Nothing unusual. Your PC had plenty of headroom.");
        }
        return findings;
    }

    /// <summary>A plain-text version for the clipboard.</summary>
    public string ToText()
    {
        var sb = new StringBuilder();
        // Times are converted to local time; the start shows date and time, the end shows time
        // only.
        sb.AppendLine($"Dalrovan activity report · {FromUtc.ToLocalTime():g} to {ToUtc.ToLocalTime():t} ({Duration.TotalMinutes:0} min)");
        sb.AppendLine();
        sb.AppendLine($"CPU: average {AverageCpu:P0}, peak {PeakCpu:P0}");
        sb.AppendLine($"Memory: average {AverageMemory:P0}, peak {PeakMemory:P0} of {Formatting.Bytes(MemoryTotal)}");
        // Casting to long drops fractional bytes before formatting.
        sb.AppendLine($"Network: {Formatting.Bytes((long)NetInBytes)} received, {Formatting.Bytes((long)NetOutBytes)} sent");
        sb.AppendLine($"Disk (your apps): {Formatting.Bytes((long)DiskBytes)} read and written");
        if (AverageCpuWatts is { } cpuW)
        {
            sb.AppendLine($"CPU power: {cpuW:0.0} W on average (measured by the processor)");
        }
        if (AverageSystemWatts is { } sysW)
        {
            sb.AppendLine($"Whole-PC power on battery: {sysW:0.0} W on average");
        }
        if (PeakTemperature is { } peakC)
        {
            sb.AppendLine($"Hottest sensor: {peakC:0} °C");
        }
        if (Battery is { } b)
        {
            // Percent is printed as-is with a % sign, while Health is a fraction formatted with
            // P0. Health and cycles are appended only when present.
            sb.AppendLine($"Battery: {b.Percent}%{(b.Health is { } h ? $", health {h:P0}" : "")}{(b.CycleCount is { } cycles ? $", {cycles} cycles" : "")}");
        }
        sb.AppendLine();
        sb.AppendLine("Most CPU time:");
        foreach (var t in TopCpu)
        {
            sb.AppendLine($"  {t.Description ?? t.Name}: {t.CpuSeconds:0} CPU-seconds, peak {t.PeakCpu:P0}");
        }
        sb.AppendLine("Most memory:");
        foreach (var t in TopMemory)
        {
            sb.AppendLine($"  {t.Description ?? t.Name}: peak {Formatting.Bytes(t.PeakMemory)}");
        }
        if (TopEnergy.Count > 0)
        {
            sb.AppendLine("Most energy (estimated from CPU time):");
            foreach (var t in TopEnergy)
            {
                // Converts Wh to mWh: for example, 0.0123 Wh prints as 12 mWh.
                sb.AppendLine($"  {t.Description ?? t.Name}: {t.EnergyWh * 1000:0} mWh");
            }
        }
        sb.AppendLine();
        sb.AppendLine("Findings:");
        foreach (string f in Findings)
        {
            sb.AppendLine("  • " + f);
        }
        return sb.ToString();
    }

    /// <summary>An HTML version, for opening in a browser or printing.</summary>
    public string ToHtml()
    {
        // Every piece of text goes through E, so app names or findings containing < or & cannot
        // break the markup.
        static string E(string s) => WebUtility.HtmlEncode(s);
        var sb = new StringBuilder();
        sb.Append(
            "<!doctype html><html><head><meta charset=\"utf-8\"><title>" + E("Dalrovan activity report") + "</title>");
        sb.Append(
            "<style>body{font:14px/1.5 'Segoe UI',sans-serif;max-width:760px;margin:32px auto;padding:0 16px;color:#1b1b1b}h1{font-size:22px}h2{font-size:16px;margin-top:24px}table{border-collapse:collapse;width:100%}td,th{text-align:left;padding:4px 8px;border-bottom:1px solid #ddd}td.n{text-align:right}.muted{color:#666}</style></head><body>");
        sb.Append("<h1>" + E("Dalrovan activity report") + "</h1>");
        // The whole line is encoded as one string after formatting, including the separators.
        sb.Append("<p class=\"muted\">" + E($"{FromUtc.ToLocalTime():g} to {ToUtc.ToLocalTime():t} · {Duration.TotalMinutes:0} minutes · by TorneRia") + "</p>");
        sb.Append("<table>");

        // Local function that appends to the shared builder, encoding both the label and the value
        // cells.
        void Row(string k, string v) => sb.Append($"<tr><th>{E(k)}</th><td>{E(v)}</td></tr>");
        Row("CPU", $"average {AverageCpu:P0}, peak {PeakCpu:P0}");
        Row("Memory", $"average {AverageMemory:P0}, peak {PeakMemory:P0} of {Formatting.Bytes(MemoryTotal)}");
        Row("Network", Formatting.Bytes((long)NetInBytes) + " received, " + Formatting.Bytes((long)NetOutBytes) + " sent");
        Row("Disk (your apps)", Formatting.Bytes((long)DiskBytes));
        if (AverageCpuWatts is { } cpuW)
        {
            Row("CPU power", $"{cpuW:0.0} W on average (measured by the processor)");
        }
        if (AverageSystemWatts is { } sysW)
        {
            Row("Whole-PC power on battery", $"{sysW:0.0} W on average");
        }
        if (PeakTemperature is { } peakC)
        {
            Row("Hottest sensor", $"{peakC:0} °C");
        }
        if (Battery is { } b)
        {
            Row("Battery", $"{b.Percent}%{(b.Health is { } h ? $", health {h:P0}" : "")}{(b.CycleCount is { } c ? $", {c} cycles" : "")}");
        }
        // Unlike the text version, the findings come before the app tables here.
        sb.Append("</table><h2>Findings</h2><ul>");
        foreach (string f in Findings)
        {
            sb.Append($"<li>{E(f)}</li>");
        }
        sb.Append("</ul><h2>Most CPU time</h2><table><tr><th>App</th><th>CPU-seconds</th><th>Peak</th></tr>");
        foreach (var t in TopCpu)
        {
            sb.Append($"<tr><td>{E(t.Description ?? t.Name)}</td><td class=\"n\">{E($"{t.CpuSeconds:0}")}</td><td class=\"n\">{E($"{t.PeakCpu:P0}")}</td></tr>");
        }
        sb.Append("</table><h2>Most memory</h2><table><tr><th>App</th><th>Peak</th></tr>");
        foreach (var t in TopMemory)
        {
            sb.Append($"<tr><td>{E(t.Description ?? t.Name)}</td><td class=\"n\">{E(Formatting.Bytes(t.PeakMemory))}</td></tr>");
        }
        sb.Append("</table>");
        // As in the text version, the energy section is omitted entirely when no app had an energy
        // estimate.
        if (TopEnergy.Count > 0)
        {
            sb.Append("<h2>Most energy (estimated from CPU time)</h2><table><tr><th>App</th><th>Energy</th></tr>");
            foreach (var t in TopEnergy)
            {
                sb.Append($"<tr><td>{E(t.Description ?? t.Name)}</td><td class=\"n\">{E($"{t.EnergyWh * 1000:0} mWh")}</td></tr>");
            }
            sb.Append("</table>");
        }
        sb.Append("</body></html>");
        return sb.ToString();
    }
}
