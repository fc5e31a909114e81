/*
 * The user's runbooks as the app holds them: CustomRunbookStore's file underneath, and one Changed
 * event after every write so each page and the agent see the same list. Import reads a shared
 * runbook's text, checks it the way a stranger's runbook is checked (CustomRunbook.Problems with
 * RunbookSource.Shared, which includes InjectionGuard), and keeps it switched off, or returns the
 * sentence that says why not. Recording notes each maintenance task reported through Ran while it is
 * on; StopRecording drafts a runbook from them with CustomRunbook.DraftSteps.
 */
namespace Dalrovan.Core.Tech;

/// <summary>The user's own and shared runbooks, kept on disk, plus the recorder that drafts one
/// from the maintenance tasks that worked.</summary>
public sealed class CustomRunbooks(string dir)
{
    readonly CustomRunbookStore _store = new(dir);
    readonly object _lock = new();
    List<string>? _recording;

    /// <summary>Every stored runbook, read from disk on each call.</summary>
    public List<StoredRunbook> All => _store.All();

    /// <summary>Raised after the list is written and when recording starts or stops.</summary>
    public event Action? Changed;

    public bool IsRecording { get { lock (_lock) return _recording is not null; } }

    /// <summary>How many tasks the current recording has noted so far.</summary>
    public int Recorded { get { lock (_lock) return _recording?.Count ?? 0; } }

    /// <summary>A new runbook to fill in: a fresh id, started by hand, asking whether it worked.</summary>
    public static CustomRunbook Blank() => new(CustomRunbook.NewId(), "", "", CustomRunbook.ThisPlatform,
        "ask", new CustomWhen("manual"), [], "ask", "");

    public void Delete(string id) => Write(All.Where(s => s.Runbook.Id != id).ToList());

    public void Enable(string id, bool on) =>
        Write(All.Select(s => s.Runbook.Id == id ? s with { Enabled = on } : s).ToList());

    /// <summary>Replaces the runbook with the same id, or adds it at the end.</summary>
    public void Save(StoredRunbook runbook)
    {
        var list = All;
        var i = list.FindIndex(s => s.Runbook.Id == runbook.Runbook.Id);
        if (i < 0) list.Add(runbook); else list[i] = runbook;
        Write(list);
    }

    /// <summary>Adds a runbook somebody shared, switched off until the user turns it on. Returns
    /// null when it was added, or the reason it was refused; a refused one changes nothing.</summary>
    public string? Import(string json, string? from)
    {
        if (CustomRunbook.Parse(json) is not { } runbook) return CustomRunbook.Explain("file");
        if (runbook.Problems(RunbookSource.Shared) is [var first, ..]) return CustomRunbook.Explain(first);
        Write(CustomRunbookStore.Adding(new(runbook, RunbookSource.Shared, false, from), All));
        return null;
    }

    public void StartRecording()
    {
        lock (_lock) _recording = [];
        Changed?.Invoke();
    }

    /// <summary>Ends the recording: a draft made of the tasks noted, or null when none was.</summary>
    public CustomRunbook? StopRecording()
    {
        List<string> ran;
        lock (_lock) { ran = _recording ?? []; _recording = null; }
        Changed?.Invoke();
        var steps = CustomRunbook.DraftSteps(ran, CustomRunbook.Tasks);
        return steps.Count == 0 ? null : Blank() with { Title = $"Recorded {DateTime.Now:d MMM}", Steps = steps };
    }

    /// <summary>A maintenance task finished and worked; noted while recording, ignored otherwise.</summary>
    public void Ran(string taskId)
    {
        lock (_lock) if (_recording is not null && CustomRunbook.Tasks.ContainsKey(taskId)) _recording.Add(taskId);
    }

    void Write(List<StoredRunbook> list)
    {
        _store.Save(list);
        Changed?.Invoke();
    }
}
