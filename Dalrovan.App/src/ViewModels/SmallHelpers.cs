/*
 * Two page view models share an AppModel that disables their commands while it is busy and runs
 * their work through RunTaskAsync. The toolbox page keeps the picked file and checks the chosen
 * destination first. It writes a hidden temporary file in the destination folder and moves it to
 * the chosen name only after rendering succeeds, so a failed export leaves no partial output. The
 * updates page runs a WingetUpdates check and can filter it to one package id. It refills an
 * observable list and sets empty-state texts, then raises change notifications for those texts by
 * hand because their setters do not raise them.
 */
using System.IO;
using System.Windows.Media.Imaging;
using Dalrovan.Core;
using Illustrations = Dalrovan.Core.Illustrations;

namespace Dalrovan.App.ViewModels;

/// <summary>Everyday file toolbox: image resizing and PDF page export.</summary>
public sealed class ToolboxViewModel : PageViewModel
{
    private readonly AppModel _app;
    /// <summary>
    /// Null until a file is picked; Pick is the only writer, and FilePath, HasFile, IsPdf and
    /// ExportLabel are all derived from it.
    /// </summary>
    private string? _file;
    private string? _output;
    /// <summary>
    /// Defaults to 1600 pixels; the 1 to 8192 range is enforced only when exporting, not in the
    /// setter.
    /// </summary>
    private int _width = 1600;
    private int _pageNumber = 1;

    public ToolboxViewModel(AppModel app)
    {
        _app = app;
        PickCommand = new RelayCommand(Pick, () => !_app.IsBusy);
        ConvertCommand = new AsyncCommand(ExportAsync, () => HasFile && !_app.IsBusy);
        RevealCommand = new RelayCommand(() => { if (Output is not null) AppModel.Reveal(Output); });
    }

    public override string Title => "Toolbox";
    public override string Glyph => "\uE90F";
    public string? FilePath => _file;
    public bool HasFile => _file is not null;
    /// <summary>
    /// Path.GetExtension returns null for a null path, so IsPdf is false before a file is picked.
    /// </summary>
    public bool IsPdf => Path.GetExtension(_file)?.Equals(".pdf", StringComparison.OrdinalIgnoreCase) == true;
    public string ExportLabel => IsPdf ? "Export PDF Page…" : "Export Image…";
    public int Width { get => _width; set => Set(ref _width, value); }
    public int PageNumber { get => _pageNumber; set => Set(ref _pageNumber, value); }
    public string? Output { get => _output; private set => Set(ref _output, value); }

    public RelayCommand PickCommand { get; }
    public AsyncCommand ConvertCommand { get; }
    public RelayCommand RevealCommand { get; }

