/*
 * Pairs every suggestion from SuggestionEngine with a dedupe key and a one-line reason, producing
 * AgentSignal records. The key is the suggestion Id, a pipe, and a step value from Bucket, and Why
 * supplies the text. Bucket and Why read the same PcState. Every calendar comparison goes through
 * Local, so day boundaries follow the given zone rather than the process clock. Why compares
 * against an optional SignalBaseline and, without one, falls back to a fixed sentence per kind.
 */
using System.Globalization;
using Dalrovan.Core.Models;

namespace Dalrovan.Core.Agent;

/// Turns a machine state into the agent's event vocabulary.
///
/// <see cref="SuggestionEngine"/> already decides what is worth saying; this
/// pairs each suggestion with a bucket and a reason.
///
/// The bucket is the other half of the contract. <see cref="SuggestionEngine"/>
/// returns the same string for "where it has got to" and "what it said about
/// it". Here they travel separately, so the bucket has to carry the step — a
/// bare flag would turn a threshold being crossed, a run finishing, or midnight
/// on a new day into a fresh event with no cause to show for it.
public static class SignalBuilder
{
    /// <summary>
    /// Binary units: MB is 1,048,576 bytes and GB is 1,073,741,824, so every byte step below is a
    /// multiple of 1024.
    /// </summary>
    const long MB = 1024L * 1024;
    const long GB = 1024L * MB;

    public static List<AgentSignal> Signals(PcState s, SignalBaseline? b, TimeZoneInfo? zone = null)
    {
        var z = zone ?? TimeZoneInfo.Local;
        // The key changes only when the bucket step does, e.g. junk at 3.5 GB gives "junk|3" until
        // it reaches 4 GB; a null zone means the machine's own.
        return SuggestionEngine.Suggestions(s, 100).Select(g => new AgentSignal(g,
            g.Id + "|" + Bucket(g, s, z), Why(g, s, b, z))).ToList();
    }

    /// The local time a UTC instant falls in.
    ///
    /// Every moment this module compares — midnight, the quiet-hours start and
    /// end — has to be compared in the time zone the user is living in, not
    /// the one the process happens to be running in.
    public static DateTime Local(DateTime utc, TimeZoneInfo zone) =>
        TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), zone);

    /// <summary>
    /// Invariant culture keeps the key in yyyy-MM-dd form whatever the user's locale, so the "hot"
    /// bucket rolls over exactly at local midnight.
    /// </summary>
    public static string DayKey(DateTime utc, TimeZoneInfo zone) =>
        Local(utc, zone).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    public static string Bucket(Suggestion g, PcState s, TimeZoneInfo zone)
    {
        // Integer division floors to the step index, e.g. 7 GB free in 5 GB steps gives "1"; a
        // missing value gives "?".
        string Per(long? v, long step) => v is long n ? (n / step).ToString(CultureInfo.InvariantCulture) : "?";

        // A missing battery percent counts as 0, so 23% falls in bucket "4" and no reading in "0";
        // scan age steps weekly, and "running" uses the LeftRunning value itself.
        return g.Kind switch
        {
            // Every GB; growth inside one bucket is announced by Why().
            "junk" => Per(s.SafeJunk, GB),
            "bin" => Per(s.RecycleBinBytes, 2 * GB),
            "dups" => Per(s.DuplicatesWasted, 2 * GB),
            "disk-low" => Per(s.Free, 5 * GB),
            "installers" => Per(s.InstallerBytes, 500 * MB),
            "battery-low" => ((s.BatteryPercent ?? 0) / 5).ToString(CultureInfo.InvariantCulture),
            "hot" => DayKey(s.NowUtc, zone),
            "scan" => ((s.DaysSinceScan ?? 0) / 7).ToString(CultureInfo.InvariantCulture),

            "running" => s.LeftRunning.ToString(CultureInfo.InvariantCulture),

            // One statement either way; nothing between can escalate it.
            _ => "",
        };
    }

    public static string Since(DateTime thenUtc, DateTime nowUtc, TimeZoneInfo zone)
    {
        // Elapsed time is truncated to whole hours, so 59 minutes reads as "in the last hour".
        var hours = (int)(nowUtc - thenUtc).TotalHours;
        if (hours < 1) return "in the last hour";
        // Local calendar days, not 24-hour windows.
        var day = Local(thenUtc, zone).Date;
        var today = Local(nowUtc, zone).Date;
        if (day == today) return $"in the last {hours} hour{(hours == 1 ? "" : "s")}";
        // E.g. 23:00 yesterday to 01:00 today, local time, is only two hours yet reads "since
        // yesterday"; anything older names the weekday.
        if (day == today.AddDays(-1)) return "since yesterday";
        return "since " + day.DayOfWeek;
    }

    public static string Why(Suggestion g, PcState s, SignalBaseline? b, TimeZoneInfo zone)
    {
        string? Grew(long? now, long? then, string what, long min)
        {
            // Returns null when either reading or the baseline is missing or growth is below min,
            // so the caller's ?? fallback sentence is used.
            if (now is not long n || then is not long t || b is null || n - t < min) return null;
            return $"{what} grew {Formatting.Bytes(n - t)} {Since(b.AtUtc, s.NowUtc, zone)}.";
        }

        // The drop branch wins when free space fell at least 1 GB since the baseline, e.g. 20 GB
        // to 18 GB reports the 2 GB drop; otherwise the percentage branch needs cap > 0 to avoid
        // dividing by zero.
        return g.Kind switch
        {
            "disk-low" when s.Free is long f && b?.Free is long was && was - f >= GB
                => $"Free space fell {Formatting.Bytes(was - f)} {Since(b.AtUtc, s.NowUtc, zone)}, to {Formatting.Bytes(f)}.",
            "disk-low" when s.Free is long f2 && s.Capacity is long cap && cap > 0
                => $"{Formatting.Bytes(f2)} free, {f2 * 100 / cap}% of the drive.",
            "disk-low" => "Free space is low.",

            "junk" => Grew(s.SafeJunk, b?.SafeJunk, "Safe junk", 500 * MB) ?? "Found by the last scan.",
            "bin" => Grew(s.RecycleBinBytes, b?.RecycleBinBytes, "The Recycle Bin", GB) ?? "Measured just now.",
            "installers" => Grew(s.InstallerBytes, b?.InstallerBytes, "Installers in Downloads", 200 * MB) ?? "Found in Downloads.",

            "battery-low" => $"{s.BatteryPercent ?? 0}% and not plugged in.",
            "hot" => "The processor is under heavy load.",
            "running" => "Started a while ago and still running.",
            "scan" => s.DaysSinceScan is int d ? $"Last scan was {d} days ago." : "No scan yet.",
            "drive" => "The drive's own health report.",

            // Other kinds: say *something*; never leave the card blank.
            _ => g.Kind.StartsWith("workflow-", StringComparison.Ordinal) ? "Its scheduled time has come." : g.Detail,
        };
    }

}
