/*
 * Answers the assistant's tool calls with plain-text reports built from the profile walk, the
 * cleanup scan, growth snapshots, the daily model and the live activity monitor. Every tool that
 * lists files adds the paths it may act on to the shared Index, and move_to_trash later accepts
 * only paths found there, so a listing call must come before any removal. In unattended runs, page
 * changes, confirmations and removals are all turned down before any work is done. Schema, Int and
 * Str build the argument descriptions for the tools and read the arguments back.
 */
using System.Text;
using System.Text.Json.Nodes;
using System.Windows;
using Dalrovan.Core.Activity;
using Dalrovan.Core.Assistant;
using Dalrovan.Core.Cleanup;
using Dalrovan.Core.Firewall;
using Dalrovan.Core.Models;
using Dalrovan.Core.Safety;
using Dalrovan.Core.Scan;
using Dalrovan.Core.Storage;
using Dalrovan.App.Services;
using Dalrovan.Platform.Windows;

namespace Dalrovan.App.ViewModels;

/// <summary>
/// The app's own view of itself: the tools the assistant may call, the path index it may
/// act on, and the places it may point the person.
/// </summary>
public sealed class AssistantTools : IAssistantHost
{
    private AppModel _app;
    private ActivityService _activity;
    private DailyModel _daily;
    private Action<string> _navigate;
    /// <summary>
    /// When true, confirmations return false without showing a dialog, and open_page and
    /// move_to_trash decline at once.
    /// </summary>
    private bool _unattended;
    private Action<string>? _notice;

    public AssistantTools(AppModel app, ActivityService activity, DailyModel daily,
        Action<string> navigate, bool unattended = false, Action<string>? notice = null)
    {
        this._app = app;
        this._activity = activity;
        this._daily = daily;
        this._navigate = navigate;
        this._unattended = unattended;
        this._notice = notice;
    }

    /// <summary>
    /// Each spec pairs a tool name, which must match a case in RunToolAsync, with a JSON schema; a
    /// name missing from the switch gets the "Unknown tool" reply.
    /// </summary>
    public IReadOnlyList<ToolSpec> Tools { get; } = new[]
    {
        new ToolSpec("storage_overview", "Drives with free space, and the biggest folders in the profile.", Schema()),
        new ToolSpec("find_large_files", "Largest files in the profile.", Schema(
            ("min_mb", "integer", "Smallest size in MB (default 500)"),
            ("older_than_days", "integer", "Only files unchanged this long"))),
        new ToolSpec("find_junk", "Safe-to-remove caches, temp files, logs and leftovers, by category, with sizes.", Schema()),
        new ToolSpec("find_files", "Find files whose name contains some text.", Schema(
            ("query", "string", "Part of the file name"))),
        new ToolSpec("growth_report", "What grew or shrank recently.", Schema(
            ("days", "integer", "1, 7 or 30"))),
        new ToolSpec("left_running", "Dev servers, build daemons, emulators, containers and WSL still running.", Schema()),
        new ToolSpec("daily_brief", "Today's brief: space, dev tools left running, installers, battery, drives.", Schema()),
        new ToolSpec("system_status", "CPU, memory and battery right now.", Schema()),
        new ToolSpec("open_page", "Open a page of Dalrovan for the person.", Schema(
            ("page", "string", "Overview, Smart Cleanup, Large Files, Duplicates, Similar Photos, Downloads, Apps, App Updates, Startup Apps, Maintenance, Storage, Growth, Space Savers, Left Running, Activity, Drive Health, Recover Files, Recycle Bin & History, Toolbox, Meetings, Settings"))),
        new ToolSpec("move_to_trash", "Move files Dalrovan found to the Recycle Bin. The app asks the person first.", Schema(
            ("paths", "array", "Paths returned by Dalrovan's tools")), true),
    };

    /// <summary>Paths the model is allowed to act on: only ones a Dalrovan tool listed.</summary>
    public static readonly ScanIndex Index = new();

    /// <summary>
    /// The unattended check comes first and short-circuits, so no dialog is raised; otherwise the
    /// dialog runs on the UI thread through the dispatcher and the caller gets an already completed
    /// task.
    /// </summary>
    public Task<bool> ConfirmAsync(string title, string message, CancellationToken ct)
    {
        return Task.FromResult(!_unattended && Application.Current.Dispatcher.Invoke(
            () => Dialogs.Confirm(title, message, "Allow")));
    }