    private void Pick()
    {
        var d = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Choose an image or PDF",
            Filter = "Images and PDFs|*.png;*.jpeg;*.jpg;*.bmp;*.tif;*.tiff;*.gif;*.pdf",
        };
        // Cancelling the dialog keeps the previous file and output unchanged.
        if (d.ShowDialog() != true) return;
        _file = d.FileName;
        Output = null;
        // Resets the page because a page number from the previous PDF may be out of range for the
        // new one.
        PageNumber = 1;
        // The computed properties have no setters, so each one is announced here explicitly.
        OnPropertyChanged(nameof(FilePath));
        OnPropertyChanged(nameof(HasFile));
        OnPropertyChanged(nameof(IsPdf));
        OnPropertyChanged(nameof(ExportLabel));
    }

    private async Task ExportAsync()
    {
        if (FilePath is not { } input) return;
        // Copies the settings before the dialogs and the await, so edits made during the export
        // don't change the running job.
        bool toPdf = IsPdf; int width = Width, page = PageNumber;
        // The page number is validated only for PDFs; image exports ignore it.
        if (width is < 1 or > 8192 || (toPdf && page < 1)) { Dialogs.Error("Enter a width between 1 and 8192 pixels and a positive page number for a PDF."); return; }
        var save = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Save a new image", DefaultExt = ".png", AddExtension = true,
            Filter = toPdf ? "PNG image|*.png" : "PNG image|*.png|JPEG image|*.jpg",
            InitialDirectory = Path.GetDirectoryName(input),
            FileName = Path.GetFileNameWithoutExtension(input) + (toPdf ? $"-page-{page}" : "-export"),
        };
        if (save.ShowDialog() != true) return;
        string dest = save.FileName;
        // FilterIndex is 1-based, and index 2 is JPEG only in the image filter list; PDF exports
        // always produce PNG.
        bool jpeg = !toPdf && save.FilterIndex == 2;
        string extension = Path.GetExtension(dest).ToLowerInvariant();
        // For example, choosing the JPEG filter but typing a.png is rejected.
        if (jpeg ? extension is not (".jpg" or ".jpeg") : extension != ".png") { Dialogs.Error(jpeg ? "Use a .jpg or .jpeg extension for this export." : "Use a .png extension for this export."); return; }
        // This check, together with CreateNew and the non-overwriting File.Move later, keeps any
        // existing file from being replaced.
        if (File.Exists(dest)) { Dialogs.Error("Choose a new file name to keep the existing file."); return; }
        // A GUID-named temp file in the destination folder avoids name clashes and keeps the final
        // move inside one folder.
        string temp = Path.Combine(Path.GetDirectoryName(dest)!, $".dalrovan-export-{Guid.NewGuid():N}.tmp");
        try
        {
            await _app.RunTaskAsync("Exporting image", async (_, ct) =>
            {
                if (toPdf)
                {
                    // Creates the empty temp file with CreateNew, so an existing file of that name
                    // fails instead of being reused.
                    await using (File.Open(temp, FileMode.CreateNew, FileAccess.Write)) { }
                    var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(input);
                    var document = await Windows.Data.Pdf.PdfDocument.LoadFromFileAsync(file);
                    // page is at least 1 here, so the uint cast cannot wrap; pages are zero-based,
                    // hence page - 1 below.
                    if ((uint)page > document.PageCount) throw new IOException($"This PDF has {document.PageCount:N0} pages.");
                    using var pdfPage = document.GetPage((uint)(page - 1));
                    using var stream = await Windows.Storage.Streams.FileRandomAccessStream.OpenAsync(temp, Windows.Storage.FileAccessMode.ReadWrite);
                    // Caps the width so that the rendered height stays within 8192 pixels: for a
                    // 595 by 842 page, 8192*595/842 gives 5788, so a requested 8192 renders 5788
                    // wide. Max(1, …) keeps the width positive for extremely tall pages.
                    int renderWidth = Math.Min(width, Math.Max(1, (int)(8192d * pdfPage.Size.Width / pdfPage.Size.Height)));
                    var options = new Windows.Data.Pdf.PdfPageRenderOptions { DestinationWidth = (uint)renderWidth, BitmapEncoderId = Windows.Graphics.Imaging.BitmapEncoder.PngEncoderId };
                    await pdfPage.RenderToStreamAsync(stream, options);
                }
                else await Task.Run(() => ResizeImage(input, temp, jpeg, width), ct);
                // A cancelled export never reaches the move, and the finally block deletes the
                // temp file.
                ct.ThrowIfCancellationRequested();
                // With overwrite false, a file that appeared at dest in the meantime makes the
                // move throw rather than be replaced.
                File.Move(temp, dest, false);
                return true;
            });
            // Set only after success, which gives RevealCommand something to open.
            Output = dest;
            _app.ShowResult(Illustrations.StateKind.Success, "Image exported", Path.GetFileName(dest));
        }
        finally { if (File.Exists(temp)) { try { File.Delete(temp); } catch (IOException) { } } }
    }

    private static void ResizeImage(string input, string output, bool jpeg, int width)
    {
        using var stream = File.OpenRead(input);
        // Only the first frame is used, so a multi-frame GIF or TIFF exports its first frame.
        BitmapFrame frame = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.Default).Frames[0];
        // The scale never exceeds 1, so images are only shrunk. A 4000x3000 image at width 1600
        // gives min(0.4, 2.73) = 0.4, or 1600x1200; a 1000x20000 image gives min(1.6, 0.41), so
        // its height is capped near 8192.
        double scale = Math.Min(1, Math.Min((double)width / frame.PixelWidth, 8192d / frame.PixelHeight));
        var transformed = new TransformedBitmap(frame, new System.Windows.Media.ScaleTransform(scale, scale));
        BitmapEncoder encoder = jpeg ? new JpegBitmapEncoder { QualityLevel = 90 } : new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(transformed));
        using var destination = File.Open(output, FileMode.CreateNew, FileAccess.Write);
        encoder.Save(destination);
    }
}

/// <summary>Finds installed apps that winget says have a newer version, and updates them.</summary>
public sealed class UpdatesViewModel : PageViewModel
{
    private readonly AppModel _app;
    private bool _checked;
    private bool _isChecking;
    /// <summary>
    /// Records which kind of check last completed, so RetryCheckCommand repeats it; it is false
    /// before any check runs.
    /// </summary>
    private bool _lastCheckWasDalrovan;
    private string _status = "";

