/*
 * Runs the page that finds WSL and Docker virtual disks and compacts them or switches them to
 * sparse mode through WslDisks, and that finds cold folders and compresses them with
 * WofCompressor. Each compressed folder is recorded in the compression log so it can be
 * decompressed later. Every command is blocked while _app.IsBusy is set. Long work runs inside
 * _app.RunTaskAsync or _app.RunAsync, and the results fill observable collections that the view
 * binds to. After any change the lists are reloaded from the services and _app.NotifyChanged is
 * called.
 */
using System.Collections.ObjectModel;
using Dalrovan.Core.Models;
using Dalrovan.Core.Scan;
using Dalrovan.Core.Storage;
using Microsoft.Win32;
using Dalrovan.Platform.Windows;

namespace Dalrovan.App.ViewModels;

public sealed class SpaceSaversViewModel : PageViewModel
{
    private readonly AppModel _app;
    /// <summary>
    /// Set on the first OnShown so the automatic disk scan runs once; later showings only refresh
    /// the compressed list.
    /// </summary>
    private bool _loaded;
    private string _diskSummary = "Looking for WSL and Docker Desktop disks…";
    /// <summary>
    /// Replaced in the constructor by a text naming the configured CompressColdDays value, and
    /// later by the results of FindFoldersAsync.
    /// </summary>
    private string _compressSummary = "";

    public ObservableCollection<DiskRow> Disks { get; } = [];
    public ObservableCollection<Selectable<CompressionCandidate>> Candidates { get; } = [];
    public ObservableCollection<CompressedRow> Compressed { get; } = [];

    public SpaceSaversViewModel(AppModel app)
    {
        _app = app;

        // Compact and Compress also require at least one selected row, so they can't start with an
        // empty selection.
        FindDisksCommand = new AsyncCommand(FindDisksAsync, () => !_app.IsBusy);
        CompactCommand = new AsyncCommand(CompactAsync, () => !_app.IsBusy && Disks.Any(d => d.IsSelected));
        // Sparse and Undo receive their row as the command parameter; any other parameter type
        // becomes null, and the handler then returns without doing anything.
        SparseCommand = new AsyncCommand(p => SparseAsync(p as DiskRow), _ => !_app.IsBusy);
        FindFoldersCommand = new AsyncCommand(FindFoldersAsync, () => !_app.IsBusy);
        // The selected paths are copied into a list when the command runs, so later edits to
        // Candidates don't change which folders are compressed.
        CompressCommand = new AsyncCommand(() => CompressAsync(Candidates.Where(c => c.IsSelected).Select(c => c.Value.Path).ToList()),
            () => !_app.IsBusy && Candidates.Any(c => c.IsSelected));
        ChooseFolderCommand = new AsyncCommand(ChooseFolderAsync, () => !_app.IsBusy);
        UndoCommand = new AsyncCommand(p => UndoAsync(p as CompressedRow), _ => !_app.IsBusy);
        RevealCommand = new RelayCommand(p => { if (p is string s) AppModel.Reveal(s); });

        _compressSummary = $"Finds big folders that haven't changed in {_app.Services.Settings.CompressColdDays} days. Their files stay where they are and open as usual.";
    }

    public override string Title => "Space Savers";
    public override string Glyph => "\uE7B8";

    public AsyncCommand FindDisksCommand { get; }
    public AsyncCommand CompactCommand { get; }
    public AsyncCommand SparseCommand { get; }
    public AsyncCommand FindFoldersCommand { get; }
    public AsyncCommand CompressCommand { get; }
    public AsyncCommand ChooseFolderCommand { get; }
    public AsyncCommand UndoCommand { get; }
    public RelayCommand RevealCommand { get; }

    public string DiskSummary
    {
        get => _diskSummary;
        private set => Set(ref _diskSummary, value);
    }

    public string CompressSummary
    {
        get => _compressSummary;
        private set => Set(ref _compressSummary, value);
    }

    public string CompactExplanation =>
        "Dalrovan will first ask each Linux distribution to mark deleted space as free (fstrim), then stop WSL and Docker Desktop, and finally compact the disks with Windows' own diskpart tool, which needs administrator rights. Nothing inside the disks is deleted: they're attached read-only while they're compacted. Save your work in Linux and Docker first; you can start them again straight afterwards.";

