/*
 * Fills the landing page with drive fill bars, a Recycle Bin summary and Smart Scan results.
 * Refresh rebuilds the drive and bin figures at construction, when the app model changes, when the
 * page is shown and after each scan. Smart Scan walks the profile, shows a category breakdown,
 * passes the same walk root to the cleanup scan, then sets the cleanable text. That text also
 * follows the cleanup view's SafeTotal changes.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Dalrovan.App.Services;
using Dalrovan.Core.Models;
using Dalrovan.Core.Safety;
using Dalrovan.Core.Scan;
using Dalrovan.Platform.Windows;

namespace Dalrovan.App.ViewModels;

/// <summary>The landing page: how much room there is, a one-click Smart Scan,
/// and where the space is going. When shown it also refreshes the daily briefing
/// and the agent's cards.</summary>
public sealed class OverviewViewModel : PageViewModel
{
    private readonly AppModel _app;
    private readonly CleanupViewModel _cleanup;

    /// <summary>
    /// Both are set through init after construction; OnShown still checks Agent for null.
    /// </summary>
    public DailyModel Daily { get; init; } = null!;
    public AgentService Agent { get; init; } = null!;

    public OverviewViewModel(AppModel app, CleanupViewModel cleanup)
    {
        _app = app;
        _cleanup = cleanup;
        // Scanning is disabled while the app model reports it is busy.
        SmartScanCommand = new AsyncCommand(SmartScanAsync, () => !_app.IsBusy);
        app.Changed += Refresh;
        cleanup.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(CleanupViewModel.SafeTotal)) UpdateCleanable();
        };
        Refresh();
    }

    public override string Title => "Overview";
    public override string Glyph => "\uE80F";

    public string Greeting => $"Hi, {Environment.UserName}";

    public ObservableCollection<DriveRow> Drives { get; } = new();
    public ObservableCollection<CategoryRow> Breakdown { get; } = new();

    public string RecycleBin { get => field; private set => Set(ref field, value); } = "";
    public string Cleanable { get => field; private set => Set(ref field, value); } =
        "Run a Smart Scan to see what can be cleaned.";
    public string ScanSummary { get => field; private set => Set(ref field, value); } = "";

    public AsyncCommand SmartScanCommand { get; }

    public override void OnShown()
    {
        Refresh();
        // The brief is fetched only when it is enabled, empty and not already loading, so showing
        // the page again does not refetch it. The call is not awaited.
        if (Daily is { Enabled: true, Items.Count: 0, Loading: false }) Daily.RefreshBriefAsync();
        if (Agent is not null) Agent.RefreshCardsAsync();
    }

    private void Refresh()
    {
        Drives.Clear();
        foreach (var drive in WindowsSystem.FixedDrives())
        {
            // Gives the used fraction from 0 to 1, and 0 for a drive reporting no total, which
            // avoids dividing by zero.
            var used = drive.Total > 0 ? (double)drive.Used / drive.Total : 0;
            Drives.Add(new DriveRow(
                $"{drive.Label} ({drive.Root.TrimEnd('\\')})",
                $"{Formatting.Bytes(drive.Free)} free of {Formatting.Bytes(drive.Total)}",
                used, drive.Free < drive.Total / 10));
        }
        var info = _app.Services.RecycleBin.Query();
        RecycleBin = info.Items == 0
            ? "The Recycle Bin is empty."
            : $"{Formatting.Count((int)info.Items, "item")} · {Formatting.Bytes(info.Bytes)} in the Recycle Bin";
    }

    private void UpdateCleanable()
    {
        // Before any scan the initial prompt stays in place.
        if (!_cleanup.HasScanned) return;
        Cleanable = _cleanup.SafeTotal > 0
            ? $"{Formatting.Bytes(_cleanup.SafeTotal)} is safe to clean right now. {Formatting.Bytes(_cleanup.FoundTotal)} found in total."
            : "Nothing safe to clean right now.";
    }

    private async Task SmartScanAsync()
    {
        var walk = await _app.WalkAsync(true);
        ShowBreakdown(walk);
        // The breakdown is shown before the cleanup scan, so it appears without waiting for that
        // scan.
        await _cleanup.ScanAsync(walk.Root);
        UpdateCleanable();
        Refresh();
    }

    private void ShowBreakdown(WalkResult walk)
    {
        Breakdown.Clear();
        var categories = LargeFiles.Breakdown(walk.Records)
            .Where(kv => kv.Value > 0).OrderByDescending(kv => kv.Value).ToList();
        // Bars are scaled to the largest category: with 8 GB largest, a 2 GB category gets 0.25.
        // The floor of 1 avoids dividing by zero when no category has any size.
        var max = Math.Max((double)(categories.FirstOrDefault().Value), 1);
        foreach (var (category, size) in categories)
            Breakdown.Add(new CategoryRow(FileCategories.Title(category),
                Formatting.Bytes(size), size / max));
        // Cloud-only files count toward the file count but not toward the byte total.
        var total = walk.Records.Where(r => !r.IsCloudOnly).Sum(r => r.Size);
        ScanSummary = $"{walk.Records.Count:N0} files · {Formatting.Bytes(total)} in your profile · " +
                      $"scanned in {walk.Duration.TotalSeconds:0.0} s";
    }
}

/// <summary>One drive on the Overview: a name, how full it is, and a fill bar.</summary>
public sealed record DriveRow(string Title, string Detail, double UsedFraction, bool Low);

/// <summary>One row of the where-the-space-is-going breakdown.</summary>
public sealed record CategoryRow(string Title, string Size, double Fraction);
