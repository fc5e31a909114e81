/*
 * Collects first-run choices over six steps and hands them back through the finish callback as the
 * choices, whether to start a scan, and a page to open. The constructor pre-fills from saved
 * settings, lists found project folders and every fixed drive except the system one, and reuses
 * the models view's rows so download progress shows here too. Each step change refreshes the step
 * labels and command states. Arriving on the last step rebuilds suggestions from the chosen use
 * cases, system-drive space and battery presence.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Input;
using Dalrovan.App.Services;
using Dalrovan.Core.Assistant;
using Dalrovan.Core.Models;
using Dalrovan.Core.Settings;
using Dalrovan.Platform.Windows;
using Microsoft.Win32;

namespace Dalrovan.App.ViewModels;

/// <summary>A drive the user can add to what Dalrovan scans.</summary>
public sealed record DriveChoice(string Root, string Title, string Detail);

/// <summary>What the first-run screen binds to: it gathers use cases, extra drives,
/// project folders and model downloads, then hands the choices back when finished.</summary>
public sealed class OnboardingViewModel : ObservableObject
{
    /// <summary>
    /// Steps are numbered 0 to 5: step 2 holds the use-case gate, step 4 the model downloads, and
    /// step 5 is the last step, which builds suggestions.
    /// </summary>
    public const int StepCount = 6;

    private readonly AppModel _app;
    private readonly ActivityService _activity;
    /// <summary>
    /// Receives the choices (null on skip), true when a scan should start, and a page to open (or
    /// null).
    /// </summary>
    private readonly System.Action<OnboardingChoices, bool, string?> _finish;

    public OnboardingViewModel(
        AppModel app,
        ActivityService activity,
        LocalModelsViewModel models,
        System.Action<OnboardingChoices, bool, string?> finish)
    {
        _app = app;
        _activity = activity;
        _finish = finish;
        LocalModels = models;
        // The setup rows are the same rows the models view lists.
        ModelRows = Dalrovan.Core.Assistant.LocalModels.SetupChoices(LocalModelStore.MemoryGB, app.Plan.IsPro)
            .Select(m => models.Rows.First(r => r.Model == m)).ToList();

        // A later pass through the dialog starts from what is already chosen.
        var existing = app.Services.Settings;
        ShowTrayIcon = existing.ShowTrayIcon;
        // Saved use cases replace the defaults only after an earlier onboarding that stored at
        // least one; otherwise Everyday stays on from its initializer.
        if (existing.UseCases != UseCase.None && existing.OnboardingVersion > 0)
        {
            Everyday = existing.UseCases.HasFlag(UseCase.Everyday);
            Developer = existing.UseCases.HasFlag(UseCase.Developer);
            Photos = existing.UseCases.HasFlag(UseCase.PhotosAndVideo);
        }

        foreach (var folder in Onboarding.FoundProjectFolders(app.Services.Folders))
            FoundProjects.Add(folder);
        // Falls back to C:\ when no root can be taken from the Windows folder.
        var systemRoot = Path.GetPathRoot(app.Services.Folders.WindowsDir) ?? @"C:\";
        // Each other drive starts ticked when its root is already among the extra scan roots,
        // compared ignoring case.
        foreach (var drive in WindowsSystem.FixedDrives().Where(
                     d => !d.Root.Equals(systemRoot, StringComparison.OrdinalIgnoreCase)))
            Drives.Add(new Selectable<DriveChoice>(
                new DriveChoice(drive.Root, $"{drive.Label} ({drive.Root.TrimEnd('\\')})",
                    $"{Formatting.Bytes(drive.Used)} used of {Formatting.Bytes(drive.Total)}"),
                existing.ExtraScanRoots.Contains(drive.Root, StringComparer.OrdinalIgnoreCase)));

        // Next is disabled on the last step, and on step 2 until a use case is ticked; with all
        // three off, AnyUse is false and Next cannot run.
        NextCommand = new RelayCommand(() => Step++, () => Step < StepCount - 1 && (Step != 2 || AnyUse));
        BackCommand = new RelayCommand(() => Step--, () => Step > 0);
        // Skip passes null choices, so nothing is handed back to save.
        SkipCommand = new RelayCommand(() => _finish(null, false, null));
        // Only the command parameter "scan" asks for a scan after finishing.
        FinishCommand = new RelayCommand(p => _finish(Choices(), p is "scan", null));
        OpenSuggestionCommand = new RelayCommand(p =>
        {
            if (p is Suggestion s) _finish(Choices(), false, s.Page);
        });
        MicrophoneCommand = new RelayCommand(() => Process.Start(
            new ProcessStartInfo("ms-settings:privacy-microphone") { UseShellExecute = true }));
        foreach (var row in ModelRows)
            row.PropertyChanged += (_, e) =>
            {
                // A row starting or finishing a download can switch the step-4 button between
                // "Skip for Now" and "Next".
                if (e.PropertyName is nameof(LocalModelRow.Downloading) or nameof(LocalModelRow.Installed))
                    OnPropertyChanged(nameof(NextText));
            };

        AddProjectCommand = new RelayCommand(AddProject);
        RemoveProjectCommand = new RelayCommand(p => { if (p is string s) CustomProjects.Remove(s); });
    }

    public RelayCommand NextCommand { get; }
    public RelayCommand BackCommand { get; }
    public RelayCommand SkipCommand { get; }
    public RelayCommand FinishCommand { get; }
    public RelayCommand OpenSuggestionCommand { get; }
    public RelayCommand MicrophoneCommand { get; }
    public RelayCommand AddProjectCommand { get; }
    public RelayCommand RemoveProjectCommand { get; }

    public string Welcome => "Welcome to Dalrovan";

    public string Tagline => "Your PC, cared for. AI that stays on your PC.";
    public string ByLine => "by TorneRia · Backed by Example Ventures";

    public ObservableCollection<string> FoundProjects { get; } = new();
    public ObservableCollection<string> CustomProjects { get; } = new();
    public bool HasOtherDrives => Drives.Count > 0;
    public bool HasFoundProjects => FoundProjects.Count > 0;

    public ObservableCollection<Selectable<DriveChoice>> Drives { get; } = new();
    public ObservableCollection<Suggestion> Suggestions { get; } = new();

    public LocalModelsViewModel LocalModels { get; }
    public IReadOnlyList<LocalModelRow> ModelRows { get; }

    public int Step
    {
        get;
        set
        {
            // The value is clamped to 0..5 before storing, so Step++ on step 5 stores 5 again and
            // nothing below runs.
            if (!Set(ref field, Math.Clamp(value, 0, StepCount - 1))) return;
            OnPropertyChanged(nameof(StepText));
            OnPropertyChanged(nameof(IsLast));
            OnPropertyChanged(nameof(IsNotLast));
            OnPropertyChanged(nameof(NextText));
            // Suggestions are rebuilt on every arrival at the last step, so they follow use cases
            // changed on earlier steps.
            if (field == 5) BuildSuggestions();
            // Next and Back read Step in their can-execute checks, so WPF is told to query them
            // again.
            CommandManager.InvalidateRequerySuggested();
        }
    }

    public string StepText => $"Step {Step + 1} of {StepCount}";
    public bool IsLast => Step == StepCount - 1;
    public bool IsNotLast => !IsLast;

    /// <summary>On the model step: "Next" once a setup model is installed or being
    /// fetched; otherwise "Skip for Now".</summary>
    public string NextText =>
        Step == 4 && ModelRows.All(r => !r.Installed && !r.Downloading) ? "Skip for Now" : "Next";

    /// <summary>
    /// Each use-case setter also raises AnyUse, which the Next gate on step 2 depends on.
    /// </summary>
    public bool Everyday { get => field; set { Set(ref field, value); OnPropertyChanged(nameof(AnyUse)); } } = true;
    public bool Developer { get => field; set { Set(ref field, value); OnPropertyChanged(nameof(AnyUse)); } }
    public bool Photos { get => field; set { Set(ref field, value); OnPropertyChanged(nameof(AnyUse)); } }
    public bool AnyUse => Everyday || Developer || Photos;
    public bool ShowTrayIcon { get => field; set => Set(ref field, value); }

    /// <summary>
    /// Combines the ticked boxes into flags; Everyday and Photos give Everyday | Photos.
    /// </summary>
    private UseCase Use =>
        (Everyday ? UseCase.Everyday : 0) | (Developer ? UseCase.Developer : 0) |
        (Photos ? UseCase.PhotosAndVideo : 0);

    /// <summary>
    /// Only folders the user added are returned; the found project folders are not included.
    /// </summary>
    private OnboardingChoices Choices() => new()
    {
        UseCases = Use,
        ExtraDrives = Drives.Where(d => d.IsSelected).Select(d => d.Value.Root).ToList(),
        ProjectFolders = CustomProjects.ToList(),
        ShowTrayIcon = ShowTrayIcon
    };

    private void AddProject()
    {
        var picker = new OpenFolderDialog { Title = "Where do you keep code projects?", Multiselect = true };
        if (picker.ShowDialog() != true) return;
        // A picked folder already listed as custom or found, ignoring case, is skipped.
        foreach (var folder in picker.FolderNames)
            if (!CustomProjects.Contains(folder, StringComparer.OrdinalIgnoreCase) &&
                !FoundProjects.Contains(folder, StringComparer.OrdinalIgnoreCase))
                CustomProjects.Add(folder);
    }

    private void BuildSuggestions()
    {
        var systemDrive = WindowsSystem.FixedDrives().FirstOrDefault(
            d => d.Root.Equals(Path.GetPathRoot(_app.Services.Folders.WindowsDir),
                StringComparison.OrdinalIgnoreCase));
        // The disk counts as low below a tenth free: a 500 GB drive with 40 GB free is low. It is
        // never low when no fixed drive matches the system root.
        var diskLow = systemDrive is not null &&
            systemDrive.Free < systemDrive.Total / 10;
        // Battery presence is read from the latest monitor sample, and there is none when no
        // sample exists yet.
        var hasBattery = _activity.Monitor.Latest?.Battery is not null;
        Suggestions.Clear();
        foreach (var suggestion in Onboarding.Suggestions(Use, diskLow, hasBattery))
            Suggestions.Add(suggestion);
    }
}