    public System.Collections.ObjectModel.ObservableCollection<Dalrovan.Core.Apps.AppUpdate> Updates { get; } = new();
    public string EmptyTitle { get; private set; } = "Check for updates";
    public string EmptyMessage { get; private set; } = "Dalrovan lists installed apps with newer versions from Windows Package Manager. Nothing is installed until you choose an app.";
    public string EmptyAction { get; private set; } = "Check now";

    public UpdatesViewModel(AppModel app)
    {
        _app = app;
        CheckCommand = new AsyncCommand(() => CheckAsync(false), () => !_app.IsBusy);
        CheckDalrovanCommand = new AsyncCommand(() => CheckAsync(true), () => !_app.IsBusy);
        RetryCheckCommand = new AsyncCommand(() => CheckAsync(_lastCheckWasDalrovan), () => !_app.IsBusy);
        // The parameter is the row's AppUpdate; other parameters are ignored, and a false result
        // from StartUpdate shows an info dialog.
        UpdateCommand = new RelayCommand(p => { if (p is Dalrovan.Core.Apps.AppUpdate u && !Dalrovan.Platform.Windows.WingetUpdates.StartUpdate(u)) Dialogs.Info("Update", $"Dalrovan couldn't open winget to update {u.Name}."); });
    }

    public override string Title => "App Updates";
    public override string Glyph => "\uE895"; // Sync

    public AsyncCommand CheckCommand { get; }
    public AsyncCommand CheckDalrovanCommand { get; }
    public AsyncCommand RetryCheckCommand { get; }
    public RelayCommand UpdateCommand { get; }

    public string Status { get => _status; private set => Set(ref _status, value); }
    public bool Checked { get => _checked; private set => Set(ref _checked, value); }
    public bool IsChecking { get => _isChecking; private set => Set(ref _isChecking, value); }
    public Dalrovan.Core.Illustrations.StateKind EmptyKind { get; private set; }

    private async Task CheckAsync(bool dalrovanOnly)
    {
        // Reset in the finally block, so it is cleared even when the check throws.
        IsChecking = true;
        try
        {
            var result = await _app.RunTaskAsync<Dalrovan.Platform.Windows.WingetUpdates.CheckResult>(
                "Checking for updates", (_, ct) => Dalrovan.Platform.Windows.WingetUpdates.CheckAsync(ct));
            // Set only after the check returns, so a check that throws keeps the previous mode for
            // retry.
            _lastCheckWasDalrovan = dalrovanOnly;
            // Dalrovan-only mode keeps the entries matching one fixed package id, compared
            // case-insensitively.
            var visible = dalrovanOnly ? result.Updates.Where(update => update.Id.Equals("DalleLin.Dalrovan", StringComparison.OrdinalIgnoreCase)).ToList() : result.Updates;
            // The collection is cleared and refilled in place because the Updates property is
            // get-only and bindings keep the same instance.
            Updates.Clear();
            foreach (var u in visible) Updates.Add(u);
            Checked = true;
            // A problem message takes precedence over the count text.
            Status = result.Problem ?? $"{Dalrovan.Core.Models.Formatting.Count(visible.Count, "update")} available. Update opens winget for that app, so you see its installer.";
            // Badge is null instead of "0" when nothing is visible.
            Badge = visible.Count > 0 ? visible.Count.ToString() : null;
            if (result.Problem is null)
            {
                if (!dalrovanOnly)
                {
                    EmptyKind = Illustrations.StateKind.Success;
                    EmptyTitle = "You're up to date";
                    EmptyMessage = "Every app winget knows about is on its newest version.";
                    EmptyAction = "Check again";
                }
                else
                {
                    EmptyKind = Illustrations.StateKind.NotFound;
                    EmptyTitle = "No Dalrovan update found";
                    EmptyMessage = "WinGet reports no update for the Dalrovan release channel. Microsoft Store installations update through the Store.";
                    EmptyAction = "Check again";
                }
            }
            else { EmptyKind = Illustrations.StateKind.Problem; EmptyTitle = "Couldn't check for updates"; EmptyMessage = result.Problem; EmptyAction = "Try again"; }
            // The four empty-state properties have plain setters, so each is announced once here
            // after all have been set.
            foreach (string p in new[] { nameof(EmptyKind), nameof(EmptyTitle), nameof(EmptyMessage), nameof(EmptyAction) }) OnPropertyChanged(p);
        }
        finally { IsChecking = false; }
    }
}
