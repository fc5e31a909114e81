/*
 * Queries the Application event log once per provider, newest first, and turns each matching event
 * into a CrashGroups record tagged crash or hang. Read runs the Error query and then the Hang
 * query into one list, each with its own day window and event cap. A failure reading one provider
 * leaves the other provider's records in place.
 */
using System.Diagnostics.Eventing.Reader;
using System.Security;
using Dalrovan.Core.Crashes;

namespace Dalrovan.Platform.Windows;

/// <summary>
/// Reads <b>Application Error</b> (1000) and <b>Application Hang</b> (1002): what crashed, what it was
/// doing, and where, for the last given number of days.
///
/// Event 1000 carries everything needed to name a crash on its own: the application, its version, the
/// faulting module, the exception code and the faulting offset.
///
/// The log is bounded in days and in events per provider. A machine that has recorded ten thousand
/// crashes cannot produce an unbounded read, and the headline only needs "which programs keep breaking",
/// which a few hundred events establish.
/// </summary>
public static class CrashEvents
{
    public static List<CrashGroups.Record> Read(int days = 14, int limit = 500)
    {
        var found = new List<CrashGroups.Record>();
        ReadInto(found, "Application Error", 1000, days, limit);
        ReadInto(found, "Application Hang",  1002, days, limit);
        return found;
    }

    static void ReadInto(List<CrashGroups.Record> list, string provider, int id, int days, int limit)
    {
        try
        {
            // The window is in milliseconds and held as a long, because 25 days would be
            // 2,160,000,000, past the range of int.
            var ms = days * 86_400_000L;
            // timediff(@SystemTime) is the event's age in milliseconds, so the filter keeps only
            // events inside the window. ReverseDirection makes the cap keep the newest events.
            var query = new EventLogQuery("Application", PathType.LogName,
                $"*[System[Provider[@Name='{provider}'] and EventID={id}"
                + $" and TimeCreated[timediff(@SystemTime) <= {ms}]]]") { ReverseDirection = true };
            using var reader = new EventLogReader(query);
            for (var n = 0; n < limit; n++)
            {
                using var e = reader.ReadEvent();
                // A null event means the log has no more matches inside the window.
                if (e is null) break;

                var p = e.Properties;
                // A missing or null property reads as an empty string rather than throwing.
                string At(int i) => i < p.Count ? p[i].Value?.ToString() ?? "" : "";

                var app = At(0);
                // Events without an application name are skipped but still count toward the limit.
                if (app.Length == 0) continue;
                // An event with no creation time is stamped with the current time.
                var when = e.TimeCreated?.ToUniversalTime() ?? DateTime.UtcNow;

                // Hang records carry only the application, the property at index 1 and the time.
                // The code and the property at index 3 stay empty.
                list.Add(id == 1000
                    ? new(app, app, At(1), when, "crash",
                        CrashGroups.NormalizeCode(At(6)), At(3))
                    : new(app, app, At(1), when, "hang", "", ""));
            }
        }
        #pragma warning disable CA1031 // best-effort sensor, not a security boundary
        catch (Exception ex) when (ex is EventLogException or UnauthorizedAccessException
                                   or PlatformNotSupportedException or InvalidOperationException) { }
        #pragma warning restore CA1031
    }
}
