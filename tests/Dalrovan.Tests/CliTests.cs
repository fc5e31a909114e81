/*
 * Runs the built CLI as a child process whose HOME and TMPDIR point at a throwaway home folder,
 * with the XDG variables removed so every location falls back to paths under that home. Tests
 * create files of chosen size, content and age there, run one command, and check the exit code
 * together with either the text or the parsed --json output. Run returns stdout and stderr joined,
 * so a message on either stream counts.
 */
using System.Diagnostics;
using System.Text.Json;
using Dalrovan.Core.Maintenance;

namespace Dalrovan.Tests;

/// <summary>Starts the built dalrovan-cli the way a user does, in a home folder the test fills.</summary>
public sealed class CliTests : IDisposable
{
    /// <summary>
    /// A new home for each test instance; Dispose deletes it with everything the CLI wrote.
    /// </summary>
    private readonly string _home = Directory.CreateTempSubdirectory("dalrovan-home").FullName;
    private string Tmp => Path.Combine(_home, "tmp");

    /// <summary>
    /// Created up front because TMPDIR points here and the junk scans look in it.
    /// </summary>
    public CliTests() => Directory.CreateDirectory(Tmp);

    public void Dispose() => Directory.Delete(_home, true);

    private (int Code, string Out) Run(params string[] args)
    {
        // DOTNET_HOST_PATH names the host that runs the tests; without it the first "dotnet" on
        // PATH is used.
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true,
        };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "dalrovan-cli.dll"));
        foreach (var a in args) start.ArgumentList.Add(a);
        start.Environment["HOME"] = _home;
        start.Environment["TMPDIR"] = Tmp;
        // Without these variables the CLI's data folder resolves to .local/share under HOME, which
        // is where the info test expects it.
        foreach (var xdg in new[] { "XDG_DATA_HOME", "XDG_CONFIG_HOME", "XDG_CACHE_HOME", "XDG_DOWNLOAD_DIR" })
            start.Environment.Remove(xdg);
        using var p = Process.Start(start)!;
        // Closing stdin makes any prompt see end of input at once rather than hang the test.
        p.StandardInput.Close();
        // Reading stderr asynchronously while stdout is read synchronously keeps either pipe from
        // filling up and blocking the child.
        var stderr = p.StandardError.ReadToEndAsync();
        var stdout = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, stdout + stderr.Result);
    }

    /// <summary>
    /// A fill of 0 only sets the length, so large files are cheap to make; any other fill writes
    /// size copies of that byte, and size is cast to int for that. The write time is set daysOld
    /// days back from now.
    /// </summary>
    private string File(string relative, long size = 10, int daysOld = 0, byte fill = (byte)'x')
    {
        var path = Path.Combine(_home, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using (var f = new FileStream(path, FileMode.Create))
        {
            if (fill == 0) f.SetLength(size);
            else f.Write(Enumerable.Repeat(fill, (int)size).ToArray());
        }
        System.IO.File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddDays(-daysOld));
        return path;
    }

    private static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement;

    [Fact]
    public void NoCommandPrintsTheUsageAndExits2()
    {
        var (code, text) = Run();
        // With no command the CLI prints usage and exits with code 2.
        Assert.Equal(2, code);
        Assert.Contains("dalrovan-cli scan junk", text);
    }

    [Fact]
    public void InfoNamesTheFoldersOfThisHome()
    {
        var (code, text) = Run("info", "--json");
        Assert.Equal(0, code);
        var info = Json(text);
        Assert.Equal(_home, info.GetProperty("Home").GetString());
        Assert.Equal(Path.Combine(_home, ".local", "share", "Dalrovan"), info.GetProperty("DataDirectory").GetString());
        Assert.Equal(0, info.GetProperty("RecycleBin").GetProperty("Items").GetInt64());
        Assert.Contains("Profile", Run("info").Out);
    }

    [Fact]
    public void ScanJunkListsOldTempFilesButNotFreshOnes()
    {
        // Both files hold 5000 bytes; only the age decides, so the 10-day-old file is listed and
        // the fresh one is not.
        var old = File("tmp/old-setup.log", 5000, daysOld: 10);
        File("tmp/fresh.log", 5000);
        var (code, text) = Run("scan", "junk", "--json");
        Assert.Equal(0, code);
        var temp = Json(text).EnumerateArray().Single(c => c.GetProperty("Id").GetString() == "temp");
        var paths = temp.GetProperty("Items").EnumerateArray().SelectMany(i => i.GetProperty("Paths").EnumerateArray()).Select(p => p.GetString()).ToList();
        Assert.Equal([old], paths);
        Assert.Contains("Temporary Files", Run("scan", "junk").Out);
    }

    [Fact]
    public void ScanLargeListsFilesOverTheMinimum()
    {
        // With --min 2, a 3 MiB file is listed and a 1000-byte one is not.
        var big = File("Videos/holiday.mp4", 3 << 20, fill: 0);
        File("Videos/small.mp4", 1000);
        var (code, text) = Run("scan", "large", "--min", "2");
        Assert.Equal(0, code);
        Assert.Contains(big, text);
        Assert.DoesNotContain("small.mp4", text);
    }

    [Fact]
    public void ScanDuplicatesGroupsIdenticalFiles()
    {
        // All three files are 1100 KiB, so size alone cannot group them; the two filled with 'r'
        // form the only group.
        File("Documents/a/report.pdf", 1100 * 1024, fill: (byte)'r');
        File("Documents/b/report copy.pdf", 1100 * 1024, fill: (byte)'r');
        File("Documents/c/other.pdf", 1100 * 1024, fill: (byte)'o');
        var (code, text) = Run("scan", "duplicates");
        Assert.Equal(0, code);
        Assert.Contains("2 copies of", text);
        Assert.Contains("1 groups", text);
        Assert.DoesNotContain("other.pdf", text);
    }

    [Fact]
    public void ScanDownloadsSortsWhatIsThere()
    {
        File("Downloads/setup-tool.msi", 2000, daysOld: 40);
        var (code, text) = Run("scan", "downloads");
        Assert.Equal(0, code);
        Assert.Contains("setup-tool.msi", text);
        Assert.Contains("Installer", text);
    }

    [Fact]
    public void ScanBrowsersMeasuresAChromeProfile()
    {
        File(".local/share/Google/Chrome/User Data/Default/Cache/Cache_Data/data_1", 4096);
        var (code, text) = Run("scan", "browsers", "--json");
        Assert.Equal(0, code);
        var chrome = Json(text).EnumerateArray().Single(b => b.GetProperty("Name").GetString() == "Google Chrome");
        Assert.Contains(chrome.GetProperty("Items").EnumerateArray(), i => i.GetProperty("Kind").GetString() == "Cache" && i.GetProperty("Size").GetInt64() >= 4096);
        // One size line per kind: each browser's block names cookies and site data once, as it names its cache.
        var lines = Run("scan", "browsers").Out.Split('\n').Select(l => l.TrimStart()).ToList();
        Assert.Equal(lines.Count(l => l.StartsWith("Cache ")), lines.Count(l => l.StartsWith("Cookies & site data")));
    }

    [Fact]
    public void HistoryListsTheAuditLog()
    {
        var data = Path.Combine(_home, ".local", "share", "Dalrovan");
        Directory.CreateDirectory(data);
        // One JSONL record; the Kind value LargeFiles is printed as "Large Files".
        System.IO.File.WriteAllText(Path.Combine(data, "audit-log.jsonl"),
            """{"DateUtc":"2026-05-01T10:00:00Z","Kind":"LargeFiles","Summary":"Old videos","ItemCount":2,"Bytes":2048}""" + "\n");
        var (code, text) = Run("history");
        Assert.Equal(0, code);
        Assert.Contains("Old videos", text);
        Assert.Contains("Large Files", text);
    }

    [Fact]
    public void GrowthComparesWithTheSnapshotOfTheDaysAsked()
    {
        var growth = Path.Combine(_home, ".local", "share", "Dalrovan", "Growth");
        // Snapshots are stored under today's UTC date, so each one is taken and then renamed to an
        // earlier date to stand for a snapshot from that day.
        void SnapshotAsOf(int daysAgo)
        {
            Assert.Equal(0, Run("growth", "snapshot").Code);
            var today = Path.Combine(growth, DateTime.UtcNow.ToString("yyyy-MM-dd") + ".json.gz");
            System.IO.File.Move(today, Path.Combine(growth, DateTime.UtcNow.AddDays(-daysAgo).ToString("yyyy-MM-dd") + ".json.gz"));
        }
        // With no snapshots the comparison is refused.
        Assert.Contains("needs two snapshots", Run("growth").Out);
        // Order: a snapshot 20 days back, then early/ grows by 300 MiB, a snapshot 5 days back,
        // then late/ grows, then today's snapshot; --days 5 shows only late/, while --days 20 also
        // shows early/.
        SnapshotAsOf(20);
        File("early/big.bin", 300 << 20, fill: 0);
        SnapshotAsOf(5);
        File("late/big.bin", 300 << 20, fill: 0);
        Assert.Equal(0, Run("growth", "snapshot").Code);

        var (code, week) = Run("growth", "--days", "5");
        Assert.Equal(0, code);
        Assert.Contains(Path.Combine(_home, "late"), week);
        Assert.DoesNotContain(Path.Combine(_home, "early"), week);
        Assert.Contains(Path.Combine(_home, "early"), Run("growth", "--days", "20").Out);
    }

    [Fact]
    public void CompressEstimateOffersColdFoldersOnly()
    {
        File("Projects/old-game/assets.txt", 400L << 20, daysOld: 300, fill: 0);
        // Writing the file updates the folder's timestamp, so the folder is aged to 300 days
        // separately.
        Directory.SetLastWriteTimeUtc(Path.Combine(_home, "Projects/old-game"), DateTime.UtcNow.AddDays(-300));
        File("Projects/current/assets.txt", 400L << 20, fill: 0);
        var (code, text) = Run("compress", "estimate");
        Assert.Equal(0, code);
        Assert.Contains(Path.Combine(_home, "Projects", "old-game"), text);
        Assert.DoesNotContain("current", text);
    }

    [Fact]
    public void VdisksFindsDockerDesktopsDisk()
    {
        // The same command is run before and after the disk file exists.
        Assert.Contains("No WSL or Docker Desktop disks found.", Run("vdisks").Out);
        File(".local/share/Docker/wsl/disk/docker_data.vhdx", 8 << 20, fill: 0);
        var (code, text) = Run("vdisks");
        Assert.Equal(0, code);
        Assert.Contains("docker_data.vhdx", text);
    }

    [Fact]
    public void CheckRefusesProtectedAndMissingPathsAndAcceptsARemovableOne()
    {
        var key = File(".ssh/id_ed25519");
        // A refusal gives exit code 1 and names its reason.
        var (code, text) = Run("check", key);
        Assert.Equal(1, code);
        Assert.Contains("Refused (ProtectedUserData)", text);
        Assert.Contains("Refused (Missing)", Run("check", Path.Combine(Tmp, "nothing-here")).Out);
        Assert.Contains("Refused (ContainerFolder)", Run("check", _home).Out);
        // The runtime's own assembly lies outside the home and is refused for that reason.
        Assert.Contains("Refused (OutsideApprovedLocations)", Run("check", typeof(object).Assembly.Location).Out);
        var junk = File("tmp/cache.bin");
        (code, text) = Run("check", junk);
        Assert.Equal(0, code);
        Assert.Contains("Removable: " + junk, text);
    }

    [Fact]
    public void MaintenanceListsTheTasks()
    {
        var (code, text) = Run("maintenance");
        Assert.Equal(0, code);
        var lines = text.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        // Each output line starts with a task id, in the order of MaintenanceTasks.All, and
        // contains that task's title.
        Assert.Equal(MaintenanceTasks.All.Select(t => t.Id), lines.Select(l => l.Split(' ')[0]));
        Assert.All(MaintenanceTasks.All.Zip(lines), t => Assert.Contains(t.First.Title, t.Second));
    }

    [Fact]
    public void ActivityReportsCpuMemoryAndApps()
    {
        var (code, text) = Run("activity", "--json");
        Assert.Equal(0, code);
        var activity = Json(text);
        Assert.True(activity.GetProperty("c").GetProperty("MemoryTotal").GetInt64() > 0);
        // The test host's process id is among the app pids, so the CLI lists processes other than
        // its own.
        Assert.Contains(activity.GetProperty("Apps").EnumerateArray(),
            a => a.GetProperty("Pids").EnumerateArray().Any(p => p.GetInt32() == Environment.ProcessId));
    }
}
