/*
 * A page that shows DailyModel's LeftRunning list rather than keeping its own copy. It listens for
 * LeftChanged to recompute Summary and Badge, so any refresh, from Today or from here, updates
 * both. The first time it is shown it starts one refresh. ActAsync asks for confirmation, stops
 * the item in the way its kind needs, re-reads the list and then reports the outcome.
 */
using System.Collections.ObjectModel;
using Dalrovan.Core.Activity;
using Dalrovan.Core.Models;
using Dalrovan.Platform.Windows;

namespace Dalrovan.App.ViewModels;

/// <summary>Tools left running in the background. Lives on Today as a section, but its own page so the sidebar badge shows the count.</summary>
public sealed class LeftRunningViewModel : PageViewModel
{
    private readonly AppModel _app;
    private readonly DailyModel _daily;
    private bool _loaded;

    public LeftRunningViewModel(AppModel app, DailyModel daily)
    {
        _app = app;
        _daily = daily;
        RefreshCommand = new AsyncCommand(_daily.RefreshLeftAsync);
        ActCommand = new AsyncCommand(p => ActAsync(p as LeftRunningItem));
        _daily.LeftChanged += () =>
        {
            int count = _daily.LeftRunning.Count;
            // Example: two items using 300 MB and 200 MB give a summary of 2 items and 500 MB. The
            // memory part is left out when the sum is 0.
            long memory = _daily.LeftRunning.Sum(i => i.Memory);
            Summary = count == 0
                ? "Nothing left running. Tools started in the last 10 minutes and local AI servers such as Ollama aren't listed."
                : Formatting.Count(count, "item") + " running" + (memory > 0 ? " · " + Formatting.Bytes(memory) + " of memory" : "");
            Badge = count > 0 ? count.ToString() : null;
        };
    }

    public override string Title => "Left Running";
    public override string Glyph => "\uE968";

    /// <summary>Shared with Today: both views read the same list, refreshed together.</summary>
    public ObservableCollection<LeftRunningItem> Items => _daily.LeftRunning;

    public AsyncCommand RefreshCommand { get; }
    public AsyncCommand ActCommand { get; }

    private string _summary = "";
    public string Summary
    {
        get => _summary;
        private set => Set(ref _summary, value);
    }

    public override void OnShown()
    {
        // Only the first showing loads. Later updates come from RefreshCommand, from ActAsync or
        // from the brief refresh.
        if (_loaded)
            return;
        _loaded = true;
        // Started without awaiting; its result reaches the page through LeftChanged.
        _ = _daily.RefreshLeftAsync();
    }

    private async Task ActAsync(LeftRunningItem? item)
    {
        if (item == null)
            return;

        (string warning, string action) = item.Kind switch
        {
            LeftRunningKind.Container => ("The container stops and keeps its data; `docker start` brings it back.", "Stop"),
            LeftRunningKind.Wsl => ("Every Linux distribution and Docker Desktop's engine stop, and their memory goes back to Windows. Save your work in Linux first.", "Shut Down WSL"),
            _ => ("It ends straight away, as Ctrl+C in its terminal would. Unsaved work in it may be lost.", "End"),
        };
        // Declining leaves the item running and the list unchanged.
        if (!Dialogs.Confirm($"{action} {item.Title}?", warning, action))
            return;

        // A Wsl item shuts down all of WSL, not just that one distribution.
        string message = item.Kind switch
        {
            LeftRunningKind.Container => await Task.Run(() => LeftRunningReader.StopContainer(item)),
            LeftRunningKind.Wsl => (await WslDisks.ShutdownAsync(CancellationToken.None)).Ok ? "WSL has shut down." : "WSL didn't shut down.",
            _ => await Task.Run(() => LeftRunningReader.End(item)),
        };
        // The list is re-read after an 800 ms pause, before the outcome dialog is shown.
        await Task.Delay(800);
        await _daily.RefreshLeftAsync();
        Dialogs.Info("Left Running", message);
    }
}
