/*
 * Keeps scan history on disk under a "Growth" folder: one gzip-compressed JSON snapshot per UTC
 * date, plus a JSON-lines timeline with one point per day. Save writes the snapshot, rewrites the
 * timeline and then prunes old snapshot files. Dates lists the stored days from their file names,
 * and Report loads the latest snapshot and a baseline chosen by Growth.Baseline to compare them.
 */
using System.IO.Compression;
using System.Text.Json;
using Dalrovan.Core.Models;

namespace Dalrovan.Core.Storage;

/// <summary>One day's measurement for the timeline.</summary>
public sealed record GrowthPoint(DateTime TakenUtc, long Total, long SystemFree);

/// <summary>
/// Scans accumulate into one snapshot per day, compressed, pruned to the last <see cref="KeepDays"/>.
/// </summary>
public sealed class GrowthStore
{
    public const int KeepDays = 120;
    private readonly string _dir;

    public GrowthStore(string dataDirectory) => _dir = Path.Combine(dataDirectory, "Growth");

    private string Timeline => Path.Combine(_dir, "timeline.jsonl");

    /// <summary>
    /// Only the date is used, so every save on the same day overwrites that day's file.
    /// </summary>
    private static string Name(DateTime d) => d.ToString("yyyy-MM-dd") + ".json.gz";

    public IReadOnlyList<DateTime> Dates()
    {
        if (!Directory.Exists(_dir)) return [];
        // The date is parsed from the first ten characters of each name. Names that don't parse
        // are skipped, and the result is sorted oldest first.
        return Directory.EnumerateFiles(_dir, "*.json.gz")
            .Select(f => DateTime.TryParseExact(Path.GetFileName(f)[..10], "yyyy-MM-dd", null,
                System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var d)
                ? (DateTime?)d : null)
            .OfType<DateTime>().OrderBy(d => d).ToList();
    }

    /// <summary>
    /// Whether today already has a snapshot. A periodic rescan keeps overwriting "today"; one per day
    /// is enough for every comparison this app makes.
    /// </summary>
    public bool HasToday(DateTime nowUtc) => File.Exists(Path.Combine(_dir, Name(nowUtc.Date)));

    public void Save(SizeSnapshot s)
    {
        Directory.CreateDirectory(_dir);
        string path = Path.Combine(_dir, Name(s.TakenUtc.Date));
        // The gzip and file streams are closed before the move, so the finished file replaces an
        // existing snapshot in one step and an interrupted write leaves only the .tmp file.
        using (var fs = File.Create(path + ".tmp"))
        using (var gz = new GZipStream(fs, CompressionLevel.SmallestSize))
            JsonSerializer.Serialize(gz, s);
        File.Move(path + ".tmp", path, overwrite: true);

        // The timeline is the cheap always-on record: one line a day is what the chart and the
        // headline read, without re-opening two snapshots.
        var points = Points().Where(p => p.TakenUtc.Date != s.TakenUtc.Date).ToList();
        // Only the first volume's free space is recorded, or 0 when there are no volumes.
        long free = s.Volumes.FirstOrDefault()?.Free ?? 0;
        points.Add(new GrowthPoint(s.TakenUtc, s.RootTotal, free));
        // After sorting, only the newest KeepDays points are written back.
        File.WriteAllLines(Timeline, points.OrderBy(p => p.TakenUtc).TakeLast(KeepDays).Select(p => JsonSerializer.Serialize(p)));
        Prune(s.TakenUtc);
    }

    public SizeSnapshot? Load(DateTime day)
    {
        string path = Path.Combine(_dir, Name(day.Date));
        try
        {
            // Missing, unreadable or malformed files all yield null rather than an exception.
            if (!File.Exists(path)) return null;
            using var fs = File.OpenRead(path);
            using var gz = new GZipStream(fs, CompressionMode.Decompress);
            return JsonSerializer.Deserialize<SizeSnapshot>(gz);
        }
        catch (Exception e) when (e is IOException or JsonException or InvalidDataException) { return null; }
    }

    public SizeSnapshot? Latest()
    {
        var dates = Dates();
        return dates.Count > 0 ? Load(dates[^1]) : null;
    }

    public IReadOnlyList<GrowthPoint> Points()
    {
        if (!File.Exists(Timeline)) return [];
        var list = new List<GrowthPoint>();
        foreach (var line in File.ReadLines(Timeline))
        {
            // Lines that fail to parse are skipped, so one damaged line doesn't lose the whole
            // timeline.
            try { if (JsonSerializer.Deserialize<GrowthPoint>(line) is { } p) list.Add(p); } catch (JsonException) { }
        }
        return list;
    }

    /// <summary>
    /// What changed between the scan nearest to <paramref name="period"/> back and the latest one.
    /// <c>null</c> when there isn't enough history — callers show nothing rather than an empty table.
    /// </summary>
    public GrowthReport? Report(TimeSpan period)
    {
        var dates = Dates();
        // Fewer than two snapshots means there is nothing to compare.
        if (dates.Count < 2) return null;
        var newer = Load(dates[^1]);
        // The nearest scan to a week/month/year ago — but never the latest one itself.
        var baseline = Growth.Baseline(dates, dates[^1], period);
        var older = baseline is { } b ? Load(b) : null;
        return newer != null && older != null ? Growth.Compare(older, newer) : null;
    }

    private void Prune(DateTime nowUtc)
    {
        // The cutoff is measured from the saved scan's date. A file that can't be deleted is left
        // for the next save.
        foreach (var old in Dates().Where(d => d < nowUtc.Date.AddDays(-KeepDays)))
            try { File.Delete(Path.Combine(_dir, Name(old))); } catch (IOException) { }
    }
}
