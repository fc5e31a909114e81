/*
 * Backs the Duplicates page, listing each duplicate group's files as rows under a header per
 * group. A scan reuses the last disk walk when there is one, hashes files above the configured
 * size into groups, shows them and then picks copies by the chosen keep strategy. Before removal
 * it refuses any selection that would take every copy of a file. After removal it trims the groups
 * and rebuilds the list from them.
 */
namespace Dalrovan.App.ViewModels;

using System.Windows.Data;
using Dalrovan.Core.Duplicates;
using Dalrovan.Core.Models;
using Dalrovan.Core.Scan;
using Dalrovan.Platform.Windows;

/// <summary>A duplicate file, with its group's name for the group headers.</summary>
public sealed class DuplicateRow
{
    public DuplicateRow(FileRecord file, DuplicateGroup group) { File = file; Group = group; }
    public FileRecord File { get; }
    public DuplicateGroup Group { get; }
    /// <summary>
    /// Header text shared by every row of a group, built from that group's count, size and
    /// reclaimable total.
    /// </summary>
    public string GroupTitle => $"{Group.Files.Count} copies · {Formatting.Bytes(Group.Size)} each · {Formatting.Bytes(Group.Reclaimable)} reclaimable";
}

public sealed class DuplicatesViewModel : FileListViewModel<DuplicateRow>
{
    private Choice<KeepStrategy> _strategy;
    private List<DuplicateGroup> _groups = new();

    public override string Title => "Duplicates";
    public override string Glyph => "\uE8C8";
    protected override CleanupKind Kind => CleanupKind.Duplicates;

    public DuplicatesViewModel(AppModel app) : base(app)
    {
        Strategies = Enum.GetValues<KeepStrategy>().Select(s => new Choice<KeepStrategy>(DuplicateSelection.Title(s), s)).ToList();
        _strategy = Strategies[0];

        ScanCommand = new AsyncCommand(ScanAsync, () => !App.IsBusy);
        AutoSelectCommand = new RelayCommand(AutoSelect, () => _groups.Count > 0);

        // Rows are grouped by their DuplicateGroup through Selectable's Value, so each group gets
        // one header.
        CollectionViewSource.GetDefaultView(Rows).GroupDescriptions.Add(new PropertyGroupDescription("Value.Group"));
    }

    public List<Choice<KeepStrategy>> Strategies { get; }

    public Choice<KeepStrategy> Strategy
    {
        get => _strategy;
        // Changing the strategy does not reselect; AutoSelectCommand or a new scan applies it.
        set => Set(ref _strategy, value);
    }

    public AsyncCommand ScanCommand { get; }
    public RelayCommand AutoSelectCommand { get; }

    protected override string PathOf(DuplicateRow item) => item.File.Path;
    protected override long SizeOf(DuplicateRow item) => item.File.Size;

    private async Task ScanAsync()
    {
        // Walks the disk only when no earlier walk exists.
        var walk = await App.WalkAsync(refresh: App.LastWalk is null);
        // Kilobytes to bytes: 64 gives 65,536.
        var minimum = App.Services.Settings.DuplicateMinimumKB * 1024L;

        _groups = await App.RunAsync("Finding duplicates", (p, ct) =>
            new DuplicateDetector(new HashCache(App.Services.DataDirectory)).Find(
                walk.Records,
                new DuplicateDetector.Options { MinimumSize = minimum, FileIdentity = WindowsSystem.HardLinkIdentity },
                p, ct));

        Show();
        // Overwrites every row's selection, including manual picks.
        AutoSelect();
    }

    private void Show()
    {
        Fill(_groups.SelectMany(g => g.Files.Select(f => new DuplicateRow(f, g))));
        Summary = _groups.Count == 0
            ? "No duplicates found."
            : $"{Formatting.Count(_groups.Count, "group")} · {Formatting.Bytes(_groups.Sum(g => g.Reclaimable))} reclaimable";
        Badge = _groups.Count == 0 ? null : Formatting.Bytes(_groups.Sum(g => g.Reclaimable));
    }

    private void AutoSelect()
    {
        // Paths are matched as given here, with no case folding, unlike the checks around removal.
        var picked = DuplicateSelection.Select(_groups, Strategy.Value);
        foreach (var row in Rows)
        {
            // Files the validator refuses are never auto-selected.
            row.IsSelected = picked.Contains(row.Value.File.Path) && App.Services.Validator.IsRemovable(row.Value.File.Path);
        }
    }

    /// <summary>
    /// Removal goes ahead unless some group would lose all its copies.
    /// </summary>
    protected override bool BeforeRemove(IReadOnlyCollection<string> paths)
    {
        if (!DuplicateSelection.RemovesAllCopies(_groups, paths.ToHashSet(StringComparer.OrdinalIgnoreCase)))
        {
            return true;
        }

        Dialogs.Info("Duplicates", "Your selection includes every copy of at least one file. Leave at least one copy unselected in each group.");
        return false;
    }

    /// <summary>
    /// Show calls Fill, so the remaining rows all come back unselected.
    /// </summary>
    protected override void AfterRemove()
    {
        // Drop removed files from their groups; a group with a single copy left is no longer a duplicate.
        var left = Rows.Select(r => r.Value.File.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Groups are rebuilt with the record's with expression, so removed files drop out without
        // changing the original group objects.
        _groups = _groups
            .Select(g => g with { Files = g.Files.Where(f => left.Contains(f.Path)).ToList() })
            .Where(g => g.Files.Count > 1)
            .ToList();
        Show();
    }
}
