/*
 * Gathers a machine's health readings for the tech service and carries out its maintenance, prompt
 * and process-closing requests. Read works in two tiers. ReadSlow takes the spooler, Defender,
 * time-sync and event-log readings under a lock and reuses them for up to an hour. The cheap
 * readings (network, internet, runaway processes, drive warning, battery) are then taken fresh and
 * laid over a copy. RunMaintenanceAsync calls Invalidate after each task so the next read shows
 * what the task changed. Each probe turns its expected failures into null, false or zero, so one
 * broken source never loses the whole read.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using Dalrovan.Core.Maintenance;
using Dalrovan.Core.Tech;

namespace Dalrovan.Platform.Windows;

/// <summary>How <c>TechService</c> reads each machine.</summary>
/// <remarks>
/// The readings that take a while (WMI, the event log, w32tm) are cached for an hour; the cheap ones are read every time.
/// </remarks>
public sealed class TechHost : ITechHost
{
    /// <summary>
    /// A cached read exactly one hour old is still reused, because Read checks for strictly greater
    /// than this.
    /// </summary>
    private static readonly TimeSpan SlowEvery = TimeSpan.FromHours(1);

    private readonly Func<IReadOnlyList<RunawayProcess>> runaway;
    private readonly Func<IReadOnlyList<int>, CancellationToken, Task<FixOutcome>> quit;
    /// <summary>
    /// Returns the drive warning and battery health together; if it throws a handled exception,
    /// Read falls back to (null, null).
    /// </summary>
    private readonly Func<(string? warning, int? batteryHealth)> health;
    /// <summary>
    /// Read and Invalidate both take this lock before touching slow and slowAt.
    /// </summary>
    private readonly object @lock = new();
    /// <summary>
    /// Null means nothing is cached yet or Invalidate has run, so the next Read calls ReadSlow.
    /// </summary>
    private TechReadings? slow;
    private DateTime slowAt;

    public TechHost(
        Func<IReadOnlyList<RunawayProcess>> runaway,
        Func<IReadOnlyList<int>, CancellationToken, Task<FixOutcome>> quit,
        Func<(string? warning, int? batteryHealth)> health)
    {
        this.runaway = runaway;
        this.quit = quit;
        this.health = health;
    }

    /// <summary>Drops the cached slow readings so the next read asks again.</summary>
    public void Invalidate()
    {
        lock (@lock)
        {
            slow = null;
        }
    }

    /// <summary>One read — whole. Cheap readings run every time, but a number that barely moves is not worth asking twice.</summary>
    public TechReadings Read()
    {
        var now = DateTime.UtcNow;
        TechReadings cached;
        lock (@lock)
        {
            // For example, with readings cached at 10:00, a read at 11:00:01 reads again and one
            // at 10:59 reuses them. ReadSlow runs inside the lock, so concurrent readers wait
            // instead of each starting w32tm and the WMI queries.
            if (slow is null || now - slowAt > SlowEvery)
            {
                slow = ReadSlow();
                slowAt = now;
            }

            // Taking the reference out lets the cheap reads below run outside the lock.
            cached = slow;
        }

        var (warning, battery) = Safe(health, (null, null));
        var network = Safe<bool?>(() => NetworkInterface.GetIsNetworkAvailable(), null);
        // Internet reachability is probed only when a network is known to be available; a false or
        // unknown network leaves it null.
        var reach = network != true ? null : InternetConnected();

        // The with-expression builds a new record, so the cached one keeps its values for later
        // reads. NowUtc is this read's time, not the time the slow part was taken.
        return cached with
        {
            NowUtc = now,
            NetworkConnected = network,
            InternetReachable = reach,
            Runaway = Safe(runaway, []),
            DriveWarning = warning,
            BatteryHealth = battery,
        };
    }

    public async Task<FixOutcome> RunMaintenanceAsync(string taskId, CancellationToken ct)
    {
        var task = MaintenanceTasks.Find(taskId);
        if (task is null)
        {
            return new FixOutcome(false, "Not a built-in task.");
        }

        var results = await MaintenanceRunner.RunAsync([task], ct);
        // Runs once RunAsync completes, whether the task succeeded or failed, so the cached
        // readings are read again next time.
        Invalidate();
        var result = results.FirstOrDefault();
        // Only one task was passed, so only the first result is reported; an empty result list
        // becomes a failed outcome.
        return result is null ? new FixOutcome(false, "Nothing ran.") : new FixOutcome(result.Succeeded, result.Message);
    }

    public Func<string, int, int, Task<bool>>? Instruct { get; set; }

    public Func<string, Task<bool>>? AskWorked { get; set; }

    /// <summary>
    /// With no Instruct callback attached, the step counts as not done (false).
    /// </summary>
    public Task<bool> InstructAsync(string text, int step, int of, CancellationToken ct) => Instruct?.Invoke(text, step, of) ?? Task.FromResult(false);

    public Task<bool> AskWorkedAsync(string title, CancellationToken ct) => AskWorked?.Invoke(title) ?? Task.FromResult(false);

    public Task<FixOutcome> QuitAsync(IReadOnlyList<int> pids, CancellationToken ct) => quit(pids, ct);

    /// <remarks>Through the same runner a task uses.</remarks>
    public async Task<bool> CreateRestorePointAsync(string description, CancellationToken ct)
    {
        // A missing task, an empty result list or a failed run all give false.
        var task = MaintenanceTasks.Find("restorePoint");
        if (task is null)
        {
            return false;
        }

        return (await MaintenanceRunner.RunAsync([task], ct)).FirstOrDefault()?.Succeeded ?? false;
    }

    private static TechReadings ReadSlow()
    {
        // The spooler is read first because its state decides whether print jobs are queried at
        // all.
        var (spooler, disabled) = Spooler();
        var (defender, signatureDays) = Defender();
        // Stuck jobs are counted only when the spooler is known to be running; a stopped or
        // unknown spooler gives 0.
        return new TechReadings
        {
            LastTimeSyncUtc = LastTimeSync(),
            DefenderActive = defender,
            DefenderSignatureAgeDays = signatureDays,
            SpoolerRunning = spooler,
            SpoolerDisabled = disabled,
            StuckPrintJobs = spooler == true ? StuckJobs() : 0,
            UpdateFailures7d = CountEvents("System", "Microsoft-Windows-WindowsUpdateClient", 20),
            AppCrashes7d = CountEvents("Application", "Application Error", 1000),
        };
    }

    /// <remarks>Asks the Network List Manager; where its COM object is absent the answer is unknown.</remarks>
    private static bool? InternetConnected()
    {
        try
        {
            var type = Type.GetTypeFromCLSID(new Guid("DCB00C01-570F-4A9B-8D69-199FDBA5723B"));
            if (type is null)
            {
                return null;
            }

            // The member is late-bound through dynamic, so a missing property or a non-bool result
            // ends in the catch below and gives null.
            dynamic connection = Activator.CreateInstance(type)!;
            return (bool)connection.IsConnectedToInternet;
        }
        catch (Exception ex) when (ex is COMException or InvalidCastException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException or PlatformNotSupportedException)
        {
            return null;
        }
    }

    private static DateTime? LastTimeSync()
    {
        try
        {
            // Runs w32tm from the system folder by full path, with no window and its output
            // captured.
            using var process = Process.Start(new ProcessStartInfo(
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "w32tm.exe"))
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                ArgumentList = { "/query", "/status" },
            });
            if (process is null)
            {
                return null;
            }

            // All output is read before the wait starts, so the 5000 ms limit counts only after
            // output ends. A timeout or a non-zero exit gives null.
            var output = process.StandardOutput.ReadToEnd();
            return process.WaitForExit(5000) && process.ExitCode == 0 ? ParseLastSync(output) : null;
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or IOException)
        {
            return null;
        }
    }

    /// <summary>Reads a line like <c>Last Successful Sync Time: 12/19/2025 7:17:12 PM</c> — the `:` lives in the time too, so the line is cut at the <b>first</b> one.</summary>
    internal static DateTime? ParseLastSync(string output)
    {
        foreach (var line in output.Split('\n'))
        {
            // The key is the text before the first colon. A line such as "Last Successful Sync
            // Time: <date and time>" matches, and the rest is parsed.
            var at = line.IndexOf(':');
            if (at < 0
                || !line[..at].Contains("Last Successful Sync Time", StringComparison.OrdinalIgnoreCase)
                || !DateTime.TryParse(line[(at + 1)..].Trim(), CultureInfo.CurrentCulture, DateTimeStyles.AssumeLocal, out var when))
            {
                continue;
            }

            return when.ToUniversalTime();
        }

        // Null when no line both matches the key and parses.
        return null;
    }

    private static (bool? active, int? signatureAgeDays) Defender()
    {
        try
        {
            using var query = new ManagementObjectSearcher(@"root\Microsoft\Windows\Defender",
                "SELECT AntivirusEnabled, AntivirusSignatureAge FROM MSFT_MpComputerStatus");
            // Only the first instance is read; when there are none, the (null, null) fallback
            // below is returned.
            foreach (ManagementObject obj in query.Get())
            {
                using (obj)
                {
                    var enabled = obj["AntivirusEnabled"] as bool?;
                    var age = obj["AntivirusSignatureAge"];
                    // A value Convert cannot turn into an int throws FormatException or
                    // OverflowException, which the catch turns into (null, null).
                    return (enabled, age is null ? null : Convert.ToInt32(age, CultureInfo.InvariantCulture));
                }
            }
        }
        catch (Exception ex) when (ex is ManagementException or UnauthorizedAccessException or COMException or FormatException or OverflowException)
        {
        }

        return (null, null);
    }

    private static (bool? running, bool disabled) Spooler()
    {
        try
        {
            using var query = new ManagementObjectSearcher("SELECT State, StartMode FROM Win32_Service WHERE Name = 'Spooler'");
            foreach (ManagementObject obj in query.Get())
            {
                using (obj)
                {
                    // State must equal "Running" exactly, case included, while StartMode is
                    // compared ignoring case.
                    return (obj["State"] as string == "Running",
                        string.Equals(obj["StartMode"] as string, "Disabled", StringComparison.OrdinalIgnoreCase));
                }
            }
        }
        catch (Exception ex) when (ex is ManagementException or UnauthorizedAccessException or COMException)
        {
        }

        // A missing Spooler service or a failed query reports running as unknown and disabled as
        // false.
        return (null, false);
    }

    private static int StuckJobs()
    {
        try
        {
            var stuck = 0;
            using var query = new ManagementObjectSearcher("SELECT StatusMask FROM Win32_PrintJob");
            foreach (ManagementObject obj in query.Get())
            {
                using (obj)
                {
                    var mask = obj["StatusMask"];
                    // A job counts as stuck when bit 0x2 of its StatusMask is set: a mask of 0x6
                    // counts, 0x4 does not.
                    if (mask is not null && (Convert.ToUInt32(mask, CultureInfo.InvariantCulture) & 0x2u) != 0)
                    {
                        stuck++;
                    }
                }
            }

            return stuck;
        }
        catch (Exception ex) when (ex is ManagementException or UnauthorizedAccessException or COMException or FormatException or OverflowException)
        {
            // A handled failure partway through the loop also gives 0, not the partial count.
            return 0;
        }
    }

    /// <remarks>Counts up to 500 matching events from the last seven days.</remarks>
    private static int CountEvents(string log, string provider, int id)
    {
        try
        {
            using var reader = new System.Diagnostics.Eventing.Reader.EventLogReader(new System.Diagnostics.Eventing.Reader.EventLogQuery(
                log,
                System.Diagnostics.Eventing.Reader.PathType.LogName,
                $"*[System[Provider[@Name='{provider}'] and EventID={id} and TimeCreated[timediff(@SystemTime) <= 604800000]]]"));
            var count = 0;
            // The loop stops at 500 so a flooded log cannot make the count run long, and each
            // record is disposed as soon as it is counted.
            while (count < 500 && reader.ReadEvent() is { } record)
            {
                record.Dispose();
                count++;
            }

            return count;
        }
        catch (Exception ex) when (ex is System.Diagnostics.Eventing.Reader.EventLogException or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            // A missing log, denied access or an unsupported platform reads as zero, the same as
            // no events.
            return 0;
        }
    }

    /// <remarks>One failed reading falls back instead of losing the whole read.</remarks>
    private static T Safe<T>(Func<T> f, T fallback)
    {
        try
        {
            // Only the listed exception types fall back; any other exception still propagates out
            // of Read.
            return f();
        }
        catch (Exception ex) when (ex is InvalidOperationException or NetworkInformationException or Win32Exception or UnauthorizedAccessException)
        {
            return fallback;
        }
    }
}
