/*
 * Backs the screens for similar-photo cleanup, virtual-disk rows and compression history. Finding
 * photos walks the disk without reading file contents, then lets PhotoHasher group the walked
 * records. Each group becomes rows where the group's Keep photo is marked. Removal goes through
 * the Plan gate and the app's shared removal call. Commands stay disabled while the shared
 * AppModel reports busy.
 */
using System.Collections.ObjectModel;
using System.IO;
using Dalrovan.Core.Duplicates;
using Dalrovan.Core.Models;
using Dalrovan.Core.Plans;
using Dalrovan.Core.Safety;
using Dalrovan.Core.Scan;
using Dalrovan.Core.Storage;
using Dalrovan.Platform.Windows;

namespace Dalrovan.App.ViewModels;

// Similar photos -------------------------------------------------------------

public sealed class SimilarPhotosViewModel : PageViewModel
{
    private readonly AppModel _app;
    /// <summary>
    /// Shown until the first search finishes; FindAsync then replaces it with a count or a
    /// no-results line.
    /// </summary>
    private string _summary = "Finds bursts and retakes in Pictures, the Camera Roll and WhatsApp Images, taken within 30 minutes of each other.";

    public ObservableCollection<SimilarGroupRow> Groups { get; } = [];

    public SimilarPhotosViewModel(AppModel app)
    {
        _app = app;
        FindCommand = new AsyncCommand(FindAsync, () => !_app.IsBusy);
        // Removal is only enabled when at least one photo in any group is ticked, so an empty
        // request list is not sent.
        RemoveCommand = new AsyncCommand(RemoveAsync,
            () => !_app.IsBusy && Groups.Any(g => g.Photos.Any(p => p.IsSelected)));
        RevealCommand = new RelayCommand(p => { if (p is string path) AppModel.Reveal(path); });
    }

    public override string Title => "Similar Photos";
    public override string Glyph => "\uE91B";
    public AsyncCommand FindCommand { get; }
    public AsyncCommand RemoveCommand { get; }
    public RelayCommand RevealCommand { get; }

    public string Summary { get => _summary; private set => Set(ref _summary, value); }

    private async System.Threading.Tasks.Task FindAsync()
    {
        var walk = await _app.WalkAsync(refresh: false);
        var folders = _app.Services.Folders;

        var groups = await _app.RunAsync("Looking at photos",
            (p, ct) => PhotoHasher.Find(walk.Records, folders, p, ct));

        Groups.Clear();
        foreach (var g in groups)
        {
            // A row is flagged as the keeper by comparing it with the group's Keep record, so
            // exactly the recommended shot gets IsKeep.
            var photos = g.Photos.Select(f => new SimilarPhotoRow(f, f == g.Keep)).ToList();
            Groups.Add(new SimilarGroupRow(photos, g.Reclaimable));
        }

        Summary = groups.Count == 0
            ? "No similar photos found."
            : $"{Formatting.Count(groups.Count, "group")} · {Formatting.Bytes(groups.Sum(g => g.Reclaimable))} reclaimable. The best shot in each group stays unticked.";
        // Null clears the badge when nothing was found rather than showing zero.
        Badge = groups.Count > 0 ? groups.Count.ToString() : null;
    }

    private async System.Threading.Tasks.Task RemoveAsync()
    {
        // Without the SimilarPhotoRemoval entitlement the method returns with nothing removed.
        if (!_app.Plan.Allow(ProFeature.SimilarPhotoRemoval))
            return;

        // A fully-ticked group is treated as a mistake and keeps its recommended shot.
        var requests = Groups
            .SelectMany(g => g.Photos.All(p => p.IsSelected) ? g.Photos.Where(p => !p.IsKeep) : g.Photos.Where(p => p.IsSelected))
            .Select(p => new RemovalRequest(p.Path, p.File.Size))
            .ToList();

        var result = await _app.RemoveAsync(requests, CleanupKind.Duplicates, "Similar photos");
        // Searching again only after something was removed rebuilds the groups so removed files
        // disappear from the list.
        if (result is { Removed.Count: > 0 })
            await FindAsync();
    }
}

// Virtual disks ---------------------------------------------------------------

public sealed class DiskRow : ObservableObject
{
    private bool _selected;

    public DiskRow(VirtualDisk disk)
    {
        // Sparse disks start unticked because they already return freed space.
        _selected = !disk.IsSparse;
        Disk = disk;
    }

    public VirtualDisk Disk { get; private set; }

    public bool IsSelected { get => _selected; set => Set(ref _selected, value); }
    public string Title => Disk.Title;
    public string SizeText => Formatting.Bytes(Disk.Bytes);

    public string Detail => Disk.IsSparse
        ? "Gives space back by itself (sparse)."
        : "Grows but never shrinks by itself: compact it to get deleted space back.";

    /// <summary>
    /// Only WSL disks that have a Distro and are not yet sparse can be offered this.
    /// </summary>
    public bool CanMakeSparse => Disk.Distro is not null && !Disk.IsSparse && Disk.Kind == VirtualDiskKind.Wsl;

    public void Update(VirtualDisk d)
    {
        Disk = d;
        // An empty property name tells WPF that every property changed, so all derived texts
        // refresh from the new disk.
        OnPropertyChanged("");
    }
}

// Compression -----------------------------------------------------------------

/// <summary>What was compressed, and what it saved.</summary>
public sealed record CompressedRow(CompressionEntry Entry)
{
    public string Path => Entry.Path;
    public string Detail =>
        $"Saved {Formatting.Bytes(Entry.Saved)} · {Formatting.Bytes(Entry.OnDiskBefore)} → {Formatting.Bytes(Entry.OnDiskAfter)} · {Entry.WhenUtc.ToLocalTime():d}";
}
