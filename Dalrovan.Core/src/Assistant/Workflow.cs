/*
 * Holds saved prompts with an optional daily or weekly schedule and keeps them as a single
 * indented JSON list. IsDue decides from the last run time whether a scheduled workflow should run
 * again. WorkflowStore changes the list by reading the whole file, editing the list in memory and
 * writing it all back. Each write goes to a temporary file first, which is then moved over the
 * real one. Templates are fixed starters with stable ids.
 */
using System.Text.Json;

namespace Dalrovan.Core.Assistant;

/// <summary>
/// A saved chat prompt you run again with one tap: an emergency list like
/// "Free up space now", or "Find my PC's most urgent problems". A workflow is just a prompt,
/// so it goes through the same assistant checks as any other message.
/// </summary>
public enum WorkflowSchedule { None, Daily, Weekly }

/// <summary>
/// LastRunUtc null means never run, so a scheduled workflow is due at once. A daily run at 09:00 is
/// due again from 08:00 the next day, because of the 23-hour gap. A weekly run is due after 6.9
/// days, which is 165.6 hours. A workflow with no schedule is never due.
/// </summary>
public sealed record Workflow(
    string Id,
    string Title,
    string Prompt,
    WorkflowSchedule Schedule = WorkflowSchedule.None,
    bool AskBeforeRunning = true,
    DateTime? LastRunUtc = null,
    string? LastResult = null)
{
    /// <summary>Is a scheduled run due? Allows last-run jitter so a 9am run doesn't drift past midnight.</summary>
    public bool IsDue(DateTime nowUtc)
        => Schedule switch
        {
            WorkflowSchedule.Daily => LastRunUtc is not { } d || nowUtc - d >= TimeSpan.FromHours(23),
            WorkflowSchedule.Weekly => LastRunUtc is not { } w || nowUtc - w >= TimeSpan.FromDays(6.9),
            _ => false,
        };
}

/// <summary>Where workflows live (<c>workflows.json</c> in the data directory).</summary>
public sealed class WorkflowStore
{
    private string dataDirectory;

    private readonly string _file;

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public WorkflowStore(string dataDirectory)
    {
        this.dataDirectory = dataDirectory;
        _file = Path.Combine(this.dataDirectory, "workflows.json");
    }

    /// <summary>
    /// A missing file, a JSON null, malformed JSON or an IO error all return an empty list, so a
    /// broken file reads as no workflows and the next Save replaces it.
    /// </summary>
    public List<Workflow> All()
    {
        try
        {
            return File.Exists(_file)
                ? JsonSerializer.Deserialize<List<Workflow>>(File.ReadAllText(_file), Json) ?? []
                : [];
        }
        catch (Exception e) when (e is JsonException or IOException) { return []; }
    }

    /// <summary>
    /// The directory is created first because the first save may find none. Writing to ".tmp" and
    /// then moving it over with overwrite replaces the file in one step, instead of writing the
    /// real file partway.
    /// </summary>
    public void Save(IEnumerable<Workflow> workflows)
    {
        Directory.CreateDirectory(dataDirectory);
        File.WriteAllText(_file + ".tmp", JsonSerializer.Serialize(workflows.ToList(), Json));
        File.Move(_file + ".tmp", _file, overwrite: true);
    }

    /// <summary>
    /// The workflow replaces every entry with the same Id and is added at the end, so an edited
    /// workflow moves to the last place in the list.
    /// </summary>
    public void Upsert(Workflow w)
    {
        var all = All();
        all.RemoveAll(x => x.Id == w.Id);
        all.Add(w);
        Save(all);
    }

    /// <summary>
    /// An unknown id still rewrites the file with the same content.
    /// </summary>
    public void Delete(string id)
    {
        var all = All();
        all.RemoveAll(x => x.Id == id);
        Save(all);
    }

    /// <summary>Ready-made prompts for the folder ("Start with a template"). Ids are stable on purpose.</summary>
    public static readonly IReadOnlyList<Workflow> Templates =
    [
        new("t-morning", "Morning check",
            "Give me today's brief and the one thing most worth doing.", WorkflowSchedule.Daily),
        new("t-space", "Find space to free",
            "Find safe junk and the largest files I could remove, and tell me how much space each would free."),
        new("t-dev", "End-of-day dev tidy",
            "List dev servers, build daemons, emulators and containers still running, with how much memory each uses.", WorkflowSchedule.Daily),
        new("t-growth", "What grew this week",
            "What took up more space this week, and is any of it safe to clean?", WorkflowSchedule.Weekly),
        new("t-downloads", "Tidy Downloads",
            "Which installers and old files in Downloads have I probably finished with?"),
        new("t-health", "PC health check",
            "How are CPU, memory, battery and drives doing right now? Anything to worry about?"),
        new("t-big", "Large files review",
            "Show my largest files over 1 GB that I haven't changed in 6 months."),
        new("t-dupes", "Duplicate check",
            "How much space do duplicate files use, and which groups are biggest?"),
    ];
}
