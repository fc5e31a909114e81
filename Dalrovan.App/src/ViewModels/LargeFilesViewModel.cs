/*
 * Backs the Large Files page and the base list shared with the Duplicates page. The base class
 * keeps Rows and the selection totals: Fill rebuilds Rows, and each row's selection change calls
 * Recount. Removal runs BeforeRemove as a veto, then sends the picked rows to App.RemoveAsync and
 * drops only the rows the result reports as removed, then calls AfterRemove. LargeFilesViewModel
 * holds the records of a disk walk and, on every change of size or age filter, runs Apply to
 * refilter them and refill the list.
 */
namespace Dalrovan.App.ViewModels;

using System.Collections.ObjectModel;
using Dalrovan.Core.Models;
using Dalrovan.Core.Scan;

/// <summary>
/// Shown in the filter pickers through ToString, so the Title is what appears while Value drives
/// the query.
/// </summary>
public sealed record Choice<T>(string Title, T Value)
{
    public override string ToString() => Title;
}

/// <summary>A flat, selectable list of files, shared by Large Files and Duplicates.</summary>
public abstract class FileListViewModel<T> : PageViewModel
{
    protected readonly AppModel App;
    public ObservableCollection<Selectable<T>> Rows { get; } = new();

    protected FileListViewModel(AppModel app)
    {
        App = app;
        // Only a string parameter is revealed; anything else is ignored.
        RevealCommand = new RelayCommand(p =>
        {
            if (p is string path) AppModel.Reveal(path);
        });
        // Remove is enabled only while the app is idle and at least one row is picked.
        RemoveCommand = new AsyncCommand(RemoveSelectedAsync, () => !App.IsBusy && SelectedCount > 0);
    }

    public RelayCommand RevealCommand { get; }
    public AsyncCommand RemoveCommand { get; }

    private int _selectedCount;
    private long _selectedBytes;
    private string _summary = "";

    public int SelectedCount
    {
        get => _selectedCount;
        private set => Set(ref _selectedCount, value);
    }

    public string Summary
    {
        get => _summary;
        protected set => Set(ref _summary, value);
    }

    public string SelectedText => SelectedCount == 0
        ? "Nothing selected"
        : $"{Formatting.Count(SelectedCount, "item")} · {Formatting.Bytes(_selectedBytes)}";

    protected abstract string PathOf(T item);
    protected abstract long SizeOf(T item);
    protected abstract CleanupKind Kind { get; }

    /// <summary>
    /// Replaces every row, so all earlier picks are lost; with no preselect function every row
    /// starts unselected.
    /// </summary>
    protected void Fill(IEnumerable<T> items, Func<T, bool>? preselect = null)
    {
        Rows.Clear();
        foreach (var item in items)
        {
            // Hooking SelectionChanged to Recount keeps SelectedCount and SelectedText current as
            // the user ticks rows.
            Rows.Add(new Selectable<T>(item, preselect?.Invoke(item) ?? false)
            {
                SelectionChanged = Recount
            });
        }
        Recount();
    }

    /// <summary>
    /// Rebuilds the totals from scratch rather than adjusting them, so they stay right after Fill
    /// or removals; e.g. picks of 2 GB and 500 MB give 2 items and 2.5 GB.
    /// </summary>
    protected void Recount()
    {
        var selected = Rows.Where(r => r.IsSelected).ToList();
        _selectedBytes = selected.Sum(r => SizeOf(r.Value));
        SelectedCount = selected.Count;
        // SelectedText is computed, so it is raised by hand; SelectedCount raises its own change
        // but _selectedBytes does not.
        OnPropertyChanged(nameof(SelectedText));
    }

    /// <summary>Override when a removal has to be refused outright.</summary>
    protected virtual bool BeforeRemove(IReadOnlyCollection<string> paths) => true;

    private async Task RemoveSelectedAsync()
    {
        var selected = Rows.Where(r => r.IsSelected).ToList();
        var paths = selected.Select(r => PathOf(r.Value)).ToList();

        // A veto leaves every row and every pick as it was.
        if (!BeforeRemove(paths)) return;

        var requests = selected.Select(r => new Dalrovan.Core.Safety.RemovalRequest(PathOf(r.Value), SizeOf(r.Value))).ToList();
        var result = await App.RemoveAsync(requests, Kind, Title);
        // A null result means nothing was removed, so the list stays untouched.
        if (result is null) return;

        // We only know which ones actually went.
        var removed = result.Removed.Select(r => r.OriginalPath).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Paths are normalized when possible to match the form reported in Removed, with a
        // case-insensitive compare; rows that failed to go stay listed and selected.
        foreach (var row in selected.Where(r => removed.Contains(Dalrovan.Core.Safety.WinPath.TryNormalize(PathOf(r.Value), out var n, out _) ? n : PathOf(r.Value))))
        {
            Rows.Remove(row);
        }
        // Runs before Recount, so a subclass that rebuilds Rows here has its totals counted
        // afterwards.
        AfterRemove();
        Recount();
    }

