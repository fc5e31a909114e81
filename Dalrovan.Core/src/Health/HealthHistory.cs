/*
 * Keeps a per-drive history of NVMe wear counters and estimates the years left from it. Record
 * appends at most one reading per drive per UTC day to a single JSON Lines file. Readings loads
 * that drive's lines back, skipping any unparsable ones, and sorts them by date. YearsLeft takes
 * that oldest-first list and projects the wear rate between its ends.
 */
using System.IO;
using System.Text.Json;

namespace Dalrovan.Core.Health;

/// <summary>
/// One sample of a drive's own wear-and-lifetime counters. Everything here is a
/// counter the drive keeps for itself, so "life used" is a fact about the drive
/// rather than an estimate: how much of its rated endurance has gone, how much it
/// has been written in total, how long it has been powered on.
/// </summary>
/// <remarks>
/// No assumptions about how many samples there are: `YearsLeft` is null rather
/// than a guess for anything short of a month of history.
/// </remarks>
public sealed record HealthReading(
    DateTime DateUtc,
    string Serial,
    int PercentageUsed,
    double BytesWritten,
    ulong PowerOnHours,
    int TemperatureCelsius,
    ulong MediaErrors);

/// <summary>
/// A drive's own wear record, one reading at a time in `health-history.jsonl`.
/// JSON Lines rather than one JSON document per drive: appending is one line of
/// text, never read-modify-write of the whole file, so a crash mid-sample can cost
/// a partial last line but never a valid reading.
/// </summary>
public sealed class HealthHistory(string directory)
{
    /// <summary>
    /// One file for every drive; readings are told apart only by their Serial field.
    /// </summary>
    readonly string _file = Path.Combine(directory, "health-history.jsonl");

    /// <summary>Every recorded reading for one drive's serial, oldest first. Tolerates a partial or garbled last line a crash might have left.</summary>
    public List<HealthReading> Readings(string serial)
    {
        if (!File.Exists(_file)) return [];

        var all = new List<HealthReading>();
        // Reads the whole file on every call, and Record calls this too, so each recording rereads
        // all history.
        foreach (var line in File.ReadAllLines(_file))
        {
            try
            {
                var r = JsonSerializer.Deserialize<HealthReading>(line);
                // A line holding JSON null deserializes to null and is dropped here; blank or
                // truncated lines throw and are caught below.
                if (r is not null && r.Serial == serial) all.Add(r);
            }
            catch (JsonException)
            {
                // A crash mid-write leaves a partial last line; skip it rather than fail the whole file.
            }
        }

        // The sort is what lets YearsLeft take index 0 and ^1 as oldest and newest, whatever order
        // the lines were appended in.
        return [.. all.OrderBy(r => r.DateUtc)];
    }

    /// <summary>
    /// At most one reading per drive per day, so the history doesn't grow just
    /// because the drives were assessed more than once. A drive without a serial
    /// isn't recorded.
    /// </summary>
    public void Record(string serial, NvmeHealth n, DateTime nowUtc)
    {
        if (serial.Length is 0) return;
        // Compares calendar dates of the UTC times, so a day here runs from midnight UTC.
        if (Readings(serial).Any(r => r.DateUtc.Date == nowUtc.Date)) return;

        Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
        File.AppendAllText(_file, JsonSerializer.Serialize(
            new HealthReading(nowUtc, serial, n.PercentageUsed, n.BytesWritten, n.PowerOnHours, n.TemperatureCelsius, n.MediaErrors)) + "\n");
    }

    /// <summary>
    /// Years of rated endurance at the wear rate this drive has shown between its
    /// first and last reading. Null with fewer than two readings, with less than 30
    /// days between them, or if the drive hasn't actually gotten any more worn: a
    /// rate of zero isn't a lifespan, it's the lack of one.
    /// </summary>
    public static double? YearsLeft(IReadOnlyList<HealthReading> readings)
    {
        if (readings.Count < 2) return null;

        var first = readings[0];
        var last = readings[^1];
        var spanDays = (last.DateUtc - first.DateUtc).TotalDays;
        var worn = last.PercentageUsed - first.PercentageUsed;
        if (spanDays < 30 || worn <= 0) return null;

        // worn is an int but spanDays is a double, so the rate isn't truncated. Example: 10% to
        // 13% over 90 days gives 3/90 per day; 87 points left takes 2,610 days, about 7.15 years.
        var daysLeft = (100 - last.PercentageUsed) / (worn / spanDays);
        return daysLeft / 365.25;
    }
}
