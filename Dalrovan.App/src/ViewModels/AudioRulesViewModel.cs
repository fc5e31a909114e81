/*
 * Keeps a list of audio rules built from a draft form, saves them with a rolling log to a JSON
 * file in the app's data directory, and runs them by hand or when the audio view model reports a
 * poll. The form properties feed Draft, which returns a rule only when the chosen trigger's inputs
 * are valid. Save and Toggle ask for confirmation before enabling, then pass the rule to Store.
 * Poll picks due rules from the shared Rules collection, marks daily ones with today's date, then
 * runs only the first. Every Record call writes the whole state back through Persist.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Dalrovan.Platform.Windows;

namespace Dalrovan.App.ViewModels;

public sealed class AudioRulesViewModel : ObservableObject
{
    public ObservableCollection<AudioRule> Rules { get; } = [];
    public ObservableCollection<string> LogLines { get; } = [];
    public IReadOnlyList<AudioRuleTrigger> Triggers { get; } = Enum.GetValues<AudioRuleTrigger>();
    public IReadOnlyList<AudioRuleAction> Actions { get; } = Enum.GetValues<AudioRuleAction>();
    /// <summary>
    /// Entry with an empty Id that means "whatever output is active"; Draft turns it into a rule
    /// whose OutputId is null.
    /// </summary>
    private static readonly SpeakerOutput ActiveOutput = new("", "Active output", 0, false, false);
    private readonly AppModel _app;
    private readonly SpeakerCareViewModel _audio;
    private readonly Action _open;
    private readonly string _path;
    private string? _editing;
    private string _title = "Audio workflow";
    private string _time = "22:00";
    private string _preset = "Normal";
    private AudioRuleTrigger _trigger;
    private AudioRuleAction _action = AudioRuleAction.Preset;
    private SpeakerOutput? _output = ActiveOutput;
    private double _level = 45;
    private bool _running;

    /// <summary>
    /// Order is the placeholder, then the known outputs, then the chosen target if its Id is not
    /// among them, so a rule saved for an unplugged output still shows its target here.
    /// </summary>
    public IReadOnlyList<SpeakerOutput> Outputs =>
        new[] { ActiveOutput }.Concat(_audio.Outputs)
            .Concat(_output is { Id.Length: > 0 } chosen && _audio.Outputs.All(item => item.Id != chosen.Id)
                ? [chosen] : []).ToArray();

    public IReadOnlyList<string> Presets => _audio.Presets;

    public Func<bool>? ShowReminder { get; set; }

    public AudioRulesViewModel(AppModel app, SpeakerCareViewModel audio, Action open)
    {
        _app = app;
        _audio = audio;
        _open = open;
        _path = Path.Combine(app.Services.DataDirectory, "audio-workflows.json");
        // Saved rules and log are loaded before subscribing to Polled, so the first poll already
        // sees them.
        Load();
        _audio.Polled += Poll;
        // The combined Outputs list depends on the audio outputs, so a change there is passed on.
        _audio.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(SpeakerCareViewModel.Outputs)) OnPropertyChanged(nameof(Outputs)); };
        EditCommand = new RelayCommand(p => { if (p is AudioRule r) Edit(r); });
        TemplateCommand = new RelayCommand(p => SetTemplate(p?.ToString()));
        SavePausedCommand = new RelayCommand(() => Save(false));
        EnableCommand = new RelayCommand(() => Save(true));
        ToggleCommand = new RelayCommand(p => { if (p is AudioRule r) Toggle(r); });
        RunCommand = new AsyncCommand(async p => { if (p is AudioRule r) await Run(r, false); });
        // Removal saves right away but adds no log entry.
        RemoveCommand = new RelayCommand(p => { if (p is AudioRule r && Dialogs.Confirm("Remove audio workflow?", r.Title, "Remove")) { Rules.Remove(r); Persist(); } });
        // UndoLevel returning false is reported as the output or volume having changed.
        UndoCommand = new AsyncCommand(async () => Record(await _audio.UndoLevel() ? "Previous volume restored." : "Undo skipped because the output or volume changed."));
        OpenCommand = new RelayCommand(open);
    }

    public string Name { get => _title; set => Set(ref _title, value); }
    public string Time { get => _time; set { if (Set(ref _time, value)) PreviewChanged(); } }
    public string Preset { get => _preset; set { if (Set(ref _preset, value)) PreviewChanged(); } }
    public AudioRuleTrigger Trigger { get => _trigger; set { if (Set(ref _trigger, value)) PreviewChanged(); } }
    public AudioRuleAction Action { get => _action; set { if (Set(ref _action, value)) PreviewChanged(); } }
    public SpeakerOutput? Target { get => _output; set { if (Set(ref _output, value)) PreviewChanged(); } }
    public double Level { get => _level; set { if (Set(ref _level, value)) PreviewChanged(); } }
    public string Preview => Draft()?.Summary ?? "Choose a valid time (HH:mm) and a specific output for an output trigger.";
    public RelayCommand EditCommand { get; }
    public RelayCommand TemplateCommand { get; }
    public RelayCommand SavePausedCommand { get; }
    public RelayCommand EnableCommand { get; }
    public RelayCommand ToggleCommand { get; }
    public AsyncCommand RunCommand { get; }
    public RelayCommand RemoveCommand { get; }
    public AsyncCommand UndoCommand { get; }
    public RelayCommand OpenCommand { get; }

    private void PreviewChanged() => OnPropertyChanged(nameof(Preview));

    /// <summary>
    /// Time is only parsed for Daily rules; every other trigger stores 22:00. The parse is exact,
    /// so "07:30" gives 7 and 30, while "7:30" returns null. Output triggers need a target with a
    /// real Id. Level is clamped, then truncated: 130 becomes 100 and 45.6 becomes 45. Reusing
    /// _editing keeps the Id, so Store replaces the rule instead of adding a new one.
    /// </summary>
    private AudioRule? Draft()
    {
        var at = new TimeOnly(22, 0);
        if (Trigger == AudioRuleTrigger.Daily && !TimeOnly.TryParseExact(Time, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out at)) return null;
        if (Trigger == AudioRuleTrigger.Output && string.IsNullOrEmpty(Target?.Id)) return null;
        return new AudioRule(_editing ?? Guid.NewGuid().ToString("N"), Name.Trim(), Trigger, Action, at.Hour, at.Minute,
            Target?.Id is { Length: > 0 } outputId ? outputId : null, Target?.Name ?? "active output", (int)Math.Clamp(Level, 0, 100), Preset, false);
    }

    /// <summary>
    /// _editing is cleared first so the next save creates a new rule. An unknown or null name gives
    /// a manual "Audio workflow" with the Normal preset. Level is left unchanged.
    /// </summary>
    private void SetTemplate(string? name)
    {
        _editing = null;
        Target = ActiveOutput;
        Name = name switch { "bedtime" => "Bedtime Quiet", "headphones" => "Headphones Quiet", "desk" => "Desk speakers Normal", _ => "Audio workflow" };
        Trigger = name switch { "bedtime" => AudioRuleTrigger.Daily, "headphones" => AudioRuleTrigger.Headphones, "desk" => AudioRuleTrigger.Output, _ => AudioRuleTrigger.Manual };
        Action = AudioRuleAction.Preset; Preset = name is "bedtime" or "headphones" ? "Quiet" : "Normal"; Time = "22:00";
    }

    private void Edit(AudioRule rule)
    {
        _editing = rule.Id; Name = rule.Title; Trigger = rule.Trigger; Action = rule.Action; Time = $"{rule.Hour:00}:{rule.Minute:00}";
        // An Id that is no longer listed becomes a new SpeakerOutput built from the saved Id and
        // name, so editing keeps the rule's target.
        Target = rule.OutputId is { } id ? Outputs.FirstOrDefault(o => o.Id == id) ?? new SpeakerOutput(id, rule.OutputName, 0, false, false) : ActiveOutput;
        // The target may be one Outputs only includes while it is selected, so the list is
        // refreshed.
        OnPropertyChanged(nameof(Outputs));
        Preset = rule.Preset; Level = rule.Level;
    }

    /// <summary>
    /// Text for the enable dialog. Preset rules add the preset's level for the rule's output with
    /// no decimals, for example " (30%)".
    /// </summary>
    private string Review(AudioRule rule) => rule.Summary + (rule.Action == AudioRuleAction.Preset
        ? $" ({_audio.Preset(rule.Preset, rule.OutputId):F0}%)" + (rule.OutputId is null ? " on the current output. The rule uses the active output’s saved preset at run time." : "") : "");
    /// <summary>
    /// On an invalid draft or a blank name, the form keeps its values and only a log line is
    /// written. Cancelling the enable dialog also keeps the form.
    /// </summary>
    private void Save(bool enable)
    {
        var rule = Draft();
        if (rule is null || string.IsNullOrWhiteSpace(rule.Title))
        {
            Record("Workflow wasn’t saved. Enter a name, a valid time, and a target output when required.");
            return;
        }
        if (enable && !Dialogs.Confirm("Enable audio workflow?", Review(rule), "Enable")) return;
        // LastDay is carried over from the stored rule, so editing a daily rule that already ran
        // today does not make it run again the same day.
        var existing = Rules.FirstOrDefault(r => r.Id == rule.Id); Store(rule with { Enabled = enable, LastDay = existing?.LastDay });
        SetTemplate(null);
    }
    /// <summary>
    /// Only enabling asks for confirmation; pausing happens directly.
    /// </summary>
    private void Toggle(AudioRule rule)
    {
        if (!rule.Enabled && !Dialogs.Confirm("Enable audio workflow?", Review(rule), "Enable")) return;
        Store(rule with { Enabled = !rule.Enabled });
    }
    /// <summary>
    /// Replaces the rule with the same Id in place, or appends it. Record persists the change.
    /// </summary>
    private void Store(AudioRule rule)
    {
        var index = Rules.ToList().FindIndex(r => r.Id == rule.Id);
        if (index >= 0) Rules[index] = rule; else Rules.Add(rule);
        Record(rule.Title + ": saved " + (rule.Enabled ? "and enabled" : "paused") + ".");
    }
    private async void Poll(bool routeChanged)
    {
        if (!_app.AccountAccess) return;
        // One timestamp is used for every due check and for the day stamp.
        var now = DateTime.Now;
        var day = now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var due = Rules.Where(Due).ToList();
        foreach (var daily in due.Where(r => r.Trigger == AudioRuleTrigger.Daily))
        {
            var index = Rules.IndexOf(daily);
            if (index >= 0) Rules[index] = daily with { LastDay = day };
        }
        if (due.Count > 0) Persist();
        // Only the first due rule, in Rules order, runs; the rest are logged as skipped.
        for (var i = 0; i < due.Count; i++)
        {
            var rule = due[i];
            if (i == 0) await Run(rule, true);
            else Record(rule.Title + ": skipped because another audio workflow ran first.");
        }
        // A daily rule is due only in its exact hour and minute, and only if LastDay is not today.
        // Headphones and Output rules need a route change reported by the poll.
        bool Due(AudioRule r) => r.Enabled && r.Trigger switch
        {
            AudioRuleTrigger.Daily => r.Hour == now.Hour && r.Minute == now.Minute && r.LastDay != day,
            AudioRuleTrigger.Headphones => routeChanged && _audio.Output?.Headphones == true,
            AudioRuleTrigger.Output => routeChanged && _audio.Output?.Id is { } current && current == r.OutputId,
            _ => false
        };
    }
    /// <summary>
    /// Checks run in a fixed order: busy, then Pro for automatic runs, then whether the rule's own
    /// output is active (reminders skip this check). Presets are resolved at run time for the
    /// active output. _running is cleared in finally even when an action throws.
    /// </summary>
    private async Task Run(AudioRule rule, bool auto)
    {
        if (_running) { Record(rule.Title + ": skipped because audio is busy."); return; }
        if (auto && !_app.Plan.IsPro) { Record(rule.Title + ": skipped because automated runs require Pro."); return; }
        if (rule.Action != AudioRuleAction.Reminder && rule.OutputId is not null && _audio.Output?.Id != rule.OutputId)
        { Record(rule.Title + ": skipped because " + rule.OutputName + " is not active."); return; }
        _running = true;
        try
        {
            var ok = rule.Action switch
            {
                AudioRuleAction.SetLevel => await _audio.SetLevel(rule.Level, _audio.Output?.Id),
                AudioRuleAction.Preset => await _audio.SetLevel(_audio.Preset(rule.Preset), _audio.Output?.Id),
                AudioRuleAction.Restore => await _audio.UndoLevel(),
                _ => Remind(auto)
            };
            Record(rule.Title + ": " + (ok ? "completed" : rule.Action == AudioRuleAction.Reminder ? "skipped because tray notifications are disabled" : "skipped because the output was unavailable, busy, or adjusted manually") + ".");
        }
        finally { _running = false; }
    }

    /// <summary>
    /// Automatic runs count only if ShowReminder is set and returns true. Manual runs open the page
    /// and always count as done.
    /// </summary>
    private bool Remind(bool auto)
    {
        if (auto) return ShowReminder?.Invoke() == true;
        _open();
        return true;
    }

    /// <summary>
    /// A missing file or a null result leaves the lists empty. Only the first 40 log lines are
    /// kept. After a caught error, any rules already added stay in the list.
    /// </summary>
    private void Load()
    {
        try
        {
            if (!File.Exists(_path)) return;
            var saved = JsonSerializer.Deserialize<Saved>(File.ReadAllText(_path));
            if (saved is null) return;
            foreach (var rule in saved.Rules) Rules.Add(rule);
            foreach (var line in saved.Log.Take(40)) LogLines.Add(line);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // A damaged local file shouldn’t prevent the manual workflow.
        }
    }
    /// <summary>
    /// Newest entry first, stamped with the short time, trimmed to 40, then saved.
    /// </summary>
    private void Record(string text)
    {
        LogLines.Insert(0, $"{DateTime.Now:t} · {text}");
        while (LogLines.Count > 40) LogLines.RemoveAt(LogLines.Count - 1);
        Persist();
    }
    private void Persist()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // Writing to a temporary file and then replacing the real one means a failed write
            // leaves the previous file intact.
            File.WriteAllText(_path + ".tmp", JsonSerializer.Serialize(new Saved([.. Rules], [.. LogLines])));
            File.Move(_path + ".tmp", _path, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The notice is added only when it is not already at the top. It is not saved, and it
            // may push the list past 40 until the next Record.
            if (LogLines.FirstOrDefault() != "Audio workflows couldn’t be stored.") LogLines.Insert(0, "Audio workflows couldn’t be stored.");
        }
    }
    /// <summary>
    /// Shape of the JSON file: the rules and the log lines.
    /// </summary>
    private sealed record Saved(AudioRule[] Rules, string[] Log);
}
