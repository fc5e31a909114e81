/*
 * Lets the user analyze the profile or a chosen folder, then browse the resulting tree of
 * StorageNode objects one level at a time. Every analysis goes through AnalyzeAsync, which builds
 * the summary in the background and then shows the root. Show rebuilds the entry list and
 * breadcrumb from _current and _trail, so any step that changes the position updates both first.
 * Removal edits the same tree and record set in place, then recomputes the summary.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using Microsoft.Win32;
using Dalrovan.App.Services;
using Dalrovan.Core.Models;
using Dalrovan.Core.Safety;
using Dalrovan.Core.Scan;

namespace Dalrovan.App.ViewModels;

public sealed class StorageViewModel : PageViewModel
{
    /// <summary>
    /// Supplies the busy state, the walks, removal and reveal used by the commands.
    /// </summary>
    private readonly AppModel _app;
    private readonly ObservableCollection<StorageEntry> _entries = [];
    private readonly ObservableCollection<StorageNode> _breadcrumb = [];
    /// <summary>
    /// Holds the ancestors of _current, with the nearest parent on top; it is empty at the analysis
    /// root.
    /// </summary>
    private readonly Stack<StorageNode> _trail = new();
    private StorageNode _current;
    private WalkResult _analysis;

    public StorageViewModel(AppModel app)
    {
        _app = app;
        // The profile scan goes through the app's own walk, which may include cached results,
        // unlike a chosen folder.
        ScanProfileCommand = new AsyncCommand(() => AnalyzeAsync(() => _app.WalkAsync(refresh: false)), () => CanChangeAnalysis);
        ChooseFolderCommand = new AsyncCommand(ChooseFolderAsync, () => CanChangeAnalysis);
        // Takes the entry passed by the view and falls back to the selection when there is none.
        OpenCommand = new AsyncCommand(p => OpenAsync(p as StorageEntry ?? Selected), _ => CanChangeAnalysis);
        UpCommand = new RelayCommand(Up, () => CanChangeAnalysis && _trail.Count > 0);
        // The "Smaller files" entry has no Node, so it can't be revealed, opened or removed.
        RevealCommand = new RelayCommand(() => { if (Selected?.Node is { } node) AppModel.Reveal(node.Path); }, () => Selected?.Node is not null);
        RemoveCommand = new AsyncCommand(RemoveAsync, () => CanChangeAnalysis && Selected?.Node is not null);
        RevealFileCommand = new RelayCommand(p => { if (p is FileRecord file) AppModel.Reveal(file.Path); });
    }

    public override string Title => "Storage";
    public override string Glyph => "\uEDA2";
    public ObservableCollection<StorageEntry> Entries => _entries;
    public ObservableCollection<StorageNode> Breadcrumb => _breadcrumb;
    public AsyncCommand ScanProfileCommand { get; }
    public AsyncCommand ChooseFolderCommand { get; }
    public AsyncCommand OpenCommand { get; }
    public RelayCommand UpCommand { get; }
    public RelayCommand RevealCommand { get; }
    public RelayCommand RevealFileCommand { get; }
    public AsyncCommand RemoveCommand { get; }

    public string Location => _current is not null ? $"{_current.Path} · {Formatting.Bytes(_current.Size)} · {Formatting.Count(_current.FileCount, "file")}" : null;

    private bool _isAnalyzing;
    public bool IsAnalyzing
    {
        get => _isAnalyzing;
        // Requerying here makes every command that checks CanChangeAnalysis turn off while an
        // analysis runs.
        private set { if (Set(ref _isAnalyzing, value)) CommandManager.InvalidateRequerySuggested(); }
    }

    private bool CanChangeAnalysis => !_app.IsBusy && !IsAnalyzing;

    private StorageSummary _summary;
    public StorageSummary Summary { get => _summary; private set => Set(ref _summary, value); }
    public string AnalysisLocation => _analysis?.Root.Path;

    private StorageEntry _selected;
    public StorageEntry Selected { get => _selected; set => Set(ref _selected, value); }

    /// <summary>
    /// Reuses the app's last walk only when nothing is shown yet, so returning to the page keeps
    /// the current position.
    /// </summary>
    public override async void OnShown()
    {
        if (_current is null && !IsAnalyzing && _app.LastWalk is { } walk)
            await AnalyzeAsync(() => Task.FromResult(walk));
    }

    private async Task ChooseFolderAsync()
    {
        var dialog = new OpenFolderDialog { Title = "Choose a folder to analyze" };
        if (dialog.ShowDialog() != true) return;
        var validator = _app.Services.Validator;
        await AnalyzeAsync(() => _app.RunAsync("Analyzing folder",
            (p, ct) => DirectoryWalker.Walk(dialog.FolderName, new WalkOptions { ShouldEnter = validator.ShouldScan }, p, ct)));
    }

    private async Task AnalyzeAsync(Func<Task<WalkResult>> scan)
    {
        // The finally block clears the flag even if the scan throws, which turns the commands back
        // on.
        IsAnalyzing = true;
        try
        {
            var walk = await scan();
            await UpdateSummaryAsync(walk);
            Show(walk.Root, reset: true);
        }
        finally { IsAnalyzing = false; }
    }

    private async Task UpdateSummaryAsync(WalkResult scan)
    {
        // The summary is built off the UI thread, and _analysis is only replaced once that work
        // has finished.
        var summary = await Task.Run(() => StorageSummary.From(scan));
        _analysis = scan;
        Summary = summary;
        OnPropertyChanged(nameof(AnalysisLocation));
    }

    private void Show(StorageNode node, bool reset = false)
    {
        if (reset) _trail.Clear();
        _current = node;
        _entries.Clear();
        // Math.Max keeps an empty node from dividing by zero. For example, a child of 250 in a
        // node of 1000 gets a share of 0.25.
        var total = Math.Max(1L, node.Size);
        foreach (var child in node.Children.Where(c => c.Size > 0).OrderByDescending(c => c.Size))
            _entries.Add(new StorageEntry(child, child.Name, child.Size, child.FileCount, child.IsDirectory,
                child.IsDirectory ? FileCategory.Other : FileCategories.Classify(child.Name), (double)child.Size / total));
        // Loose small files are grouped into one entry, added last after the children sorted by
        // size.
        if (node.SmallFilesSize > 0)
            _entries.Add(new StorageEntry(null, "Smaller files", node.SmallFilesSize, node.SmallFileCount,
                false, FileCategory.Other, (double)node.SmallFilesSize / total));
        _breadcrumb.Clear();
        // A Stack enumerates top first, so Reverse puts the root first and the current node comes
        // last.
        foreach (var item in _trail.Reverse().Append(node))
            _breadcrumb.Add(item);
        Selected = null;
        OnPropertyChanged(nameof(Location));
    }

    private async Task OpenAsync(StorageEntry entry)
    {
        var node = entry?.Node;
        if (node is null || !node.IsDirectory || _current is null) return;
        // A truncated node is walked again without file records, and its children are replaced in
        // place so the shared tree keeps the detail. The summary is left unchanged.
        if (node.Truncated)
        {
            var validator = _app.Services.Validator;
            var deep = await _app.RunAsync("Analyzing folder",
                (p, ct) => DirectoryWalker.Walk(node.Path, new WalkOptions { ShouldEnter = validator.ShouldScan, CollectRecords = false }, p, ct));
            node.Children.Clear();
            node.Children.AddRange(deep.Root.Children);
            node.SmallFilesSize = deep.Root.SmallFilesSize;
            node.SmallFileCount = deep.Root.SmallFileCount;
        }
        // The parent is pushed before Show so that the breadcrumb and Up include it.
        _trail.Push(_current);
        Show(node);
    }

    private void Up() { if (_trail.Count > 0) Show(_trail.Pop()); }

    private async Task RemoveAsync()
    {
        var node = Selected?.Node;
        if (node is null || _current is null) return;
        var result = await _app.RemoveAsync([new RemovalRequest(node.Path, node.Size)], CleanupKind.Storage, "Storage Analyzer");
        // Nothing changes unless at least one item was actually removed.
        if (result is not { Removed.Count: > 0 }) return;
        _current.Children.Remove(node);
        // The removed sizes come off every ancestor up to the root. For example, removing 300 from
        // a current node of 1000 under a root of 5000 leaves 700 and 4700.
        foreach (var ancestor in _trail.Append(_current))
        {
            ancestor.Size -= node.Size;
            ancestor.FileCount -= node.FileCount;
        }
        Show(_current);
        if (_analysis is not { } analysis) return;
        IsAnalyzing = true;
        try
        {
            // The trailing separator keeps a sibling such as "dir2" from matching a removed "dir".
            var prefix = node.Path + Path.DirectorySeparatorChar;
            var files = await Task.Run(() => analysis.Records
                .Where(file => !string.Equals(file.Path, node.Path, StringComparison.OrdinalIgnoreCase)
                    && (!node.IsDirectory || !file.Path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
                .ToArray());
            // The records are changed only in a copy made with the filtered list, and the summary
            // is rebuilt from it.
            await UpdateSummaryAsync(analysis with { Records = files });
        }
        finally { IsAnalyzing = false; }
    }
}