    public override void OnShown()
    {
        LoadCompressed();
        if (_loaded)
            return;

        _loaded = true;
        // Not awaited, so the page appears at once and the disk list fills when the scan finishes.
        _ = FindDisksAsync();
    }

    private void LoadCompressed()
    {
        Compressed.Clear();
        foreach (var entry in _app.Services.Compression.Entries())
            Compressed.Add(new CompressedRow(entry));
    }

    private async Task FindDisksAsync()
    {
        // The search runs on the thread pool; the bound collection is only touched after the
        // await.
        var found = await Task.Run(() => WslDisks.Find(_app.Services.Folders));

        Disks.Clear();
        foreach (var disk in found)
            Disks.Add(new DiskRow(disk));

        DiskSummary = found.Count == 0
            ? "No WSL or Docker Desktop disks on this PC."
            : $"{Formatting.Count(found.Count, "disk")} using {Formatting.Bytes(found.Sum(d => d.Bytes))}. Deleting files inside Linux or Docker doesn't make these smaller; compacting does.";

        // The badge appears only when the total is above 10 GiB (10 × 1024³ = 10,737,418,240
        // bytes); for example, disks of 8 GiB and 4 GiB show "12 GB". Below that threshold null
        // hides it.
        Badge = found.Sum(d => d.Bytes) > 10L * 1024 * 1024 * 1024 ? Formatting.Bytes(found.Sum(d => d.Bytes)) : null;
    }

