/*
 * Backs the recovery page, which finds lost files and brings them back. It searches several
 * sources by name, puts Recycle Bin items back, and copies backed-up copies out against the plan's
 * allowance. It also lists previous versions from shadow snapshots and images external drives to
 * recover deleted files from the copy. Most commands run only while _app.IsBusy is false and do
 * their slow work through _app.RunAsync or RunTaskAsync. Imaging starts an elevated copy and polls
 * its status every second, then carves the finished image. _imagingPath names the copy being
 * polled, _imagePath ties carving and both recover commands to one image, and FillNamed filters
 * the carve's named results into Named.
 */
using System.Collections.ObjectModel;
using System.IO;

using Dalrovan.App.Views;

using Dalrovan.Core.Health;
using Dalrovan.Core.Illustrations;
using Dalrovan.Core.Models;
using Dalrovan.Core.Plans;
using Dalrovan.Core.Recovery;
using Dalrovan.Core.Safety;
using Dalrovan.Core.Scan;
using Dalrovan.Platform.Windows;

using Microsoft.Win32;

using Formatting = Dalrovan.Core.Models.Formatting;

namespace Dalrovan.App.ViewModels;

public sealed class RecoveryViewModel : PageViewModel
{
    private readonly AppModel _app;
    private string _query = "";
    private string _searchSummary = "";
    /// <summary>
    /// Starts null, so no version summary shows until FindVersionsAsync has run once.
    /// </summary>
    private string _versionSummary;
    private string _imageStatus = "";
    private StateKind _emptyKind = StateKind.Search;
    private string _emptyTitle = "Search for a lost file";
    private string _emptyMessage = "Type part of its name. Dalrovan looks in the Recycle Bin, its own history, File History backups and the deletion journal.";
    /// <summary>
    /// Null until OnShown reads it, and null also when File History has no target;
    /// FileHistoryStatus and the search both treat null as having no backups.
    /// </summary>
    private string _fileHistoryTarget;

    public RecoveryViewModel(AppModel app)
    {
        _app = app;
        // Needs at least two characters after trimming, so a query of " a " leaves the button
        // disabled.
        SearchCommand       = new AsyncCommand(SearchAsync, () => !_app.IsBusy && Query.Trim().Length >= 2);
        // These two commands have no CanExecute, so they stay enabled while busy; PutBackAsync and
        // CopyOutAsync check the item and its flags themselves.
        PutBackCommand      = new AsyncCommand(p => PutBackAsync(p as LostFile));
        CopyOutCommand      = new AsyncCommand(p => CopyOutAsync(p as LostFile));
        FindVersionsCommand = new AsyncCommand(FindVersionsAsync, () => !_app.IsBusy);
        // Takes a journal record, puts only its file name into Query and searches for it: a record
        // for Docs\report.docx searches for "report.docx" in every source.
        SearchForCommand    = new AsyncCommand(async p => { if (p is DeletionRecord d) { Query = Path.GetFileName(d.Path); await SearchAsync(); } });
        RefreshDrivesCommand = new AsyncCommand(LoadDrivesAsync, () => !_app.IsBusy);
        // Disabled while a polling timer exists. PollImaging clears the timer when the copy
        // finishes and asks WPF to requery, which enables the command again.
        ImageCommand         = new RelayCommand(p => StartImaging(p as DriveReport),
                                                _ => _imagingTimer is null);
        OpenImageCommand     = new AsyncCommand(OpenImageAsync, () => !_app.IsBusy);
        // Both depend on which rows are ticked. FillNamed calls InvalidateRequerySuggested after
        // rebuilding the list so these buttons update.
        RecoverCarvedCommand = new AsyncCommand(RecoverCarvedAsync, () => !_app.IsBusy && Carved.Any(c => c.IsSelected));
        RecoverNamedCommand  = new AsyncCommand(RecoverNamedAsync, () => !_app.IsBusy && Named.Any(c => c.IsSelected));
        SeeProCommand        = new RelayCommand(() => _app.Plan.ShowRecoveryOffer());
        // Creates the folder first, so it can be revealed even before anything has been recovered
        // into it.
        OpenRecoveryFolderCommand = new RelayCommand(() => { Directory.CreateDirectory(_app.Services.RecoveryFolder); AppModel.Reveal(_app.Services.RecoveryFolder); });
    }

