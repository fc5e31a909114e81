/*
 * Keeps a list of meeting recordings. Each one is stored in the Meetings data folder as a WAV file
 * plus a JSON record, both named by the entry's Id, and commands drive recording, import,
 * transcription, playback and transcript export. StartAsync and StopAsync keep their in-flight
 * tasks in fields, so a second stop, or SaveBeforeCloseAsync at window close, waits for the same
 * work instead of repeating it. _changingRecording covers the time while the capture is being
 * opened or closed, and the command guards combine it with IsRecording and the app's busy flag.
 * Every save rewrites the JSON through a temporary file, then replaces the matching entry in Items
 * or adds it at the top.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using Windows.Media.Capture;
using Windows.Media.MediaProperties;
using Windows.Storage;
using Dalrovan.Platform.Windows;

namespace Dalrovan.App.ViewModels;

public sealed record MeetingEntry(Guid Id, string Title, DateTime Created, string Transcript)
{
    /// <summary>
    /// An empty transcript marks a recording that is new or imported and not yet transcribed. It
    /// enables Transcribe and disables Export.
    /// </summary>
    public bool HasTranscript => Transcript.Length > 0;
}

public sealed class MeetingsViewModel : PageViewModel
{
    private readonly AppModel _app;
    private readonly string _directory;
    private MediaCapture _capture;
    private MeetingEntry _recording;
    private MeetingEntry _selected;
    private bool _changingRecording;
    private Task _startTask;
    private Task _stopTask;
    private string _status;

    public override string Title => "Meetings";
    public override string Glyph => "\uE720";
    public ObservableCollection<MeetingEntry> Items { get; } = [];
    public MeetingEntry Selected { get => _selected; set => Set(ref _selected, value); }
    public string Status { get => _status; private set => Set(ref _status, value); }
    public bool IsRecording => _recording is not null;
    /// <summary>
    /// Also true while a start or stop is still in progress, before IsRecording has changed.
    /// </summary>
    public bool HasOpenRecording => IsRecording || _changingRecording;

    public AsyncCommand RecordCommand { get; }
    public AsyncCommand StopCommand { get; }
    public AsyncCommand ImportCommand { get; }
    public AsyncCommand TranscribeCommand { get; }
    public RelayCommand PlayCommand { get; }
    public RelayCommand ExportCommand { get; }

    public MeetingsViewModel(AppModel app)
    {
        _app = app;
        _directory = Path.Combine(app.Services.DataDirectory, "Meetings");
        // Record stays disabled while a capture is opening or closing, so a second start can't
        // overlap the first.
        RecordCommand = new(StartAsync, () => !IsRecording && !_changingRecording && !_app.IsBusy);
        StopCommand = new(StopAsync, () => IsRecording && !_changingRecording);
        ImportCommand = new(ImportAsync, () => !IsRecording && !_app.IsBusy);
        // Only an entry without a transcript can be transcribed, so an existing transcript is
        // never overwritten.
        TranscribeCommand = new(TranscribeAsync, () => Selected is { HasTranscript: false } && !_app.IsBusy && !IsRecording);
        PlayCommand = new(Play, () => Selected is not null);
        ExportCommand = new(Export, () => Selected?.HasTranscript == true);
    }

    public override void OnShown()
    {
        // The list loads only once, when it is still empty and the folder exists. Records whose
        // WAV file is missing are skipped, unreadable or malformed JSON files are ignored, and
        // entries are shown newest first.
        if (Items.Count > 0 || !Directory.Exists(_directory)) return;
        var entries = new System.Collections.Generic.List<MeetingEntry>();
        foreach (var path in Directory.EnumerateFiles(_directory, "*.json"))
        {
            try
            {
                var entry = JsonSerializer.Deserialize<MeetingEntry>(File.ReadAllText(path));
                if (entry is not null && File.Exists(AudioPath(entry))) entries.Add(entry);
            }
            catch (Exception exception) when (exception is JsonException or IOException) { }
        }
        foreach (var entry in entries.OrderByDescending(e => e.Created)) Items.Add(entry);
        Selected = Items.FirstOrDefault();
    }

    private async Task StartAsync()
    {
        // Nothing starts unless the user confirms the consent prompt.
        if (!Dialogs.Confirm("Record microphone audio?", "Dalrovan will record until you press Stop and Save. Confirm that everyone being recorded agrees.", "Start recording")) return;
        _startTask = StartRecordingAsync();
        try { await _startTask; }
        finally { _startTask = null; }
    }

    private async Task StartRecordingAsync()
    {
        // Set before the first await so the command guards block another start while this one is
        // pending.
        _changingRecording = true;
        var capture = new MediaCapture();
        // The title shows local time, while Created stores UTC for sorting.
        var entry = new MeetingEntry(Guid.NewGuid(), $"Meeting {DateTime.Now:g}", DateTime.UtcNow, "");
        try
        {
            var folder = await StorageFolder.GetFolderFromPathAsync(Directory.CreateDirectory(_directory).FullName);
            await capture.InitializeAsync(new MediaCaptureInitializationSettings { StreamingCaptureMode = StreamingCaptureMode.Audio });
            // FailIfExists ensures a new recording never replaces an existing audio file.
            var file = await folder.CreateFileAsync(Path.GetFileName(AudioPath(entry)), CreationCollisionOption.FailIfExists);
            await capture.StartRecordToStorageFileAsync(MediaEncodingProfile.CreateWav(AudioEncodingQuality.Medium), file);
            // The fields are assigned only once recording has actually started, so StopAsync finds
            // nothing to stop after a failed start.
            _capture = capture;
            _recording = entry;
            Status = "Recording microphone audio…";
            OnPropertyChanged(nameof(IsRecording));
        }
        catch
        {
            // On failure the device is released and any partial WAV is deleted before the
            // exception is rethrown.
            capture.Dispose();
            try { File.Delete(AudioPath(entry)); } catch (IOException) { }
            throw;
        }
        finally { _changingRecording = false; }
    }

    /// <summary>
    /// Waits for a pending start first, so a recording that is still opening is also stopped and
    /// saved.
    /// </summary>
    public async Task SaveBeforeCloseAsync()
    {
        var starting = _startTask;
        if (starting is not null) await starting;
        await StopAsync();
    }

    private async Task StopAsync()
    {
        var stopping = _stopTask;
        // A second caller waits for the stop already running and does not stop the capture again.
        if (stopping is not null) { await stopping; return; }
        var capture = _capture;
        var entry = _recording;
        if (capture is null || entry is null) return;
        _stopTask = StopRecordingAsync(capture, entry);
        try { await _stopTask; }
        finally { _stopTask = null; }
    }

    private async Task StopRecordingAsync(MediaCapture capture, MeetingEntry entry)
    {
        _changingRecording = true;
        // The JSON record is written only after StopRecordAsync finishes, so the entry appears
        // only once its audio has been finalized.
        try { await capture.StopRecordAsync(); Save(entry); Status = "Recording saved."; }
        catch { Status = "The recording couldn't be saved."; throw; }
        finally
        {
            // Runs whether or not the stop succeeded, so the device is always released and Record
            // becomes available again.
            capture.Dispose();
            _capture = null;
            _recording = null;
            _changingRecording = false;
            OnPropertyChanged(nameof(IsRecording));
            // Asks WPF to re-query every command's CanExecute now that the recording state has
            // changed.
            CommandManager.InvalidateRequerySuggested();
        }
    }

    private async Task ImportAsync()
    {
        var dialog = new OpenFileDialog { Title = "Import a WAV recording", Filter = "WAV audio|*.wav" };
        if (dialog.ShowDialog() != true) return;
        var entry = new MeetingEntry(Guid.NewGuid(), Path.GetFileNameWithoutExtension(dialog.FileName), DateTime.UtcNow, "");
        Directory.CreateDirectory(_directory);
        // The copy never overwrites, and the target name comes from a new Guid. The JSON record is
        // saved only after the copy step returns.
        await _app.RunAsync("Importing recording", (_, _) => { File.Copy(dialog.FileName, AudioPath(entry), false); return true; });
        Save(entry);
        Status = "Recording imported.";
    }

    private async Task TranscribeAsync()
    {
        if (Selected is not { } entry) return;
        var transcript = await _app.RunTaskAsync("Transcribing recording", (_, ct) => MeetingSpeech.TranscribeAsync(AudioPath(entry), ct), true);
        // The copy made with "with" keeps the same Id, so Save replaces the existing item instead
        // of adding a new one.
        Save(entry with { Transcript = transcript });
        Status = "Transcript saved.";
    }

    private void Play()
    {
        // Opens the WAV in the shell's default player for that file type.
        if (Selected is { } entry) Process.Start(new ProcessStartInfo(AudioPath(entry)) { UseShellExecute = true });
    }

    private void Export()
    {
        if (Selected is not { HasTranscript: true }) return;
        var dialog = new SaveFileDialog { Title = "Export transcript", DefaultExt = ".txt", Filter = "Text document|*.txt", FileName = "Meeting transcript.txt" };
        if (dialog.ShowDialog() != true) return;
        // Write failures such as a locked or protected target are shown to the user instead of
        // being thrown.
        try { File.WriteAllText(dialog.FileName, Selected.Transcript); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { Dialogs.Error(exception.Message); }
    }

    /// <summary>
    /// The Id is formatted as 32 hex digits without hyphens. The JSON record uses the same base
    /// name.
    /// </summary>
    private string AudioPath(MeetingEntry entry) => Path.Combine(_directory, $"{entry.Id:N}.wav");

    private void Save(MeetingEntry entry)
    {
        var path = Path.Combine(_directory, $"{entry.Id:N}.json");
        // Writing to a temporary file and then moving it over the target with overwrite means the
        // record file is replaced in one step.
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(entry));
        File.Move(path + ".tmp", path, true);
        var existing = Items.FirstOrDefault(item => item.Id == entry.Id);
        // Replacing by index keeps an updated entry in place, and new entries go to the top, which
        // matches the newest-first order.
        if (existing is not null) Items[Items.IndexOf(existing)] = entry; else Items.Insert(0, entry);
        Selected = entry;
    }
}