    protected virtual void AfterRemove() { }
}

public sealed class LargeFilesViewModel : FileListViewModel<FileRecord>
{
    private Choice<long> _minimum;
    private Choice<int> _age;
    private IReadOnlyList<FileRecord> _records = Array.Empty<FileRecord>();
    private IReadOnlyList<FileRecord> _shown = Array.Empty<FileRecord>();

    public override string Title => "Large Files";
    public override string Glyph => "\uE8B7";
    protected override CleanupKind Kind => CleanupKind.LargeFiles;

    public LargeFilesViewModel(AppModel app) : base(app)
    {
        var configured = app.Services.Settings.LargeFileMinimumMB;
        MinimumChoices = new List<Choice<long>>
        {
            new("100 MB", 100), new("250 MB", 250), new("500 MB", 500), new("1 GB", 1024), new("5 GB", 5120)
        };
        // A configured threshold not among the presets, such as 300, is added at the front so the
        // First call below can find it and does not throw.
        if (MinimumChoices.All(c => c.Value != configured))
        {
            // Keep a user-configured threshold selectable.
            MinimumChoices.Insert(0, new Choice<long>($"{configured} MB", configured));
        }
        _minimum = MinimumChoices.First(c => c.Value == configured);

        AgeChoices = new List<Choice<int>>
        {
            new("Any age", 0),
            new("Not changed for 3 months", 90),
            new("Not changed for 1 year", 365),
            new("Not changed for 2 years", 730)
        };
        // Starts with no age limit.
        _age = AgeChoices[0];

        ScanCommand = new AsyncCommand(async () =>
        {
            // A scan always walks the disk again, replacing the records.
            _records = (await App.WalkAsync(refresh: true)).Records;
            Apply();
        },
        () => !App.IsBusy);
    }

    public List<Choice<long>> MinimumChoices { get; }
    public List<Choice<int>> AgeChoices { get; }

    public Choice<long> Minimum
    {
        get => _minimum;
        // Refilters only when Set reports a change, so picking the same choice again keeps the
        // current selection.
        set { if (Set(ref _minimum, value)) Apply(); }
    }

    public Choice<int> Age
    {
        get => _age;
        set { if (Set(ref _age, value)) Apply(); }
    }

    public AsyncCommand ScanCommand { get; }

    /// <summary>
    /// Prefers the app's last walk over a new scan; it walks only when there are no records and the
    /// app is idle.
    /// </summary>
    public override async void OnShown()
    {
        if (_records.Count == 0 && App.LastWalk is { } walk)
        {
            _records = walk.Records;
            Apply();
            return;
        }
        if (_records.Count == 0 && !App.IsBusy)
        {
            try
            {
                _records = (await App.WalkAsync()).Records;
                Apply();
            }
            catch (OperationCanceledException)
            {
            }
        }
    }

    /// <summary>
    /// Filters the cached records without rescanning, then keeps only paths the validator accepts
    /// for removal.
    /// </summary>
    private void Apply()
    {
        var found = LargeFiles.Find(_records, new LargeFileQuery
        {
            MinimumSize = Minimum.Value * 1024L * 1024L,
            OlderThanDays = Age.Value
        }, DateTime.UtcNow)
        .Where(r => App.Services.Validator.IsRemovable(r.Path))
        .ToList();

        _shown = found;
        Fill(found);
        // Nothing is pre-selected: a large file might be exactly what someone wants.
        Summary = found.Count == 0
            ? "No files match."
            : $"{Formatting.Count(found.Count, "file")} · {Formatting.Bytes(found.Sum(f => f.Size))}";
    }

    protected override void AfterRemove()
    {
        var kept = Rows.Select(r => r.Value).ToHashSet();
        var gone = _shown.Where(r => !kept.Contains(r)).ToHashSet();
        _records = _records.Where(r => !gone.Contains(r)).ToList();
        _shown = kept.ToList();
    }

    protected override string PathOf(FileRecord item) => item.Path;
    protected override long SizeOf(FileRecord item) => item.Size;
}