    public override string Title => "Recover Files";

    /// <summary>
    /// Null when RecoveryLeft is null, meaning the plan sets no allowance; otherwise it shows the
    /// remaining bytes. CopyOutAsync raises a change for it after each copy.
    /// </summary>
    public string RecoveryAllowance => _app.Plan.RecoveryLeft is { } left
        ? "Free plan: " + Formatting.Bytes(left) + " of " + 500 + " MB left for copying from backups and previous versions. Putting files back from the Recycle Bin is always free. Pro has no limit."
        : null;

    public override string Glyph => "\uE777";

    public ObservableCollection<LostFile>  Results  { get; } = [];
    public ObservableCollection<LostFile>  Versions { get; } = [];
    public ObservableCollection<DeletionRecord> RecentlyDeleted { get; } = [];

    public ObservableCollection<DriveReport> ExternalDrives { get; } = [];

    public ObservableCollection<Selectable<CarvedFile>> Carved { get; } = [];

    public ObservableCollection<Selectable<UndeletedFile>> Named { get; } = [];

    /// <summary>
    /// The full unfiltered result of the last image scan; Named only shows the part that passes
    /// FillNamed's filter.
    /// </summary>
    private List<UndeletedFile> _allNamed = [];
    private string _nameQuery = "";

    /// <summary>
    /// Refilters only when the value actually changed, because Set returns false for an equal
    /// value. Null is stored as "".
    /// </summary>
    public string NameQuery { get => _nameQuery; set { if (Set(ref _nameQuery, value ?? "")) FillNamed(); } }

    private bool _showExisting;
    public bool ShowExisting { get => _showExisting; set { if (Set(ref _showExisting, value)) FillNamed(); } }

    private string _namedSummary = "";
    public string NamedSummary { get => _namedSummary; private set => Set(ref _namedSummary, value); }

    public AsyncCommand RecoverNamedCommand { get; }

    public AsyncCommand SearchCommand { get; }
    public AsyncCommand PutBackCommand { get; }
    public AsyncCommand CopyOutCommand { get; }
    public AsyncCommand FindVersionsCommand { get; }
    public AsyncCommand SearchForCommand { get; }

    public AsyncCommand RefreshDrivesCommand { get; }
    public RelayCommand ImageCommand { get; }
    public AsyncCommand OpenImageCommand { get; }
    public AsyncCommand RecoverCarvedCommand { get; }
    public RelayCommand OpenRecoveryFolderCommand { get; }

    public RelayCommand SeeProCommand { get; }

    public string RecoverableHint => _app.Plan.RecoverableHint;

    public string Query
    {
        get => _query;
        // Null becomes "", so Query.Trim() in SearchCommand's CanExecute cannot fail.
        set => Set(ref _query, value ?? "");
    }

    public string SearchSummary { get => _searchSummary; private set => Set(ref _searchSummary, value); }
    public string VersionSummary { get => _versionSummary; private set => Set(ref _versionSummary, value); }
    public StateKind EmptyKind { get => _emptyKind; private set => Set(ref _emptyKind, value); }
    public string EmptyTitle { get => _emptyTitle; private set => Set(ref _emptyTitle, value); }
    public string EmptyMessage { get => _emptyMessage; private set => Set(ref _emptyMessage, value); }

    public string ImageStatus { get => _imageStatus; private set => Set(ref _imageStatus, value); }

    /// <summary>
    /// Computed from _fileHistoryTarget, so OnShown must raise its change after reading the target.
    /// </summary>
    public string FileHistoryStatus => _fileHistoryTarget is not null
        ? "File History backs up to " + _fileHistoryTarget + ". Backed-up versions are included in the search."
        : "File History isn't set up on this PC, so there are no backups to search. Turn it on in Control Panel › File History to protect your files.";