    public void Notice(string text) => _notice?.Invoke(text);

    // ---- tools -------------------------------------------------------------

    public async Task<string> RunToolAsync(ToolCall call, CancellationToken ct)
    {
        var a = call.Arguments;
        switch (call.Name)
        {
            // Lists at most the first ten directory children of the walk root, in the order the
            // walk gives them.
            case "storage_overview":
            {
                var sb = new System.Text.StringBuilder();
                foreach (var d in WindowsSystem.FixedDrives())
                    sb.AppendLine($"{d.Root} {d.Label}: {Formatting.Bytes(d.Free)} free of {Formatting.Bytes(d.Total)}");
                var walk = await _app.WalkAsync();
                sb.AppendLine("Biggest folders in the profile:");
                foreach (var c in walk.Root.Children.Where(c => c.IsDirectory).Take(10))
                    sb.AppendLine($"- {c.Path}: {Formatting.Bytes(c.Size)}");
                return sb.ToString();
            }
            case "find_large_files":
            {
                // The size floor is in bytes, and any value below 1 MB is raised to 1 MB; the
                // default 500 gives 500 × 1,048,576 = 524,288,000 bytes.
                var min = Math.Max(1, Int(a, "min_mb", 500)) * 1024L * 1024L;
                var days = Int(a, "older_than_days", 0);
                // A missing or non-positive age means DateTime.MaxValue, so every file passes the
                // date test.
                var cutoff = days <= 0 ? DateTime.MaxValue : DateTime.UtcNow.AddDays(-days);
                var walk = await _app.WalkAsync();
                var hits = walk.Records
                    .Where(r => r.Size >= min && r.ModifiedUtc < cutoff
                                && !r.InsideAppData && _app.Services.Validator.IsRemovable(r.Path))
                    .OrderByDescending(r => r.Size).Take(20).ToList();
                // Only these 20 hits, already filtered by the validator and kept out of AppData,
                // become eligible for move_to_trash.
                Index.Add(hits.Select(f => f.Path));
                return hits.Count == 0 ? "No files that large."
                    : string.Join("\n", hits.Select(f =>
                        $"{f.Path} · {Formatting.Bytes(f.Size)} · changed {f.ModifiedUtc:yyyy-MM-dd}"));
            }
            case "find_junk":
            {
                // The walk root is passed as given, so it is null if no walk has run yet.
                var cats = await _app.RunAsync("Looking for junk", (p, c) =>
                    new CleanupEngine().Scan(_app.Services.CleanupContext(_app.LastWalk?.Root), p, null, c));
                // Only items rated Safe are indexed and counted in the one-go total; the
                // category lines also count riskier items.
                var safe = cats.SelectMany(x => x.Items).Where(i => i.Risk == RiskLevel.Safe).ToList();
                Index.Add(safe.SelectMany(i => i.Paths));
                // The reply shows the twelve largest non-empty categories, then the safe
                // total.
                return string.Join("\n", cats.Where(x => x.TotalSize > 0).OrderByDescending(x => x.TotalSize).Take(12)
                           .Select(x => $"{x.Title}: {Formatting.Bytes(x.TotalSize)} ({x.Items.Count} items)"))
                       + $"\nSafe to remove in one go: {Formatting.Bytes(safe.Sum(i => i.Size))}. Smart Cleanup shows each item.";
            }
            case "find_files":
            {
                var q = Str(a, "query").Trim();
                // Whitespace is trimmed first, so " a " is turned away as a one-letter query.
                if (q.Length < 2) return "Give at least two letters of the name.";
                var walk = await _app.WalkAsync();
                var hits = walk.Records.Where(r => r.Name.Contains(q, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(r => r.ModifiedUtc).Take(20).ToList();
                // All 20 hits are shown, but only the ones the validator calls removable are
                // indexed.
                Index.Add(hits.Where(f => _app.Services.Validator.IsRemovable(f.Path)).Select(f => f.Path));
                return hits.Count == 0 ? "No matching files."
                    : string.Join("\n", hits.Select(f => $"{f.Path} · {Formatting.Bytes(f.Size)} · {f.ModifiedUtc:yyyy-MM-dd}"));
            }
            case "growth_report":
            {
                // Any value other than 1 or 30, such as 14, becomes 7.
                var days = Int(a, "days", 7); if (days != 1 && days != 30) days = 7;
                var r = _app.Services.Growth.Report(TimeSpan.FromDays(days));
                // A null report means there are not yet enough snapshots to compare.
                if (r is null) return "Dalrovan needs two days of size snapshots to compare. It records them daily while running.";
                return Dalrovan.Core.Storage.Growth.Headline(r, $"over {r.Days:0} days") +
                       "\n" + string.Join("\n", r.Grew.Take(8).Select(g => "+" + Formatting.Bytes(g.Change) + " " + g.Path));
            }
            case "left_running":
            {
                await _daily.RefreshLeftAsync();
                return _daily.LeftRunning.Count == 0 ? "Nothing left running."
                    : string.Join("\n", _daily.LeftRunning.Select(i => i.Title + " — " + i.Detail));
            }
            case "daily_brief":
            {
                await _daily.RefreshBriefAsync();
                return _daily.Headline + "\n" + string.Join("\n", _daily.Items.Select(i => "- " + i.Text));
            }
            case "system_status":
            {
                // Current is null until the monitor has taken its first sample.
                var now = _activity.Monitor.Current;
                if (now is null) return "Activity is still being measured; ask again in a few seconds.";
                // Cpu is a fraction, so 0.23 is printed as a whole percentage under P0; the
                // battery part is left out when there is no reading.
                return $"CPU {now.Cpu:P0}, memory {Formatting.Bytes(now.MemoryUsed)} of {Formatting.Bytes(now.MemoryTotal)}" +
                       (now.BatteryPercent is { } b ? $", battery {b}%" : "");
            }
            case "open_page":
            {
                if (_unattended) return "Not available in an unattended run.";
                var page = Str(a, "page");
                // The page name goes to the navigation callback exactly as the model sent it.
                _navigate(page);
                return $"Opened {page}.";
            }
            case "move_to_trash":
            {
                if (_unattended) return "Declined: unattended workflows never remove anything. The person can review it in Dalrovan.";
                // A missing or non-array "paths" gives an empty list, which ends in the refusal
                // below; null elements become empty strings.
                var asked = a["paths"] is JsonArray arr
                    ? arr.Select(x => x?.ToString() ?? "").ToList()
                    : new List<string>();
                // A path is kept only if the Index holds it, and case-insensitive duplicates are
                // merged.
                var accepted = asked.Where(Index.Contains).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                // Every asked entry that was not kept counts here, so repeats of an accepted path
                // also raise the count.
                var refused = asked.Count - accepted.Count;
                if (accepted.Count == 0) return "Refused: only files Dalrovan's own tools listed in this conversation can be moved to the Recycle Bin.";
                // Files are sized by their length; anything else, such as a folder, is sized
                // through DiskUsage.Measure.
                var requests = accepted.Select(p => new RemovalRequest(p,
                    File.Exists(p) ? new FileInfo(p).Length : DiskUsage.Measure(p).Bytes)).ToList();
                var result = await _app.RemoveAsync(requests, CleanupKind.SmartClean, "Assistant");
                // A null result is reported as the person declining the removal.
                return result is null ? "The person chose not to remove them."
                    : $"Moved {result.Removed.Count} item(s), {Formatting.Bytes(result.Bytes)}, to the Recycle Bin." +
                      (refused > 0 ? $" Refused {refused} path(s) Dalrovan hadn't listed." : "");
            }
            default: return $"Unknown tool {call.Name}.";
        }
    }

    /// <summary>
    /// A tuple of type "array" gets string items; every other type gets only a type and a
    /// description. No "required" list is written, so every argument is optional.
    /// </summary>
    private static JsonObject Schema(params (string name, string type, string desc)[] props)
    {
        var properties = new JsonObject();
        foreach (var (name, type, desc) in props)
            properties[name] = type == "array"
                ? new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "string" }, ["description"] = desc }
                : new JsonObject { ["type"] = type, ["description"] = desc };
        return new JsonObject { ["type"] = "object", ["properties"] = properties };
    }

    /// <summary>
    /// Accepts a JSON integer or a string that parses as one, so both 30 and "30" give 30; a
    /// missing key or any other value gives the fallback.
    /// </summary>
    private static int Int(JsonObject a, string key, int fallback)
        => a[key] is JsonValue v && (v.TryGetValue<int>(out var n) || int.TryParse(v.ToString(), out n)) ? n : fallback;

    /// <summary>
    /// A missing key gives an empty string, so callers never get null.
    /// </summary>
    private static string Str(JsonObject a, string key) => a[key]?.ToString() ?? "";
}
