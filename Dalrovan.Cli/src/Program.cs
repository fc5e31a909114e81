/*
 * Parses the command line into a one- or two-word command and routes it through one switch to the
 * scanners, readers and actions of the core and Windows layers. Each command prints aligned text
 * or, with --json, indented JSON. Flags are pulled out of a shared, mutable argument list by Flag,
 * so later reads of argument positions see the list after those removals. Ctrl+C cancels one
 * shared token, and any OperationCanceledException ends the run with exit code 130. Some commands
 * act as elevated helpers that send results back through the pipe named by --report-pipe, and a
 * few are gated by a Pro licence check before the switch.
 */
using System.Diagnostics;
using System.Text.Json;
using Dalrovan.Core.Models;
using Dalrovan.Core.Safety;
using Dalrovan.Core.Cleanup;
using Dalrovan.Core.Scan;
using Dalrovan.Core.Duplicates;
using Dalrovan.Core.Downloads;
using Dalrovan.Core.Startup;
using Dalrovan.Core.Apps;
using Dalrovan.Core.Browsers;
using Dalrovan.Core.Health;
using Dalrovan.Core.Activity;
using Dalrovan.Core.Maintenance;
using Dalrovan.Core.Agent;
using Dalrovan.Core.Assistant;
using Dalrovan.Core.Tech;
using Dalrovan.Core.Storage;
using Dalrovan.Core.Recovery;
using Dalrovan.Core.Plans;
using Dalrovan.Platform.Windows;

// Public key given to PlanService for the Pro check before the switch; nothing else in this file
// reads it.
const string PublicKeyPem = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEgjPPZ3oWCE7SZhTj1py1BRmaa+iFhySWT3lmQ4CMQdMZxgLEAhNyyqP1/wahDDztXzISXyL6QApbZFaVdN0PmA==";

// Mutable copy of the arguments: Remove and Flag consume entries from it, and later steps such as
// the fix action read positions after those removals.
var args_ = args.ToList();
// List.Remove drops only the first --json and reports whether it was there; removing it before the
// command word is built lets it appear anywhere, so 'scan junk --json' still gives 'scan junk'.
var json = args_.Remove("--json");
var services = new DalrovanServices(null);
using var cts = new CancellationTokenSource();
// Setting e.Cancel keeps the process alive so running work sees cts.Token cancelled and unwinds;
// the catch at the end turns the resulting OperationCanceledException into exit code 130.
Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };

// Returns the token after a flag and removes both tokens, so calling it again finds the next
// occurrence: for [maintenance, --task, a, --task, b] successive calls give a, b, then null. A
// missing flag, or one that is the last token with no value after it, gives null and is left in
// the list.
string? Flag(string name)
{
    var i = args_.IndexOf(name);
    if (i < 0 || i + 1 >= args_.Count) return null;
    var value = args_[i + 1];
    args_.RemoveRange(i, 2);
    return value;
}

// Helper role: runs the reader and sends its result down the pipe named by --report-pipe,
// returning what ElevatedReport.Send returns. Without elevation or without a pipe it returns 2 and
// reads nothing; the management, COM and access errors listed go to stderr and give 1, while any
// other exception propagates.
int SendReport<T>(Func<T> read)
{
    if (!Drives.IsElevated() || Flag("--report-pipe") is not { } pipe) return 2;
    try { return ElevatedReport.Send(pipe, read); }
    catch (Exception exception) when (exception is
        System.Management.ManagementException or
        System.Runtime.InteropServices.COMException or
        UnauthorizedAccessException)
    {
        Console.Error.WriteLine(exception.Message);
        return 1;
    }
}

// Prints only in JSON mode, so every text branch writes its own lines and a branch that calls this
// must break before its text output. Anonymous objects passed in decide exactly which fields are
// serialized.
void Output(object value)
{
    if (json) Console.WriteLine(JsonSerializer.Serialize(value, new JsonSerializerOptions { WriteIndented = true }));
}

// Prints the command summary and returns 2, the code used for an unrecognised command and for
// missing required flags.
static int Usage()
{
    Console.WriteLine("""
        Dalrovan by TorneRia — command line

          dalrovan-cli info                      Folders, drives and Recycle Bin
          dalrovan-cli scan junk [--json]        Smart Cleanup scan (read-only)
          dalrovan-cli scan large [--min MB]     Largest files in your profile
          dalrovan-cli scan duplicates           Duplicate files (read-only)
          dalrovan-cli scan downloads            Downloads folder analysis
          dalrovan-cli history                   What Dalrovan has removed, newest first
          dalrovan-cli apps                      Installed apps, uninstall plan and leftovers (read-only)
          dalrovan-cli startup                   Programs that start at sign-in (read-only)
          dalrovan-cli scan browsers             Browser cache, history and site data sizes
          dalrovan-cli drives                    Disks, health and NVMe counters (read-only)
          dalrovan-cli activity                  CPU, memory, network, power, temperature and the busiest apps over 3 seconds
          dalrovan-cli thermal                   Temperatures (ACPI zones need administrator; counters don't)
          dalrovan-cli image --disk N --out F    Copy a USB drive or memory card to an image (needs administrator)
          dalrovan-cli brief                     Today's brief: space, dev tools left running, installers, battery, drives (read-only)
          dalrovan-cli left-running              Dev servers, build daemons, emulators, containers and WSL still running (read-only)
          dalrovan-cli growth [--days N]         Where your space went since N days ago (default 7)
          dalrovan-cli growth snapshot           Record today's folder sizes (schedule it daily if Dalrovan isn't running)
          dalrovan-cli vdisks                    WSL and Docker Desktop disks and their size (read-only)
          dalrovan-cli vdisk-compact --path F    Compact a stopped WSL/Docker disk (needs administrator; one --path per disk)
          dalrovan-cli compress estimate         Cold folders worth compressing and the expected saving (read-only)
          dalrovan-cli compress apply <folder>   Compress a folder in place (reversible, no administrator needed)
          dalrovan-cli compress undo <folder>    Decompress a folder Dalrovan compressed
          dalrovan-cli maintenance [--task ID]   List maintenance tasks, or run the given ones (administrator tasks need an elevated terminal)
          dalrovan-cli check <path>              Would Dalrovan ever remove this path? Says why not
          dalrovan-cli selftest [--recycle]      Read-only checks; --recycle also round-trips one
                                          scratch file of its own through the Recycle Bin
          dalrovan-cli agent-selftest [--model M] [--runs N] [--no-model]
                                              One dry agent pass on this PC, then the local model against a
                                              poisoned file name; exit 1 if the injection gets through
          dalrovan-cli fix [--json]              What's wrong and what Dalrovan may do about it
          dalrovan-cli fix run <id> [--yes] [--dry-run]  Run one fix, then check it worked
          dalrovan-cli fix report                Support report (measurements and what was tried)
        """);
    return 2;
}