    public string JournalNote => "Files deleted in your profile while Dalrovan was running, newest first (app data and temporary files are left out). Dalrovan records only names, never contents, and keeps them for 90 days.";

    public string DrivesNote => "Internal SSDs erase deleted data quickly (TRIM), so scanning them can't bring files back: use the Recycle Bin, History and backups instead. For a memory card or USB drive, Dalrovan first copies the whole drive to an image (one administrator prompt; it only reads the drive), then finds deleted files in the copy: with their names on FAT, exFAT and NTFS drives, and by their contents (photos, videos, audio, documents and archives) on any drive.";

    /// <summary>
    /// Runs each time the page appears. It rereads the File History target, reloads up to 1000
    /// journal entries and loads the drive list only while that list is empty and nothing is busy.
    /// </summary>
    public override void OnShown()
    {
        _fileHistoryTarget = FileHistory.FindTarget(_app.Services.Folders);
        OnPropertyChanged(nameof(FileHistoryStatus));
        RecentlyDeleted.Clear();
        foreach (var entry in _app.Services.Journal.Entries(DateTime.UtcNow).Take(1000))
            RecentlyDeleted.Add(entry);
        // When no external drive is found, the list stays empty and the next showing looks again.
        if (ExternalDrives.Count == 0 && !_app.IsBusy) RefreshDrivesCommand.Execute(null);
    }

    // --- Search -----------------------------------------------------------

    private async Task SearchAsync()
    {
        // Copies the state into locals so the search uses the values from when it started, even if
        // Query changes while it runs.
        var services = _app.Services;
        var query = Query;
        var fileHistoryTarget = _fileHistoryTarget;

        var found = await _app.RunAsync("Searching", (_, ct) =>
            LostFileFinder.Search(query,
                bin:               services.RecycleBin.ListItems(),
                history:           services.Log.Entries(),
                journal:           services.Journal.Entries(DateTime.UtcNow),
                fileHistoryTarget: fileHistoryTarget,
                ct: ct));

        Results.Clear();
        foreach (var f in found) Results.Add(f);

        // Only results that can be copied out count toward the hint, and unknown negative sizes
        // count as zero: sizes 2000, -1 and 500 note 2500 bytes across 3 files.
        var copyOut = found.Where(f => f.CanCopyOut).ToList();
        _app.Plan.NoteRecoverable(copyOut.Sum(f => Math.Max(0, f.Size)), copyOut.Count);
        OnPropertyChanged(nameof(RecoverableHint));

        // With no matches the empty state switches to NoResults and query-specific text. With
        // matches the title resets but EmptyMessage keeps its current text.
        SearchSummary = found.Count > 0 ? Formatting.Count(found.Count, "match", "matches") : "Nothing named like \"" + query + "\" was found.";
        EmptyKind     = found.Count > 0 ? StateKind.Search : StateKind.NoResults;
        EmptyTitle    = found.Count == 0 ? "Nothing matched \"" + query + "\"" : "Search for a lost file";
        EmptyMessage  = found.Count == 0
            ? "Try a shorter part of the name. If the file was deleted from an SSD and isn't in the Recycle Bin, File History or a backup, Windows has usually already erased it."
            : EmptyMessage;
    }

    /// <summary>
    /// Only items flagged CanPutBack are restored. The row leaves Results only when the outcome is
    /// Restored; any other outcome is described in the dialog and the row stays.
    /// </summary>
    private async Task PutBackAsync(LostFile f)
    {
        if (f is null || !f.CanPutBack) return;
        var outcome = await Task.Run(() => _app.Services.Removal.Restore(new RemovedItem(f.OriginalPath, f.RecoverFrom, f.Size)));
        Dialogs.Info("Put Back", f.Name + ": " + RemovalManager.Describe(outcome));
        if (outcome == RestoreOutcome.Restored) { Results.Remove(f); _app.NotifyChanged(); }
    }

