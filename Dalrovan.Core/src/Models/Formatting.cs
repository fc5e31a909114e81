/*
 * Turns byte counts, item counts and timestamps into short display strings for the UI, with
 * numbers formatted in the current culture.
 */
using System.Globalization;

namespace Dalrovan.Core.Models;

/// <summary>
/// Human-readable sizes and relative dates. Sizes use 1024-based units but are labelled KB/MB/GB/TB
/// since that's the convention in Windows Explorer and every other system utility.
/// </summary>
public static class Formatting
{
    private static readonly string[] Units = ["bytes", "KB", "MB", "GB", "TB", "PB"];

    public static string Bytes(long bytes)
    {
        // Below 1024 the exact count is shown, and a negative value prints as "0 bytes".
        if (bytes < 1024) return bytes == 1 ? "1 byte" : $"{Math.Max(0, bytes)} bytes";
        double v = bytes;
        int u = 0;
        // Divides by 1024 until the value is under 1024 or the unit reaches PB. For example,
        // 1,572,864 bytes ends at 1.5 with the unit MB.
        while (v >= 1024 && u < Units.Length - 1) { v /= 1024; u++; }
        // Fewer decimals are shown as the value grows: 1.5 shows as "1.5", 12.34 as "12.3" and
        // 512.7 as "513".
        string fmt = v >= 100 ? "0" : v >= 10 ? "0.#" : "0.##";
        return v.ToString(fmt, CultureInfo.CurrentCulture) + " " + Units[u];
    }

    public static string Count(int n, string singular, string? plural = null)
        => n.ToString("N0", CultureInfo.CurrentCulture) + " " + (n == 1 ? singular : plural ?? singular + "s");

    /// <summary>
    /// Counts whole days elapsed, rounded down, so a time in the future gives a negative number.
    /// </summary>
    public static int DaysAgo(this DateTime utc, DateTime nowUtc) => (int)Math.Floor((nowUtc - utc).TotalDays);

    /// <summary>“Today”, “Yesterday”, “3 days ago”, “2 months ago”, “1 year ago”.</summary>
    public static string Age(DateTime? utc, DateTime nowUtc)
    {
        if (utc == null) return "—";
        int days = DaysAgo(utc.Value, nowUtc);
        if (days <= 0) return "Today";
        if (days == 1) return "Yesterday";
        if (days < 31) return $"{days} days ago";
        // Months are counted in 30-day blocks, so 45 days gives "1 month ago" and 364 days gives
        // "12 months ago".
        if (days < 365) return days / 30 == 1 ? "1 month ago" : $"{days / 30} months ago";
        int years = days / 365;
        return years == 1 ? "1 year ago" : $"{years} years ago";
    }
}