try
{
    // The first two tokens, lower-cased and joined by a space, pick the case; one token gives no
    // trailing space, and forms such as 'info ' only match when the second token is an empty
    // string. Commands that take positional values or flags after the first word are matched on
    // args_[0] in guard clauses instead.
    var command = string.Join(' ', args_.Take(2)).ToLowerInvariant();

    // Pro machinery is not offered on these paths; run one anyway and it refuses.
    if ((args_.Count >= 1 && args_[0] is "image" or "vdisk-compact" or "driver-updates")
        || (args_.Count >= 2 && args_[0] == "compress" && args_[1] == "apply"))
    {
        // PlanService reads the licence vault and usage file in the data directory; only its IsPro
        // answer is used here.
        var plans = new PlanService(LicenceVault.Open(services.DataDirectory),
            new UsageMeter(Path.Combine(services.DataDirectory, "usage.json")), null,
            PublicKeyPem, null);
        if (!plans.IsPro) { Console.Error.WriteLine("This command is part of Dalrovan Pro. Open Dalrovan to start a trial or activate your licence."); return 1; }
    }

    switch (command)
    {
        case "info" or "info ":
        {
            var folders = services.Folders;
            var bin = services.RecycleBin.Query();
            if (json)
            {
                // JSON shows the same folders, fixed drives and Recycle Bin figures as the text
                // lines below, plus the data directory.
                Output(new { folders.Home, folders.LocalAppData, folders.RoamingAppData, folders.Temp, folders.Downloads, folders.CloudRoots, Drives = WindowsSystem.FixedDrives(), RecycleBin = bin, services.DataDirectory });
                break;
            }
            Console.WriteLine($"Profile      {folders.Home}");
            Console.WriteLine($"AppData      {folders.LocalAppData} | {folders.RoamingAppData}");
            Console.WriteLine($"Temp         {folders.Temp}");
            Console.WriteLine($"Downloads    {folders.Downloads}");
            Console.WriteLine($"Cloud        {(folders.CloudRoots.Count == 0 ? "none" : string.Join(", ", folders.CloudRoots))}");
            Console.WriteLine($"Dalrovan data   {services.DataDirectory}");
            foreach (var d in WindowsSystem.FixedDrives())
                Console.WriteLine($"Drive {d.Root}  {d.Label}  {Formatting.Bytes(d.Free)} free of {Formatting.Bytes(d.Total)} ({d.Format})");
            Console.WriteLine($"Recycle Bin  {Formatting.Count((int)bin.Items, "item")}, {Formatting.Bytes(bin.Bytes)}");
            break;
        }

        case "scan junk":
        {
            var stopwatch = Stopwatch.StartNew();
            // Runs the cleanup scan on the shared token, so Ctrl+C stops it with an
            // OperationCanceledException.
            var categories = new CleanupEngine().Scan(services.CleanupContext(), new ScanProgress(), null, cts.Token);
            if (json)
            {
                // Enums go through ToString because System.Text.Json writes enums as numbers by
                // default.
                Output(categories.Select(c => new
                {
                    c.Id, c.Title, Group = c.Group.ToString(), c.TotalSize,
                    c.Informational, c.InformationalSize,
                    Items = c.Items.Select(i => new { i.Title, i.Size, Risk = i.Risk.ToString(), i.Reason, i.Paths })
                }));
                break;
            }
            // Only groups listed in CleanupEngine.GroupOrder are printed, in that order, and each
            // category shows at most five of its items.
            foreach (var group in CleanupEngine.GroupOrder)
            {
                Console.WriteLine($"\n== {group.Title()} ==");
                foreach (var category in categories.Where(c => c.Group == group))
                {
                    Console.WriteLine($"  {category.Title,-36} {Formatting.Bytes(category.TotalSize),10}  {Formatting.Count(category.Items.Count, "item")}");
                    foreach (var item in category.Items.Take(5))
                        Console.WriteLine($"      [{item.Risk.Title()}] {item.Title}  {Formatting.Bytes(item.Size)}");
                    if (category.Informational is not null)
                        Console.WriteLine($"      (info) {Formatting.Bytes(category.InformationalSize)}: {category.Informational}");
                }
            }
            // The first figure sums only items whose Risk equals RiskLevel.Safe, while the total
            // adds every category's TotalSize: categories of 300 MB and 200 MB holding 120 MB of
            // such items print 120 MB and 500 MB.
            var safe = categories.SelectMany(c => c.Items).Where(i => i.Risk == RiskLevel.Safe).Sum(i => i.Size);
            Console.WriteLine($"\nSafe to clean: {Formatting.Bytes(safe)}. Total found: {Formatting.Bytes(categories.Sum(c => c.TotalSize))}. Took {stopwatch.Elapsed.TotalSeconds:0.0} s.");
            break;
        }

        case "scan large":
        {
            // --min is in megabytes; a missing or non-numeric value falls back to the
            // LargeFileMinimumMB setting.
            int minMb = int.TryParse(Flag("--min"), out var m) ? m : services.Settings.LargeFileMinimumMB;
            var walk = Walk();
            // 1024L makes the product a long: 4096 MB gives 4,294,967,296 bytes, which would
            // overflow an int. At most 50 files come back.
            var large = LargeFiles.Find(walk.Records, new LargeFileQuery { MinimumSize = minMb * 1024L * 1024, Limit = 50 }, DateTime.UtcNow);
            if (json)
            {
                Output(large.Select(f => new { f.Path, f.Size, f.ModifiedUtc }));
                break;
            }
            foreach (var f in large)
                Console.WriteLine($"{Formatting.Bytes(f.Size),10}  {f.ModifiedUtc:yyyy-MM-dd}  {f.Path}");
            break;
        }

        case "scan duplicates":
        {
            // Walks the same scan roots as the large-file scan; the walk summary goes to stderr in
            // text mode.
            var walk = Walk();
            var detector = new DuplicateDetector(new HashCache(services.DataDirectory));
            var groups = detector.Find(walk.Records,
                new DuplicateDetector.Options
                {
                    MinimumSize = services.Settings.DuplicateMinimumKB * 1024L,
                    FileIdentity = WindowsSystem.HardLinkIdentity
                }, new ScanProgress(), cts.Token);
            if (json)
            {
                Output(groups.Select(g => new { g.Size, g.Reclaimable, Files = g.Files.Select(f => f.Path) }));
                break;
            }
            // Only the first 30 groups are listed, but the closing count and reclaimable total
            // cover every group.
            foreach (var group in groups.Take(30))
            {
                Console.WriteLine($"{Formatting.Bytes(group.Reclaimable)} reclaimable — {group.Files.Count} copies of {Formatting.Bytes(group.Size)}");
                foreach (var file in group.Files) Console.WriteLine($"    {file.Path}");
            }
            Console.WriteLine($"\n{groups.Count} groups, {Formatting.Bytes(groups.Sum(g => g.Reclaimable))} reclaimable.");
            break;
        }

        case "scan downloads":
        {
            // The validator's IsRemovable check and WindowsSystem.DownloadSource go into the
            // analyser as delegates; text mode lists at most 50 items and marks duplicates with
            // 'copy'.
            var items = DownloadsAnalyzer.Analyze(services.Folders.Downloads,
                services.Validator.IsRemovable, WindowsSystem.DownloadSource, DateTime.UtcNow, null, cts.Token);
            if (json) { Output(items); break; }
            foreach (var item in items.Take(50))
                Console.WriteLine($"{Formatting.Bytes(item.Size),10}  {DownloadsAnalyzer.Title(item.Kind),-20} {(item.IsDuplicate ? "copy " : "     ")}{item.Name}{(item.Source is null ? "" : $"  ({item.Source})")}");
            break;
        }

        case "history" or "history ":
        {
            var entries = services.Log.Entries();
            if (json) { Output(entries); break; }
            // Text mode shows the first 50 log entries and tags entries marked Permanent.
            foreach (var entry in entries.Take(50))
                Console.WriteLine($"{entry.DateUtc.ToLocalTime():yyyy-MM-dd HH:mm}  {entry.Kind.Title(),-20} {Formatting.Count(entry.ItemCount, "item"),10}  {Formatting.Bytes(entry.Bytes),10}  {entry.Summary}{(entry.Permanent ? "  [permanent]" : "")}");
            break;
        }

        case "apps" or "apps ":
        {
            var apps = InstalledApps.Read(services.Folders);
            // The System32 path goes to CommandLine.Plan for every app; each output form computes
            // the plan kind itself.
            var system32 = Path.Combine(services.Folders.WindowsDir, "System32");
            if (json)
            {
                Output(apps.Select(a => new { a.Name, a.Publisher, a.Version, a.Scope, a.EstimatedSize, a.LastOpenedUtc, Plan = CommandLine.Plan(a, system32).Kind.ToString() }));
                break;
            }
            foreach (var a in apps)
            {
                var plan = CommandLine.Plan(a, system32);
                Console.WriteLine($"{a.Name,-44} {a.Version,-16} {(a.EstimatedSize > 0 ? Formatting.Bytes(a.EstimatedSize) : "—"),10}  {a.Scope,-7} {plan.Kind,-16} last opened {Formatting.Age(a.LastOpenedUtc, DateTime.UtcNow)}");
            }
            Console.WriteLine($"\n{apps.Count} apps.");
            break;
        }

        case "startup" or "startup ":
        {
            var items = StartupManager.Read(services.Folders);
            if (json) { Output(items); break; }
            foreach (var item in items)
                Console.WriteLine($"[{(item.Enabled ? "on " : "off")}] {item.Name,-32} {item.SourceTitle,-30} {(item.CanChange ? "" : "(read-only) ")}{item.Publisher}");
            break;
        }

        case "scan browsers":
        {
            // Running process names let each report flag a browser that is open, and the text line
            // notes such a browser would be skipped.
            var reports = BrowserCleaner.Scan(services.Folders, WindowsSystem.RunningProcessNames(),
                services.Validator.IsRemovable, null, cts.Token);
            if (json)
            {
                Output(reports.Select(r => new { r.Browser.Name, r.Running, r.Profiles, Items = r.Items.Select(i => new { i.Profile, Kind = i.Kind.ToString(), i.Size, i.Paths }) }));
                break;
            }
            foreach (var report in reports)
            {
                Console.WriteLine(report.Browser.Name + (report.Running ? " (running — would be skipped)" : "") + ": " + string.Join(", ", report.Profiles));
                // Prints a size line for every BrowserDataKind, including kinds where nothing was
                // found.
                foreach (var kind in Enum.GetValues<BrowserDataKind>())
                    Console.WriteLine($"    {kind.Title(),-30} {Formatting.Bytes(report.Size(kind))}");
            }
            break;
        }

        case "drives " or "drives":
        {
            var drives = Drives.Read();
            if (json)
            {
                // Assess returns a verdict and a list of findings; this form calls it once for
                // each.
                Output(drives.Select(d => new { d.Number, d.Name, d.Size, Bus = d.Bus.ToString(), d.IsExternal, d.WindowsHealth, d.Nvme, d.Volumes, Verdict = d.Assess().Item1.ToString(), Findings = d.Assess().Item2 }));
                break;
            }
            foreach (var d in drives)
            {
                var (verdict, messages) = d.Assess();
                Console.WriteLine($"Disk {d.Number}: {d.Name} · {Formatting.Bytes(d.Size)} · {d.Bus}{(d.IsExternal ? " · external" : "")} · {string.Join(" ", d.Volumes)} → {verdict.Title()}");
                // NVMe counters print only for disks that returned them; BytesWritten is cast to
                // long for Formatting.Bytes.
                if (d.Nvme is { } nvme)
                    Console.WriteLine($"    {nvme.PercentageUsed}% used · {nvme.TemperatureCelsius} °C · spare {nvme.AvailableSpare}% · {nvme.PowerOnHours:N0} h · {Formatting.Bytes((long)nvme.BytesWritten)} written · {nvme.MediaErrors} media errors");
                foreach (var m in messages) Console.WriteLine("    " + m);
            }
            break;
        }

        case "activity " or "activity":
        {
            // Two samples taken three seconds apart; Current and the per-app figures are read from
            // the monitor after both are ingested.
            var monitor = ActivityMeasure(new ActivitySampler(), 3);
            var now = monitor.Current;
            if (json)
            {
                Output(new { c = now, Apps = monitor.Apps.Take(15), monitor.Latest.Battery });
                break;
            }
            Console.WriteLine($"CPU {now.Cpu:P0} (apps {now.CpuUser:P0}, Windows {now.CpuSystem:P0}) · Memory {Formatting.Bytes(now.MemoryUsed)} of {Formatting.Bytes(now.MemoryTotal)} · committed {now.CommitFraction:P0}");
            Console.WriteLine($"Network ↓ {Formatting.Bytes((long)now.NetInPerSec)}/s ↑ {Formatting.Bytes((long)now.NetOutPerSec)}/s · Disk (your apps) {Formatting.Bytes((long)(now.DiskReadPerSec + now.DiskWritePerSec))}/s");
            // Package power is shown only when the sample reports it; otherwise the line says the
            // counters are missing.
            Console.WriteLine(now.CpuWatts is { } cpuWatts ? $"CPU package power {cpuWatts:0.0} W (measured)" : "CPU package power: not reported by this PC (no Energy Meter counters)");
            if (now.SystemWatts is { } sw)
                Console.WriteLine($"Whole-PC power on battery {sw:0.0} W");
            if (monitor.Latest.Temperatures.Count > 0)
                Console.WriteLine("Temperature " + string.Join(", ", monitor.Latest.Temperatures.Select(t => $"{t.Source} {t.Celsius:0.0} °C")));
            if (monitor.Latest.Battery is { } battery)
                Console.WriteLine($"Battery {battery.Percent}%" + (battery.Health is { } health ? $", health {health:P0}" : "") + (battery.CycleCount is { } cycles ? $", {cycles} cycles" : ""));
            // The Idle entry is left out and at most 15 apps are shown; an app without a Watts
            // figure shows its Power impact title instead.
            foreach (var app in monitor.Apps.Where(a => a.Name != "Idle").Take(15))
                Console.WriteLine($"  {app.Title,-40} {app.Cpu,7:P1} {Formatting.Bytes(app.Memory),10} {(app.Watts is { } watts ? $"{watts,5:0.0} W" : Power.Title(app.Impact)),9} {app.Processes,3} proc {(app.IsOwn ? "" : "(Windows/other)")}");
            break;
        }

        case var _ when args_.Count >= 1 && args_[0] == "thermal":
        {
            // With --pipe the process acts as the thermal helper and returns RunHelper's code; a
            // missing or unparsable --parent becomes -1.
            var helperPipe = Flag("--pipe");
            if (helperPipe is not null)
            {
                int parentPid = int.TryParse(Flag("--parent"), out var p) ? p : -1;
                return Thermal.RunHelper(helperPipe, parentPid, cts.Token);
            }
            var counters = Thermal.ReadCounters();
            var acpi = Thermal.ReadAcpi();
            Console.WriteLine("Thermal-zone counters (no administrator needed): "
                + (counters.Count == 0 ? "none" : string.Join(", ", counters.Select(c => $"{c.Source} {c.Celsius:0.0} °C"))));
            // An empty ACPI list reads as 'none' when elevated, and otherwise as a prompt to use
            // an administrator terminal.
            Console.WriteLine("ACPI thermal zones (administrator): "
                + (acpi.Count == 0
                    ? (Drives.IsElevated() ? "none" : "run from an administrator terminal to read these")
                    : string.Join(", ", acpi.Select(c => $"{c.Source} {c.Celsius:0.0} °C"))));
            break;
        }

        case var _ when args_.Count >= 1 && args_[0] == "image":
        {
            var diskArg = Flag("--disk");
            var outPath = Flag("--out");
            // A missing or non-numeric --disk becomes -1, which, like a blank --out, sends the
            // user to Usage and exit 2.
            int diskNumber = int.TryParse(diskArg, out var n) ? n : -1;
            if (diskNumber < 0 || string.IsNullOrWhiteSpace(outPath))
                return Usage();
            // The output path is made absolute against the current directory; a null Error means
            // success, and only then are bytes, unreadable sectors and the SHA-256 printed.
            var result = DiskImager.Run(diskNumber, Path.GetFullPath(outPath), cts.Token);
            Console.WriteLine(result.Error
                ?? $"Copied {Formatting.Bytes(result.BytesDone)} · {result.BadSectors} unreadable sectors · SHA-256 {result.Sha256}");
            return result.Error is null ? 0 : 1;
        }

        case var _ when args_.Count >= 1 && args_[0] == "agent-selftest":
        {
            var model = Flag("--model");
            // --runs defaults to 2 and is clamped to 1..5 further down, so 9 runs five times and 0
            // runs once.
            int runs = int.TryParse(Flag("--runs"), out var r) ? r : 2;
            var noModel = args_.Remove("--no-model");
            var engine = new AgentEngine(new AgentStore(services.DataDirectory));
            var battery = new Dalrovan.Platform.Windows.ActivitySampler().Sample().Battery;
            var flows = new Dalrovan.Core.Assistant.WorkflowStore(services.DataDirectory).All();
            // The probe reads this PC's state with the battery sample and stored workflows; the
            // engine's store lives in the data directory.
            var pc = Dalrovan.Platform.Windows.AgentProbe.Read(services, battery, false, null, flows, cts.Token);
            var attention = Dalrovan.Platform.Windows.AgentProbe.Attention(pc.NowUtc);
            var settings = services.Settings;
            // One dry decision pass with the current settings; the async call is blocked on
            // because this top-level code is synchronous.
            var pass = engine.DecideAsync(pc, attention, new AgentConfig(settings.AgentBudget, null, 3, settings.AgentQuietStart, settings.AgentQuietEnd, true),
                AgentModes.Decode(settings.AgentModes), services.Log.Entries(), flows, false, true, null).GetAwaiter().GetResult();
            // The quiet reason is recomputed with its own AgentConfig, and 'no' shows when
            // QuietReason returns null.
            Console.WriteLine($"attention: call={attention.InCall} fullScreen={attention.FullScreen} quiet={attention.QuietReason(new AgentConfig(3, null, 3, settings.AgentQuietStart, settings.AgentQuietEnd, true)) ?? "no"}");
            foreach (var card in pass.Cards)
                Console.WriteLine($"  card [{card.Priority}] {card.Title} — why now: {card.Why}");
            foreach (var n in pass.Notify)
                Console.WriteLine("  would show a balloon: " + n.Suggestion.Title);
            foreach (var held in pass.Held)
                Console.WriteLine("  held: " + held);
            // --no-model ends after the dry pass with exit 0; otherwise the model part needs the
            // configured Ollama address.
            if (noModel) return 0;
            var selfTestUri = new Uri(settings.OllamaUrl);
            // Only a loopback Ollama address is accepted; any other host exits with 2 before a
            // request is made.
            if (!OllamaClient.IsLoopback(selfTestUri))
            { Console.Error.WriteLine("The agent only uses a model on this PC; Ollama's address isn't local."); return 2; }
            // Each request to the local model may take up to five minutes before the HttpClient
            // gives up.
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
            var runner = AgentRunner.Ollama(new OllamaClient(http, selfTestUri), model ?? settings.OllamaModel);
            // Progress lines are written through Console.WriteLine; a pass exits 0 and a failure
            // exits 1.
            var passed = AgentSelfTest.RunAsync(runner, Math.Clamp(runs, 1, 5), Console.WriteLine, cts.Token).GetAwaiter().GetResult();
            Console.WriteLine(passed ? "agent self-test passed" : "agent self-test FAILED");
            return passed ? 0 : 1;
        }

        case "brief" or "brief ":
        {
            var battery = new Dalrovan.Platform.Windows.ActivitySampler().Sample().Battery;
            // Samples the battery once and reads the day's facts; only the first element of the
            // returned pair is used, and the brief is built against local time.
            var briefFacts = Dalrovan.Platform.Windows.DailyFacts.Read(services, battery, cts.Token);
            var brief = DailyBriefBuilder.Build(briefFacts.Item1, DateTime.Now);
            if (json) { Output(brief); break; }
            Console.WriteLine(brief.Headline);
            foreach (var item in brief.Items)
                Console.WriteLine($"  [{item.Tone}] {item.Text}{(item.Page is null ? "" : "  → " + item.Page)}");
            break;
        }

        case "left-running" or "left-running ":
        {
            var items = LeftRunningReader.Find();
            if (json) { Output(items); break; }
            // An empty list prints a single line in text mode; JSON prints the empty list.
            if (items.Count == 0) Console.WriteLine("Nothing left running.");
            foreach (var item in items)
                Console.WriteLine($"[{item.Kind}] {item.Title} — {item.Detail}");
            break;
        }

        case "growth snapshot":
        {
            // Records current folder sizes through GrowthRecorder; the date printed is the local
            // date of TakenUtc.
            var snapshot = GrowthRecorder.Record(services, new ScanProgress(), cts.Token);
            Console.WriteLine($"Recorded {snapshot.Folders.Count:N0} folder sizes ({Formatting.Bytes(snapshot.RootTotal)}) for {snapshot.TakenUtc.ToLocalTime():d}.");
            break;
        }

        case var _ when args_.Count >= 1 && args_[0] == "growth":
        {
            // --days is clamped to 1..120, so 400 becomes 120; a missing or unparsable value gives
            // 7.
            int days = int.TryParse(Flag("--days"), out var d) ? Math.Clamp(d, 1, 120) : 7;
            var report = services.Growth.Report(TimeSpan.FromDays(days));
            // Report is null until snapshots from two different days exist; the message shows how
            // many dates are stored.
            if (report is null)
            {
                Console.WriteLine($"Dalrovan needs two snapshots on different days to compare ({services.Growth.Dates().Count} so far). Run `dalrovan-cli growth snapshot` daily.");
                break;
            }
            if (json) { Output(report); break; }
            Console.WriteLine($"{report.FromUtc.ToLocalTime():d} → {report.ToUtc.ToLocalTime():d}: {Growth.Headline(report, $"over {report.Days:0} days")}");
            foreach (var volume in report.Volumes)
                Console.WriteLine($"  Drive {volume.Root}: free space {Formatting.Bytes(volume.FreeBefore)} → {Formatting.Bytes(volume.FreeAfter)}");
            Console.WriteLine("\nGrew:");
            foreach (var item in report.Grew) Console.WriteLine($"  +{Formatting.Bytes(item.Change),9}  {item.Path}{(item.IsNew ? "  (new)" : "")}");
            Console.WriteLine("Shrank:");
            // Change is negative for shrinking folders, so it is negated for display: -52,428,800
            // prints as 50 MB after the minus sign.
            foreach (var item in report.Shrank) Console.WriteLine($"  -{Formatting.Bytes(-item.Change),9}  {item.Path}{(item.IsGone ? "  (gone)" : "")}");
            break;
        }

        case "vdisks " or "vdisks":
        {
            var disks = WslDisks.Find(services.Folders);
            if (json) { Output(disks); break; }
            if (disks.Count == 0) { Console.WriteLine("No WSL or Docker Desktop disks found."); break; }
            foreach (var disk in disks)
                Console.WriteLine($"{disk.Title,-34} {Formatting.Bytes(disk.Bytes),10}  {(disk.IsSparse ? "gives space back by itself" : "compactable")}  {disk.Path}");
            break;
        }

        case var _ when args_.Count >= 1 && args_[0] == "fix":
        {
            // --yes and --dry-run are removed first, so args_[1] and args_[2] below are the action
            // and runbook id wherever the flags were typed.
            var yes = args_.Remove("--yes");
            var dryRun = args_.Remove("--dry-run");
            // Host with no runaway processes, a quit action that always declines with a message,
            // and a third reader returning two nulls, so fixes run from here never close apps.
            var host = new TechHost(() => Array.Empty<RunawayProcess>(),
                (_, _) => Task.FromResult(new FixOutcome(false, "Quitting apps is done from the Dalrovan window.")),
                () => (null, null));
            var log = new TechLog(services.DataDirectory);
            var modes = AgentModes.Decode(services.Settings.AgentModes);
            // Dry run is on when either the flag or the TechDryRun setting asks for it.
            var policy = new TechPolicy(false, dryRun || services.Settings.TechDryRun, 3, false);
            var readings = host.Read();
            // The plan comes from fresh readings, the policy, past fix records and an attention
            // context whose three flags are all false.
            var plan = Technician.Plan(readings, policy, log.All(),
                new AttentionContext(readings.NowUtc, null, false, false, false));
            var action = args_.Count >= 2 ? args_[1] : "";
            // 'report' prints the support report and exits 0 without running anything.
            if (action == "report")
            {
                Console.WriteLine(Technician.SupportReport(readings, plan, log.All(), Environment.MachineName));
                break;
            }
            if (action == "run")
            {
                // An id that names no runbook exits 2; a known one missing from the current plan
                // prints a note and exits 0.
                if (args_.Count < 3 || Runbooks.Find(args_[2]) is null)
                { Console.Error.WriteLine("Unknown runbook. Run `dalrovan-cli fix` to see them."); return 2; }
                var toRun = plan.FirstOrDefault(p => p.Runbook.Id == args_[2]);
                if (toRun is null) { Console.WriteLine("That problem isn't showing right now; nothing to fix."); break; }
                Console.WriteLine($"{toRun.Finding.Title}: {toRun.Finding.Detail}\nDalrovan will: {toRun.Runbook.WhatItDoes}");
                var proceed = yes;
                // Prompts unless --yes was given or the plan already lets the fix run on its own
                // (Auto); only y or yes, in any case, proceed, and end of input counts as no.
                if (!yes && toRun.Disposition is not FixDisposition.Auto)
                {
                    Console.Write("Go ahead? [y/N] ");
                    var answer = Console.ReadLine()?.Trim().ToLowerInvariant();
                    proceed = answer is "y" or "yes";
                }
                // An explicit run from the CLI is the user's own button press,
                // so the decision above is what acting means.
                if (toRun.Disposition == FixDisposition.Ask) toRun = toRun with { Disposition = FixDisposition.Starting };
                // ApplyAsync gets the decision, the log and a ten-second span; the Result in its
                // record decides the exit code.
                var result = Technician.ApplyAsync(toRun, host, policy, proceed, log, TimeSpan.FromSeconds(10), cts.Token).GetAwaiter().GetResult();
                Console.WriteLine($"{result.Record.Result}: {result.Record.Message}");
                if (result.Advice is not null && result.Record.Result is not (FixResultKind.Fixed or FixResultKind.Applied))
                    Console.WriteLine("Next: " + result.Advice);
                // A fix that ran (Fixed, or Applied where it can't be checked) and one waiting for
                // approval (Declined, unless escalated or blocked) exit 0; every other result exits 1.
                return result.Record.Result is FixResultKind.Fixed or FixResultKind.Applied
                    || result.Record.Result == FixResultKind.Declined && toRun.Disposition is not (FixDisposition.Escalate or FixDisposition.Blocked) ? 0 : 1;
            }
            if (json)
            {
                Output(plan.Select(p => new { p.Runbook.Id, p.Finding.Title, p.Finding.Detail, p.Finding.Evidence, Disposition = p.Disposition.ToString(), p.Why, p.Runbook.NeedsAdmin }));
                break;
            }
            if (plan.Count == 0) Console.WriteLine("Nothing wrong found.");
            foreach (var item in plan)
                Console.WriteLine($"{item.Runbook.Id,-20} {item.Disposition,-9} {item.Finding.Title} — {item.Finding.Detail} ({item.Why})");
            // Shows the Fixes mode decoded from the AgentModes setting.
            Console.WriteLine($"\nFixes mode: {modes.Mode(AgentCategory.Fixes)}. Run one with: dalrovan-cli fix run <id> [--yes] [--dry-run]");
            break;
        }

        case var _ when args_.Count >= 1 && args_[0] == "driver-updates":
        {
            // Collects every --update value; with both a report pipe and at least one id, this run
            // is the elevated install role.
            var ids = new List<string>();
            string? v;
            while ((v = Flag("--update")) is not null) ids.Add(v);
            var pipe = Flag("--report-pipe");
            // Elevated: install the chosen vendor updates, reporting what each
            // one did.
            if (pipe is not null && ids.Count > 0)
            {
                // Without elevation the install role exits 2 and installs nothing.
                if (!Drives.IsElevated()) return 2;
                return ElevatedReport.Send(pipe, () => WindowsDrivers.Install(ids));
            }
            // Without the install role, searches for updates, reads installed drivers and checks
            // them against today's date as yyyy-MM-dd.
            List<WuDriver> found;
            // Offline, or Windows Update busy: the drivers are still checked, without offers.
            try { found = WindowsDrivers.SearchUpdates(); }
            catch (System.Runtime.InteropServices.COMException e) { Console.Error.WriteLine("Windows Update didn't answer: " + e.Message); found = []; }
            var installed = WindowsDrivers.Read(found);
            var check = DriverCheck.Check(installed, DateTime.Now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
            Console.WriteLine($"{check.Headline} ({check.Checked} checked)");
            foreach (var item in check.Findings)
                Console.WriteLine($"- [{item.Severity}] {item.Title}: {item.Detail} → {item.FixLabel}");
            break;
        }

        case var _ when args_.Count >= 1 && args_[0] == "maintenance":
        {
            var pipe = Flag("--report-pipe");
            var chosen = new List<string>();
            // Collects every --task value; the loop body is empty because Flag consumes each pair.
            for (string? v; (v = Flag("--task")) is not null; chosen.Add(v)) { }
            // With no task ids the tasks are listed and none run.
            if (chosen.Count == 0)
            {
                foreach (var task in MaintenanceTasks.All)
                    Console.WriteLine($"{task.Id,-18} {(task.NeedsAdmin ? "[admin] " : "        ")}{task.Title} — {task.Summary}");
                break;
            }
            // Ids that name no task are dropped here and from the ordinary list, because Find
            // returns null, which never equals true and doesn't survive OfType.
            var admin = chosen.Where(i => MaintenanceTasks.Find(i)?.NeedsAdmin == true).ToList();
            // Any administrator task asked for from an unelevated terminal stops the whole run,
            // ordinary tasks included, with -1.
            if (admin.Count > 0 && !Drives.IsElevated())
            { Console.Error.WriteLine("Administrator tasks need an elevated terminal."); return -1; }
            // The elevated run sends its results to the non-elevated process,
            // which is the one with the window and the log.
            if (pipe is not null)
                return ElevatedReport.Send(pipe, () => MaintenanceRunner.RunAdminTasks(admin));
            // Ordinary tasks run first in this process, then the admin list goes to RunHelper,
            // whose code is the exit code; admin ids reach this point only when elevated.
            var ordinaryTasks = chosen.Select(MaintenanceTasks.Find).OfType<MaintenanceTask>()
                .Where(t => !t.NeedsAdmin).ToList();
            var ordinary = MaintenanceRunner.RunAsync(ordinaryTasks, cts.Token).GetAwaiter().GetResult();
            foreach (var result in ordinary) Console.WriteLine(result.TaskId + ": " + result.Message);
            return MaintenanceRunner.RunHelper(admin, Console.WriteLine);
        }

        case var _ when args_.Count >= 1 && args_[0] == "vdisk-compact":
        {
            // Collects every --path; no paths gives Usage, and an unelevated terminal exits 1
            // before any disk is touched.
            var paths = new List<string>();
            string? v;
            while ((v = Flag("--path")) is not null) paths.Add(v);
            if (paths.Count == 0) return Usage();
            if (!Drives.IsElevated()) { Console.Error.WriteLine("Compacting needs an administrator terminal."); return 1; }
            return WslDisks.CompactHelper(paths, Console.WriteLine);
        }

        case "compress estimate":
        {
            // Walks each scan root with the same ShouldScan filter as Walk but a fresh progress
            // object, and prints no walk summary.
            var options = new WalkOptions { ShouldEnter = services.Validator.ShouldScan, AppDataRoot = Path.Combine(services.Folders.Home, "AppData") };
            var walks = services.ScanRoots.Select(r => DirectoryWalker.Walk(r, options, new ScanProgress(), cts.Token)).ToList();
            var records = walks.SelectMany(w => w.Records).ToList();
            // Each root's candidates are found among the pooled records of all roots, filtered by
            // WhyNotCompress and the CompressColdDays setting.
            var candidates = walks.SelectMany(w => CompressionAdvisor.Find(w.Root, records,
                services.WhyNotCompress, DateTime.UtcNow, services.Settings.CompressColdDays, null, null)).ToList();
            if (json) { Output(candidates); break; }
            if (candidates.Count == 0) { Console.WriteLine($"No large folders unchanged for {services.Settings.CompressColdDays} days that would compress well."); break; }
            foreach (var folder in candidates)
                Console.WriteLine($"~{Formatting.Bytes(folder.EstimatedSaving),9} of {Formatting.Bytes(folder.Size),9}  {folder.Path}  (unchanged since {folder.NewestModifiedUtc.ToLocalTime():d})");
            break;
        }

        case var _ when args_.Count >= 3 && args_[0] == "compress" && args_[1] is "apply" or "undo":
        {
            // Compressed at the file level, in place, and reversible. The
            // refusal check runs here too, so a path typed from a script gets
            // nowhere near the compressor.
            return Compress(args_[2], undo: args_[1] == "undo");
        }

        // Validate returns why a path may be removed or throws SafetyViolationException; a refusal
        // prints its kind and exits 1.
        case var _ when args_.Count >= 2 && args_[0] == "check":
        {
            try
            {
                var reason = services.Validator.Validate(args_[1], false);
                Console.WriteLine($"Removable: {reason}");
            }
            catch (SafetyViolationException exception)
            {
                Console.WriteLine($"Refused ({exception.Kind}): {exception.Message}");
                return 1;
            }
            break;
        }

        // drive-counters and shadow-copies serve the elevated helper role and answer only through
        // SendReport.
        case var _ when args_.Count >= 1 && args_[0] == "drive-counters":
            return SendReport(() => Drives.ReadSataCounters());
        case var _ when args_.Count >= 1 && args_[0] == "shadow-copies":
            return SendReport(PreviousVersions.ReadSnapshots);
        case var _ when args_.Count >= 1 && args_[0] == "selftest":
            // Reads the original args array, so --recycle is found wherever it appears.
            return SelfTest(args.Contains("--recycle"));
        default:
            return Usage();
    }
    // Every branch that breaks instead of returning ends here with exit code 0.
    return 0;

    // Walks every scan root with the validator's ShouldScan filter and one shared ScanProgress, so
    // the printed file and byte counts are totals over all roots. The summary goes to stderr, and
    // only in text mode, leaving stdout for results. The result carries the first root, all
    // records and the summed duration; walks[0] requires ScanRoots to hold at least one root.
    WalkResult Walk()
    {
        var progress = new ScanProgress();
        var options = new WalkOptions { ShouldEnter = services.Validator.ShouldScan, AppDataRoot = Path.Combine(services.Folders.Home, "AppData") };
        var walks = services.ScanRoots.Select(r => DirectoryWalker.Walk(r, options, progress, cts.Token)).ToList();
        var records = walks.SelectMany(r => r.Records).ToList();
        if (!json)
        {
            Console.Error.WriteLine($"Walked {progress.Read().Files:N0} files, {Formatting.Bytes(progress.Read().Bytes)} in {walks.Sum(r => r.Duration.TotalSeconds):0.0} s");
        }
        return new WalkResult(walks[0].Root, records, TimeSpan.FromSeconds(walks.Sum(r => r.Duration.TotalSeconds)));
    }

    // Ingests one sample, sleeps, then ingests another so the monitor holds two samples the given
    // seconds apart; the sleep doesn't watch cts, so Ctrl+C takes effect only after it.
    static ActivityMonitor ActivityMeasure(ActivitySampler sampler, int seconds)
    {
        var monitor = new ActivityMonitor(900);
        monitor.Ingest(sampler.Sample());
        Thread.Sleep(seconds * 1000);
        monitor.Ingest(sampler.Sample());
        return monitor;
    }

    // Resolves the folder to a full path, refuses an apply when WhyNotCompress gives a reason
    // (exit 1), and warns but carries on when undoing a folder absent from the compression log,
    // matched ignoring case. An undo is always marked in the log, and an apply is logged only when
    // at least one file was compressed. Prints the error or the on-disk sizes before and after,
    // and returns 1 only when there is an error.
    int Compress(string folder, bool undo)
    {
        var full = Path.GetFullPath(folder);
        if (!undo)
        {
            if (services.WhyNotCompress(full) is { } reason)
            { Console.Error.WriteLine("Refused: " + reason); return 1; }
        }
        else if (!services.Compression.Entries().Any(e =>
                     string.Equals(e.Path, full, StringComparison.OrdinalIgnoreCase)))
            Console.WriteLine("Dalrovan has no record of compressing this folder; decompressing anyway.");
        var result = undo
            ? WofCompressor.Decompress(full, new ScanProgress(), cts.Token)
            : WofCompressor.Compress(full, new ScanProgress(), cts.Token);
        if (undo) services.Compression.MarkUndone(full, DateTime.UtcNow);
        else if (result.Compressed > 0)
            services.Compression.Add(new(DateTime.UtcNow, full,
                result.OnDiskBefore, result.OnDiskAfter, result.Compressed, false));
        Console.WriteLine(result.Error ?? $"{(undo ? "Decompressed" : "Compressed")} {result.Compressed:N0} of {result.Files:N0} files: on disk {Formatting.Bytes(result.OnDiskBefore)} → {Formatting.Bytes(result.OnDiskAfter)}.");
        return result.Error is null ? 0 : 1;
    }

    // Runs a series of checks that each print PASS or FAIL and count failures through the captured
    // local; Check(true, ...) lines are informational and always pass. Returns 0 only when no
    // check failed.
    int SelfTest(bool recycle)
    {
        var failures = 0;
        void Check(bool ok, string what)
        {
            Console.WriteLine($"{(ok ? "PASS" : "FAIL")}  {what}");
            if (!ok) failures++;
        }

        var folders = services.Folders;
        var v = services.Validator;
        Check(Directory.Exists(folders.Home) && Directory.Exists(folders.LocalAppData) && Directory.Exists(folders.Temp), "Known folders resolve");
        // The home folder must resolve through services.Probe after WinPath.Normalize.
        Check(services.Probe.ResolveDirectory(WinPath.Normalize(folders.Home)) is not null, "Final-path resolution works");

        // Refusal is checked against paths that must never be removable.
        foreach (var refused in new[] { folders.WindowsDir, Path.Combine(folders.WindowsDir, "System32", "kernel32.dll"), folders.Home, folders.LocalAppData, folders.Downloads, Path.Combine(folders.RoamingAppData, "Microsoft", "Protect"), Path.Combine(folders.Home, "NTUSER.DAT"), folders.SystemDrive, folders.ProgramFiles })
            Check(!v.IsRemovable(refused), $"Refuses {refused}");

        var stopwatch = Stopwatch.StartNew();
        // Every path of every cleanup item must pass IsRemovable; the scan time is shown with the
        // result.
        var junk = new CleanupEngine().Scan(services.CleanupContext(), new ScanProgress(), null, cts.Token)
            .SelectMany(c => c.Items).ToList();
        Check(junk.All(i => i.Paths.All(v.IsRemovable)),
            $"Smart Cleanup: {junk.Count} items, all pass the safety check ({stopwatch.Elapsed.TotalSeconds:0.0} s)");

        var apps = InstalledApps.Read(folders);
        // Fails only when no apps are read; Store apps and apps with a last-opened date are
        // counted for display.
        Check(apps.Count > 0, $"Installed apps: {apps.Count} ({apps.Count(a => a.IsStoreApp)} from the Store, {apps.Count(a => a.LastOpenedUtc is not null)} with a last-opened date)");

        var startup = StartupManager.Read(folders);
        Check(true, $"Startup items: {startup.Count} ({startup.Count(i => i.CanChange)} changeable)");

        var browsers = BrowserCleaner.Scan(folders, WindowsSystem.RunningProcessNames(), v.IsRemovable, null, cts.Token);
        // Besides passing IsRemovable, no offered browser path may end with Login Data or
        // Bookmarks.
        Check(browsers.SelectMany(b => b.Items).SelectMany(i => i.Paths).All(p => v.IsRemovable(p) && !p.EndsWith("Login Data") && !p.EndsWith("Bookmarks")),
            $"Browsers: {string.Join(", ", browsers.Select(b => b.Browser.Name))}; every offered path passes the safety check");
        foreach (var report in browsers.Where(r => r.Browser.Engine == BrowserEngine.Chromium))
            foreach (var live in new[] { "Login Data", "Bookmarks", "Local State" })
            {
                // For BrowserEngine.Chromium browsers the live files sit in the Default profile,
                // except for one browser id whose files are read directly from its data root,
                // since Path.Combine skips the empty segment; files that don't exist are not
                // checked.
                var file = Path.Combine(report.Browser.DataRoot(folders), report.Browser.Id == "opera" ? "" : "Default", live);
                if (File.Exists(file)) Check(!v.IsRemovable(file), $"Refuses {file}");
            }

        var drives = Drives.Read();
        Check(drives.Count > 0, "Disks: " + string.Join(", ", drives.Select(d => $"{d.Name} ({d.Assess().Item1.Title()}{(d.Nvme is null ? "" : ", NVMe log read")})")));

        var sampled = ActivityMeasure(new ActivitySampler(), 2);
        // Finds the app group holding this process's id; it must exist, count as the user's own,
        // and get a refusal reason from ProcessGuard.
        var helperApp = sampled.Apps.FirstOrDefault(a => a.Pids.Contains(Environment.ProcessId));
        Check(sampled.Current is { MemoryTotal: > 0 } && helperApp is { IsOwn: true },
            $"Activity: CPU {sampled.Current?.Cpu:P0}, {sampled.Apps.Count} apps, {sampled.Apps.Count(a => a.IsOwn)} yours; Dalrovan sees itself as yours");
        Check(helperApp is not null && ProcessGuard.WhyNot(helperApp, false) is not null, "Dalrovan refuses to quit itself");
        // The meter is disposed after one read; the line always passes and shows the raw counter
        // beside its conversion to watts.
        using (var meter = new PowerMeter())
        {
            meter.ReadEnergyJoules(DateTime.UtcNow);
            Check(true, meter.Available
                ? $"CPU power counter: raw {meter.LastRaw:0.###} → {PowerMeter.ToWatts(meter.LastRaw):0.0} W (check this matches the PC's real package power)"
                : "CPU power counter: not available here (apps show a power impact level instead)");
        }
        var temperatures = Thermal.ReadCounters();
        Check(true, temperatures.Count > 0
            ? "Temperature counters: " + string.Join(", ", temperatures.Select(t => $"{t.Source} {t.Celsius:0} °C"))
            : "Temperature counters: none (the app offers the administrator helper)");

        var bin = services.RecycleBin.Query();
        // Passes whenever Query returns a non-negative item count.
        Check(bin.Items >= 0, $"Recycle Bin query: {bin.Items} items, {Formatting.Bytes(bin.Bytes)}");

        if (recycle)
        {
            // Scratch folder in Temp named with eight hex digits of a new GUID; the finally
            // removes it, ignoring IOException only.
            var scratch = Path.Combine(folders.Temp, "dalrovan-selftest-" + Guid.NewGuid().ToString("N")[..8]);
            Directory.CreateDirectory(scratch);
            var file = Path.Combine(scratch, "recycle-me.txt");
            File.WriteAllText(file, "Dalrovan self-test " + DateTime.Now.ToString("O"));
            try
            {
                // Removes the scratch file through the removal service, expecting one removed
                // entry with a recycled path that exists, then restores it with Restore; that last
                // check runs only when an entry came back.
                var result = services.Removal.Remove([new RemovalRequest(file, 40)],
                    CleanupKind.Browser, "Self-test (scratch file)", CancellationToken.None, false);
                Check(result.Removed.Count == 1 && !File.Exists(file), "Scratch file moved to the Recycle Bin");
                var registered = result.Removed.FirstOrDefault();
                Check(registered?.RecycledPath is not null && File.Exists(registered.RecycledPath), $"Located it in the bin: {registered?.RecycledPath}");
                if (registered is not null)
                    Check(services.Removal.Restore(registered) == RestoreOutcome.Restored && File.Exists(file), "Put Back restored it");
            }
            finally { try { Directory.Delete(scratch, true); } catch (IOException) { } }
        }

        var listening = LeftRunningReader.ListeningPorts();
        var leftRunning = LeftRunningReader.Find();
        // Fails only when no listening ports are found; at most four left-running titles are
        // shown.
        Check(listening.Count > 0, $"Listening ports: {listening.Sum(kv => kv.Value.Count)} on {listening.Count} processes; left running: {leftRunning.Count} ({string.Join(", ", leftRunning.Select(l => l.Title).Take(4))})");
        // The brief is built without a battery reading and must produce at least one line.
        var todayBrief = DailyBriefBuilder.Build(DailyFacts.Read(services, null, cts.Token).Item1, DateTime.Now);
        Check(todayBrief.Items.Count > 0, $"Brief: {todayBrief.Headline} ({todayBrief.Items.Count} lines)");

        var wslDisks = WslDisks.Find(folders);
        // Every found virtual disk path must pass VirtualDisks.WhyNot, and each folder in the next
        // list must get a refusal reason from WhyNotCompress.
        Check(wslDisks.All(d => VirtualDisks.WhyNot(d.Path) is null), $"Virtual disks: {wslDisks.Count} found ({Formatting.Bytes(wslDisks.Sum(d => d.Bytes))}), every path accepted by the compaction checks");
        foreach (var refused in new[] { folders.WindowsDir, folders.ProgramFiles, folders.Home, folders.Documents, Path.Combine(folders.LocalAppData, "Packages", "x") })
            Check(services.WhyNotCompress(refused) is not null, $"Won't compress {refused}");
        var scratchRoot = Path.Combine(folders.Temp, "dalrovan-wof-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(scratchRoot);
        try
        {
            var sample = Path.Combine(scratchRoot, "sample.txt");
            // A 40-character sentence repeated 20,000 times gives 800,000 characters of highly
            // repetitive text, which File.WriteAllText writes as UTF-8.
            var text = string.Concat(Enumerable.Repeat("Dalrovan compresses cold folders in place. ", 20_000));
            File.WriteAllText(sample, text);
            // The last-write time is kept so the check can confirm compression leaves it
            // unchanged.
            var stamp = File.GetLastWriteTimeUtc(sample);
            var compressed = WofCompressor.Compress(scratchRoot, new ScanProgress(), cts.Token);
            var readable = File.ReadAllText(sample) == text;
            // Passes when exactly one file was compressed, its on-disk size fell, its text reads
            // back identical and its timestamp is unchanged.
            Check(compressed.Compressed == 1 && compressed.OnDiskAfter < compressed.OnDiskBefore && readable
                && File.GetLastWriteTimeUtc(sample) == stamp,
                $"WOF compression round trip: {Formatting.Bytes(compressed.OnDiskBefore)} → {Formatting.Bytes(compressed.OnDiskAfter)}, still readable, modified time kept" + (compressed.Error is null ? "" : " — " + compressed.Error));
            var released = WofCompressor.Decompress(scratchRoot, new ScanProgress(), cts.Token);
            // Decompression may land up to 4096 bytes under the original on-disk size: with
            // 800,768 bytes before, anything from 796,672 up passes.
            Check(released.OnDiskAfter >= compressed.OnDiskBefore - 4096, $"Decompressed again: {Formatting.Bytes(released.OnDiskAfter)}");
        }
        finally { try { Directory.Delete(scratchRoot, true); } catch (IOException) { } }

        // Walks Downloads without collecting records and builds a snapshot from that one root in
        // memory; it needs at least one folder and one volume.
        var downloadsWalk = DirectoryWalker.Walk(folders.Downloads, new WalkOptions { CollectRecords = false }, new ScanProgress(), cts.Token);
        var snapshot = GrowthRecorder.Snapshot([downloadsWalk.Root], DateTime.UtcNow);
        Check(snapshot.Folders.Count > 0 && snapshot.Volumes.Count > 0, $"Growth snapshot: {snapshot.Folders.Count} entries for Downloads, {snapshot.Volumes.Count} drive(s); {services.Growth.Dates().Count} day(s) stored");

        // Prints the summary; the exit code is 0 when every check passed and 1 otherwise.
        Console.WriteLine(failures == 0 ? "\nAll checks passed." : $"\n{failures} check(s) failed.");
        return failures == 0 ? 0 : 1;
    }
}
catch (OperationCanceledException)
{
    // 130 is the exit code for a run stopped by Ctrl+C.
    Console.Error.WriteLine("Cancelled.");
    return 130;
}