    private async Task CopyOutAsync(LostFile f)
    {
        if (f is null || !f.CanCopyOut) return;
        // When the plan refuses this size, nothing is copied and no allowance is charged.
        if (!_app.Plan.AllowRecovery(f.Size)) return;
        try
        {
            var destination = await Task.Run(() => LostFileFinder.CopyOut(f, _app.Services.RecoveryFolder));
            // An unknown size (0 or less) is replaced by the copied file's real length, so the
            // allowance is charged the bytes actually written.
            _app.Plan.RecordRecovery(f.Size > 0 ? f.Size : new FileInfo(destination).Length);
            OnPropertyChanged(nameof(RecoveryAllowance));
            OnPropertyChanged(nameof(RecoverableHint));
            Dialogs.Info("Recovered", "Copied the backed-up version to " + destination + ".");
            AppModel.Reveal(destination);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Dialogs.Error(ex.Message);
        }
    }

    private async Task FindVersionsAsync()
    {
        // CheckFileExists is off, so the user can type the name of a file that is gone; only its
        // folder must exist.
        var dialog = new OpenFileDialog { Title = "Choose a file or enter the name of a missing file", InitialDirectory = _app.Services.Folders.Home, CheckFileExists = false, CheckPathExists = true, Multiselect = false };
        if (dialog.ShowDialog() != true) return;
        var original = dialog.FileName;
        var volume = PreviousVersions.VolumeOf(original);
        List<LostFile> versions;
        try
        {
            versions = await _app.RunTaskAsync("Finding previous versions", async (_, ct) =>
            {
                // The snapshot list comes from an elevated report. The version search then runs on
                // the thread pool with the same cancellation token.
                var snapshots = await ElevatedReport.RequestAsync<List<ShadowSnapshot>>(ElevatedReportKind.Shadows, Array.Empty<string>(), ct);
                return await Task.Run(() => PreviousVersions.Find(original, volume, snapshots, ct), ct);
            }, true);
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            return;
        }
        Versions.Clear();
        foreach (var version in versions) Versions.Add(version);
        VersionSummary = versions.Count == 0
            ? "No readable previous versions of " + Path.GetFileName(original) + " were found."
            : Formatting.Count(versions.Count, "version") + " of " + Path.GetFileName(original);
    }

    private async Task LoadDrivesAsync()
    {
        var drives = await _app.RunAsync("Looking for drives", (_, _) => Drives.Read());
        ExternalDrives.Clear();
        // Keeps only external drives that hold no system volume, so the system disk is never
        // offered for imaging.
        foreach (var d in drives.Where(d => d.IsExternal && !d.HasSystemVolume)) ExternalDrives.Add(d);
    }

    private Microsoft.Win32.SaveFileDialog SaveImageDialog(DriveReport drive)
    {
        Directory.CreateDirectory(_app.Services.RecoveryFolder);
        // Removes characters that are invalid in file names by splitting on them and joining the
        // pieces. "SD:Card" becomes "SDCard" plus the local date and time to the minute and
        // ".img".
        var name = $"{string.Concat(drive.Name.Split(Path.GetInvalidFileNameChars()))} {DateTime.Now:yyyy-MM-dd HHmm}.img";
        return new SaveFileDialog { Title = "Save the drive image", InitialDirectory = _app.Services.RecoveryFolder,
                                    FileName = name, Filter = "Disk image (*.img)|*.img", OverwritePrompt = true };
    }

    private System.Windows.Threading.DispatcherTimer _imagingTimer;
    private string _imagePath;
    private string _imagingPath;

