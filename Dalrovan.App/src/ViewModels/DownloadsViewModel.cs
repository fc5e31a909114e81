/*
 * Scans the Downloads folder once through the app's busy runner and keeps the full result in a
 * private list. Rows in the shared file-list base show only the subset that passes the kind and
 * age filters. Every scan and every filter change calls Apply, which refills the rows and rewrites
 * the summary line. The badge reports the total size of repeated copies. After the base removes
 * rows, AfterRemove trims the full list so that later filtering does not bring removed items back.
 */
using Dalrovan.Core.Downloads;
using Dalrovan.Core.Models;
using Dalrovan.Platform.Windows;

namespace Dalrovan.App.ViewModels;

public sealed class DownloadsViewModel : FileListViewModel<DownloadItem>
{
    private Choice<DownloadKind?> _kind;
    private Choice<DownloadAge> _age;
    private List<DownloadItem> _all = [];

    public DownloadsViewModel(AppModel app) : base(app)
    {
        // The null entry comes first, so the default filter passes every kind.
        Kinds = [new Choice<DownloadKind?>("All kinds", null),
                 .. Enum.GetValues<DownloadKind>().Select(k => new Choice<DownloadKind?>(DownloadsAnalyzer.Title(k), k))];
        _kind = Kinds[0];

        Ages = Enum.GetValues<DownloadAge>().Select(a => new Choice<DownloadAge>(DownloadsAnalyzer.Title(a), a)).ToList();
        _age = Ages[0];

        ScanCommand = new AsyncCommand(ScanAsync, () => !App.IsBusy);
        SelectCopiesCommand = new RelayCommand(() =>
        {
            foreach (var r in Rows)
            {
                // Because && binds tighter than ||, every duplicate is selected, plus checksum
                // files rated Safe; every other row is deselected.
                r.IsSelected = r.Value.IsDuplicate || r.Value.Kind == DownloadKind.ChecksumFile && r.Value.Risk == RiskLevel.Safe;
            }
        });
    }

    public override string Title => "Downloads";
    public override string Glyph => "\uE896";
    protected override CleanupKind Kind => CleanupKind.Downloads;
    protected override string PathOf(DownloadItem item) => item.Path;
    protected override long SizeOf(DownloadItem item) => item.Size;

    public List<Choice<DownloadKind?>> Kinds { get; }
    public List<Choice<DownloadAge>> Ages { get; }

    public Choice<DownloadKind?> KindFilter
    {
        get => _kind;
        set { if (Set(ref _kind, value)) Apply(); }
    }

    public Choice<DownloadAge> AgeFilter
    {
        get => _age;
        set { if (Set(ref _age, value)) Apply(); }
    }

    public AsyncCommand ScanCommand { get; }
    public RelayCommand SelectCopiesCommand { get; }

    public override void OnShown()
    {
        // Scans automatically only while nothing has been read yet, so an empty Downloads folder
        // triggers a fresh scan each time the page is shown.
        if (_all.Count == 0 && !App.IsBusy)
        {
            ScanCommand.Execute(null);
        }
    }

    private async Task ScanAsync()
    {
        var services = App.Services;
        _all = await App.RunAsync("Reading Downloads",
            (p, ct) => DownloadsAnalyzer.Analyze(services.Folders.Downloads, services.Validator.IsRemovable, WindowsSystem.DownloadSource, DateTime.UtcNow, p, ct));
        Apply();

        var copies = _all.Where(i => i.IsDuplicate).Sum(i => i.Size);
        // The badge is null, and so hidden, when there are no repeated copies.
        Badge = copies > 0 ? Formatting.Bytes(copies) : null;
    }

    private void Apply()
    {
        var now = DateTime.UtcNow;
        var shown = _all.Where(i => (KindFilter.Value is { } k ? i.Kind == k : true)
                                 && DownloadsAnalyzer.Matches(AgeFilter.Value, i.ModifiedUtc, now)).ToList();
        Fill(shown);

        // The repeated count covers the whole scan, not just the filtered rows.
        static string HowMany(int copies) => copies == 0 ? "no repeated downloads" : Formatting.Count(copies, "repeated download");
        Summary = $"{Formatting.Count(shown.Count, "item")} · {Formatting.Bytes(shown.Sum(i => i.Size))} · {HowMany(_all.Count(i => i.IsDuplicate))}";
    }

    protected override void AfterRemove()
    {
        var remaining = Rows.Select(r => r.Value.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var shownBefore = _all.Where(i => (KindFilter.Value is { } k ? i.Kind == k : true)
                                       && DownloadsAnalyzer.Matches(AgeFilter.Value, i.ModifiedUtc, DateTime.UtcNow)).ToList();
        // Keeps items whose path is still among the rows, plus items the filters had hidden; items
        // that were shown but no longer have a row are dropped.
        _all = _all.Where(i => remaining.Contains(i.Path) || !shownBefore.Contains(i)).ToList();
    }
}
