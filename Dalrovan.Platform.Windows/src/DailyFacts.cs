/*
 * Collects readings for the daily brief, and each reader returns null when the machine will not
 * supply its value. Read takes one pass over the machine: the system drive's space, yesterday's
 * free space and top growth from the growth store, the battery sample it is handed, installers in
 * Downloads old enough to be done with, the Recycle Bin, a failing drive, the backup line and the
 * Left Running list, which it also returns on its own.
 */
using System.ComponentModel;
using System.Management;
using System.Runtime.InteropServices;
using Dalrovan.Core.Activity;
using Dalrovan.Core.Backup;
using Dalrovan.Core.Downloads;
using Dalrovan.Core.Health;
using Dalrovan.Core.Safety;

namespace Dalrovan.Platform.Windows;

/// <summary>
/// Readings the brief is composed from, in one place. A signal the machine will not give is null and
/// drops its fragment; it is never guessed.
/// </summary>
public static class DailyFacts
{
    /// <summary>An installer in Downloads this many days old has most likely been run already.</summary>
    public const int InstallerDoneDays = 7;

    /// <summary>
    /// Today's facts, and the Left Running list read on the same pass. A reading that fails is left
    /// out; <paramref name="ct"/> stops the Downloads measurement and the backup check.
    /// </summary>
    public static (BriefFacts Facts, List<LeftRunningItem> LeftRunning) Read(DalrovanServices services,
        BatterySample? battery, CancellationToken ct = default)
    {
        var now = DateTime.UtcNow;
        var drives = Try(WindowsSystem.FixedDrives) ?? [];
        var system = drives.FirstOrDefault(d => WinPath.Comparer.Equals(d.Root, services.Folders.SystemDrive)) ?? drives.FirstOrDefault();

        // Yesterday is the timeline's point for the previous UTC day; the top growth only counts when
        // the comparison starts no further back than two days.
        var yesterday = (Try(services.Growth.Points) ?? []).LastOrDefault(p => p.TakenUtc.Date == now.Date.AddDays(-1) && p.SystemFree > 0);
        var grew = Try(() => services.Growth.Report(TimeSpan.FromDays(1))) is { } report && report.FromUtc >= now.AddDays(-2)
            ? report.Grew.FirstOrDefault(g => g.Change > 0) : null;

        // Only installers are measured: the filter runs before Analyze sizes anything.
        var installers = Try(() => DownloadsAnalyzer.Analyze(services.Folders.Downloads,
            p => DownloadsAnalyzer.KindOf(Path.GetFileName(p), Directory.Exists(p)) == DownloadKind.Installer && services.Validator.IsRemovable(p),
            static _ => null, now, null, ct)) ?? [];
        var done = installers.Where(i => i.IsOld(InstallerDoneDays, now)).ToList();

        // Only a drive at risk is worth a line: the brief's drive item always asks for attention.
        var failing = OperatingSystem.IsWindows()
            ? Try(() => Drives.Read().Select(d => (d.Name, Check: d.Assess()))
                .Where(x => x.Check.Verdict == DriveVerdict.Failing)
                .Select(x => $"{x.Name} is at risk: {x.Check.Findings[0]}").FirstOrDefault())
            : null;

        var left = Try(LeftRunningReader.Find) ?? [];
        ct.ThrowIfCancellationRequested();
        var facts = new BriefFacts
        {
            FreeNow = system?.Free,
            FreeYesterday = yesterday?.SystemFree,
            Capacity = system?.Total,
            TopGrowth = grew is null ? null : (Path.GetFileName(grew.Path.TrimEnd('\\', '/')) is { Length: > 0 } n ? n : grew.Path, grew.Change),
            BatteryPercent = battery?.Percent,
            BatteryHealth = battery?.Health is { } h ? (int)Math.Round(h * 100) : null,
            OnAC = battery?.OnAC ?? true,
            FinishedInstallers = done.Count,
            FinishedInstallerBytes = done.Sum(i => i.Size),
            RecycleBinBytes = Try(services.RecycleBin.Query)?.Bytes ?? 0,
            DriveWarning = failing,
            LeftRunning = left,
            Backup = Backup(services),
        };
        return (facts, left);
    }

    // One reading, or null when the machine refuses it; cancellation and unexpected errors still propagate.
    static T? Try<T>(Func<T?> read) where T : class
    {
        try { return read(); }
        #pragma warning disable CA1031 // best-effort sensor: an unreadable source must not stop the brief
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException
            or ManagementException or COMException or Win32Exception or InvalidOperationException or PlatformNotSupportedException)
        { return null; }
        #pragma warning restore CA1031
    }

    // The backup line of the brief in the brief's own tone; the restore roundtrip runs when it is due.
    static (string Text, BriefTone Tone)? Backup(DalrovanServices services)
    {
        try
        {
            // Passing true lets this call run the restore roundtrip when one is due. A verdict
            // lacking either its text or its tone yields no line. Any tone other than Attention or
            // Info maps to Good.
            var result = BackupCheck.Assess(services, true).Result;
            if (result.Brief is not { } text || result.BriefTone is not { } tone) return null;
            var briefTone = tone switch
            {
                BackupHealth.Tone.Attention => BriefTone.Attention,
                BackupHealth.Tone.Info => BriefTone.Info,
                _ => BriefTone.Good,
            };
            return (text, briefTone);
        }
        #pragma warning disable CA1031 // best-effort sensor: an unreadable target must not stop the brief
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
        #pragma warning restore CA1031
    }
}