    private void StartImaging(DriveReport drive)
    {
        if (drive is null || !_app.Plan.Allow(ProFeature.DriveImaging)) return;
        var dialog = SaveImageDialog(drive);
        if (dialog.ShowDialog() != true) return;
        var destination = dialog.FileName;
        // The dialog only asks about overwriting, but this check refuses every existing file, so
        // an earlier image is never replaced.
        if (File.Exists(destination))
        {
            Dialogs.Info("Drive image", "Choose a new file name: Dalrovan never overwrites an existing image.");
            return;
        }
        // The image is a full copy, so the free space on the destination's root must be at least
        // the whole drive size.
        var free = new DriveInfo(Path.GetPathRoot(destination)!).AvailableFreeSpace;
        if (free < drive.Size)
        {
            Dialogs.Info("Drive image", $"The image needs {Formatting.Bytes(drive.Size)}, but only {Formatting.Bytes(free)} is free there.");
            return;
        }
        if (!Dialogs.Confirm("Copy the drive",
            $"Copy all {Formatting.Bytes(drive.Size)} of {drive.Name} to\n{destination}?\n\n" +
            "Windows will ask for administrator rights, because only administrators can read a whole drive. Dalrovan only reads it; nothing on the drive changes.",
            "Copy")) return;
        bool started;
        // Returns false when the administrator prompt is refused. A FileNotFoundException is shown
        // as an error and nothing starts.
        try { started = DiskImager.StartElevated(drive.Number, destination); }
        catch (FileNotFoundException ex) { Dialogs.Error(ex.Message); return; }
        if (!started) { ImageStatus = "The administrator prompt was cancelled. Nothing was copied."; return; }

        // Set before the timer starts, because PollImaging reads status by the copy's own path and
        // the recover commands use the image path later.
        _imagePath = destination;
        _imagingPath = destination;
        ImageStatus = "Starting…";
        // Ticks run on the current dispatcher at background priority, so PollImaging can set bound
        // properties directly.
        _imagingTimer = new System.Windows.Threading.DispatcherTimer(TimeSpan.FromSeconds(1), System.Windows.Threading.DispatcherPriority.Background,
            (_, _) => PollImaging(), System.Windows.Threading.Dispatcher.CurrentDispatcher);
        _imagingTimer.Start();
    }

    private void PollImaging()
    {
        if (_imagingPath is null) return;
        var status = DiskImager.ReadStatus(_imagingPath);
        // No status yet means the copy has not reported, so this tick does nothing and the next
        // one tries again.
        if (status is null) return;
        // A Total of zero gives 0 and avoids dividing by zero; 2 GB done of 8 GB gives 0.25, shown
        // by P0 as about 25 %.
        var fraction = status.Total > 0 ? (double)status.BytesDone / status.Total : 0;
        ImageStatus = status.Error is not null
            ? status.Error
            : $"{(status.Done ? "Done" : "Copying")}: {Formatting.Bytes(status.BytesDone)} of {Formatting.Bytes(status.Total)} ({fraction:P0})" +
              (status.BadSectors > 0 ? $" · {status.BadSectors:N0} unreadable sectors were filled with zeros" : "");
        // While the copy runs the method stops here. Once it is done the timer is stopped and
        // cleared, which enables ImageCommand again.
        if (!status.Done) return;
        _imagingTimer?.Stop(); _imagingTimer = null;
        System.Windows.Input.CommandManager.InvalidateRequerySuggested();
        // Carving starts only after an error-free copy and is not awaited, so the timer tick
        // returns at once.
        if (status.Error is null) _ = CarveAsync(_imagingPath);
    }

    private async Task OpenImageAsync()
    {
        var dialog = new OpenFileDialog { Title = "Choose a disk image", Filter = "Disk images (*.img;*.dd;*.bin;*.iso)|*.img;*.dd;*.bin;*.iso|All files|*.*",
                                          InitialDirectory = _app.Services.RecoveryFolder };
        // Lets an image made earlier, or by another tool, be scanned without copying a drive.
        if (dialog.ShowDialog() == true) await CarveAsync(dialog.FileName);
    }