    private async Task CompactAsync()
    {
        var chosen = Disks.Where(d => d.IsSelected).ToList();
        if (chosen.Count == 0 || !_app.Plan.Allow(Dalrovan.Core.Plans.ProFeature.SpaceSaverActions))
            return;

        if (!Dialogs.Confirm("Compact Linux and Docker disks",
            $"{CompactExplanation}\n\nDisks: {string.Join(", ", chosen.Select(d => d.Title))}",
            "Stop WSL and Compact"))
            return;

        // Sizes before compaction, keyed by path without regard to case, so they can be matched to
        // the rows produced by the rescan afterwards.
        var before = chosen.ToDictionary(d => d.Disk.Path, d => d.Disk.Bytes, StringComparer.OrdinalIgnoreCase);

        var result = await _app.RunTaskAsync("Compacting Linux disks", async (p, ct) =>
        {
            // Only WSL disks that belong to a distribution are trimmed. Distinct trims each
            // distribution once even when several chosen disks share it. Trimming has to happen
            // before the shutdown because it runs inside the live distribution.
            foreach (var distro in chosen.Where(d => d.Disk.Kind == VirtualDiskKind.Wsl && d.Disk.Distro is not null)
                                         .Select(d => d.Disk.Distro!).Distinct())
            {
                p.SetDetail($"Marking free space in {distro}", -1);
                await WslDisks.TrimAsync(distro, ct);
            }

            p.SetDetail("Stopping WSL", -1);
            await WslDisks.ShutdownAsync(ct);

            // Polls at most 10 times, one second apart (about 10 seconds), and leaves early once
            // every chosen disk is free.
            for (var i = 0; i < 10 && chosen.Any(d => !WslDisks.IsFree(d.Disk.Path)); i++)
                await Task.Delay(1000, ct);

            var busy = chosen.Where(d => !WslDisks.IsFree(d.Disk.Path)).ToList();
            // -2 marks "still in use" and is kept apart from null (prompt declined) and from
            // non-negative results; the busy rows travel back for the dialog.
            if (busy.Count > 0)
                return ((int?)-2, busy);

            p.SetDetail("Waiting for the administrator prompt", -1);
            // A null result means the administrator prompt was declined; a positive number counts
            // disks that couldn't be compacted. The busy list is always empty at this point.
            var rc = await WslDisks.CompactElevatedAsync(chosen.Select(d => d.Disk.Path).ToList(), ct);
            return (rc, busy);
        }, indeterminate: true);

        if (result.Item1 == -2)
        {
            Dialogs.Info("Disks still in use", $"{string.Join(", ", result.Item2.Select(b => b.Title))} {(result.Item2.Count == 1 ? "is" : "are")} still in use. Quit Docker Desktop from its icon in the notification area, then try again.");
            return;
        }

        if (result.Item1 is null)
        {
            Dialogs.Info("Nothing changed", "The administrator prompt was declined, so nothing was compacted.");
            return;
        }

        // Rescans so Disks holds the new sizes used in the saving calculation below.
        await FindDisksAsync();

        // Adds before minus after, only for disks found again; a disk that vanished adds nothing,
        // and a disk that grew subtracts. Example: 40 GiB shrinking to 28 GiB gives 12 GiB. A
        // total of zero or less shows the "already small" text.
        var saved = Disks.Where(d => before.ContainsKey(d.Disk.Path)).Sum(d => before[d.Disk.Path] - d.Disk.Bytes);
        Dialogs.Info("Compact Linux and Docker disks",
            saved <= 0
                ? "The disks were already as small as they can be. If you deleted files inside Linux recently, start the distribution once and try again."
                : $"Got back {Formatting.Bytes(saved)}.{(result.Item1 > 0 ? $" {result.Item1} disk(s) couldn't be compacted." : "")} You can start WSL and Docker Desktop again.");
        _app.NotifyChanged();
    }

    private async Task SparseAsync(DiskRow? row)
    {
        // Rows without a distribution, and a null row, return quietly.
        var distro = row?.Disk.Distro;
        if (distro is null || !_app.Plan.Allow(Dalrovan.Core.Plans.ProFeature.SpaceSaverActions))
            return;

        if (!Dialogs.Confirm("Give space back automatically",
            $"WSL can return deleted space to Windows by itself for {distro}, so the disk shrinks without compacting. WSL has to stop first. Dalrovan asks WSL to do this the normal way; if your WSL version doesn't allow it yet, it says so and nothing changes.",
            "Stop WSL and Turn On"))
            return;

        var result = await _app.RunTaskAsync("Changing WSL settings", async (p, ct) =>
        {
            // WSL is shut down before the setting is changed, as the confirmation text tells the
            // user.
            await WslDisks.ShutdownAsync(ct);
            return await WslDisks.SetSparseAsync(distro, ct);
        }, indeterminate: true);

        Dialogs.Info("Give space back automatically",
            result.Ok ? $"{distro} now gives deleted space back to Windows by itself." : $"WSL didn't change it:\n\n{result.Output}");
        // Rescans whether or not the change succeeded, so the list reflects the current state
        // either way.
        await FindDisksAsync();
    }

    private async Task FindFoldersAsync()
    {
        // The walk is obtained before the scan task, and its root and records are handed to
        // CompressionAdvisor.
        var walk = await _app.WalkAsync();
        var services = _app.Services;
        var days = services.Settings.CompressColdDays;

        var found = await _app.RunAsync("Looking for folders to compress", (p, ct) =>
        {
            // UTC cutoff, compared with LastOpenedUtc. Example: with 90 days, only apps last
            // opened more than 90 days ago qualify.
            var cutoff = DateTime.UtcNow.AddDays(-days);
            var programs = Path.Combine(services.Folders.LocalAppData, "Programs");

            // Apps installed under LocalAppData\Programs are collected. The trailing backslash on
            // the prefix excludes the Programs folder itself and sibling names that merely start
            // the same way. The install paths are trimmed so they match folder paths.
            var apps = InstalledApps.Read(services.Folders)
                .Where(a => a.InstallLocation is string loc
                            && loc.StartsWith(programs + "\\", StringComparison.OrdinalIgnoreCase)
                            && a.LastOpenedUtc is { } used && used < cutoff)
                .Select(a => a.InstallLocation!.TrimEnd('\\'))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // Folders already in the compression log are dropped so they aren't offered again.
            var already = services.Compression.Entries().Select(e => e.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);

            return CompressionAdvisor.Find(walk.Root, walk.Records, services.WhyNotCompress, DateTime.UtcNow, days,
                    unusedApps: apps)
                .Where(c => !already.Contains(c.Path))
                .ToList();
        });

        Candidates.Clear();
        foreach (var candidate in found)
            Candidates.Add(new Selectable<CompressionCandidate>(candidate));

        CompressSummary = found.Count == 0
            ? $"No large folders unchanged for {days} days that would compress well. You can still choose a folder yourself."
            : $"{Formatting.Count(found.Count, "folder")} could save about {Formatting.Bytes(found.Sum(c => c.EstimatedSaving))}. Estimates by file type; the real saving is shown afterwards.";
    }

    private async Task ChooseFolderAsync()
    {
        var dialog = new OpenFolderDialog { Title = "Choose a folder to compress" };
        if (dialog.ShowDialog() != true)
            return;

        // WhyNotCompress returns null when the folder is allowed; otherwise its text is shown and
        // nothing is compressed.
        var reason = _app.Services.WhyNotCompress(dialog.FolderName);
        if (reason is not null)
        {
            Dialogs.Info("Can't compress this folder", reason);
            return;
        }

        await CompressAsync(new[] { dialog.FolderName });
    }

    private async Task CompressAsync(IReadOnlyList<string> folders)
    {
        if (folders.Count == 0 || !_app.Plan.Allow(Dalrovan.Core.Plans.ProFeature.SpaceSaverActions))
            return;

        if (!Dialogs.Confirm("Compress folders",
            $"Compress {Formatting.Count(folders.Count, "folder")} with Windows' built-in compression?\n\nEvery file stays where it is and opens as usual. Programs and documents in these folders may take a moment longer to open. Files that are open, already compressed (photos, videos, archives) or that apps rewrite (disk images, databases) are skipped. You can decompress them again here at any time.",
            "Compress"))
            return;

        var services = _app.Services;
        var results = await _app.RunAsync("Compressing", (p, ct) =>
        {
            var all = new List<CompressionResult>();
            foreach (var folder in folders)
            {
                // Checked again for each folder inside the task; refused folders are skipped
                // without producing a result.
                if (services.WhyNotCompress(folder) is not null)
                    continue;

                var outcome = WofCompressor.Compress(folder, p, ct);
                // Logged only when at least one file was compressed, so the decompress list only
                // gets folders that actually changed.
                if (outcome.Compressed > 0)
                    services.Compression.Add(new CompressionEntry(DateTime.UtcNow, folder, outcome.OnDiskBefore, outcome.OnDiskAfter, outcome.Compressed, Undone: false));
                all.Add(outcome);
            }
            return all;
        });

        var saved = results.Sum(r => r.Saved);
        // Errors are listed by the folder's last path segment only.
        var problems = results.Where(r => r.Error is not null).Select(r => $"• {Path.GetFileName(r.Path)}: {r.Error}").ToList();

        Dialogs.Info("Compress folders",
            $"Saved {Formatting.Bytes(saved)} across {Formatting.Count(results.Sum(r => r.Compressed), "file")}."
            + (problems.Count > 0 ? "\n\n" + string.Join("\n", problems) : ""));

        // Removes every requested folder, including skipped or failed ones, using an exact,
        // case-sensitive match on the path.
        foreach (var candidate in Candidates.Where(c => folders.Contains(c.Value.Path)).ToList())
            Candidates.Remove(candidate);

        LoadCompressed();
        _app.NotifyChanged();
    }

    private async Task UndoAsync(CompressedRow? row)
    {
        if (row is null)
            return;

        // The drive is chosen by prefix match on its root. When no fixed drive matches, the space
        // check is skipped.
        var drive = WindowsSystem.FixedDrives().FirstOrDefault(d => row.Path.StartsWith(d.Root, StringComparison.OrdinalIgnoreCase));
        // Requires the saved amount plus 1 GiB of headroom. Example: with 5 GiB saved and 5.5 GiB
        // free, the request is refused.
        if (drive is not null && drive.Free < row.Entry.Saved + 1024L * 1024 * 1024)
        {
            Dialogs.Info("Not enough free space", $"Decompressing needs about {Formatting.Bytes(row.Entry.Saved)} free on {drive.Root}. Free up some space first.");
            return;
        }

        if (!Dialogs.Confirm("Decompress folder", $"Decompress {row.Path}? It will use about {Formatting.Bytes(row.Entry.Saved)} more space.", "Decompress"))
            return;

        var outcome = await _app.RunAsync("Decompressing", (p, ct) => WofCompressor.Decompress(row.Path, p, ct));
        // The entry is marked undone whatever the outcome; when the outcome carries an error, that
        // text is shown in place of the file count.
        _app.Services.Compression.MarkUndone(row.Path, DateTime.UtcNow);

        LoadCompressed();
        Dialogs.Info("Decompress folder", outcome.Error ?? $"Decompressed {Formatting.Count(outcome.Compressed, "file")}.");
        _app.NotifyChanged();
    }
}
