/*
 * Keeps battery readings as one JSON object per line in a file, and every operation parses the
 * whole file again. Record loads all lines, skips a reading that adds nothing, appends it, prunes
 * by age and rewrites the file. Samples and Health rebuild coach data from the same parse. I/O
 * failures give an empty history or a skipped write instead of an exception.
 */
using System.Text.Json;

namespace Dalrovan.Core.Battery;

/// <summary>
/// Persists a tiny, long battery history to disk so the Coach has a charge-session
/// history large enough to actually diagnose a drain. JSON Lines on purpose: each
/// record is one <c>{"t":epochSeconds,"p":percent,"g":plugged,"h":healthPercent?}</c>;
/// the capacity readings ride along on whichever samples happen to carry them and
/// produce a <see cref="BatteryCoach.HealthPoint"/> trend. Dedup thresholds keep it
/// honest about storage.
/// </summary>
public sealed class BatteryLog
{
    public BatteryLog(string file) => File = file;

    public string File { get; }

    /// <summary>
    /// WhenWritingNull leaves "h" out of lines without a capacity reading, and reading such a line
    /// back gives a null h.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    private sealed record Line(double t, int p, bool g, int? h);

    private List<Line> Lines()
    {
        try
        {
            if (!System.IO.File.Exists(File)) return [];
            // Malformed or empty lines throw JsonException and are dropped, and a literal null
            // line is filtered by OfType, so one bad line never hides the others.
            return System.IO.File.ReadAllLines(File)
                .Select(l => { try { return JsonSerializer.Deserialize<Line>(l); } catch (JsonException) { return null; } })
                .OfType<Line>().ToList();
        }
        catch (IOException) { return []; }
        catch (UnauthorizedAccessException) { return []; }
    }

    /// <summary>
    /// Appends the current reading if it isn't redundant (≥20 min apart or the
    /// plug state changed) and prunes to two weeks of detail plus about 13 months
    /// of daily health. Call opportunistically — readings closer than 20 minutes
    /// with an unchanged plug state are skipped.
    /// </summary>
    public void Record(int percent, bool plugged, int? health, DateTime? nowUtc = null)
    {
        // The subtraction ignores DateTime.Kind, so a nowUtc argument must already be UTC.
        var t = ((nowUtc ?? DateTime.UtcNow) - DateTime.UnixEpoch).TotalSeconds;
        var lines = Lines();
        // If the last reading is at t=1000 and a new one comes at t=1600 with the same plug state,
        // it is skipped, while a plug change is always recorded.
        if (lines.Count > 0 && t - lines[^1].t < 20 * 60 && lines[^1].g == plugged) return;
        lines.Add(new Line(t, percent, plugged, health));
        var recent = t - 14 * 24 * 3600.0;   // full-resolution window
        var oldest = t - 400 * 24 * 3600.0;  // health-only window (~13 months)
        var days = new HashSet<long>();
        // Walking newest-first makes days.Add keep only the latest health reading per UTC day for
        // entries older than 14 days, and the second Reverse restores chronological order.
        var keep = lines.AsEnumerable().Reverse().Where(l =>
        {
            if (l.t >= recent) return true;
            if (l.t < oldest) return false;
            // Older entries without a health value are dropped, and the day key truncates, so
            // t=172800.5 gives day 2.
            return l.h.HasValue && days.Add((long)(l.t / 86_400));
        }).Reverse().Select(l => JsonSerializer.Serialize(l, Json));
        try
        {
            System.IO.Directory.CreateDirectory(Path.GetDirectoryName(File)!);
            // The whole file is rewritten, and if the write fails the new reading is lost.
            System.IO.File.WriteAllLines(File, keep);
        }
        catch (IOException) { /* best effort */ }
        catch (UnauthorizedAccessException) { /* best effort */ }
    }

    /// <summary>
    /// Recent percentage/AC history for the Coach — the long complement
    /// to the short native log.
    /// </summary>
    public List<BatteryCoach.Sample> Samples() =>
        Lines().Select(l => new BatteryCoach.Sample(DateTime.UnixEpoch.AddSeconds(l.t), l.p, l.g)).ToList();

    /// <summary>The battery's full capacity over time (one point per observed day).</summary>
    public List<BatteryCoach.HealthPoint> Health() =>
        Lines().Where(l => l.h.HasValue)
            .GroupBy(l => (long)(l.t / 86_400))  // one point per observed day
            .Select(g => g.Last())               // the day's most recent reading
            .Select(l => new BatteryCoach.HealthPoint(DateTime.UnixEpoch.AddSeconds(l.t), l.h!.Value))
            .OrderBy(h => h.AtUtc).ToList();
}