    private async Task CarveAsync(string image)
    {
        // Checked here too because OpenImageAsync reaches carving without passing through
        // StartImaging.
        if (!_app.Plan.Allow(ProFeature.DriveImaging)) return;
        // From now on both recover commands extract from this image.
        _imagePath = image;
        var (result, found) = await _app.RunAsync("Looking for files in the image", (p, ct) =>
        {
            // First the clean matches for names, read straight from FAT, exFAT and NTFS.
            var undeleted = FileSystemScanner.Scan(image, p, ct);
            // Collects the first-extent start offset of every cleanly undeleted file; a carved
            // file that starts at one of these offsets is dropped as a duplicate.
            var known = undeleted.Files.Where(f => f.State == UndeletedState.Good && f.Extents.Count > 0)
                                       .Select(f => f.Extents[0].Offset).ToHashSet();
            // Then matches by content. A carved file found at the start of a cleanly undeleted
            // file is the same file twice; the clean one comes first.
            var carved = FileCarver.Scan(image, null, p, ct).Where(f => !known.Contains(f.Offset)).ToList();
            // The tuple is deconstructed above as (result, found), so found is the filtered carved
            // list.
            return (undeleted, carved: carved);
        });

        // Replaces the previous image's named files, then rebuilds the visible list under the
        // current name filter.
        _allNamed = result.Files;
        FillNamed();
        NamedSummary = result.FileSystems.Count == 0
            ? "No FAT, exFAT or NTFS file system was found in this copy, so names can't be brought back. Look in the list below."
            : string.Join(", ", result.FileSystems) + " · " + Formatting.Count(result.Files.Count(f => f.IsDeleted), "deleted file") +
              " with names. Good means nothing has been written over the file.";
        Carved.Clear();
        // Every carved file starts ticked.
        foreach (var f in found) Carved.Add(new Selectable<CarvedFile>(f, selected: true));
        ImageStatus = $"Found {Formatting.Count(result.Files.Count(f => f.IsDeleted), "deleted file")} by name and {Formatting.Count(found.Count, "file")} by content in {Path.GetFileName(image)}.";
    }

    private void FillNamed()
    {
        Named.Clear();
        // Shows deleted files, plus existing ones when ShowExisting is set, whose path contains
        // the trimmed query ignoring case. It shows at most 5000 rows, and only deleted files in
        // Good state start ticked.
        foreach (var f in _allNamed.Where(f => (ShowExisting || f.IsDeleted)
                 && f.Path.Contains(NameQuery.Trim(), StringComparison.OrdinalIgnoreCase)).Take(5000))
            Named.Add(new Selectable<UndeletedFile>(f, selected: f.IsDeleted && f.State == UndeletedState.Good));
        System.Windows.Input.CommandManager.InvalidateRequerySuggested();
    }

    private async Task RecoverNamedAsync()
    {
        // Uses the image from the last imaging run or carve. Files go to a subfolder named after
        // the image without its extension: "USB stick.img" yields RecoveryFolder\USB stick.
        if (_imagePath is null || !_app.Plan.Allow(ProFeature.DriveImaging)) return;
        var image = _imagePath;
        var chosen = Named.Where(c => c.IsSelected).Select(c => c.Value).ToList();
        var folder = Path.Combine(_app.Services.RecoveryFolder, Path.GetFileNameWithoutExtension(image));
        var done = await _app.RunAsync("Recovering files", (_, ct) => FileSystemScanner.Extract(chosen, image, folder, ct));
        Dialogs.Info("Recovered", $"Copied {Formatting.Count(done.Count, "file")} to {folder}. Files marked as damaged may not open fully.");
        // Reveals the first extracted file, or the folder when nothing was extracted.
        AppModel.Reveal(done.FirstOrDefault() ?? folder);
    }

    private async Task RecoverCarvedAsync()
    {
        if (_imagePath is null) return;
        var image = _imagePath;
        var chosen = Carved.Where(c => c.IsSelected).Select(c => c.Value).ToList();
        var folder = Path.Combine(_app.Services.RecoveryFolder, Path.GetFileNameWithoutExtension(image));
        // Writes to the same per-image folder as name-based recovery, so both kinds of results
        // land together.
        var done = await _app.RunAsync("Recovering files", (_, ct) => FileCarver.Extract(chosen, image, folder, ct));
        Dialogs.Info("Recovered", $"Copied {Formatting.Count(done.Count, "file")} to {folder}. Files marked incomplete may not open fully.");
        AppModel.Reveal(done.FirstOrDefault() ?? folder);
    }
}
