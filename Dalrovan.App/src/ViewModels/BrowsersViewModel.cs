/*
 * Drives the browser clean-up page. A scan runs through the app model's busy wrapper and turns
 * each browser report into a card, and ticking rows on those cards calls back into Recount to
 * refresh the button text. Cleaning takes the ticked rows and refuses while any of their browsers
 * has a process running. It asks for confirmation when cookies are among them, turns every item
 * path into a removal request, and rescans once the removal returns a report. Both commands stay
 * disabled while the app model reports it is busy.
 */
using System.Collections.ObjectModel;
using Dalrovan.Core.Browsers;
using Dalrovan.Core.Models;
using Dalrovan.Core.Safety;
using Dalrovan.Platform.Windows;

namespace Dalrovan.App.ViewModels;

/// <summary>
/// Scans the browsers installed on this PC and lets people pick which data
/// to remove.
///
/// History and cookies are listed but unticked: removing cookies signs
/// people out. The wording says so instead of hiding it.
/// </summary>
public sealed class BrowsersViewModel : PageViewModel
{
    private readonly AppModel _app;

    public ObservableCollection<BrowserCard> Browsers { get; } = new();

    public BrowsersViewModel(AppModel app)
    {
        _app = app;
        // These predicates tie both commands to the app-wide busy flag, and the clean command also
        // stays off until at least one row is ticked.
        ScanCommand = new AsyncCommand(ScanAsync, () => !_app.IsBusy);
        CleanCommand = new AsyncCommand(CleanAsync, () => !_app.IsBusy
            && Selected().Any());
    }

    public override string Title => "Browsers";
    public override string Glyph => "\uE774";
    public AsyncCommand ScanCommand { get; }
    public AsyncCommand CleanCommand { get; }

    private string _selectedText = "Nothing selected";
    public string SelectedText
    {
        get => _selectedText;
        private set => Set(ref _selectedText, value);
    }

    public string Explanation =>
        "Cache is selected for you. History and cookies are listed but left unselected. Saved passwords, bookmarks, autofill and settings are never touched, and Firefox's profile folder is left alone.";

    public override void OnShown()
    {
        // Scans automatically only while there are no cards. A scan that found nothing therefore
        // repeats on every visit, while a page with cards keeps them until Scan is pressed.
        if (Browsers.Count == 0 && !_app.IsBusy) ScanCommand.Execute(null);
    }

    private async Task ScanAsync()
    {
        var services = _app.Services;
        var found = await _app.RunAsync(
            "Reading browser data",
            (progress, ct) => BrowserCleaner.Scan(
                services.Folders,
                WindowsSystem.RunningProcessNames(),
                services.Validator.IsRemovable,
                progress, ct));

        Browsers.Clear();
        // A running browser gets a card even with no items, so it stays visible instead of
        // vanishing from the list.
        foreach (var report in found.Where(r => r.Items.Count > 0 || r.Running))
            Browsers.Add(new BrowserCard(report, Recount));

        Recount();

        // The badge counts only cache, and only for browsers that were not running, so it reflects
        // what can be cleaned without closing anything.
        var bytes = found.Where(r => !r.Running).Sum(r => r.Size(BrowserDataKind.Cache));
        Badge = bytes > 0 ? Formatting.Bytes(bytes) : null;
    }

    /// <summary>
    /// One row per (card, data kind) ticked. The row keeps its own size, so
    /// cache and history on the same profile are independently selectable.
    /// </summary>
    private IEnumerable<(BrowserCard Card, BrowserKindRow Row)> Selected() =>
        Browsers.SelectMany(b => b.Kinds.Where(k => k.IsSelected)
                                        .Select(k => (Card: b, Row: k.Value)));

    /// <summary>
    /// Runs after a scan and after every tick, so the action button always
    /// matches the check marks.
    /// </summary>
    private void Recount()
    {
        var ticked = Selected().ToList();
        // With two ticked rows of 1 MB each, the text becomes "Clean" followed by the formatted 2
        // MB total.
        SelectedText = ticked.Count == 0
            ? "Nothing selected"
            : "Clean " + Formatting.Bytes(ticked.Sum(s => s.Row.Size));

    }

    private async Task CleanAsync()
    {
        var ticked = Selected().ToList();

        // A browser holds its database files open while it runs, so deleting
        // under it produces file-in-use failures at best and a corrupted cache
        // at worst. Name what's open instead of silently skipping it.
        var running = WindowsSystem.RunningProcessNames();
        // Each browser is checked once even when several of its rows are ticked. It counts as open
        // if any of its process names is running now, and the dialog joins the names of open
        // browsers with "and".
        var open = ticked.Select(s => s.Card.Report.Browser).Distinct()
            .Where(b => b.ProcessNames.Any(running.Contains)).ToList();
        if (open.Count > 0)
        {
            Dialogs.Info("Browsers",
                $"Close {string.Join(" and ", open.Select(b => b.Name))} first. " +
                "Dalrovan doesn't clean a browser while it's running.");
            return;
        }

        // Only a ticked cookies row triggers this second confirmation, and declining it leaves
        // everything untouched.
        if (ticked.Any(s => s.Row.Kind == BrowserDataKind.SiteData) &&
            !Dialogs.ConfirmDanger("Cookies & site data",
                "Removing cookies signs you out of websites, and sites lose data " +
                "they stored on this PC. Continue?"))
        {
            return;
        }

        // Each item's size is split evenly over its paths, so a 300-byte item with three paths
        // yields three requests of 100 each. An item with no paths yields no request, and the
        // division never runs.
        var requests = ticked.SelectMany(s => s.Row.Items).SelectMany(item =>
            item.Paths.Select(p => new RemovalRequest(p, item.Size / item.Paths.Count))).ToList();

        // When RemoveAsync returns null, the rescan below is skipped and the cards stay as they
        // were.
        var report = await _app.RemoveAsync(requests, CleanupKind.Browser,
            "Browser Cleanup",
            false, false);

        // Rescan so the cards show what is left on disk.
        if (report is not null) await ScanAsync();
    }
}
