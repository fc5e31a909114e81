/*
 * Keeps the agent's memory as files in the data directory: the policy state, the learned memory
 * and the model's saved ideas each as one indented JSON file, and the activity log as one JSON
 * object per line. Whole files are written to a temporary file first and then moved over the real
 * one. A missing or broken file reads as empty, so the next save replaces it. Enums are stored by
 * name. Reset deletes all four files; settings live elsewhere and stay.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalrovan.Core.Agent;

/// <summary>One line of the agent's activity log: what it did, to which kind, and why.</summary>
public sealed record AgentLogEntry(DateTime AtUtc, string What, string Kind, string Title, string? Note = null);

/// <summary>Where the agent keeps what it learned (<c>agent-*.json</c> in the data directory).</summary>
public sealed class AgentStore(string dataDirectory)
{
    private string StateFile => Path.Combine(dataDirectory, "agent-state.json");
    private string MemoryFile => Path.Combine(dataDirectory, "agent-memory.json");
    private string IdeasFile => Path.Combine(dataDirectory, "agent-ideas.json");
    private string LogFile => Path.Combine(dataDirectory, "agent-log.jsonl");

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };
    private static readonly JsonSerializerOptions Line = new() { Converters = { new JsonStringEnumConverter() } };
    /// <summary>
    /// Per instance, like TechLog: the engine and a settings page may each hold a store.
    /// </summary>
    private readonly object _lock = new();

    public AgentPolicyState LoadState() => Read<AgentPolicyState>(StateFile) ?? new();
    public void SaveState(AgentPolicyState s) => Write(StateFile, s);
    public AgentMemory LoadMemory() => Read<AgentMemory>(MemoryFile) ?? new();
    public void SaveMemory(AgentMemory m) => Write(MemoryFile, m);
    public List<AgentProposal> LoadIdeas() => Read<List<AgentProposal>>(IdeasFile) ?? [];
    /// <summary>Replaces the saved ideas; a think pass keeps only its latest survivors.</summary>
    public void SaveIdeas(List<AgentProposal> ideas) => Write(IdeasFile, ideas);

    /// <summary>
    /// Appends one line stamped now. Past 600 lines the file is cut back to the newest 500.
    /// </summary>
    public void Log(string what, string kind, string title, string? note = null)
    {
        lock (_lock)
        {
            Directory.CreateDirectory(dataDirectory);
            File.AppendAllText(LogFile, JsonSerializer.Serialize(new AgentLogEntry(DateTime.UtcNow, what, kind, title, note), Line) + "\n");
            var lines = File.ReadAllLines(LogFile);
            if (lines.Length > 600) File.WriteAllLines(LogFile, lines[^500..]);
        }
    }

    /// <summary>The newest <paramref name="max"/> log entries, newest first. A bad line never hides the rest.</summary>
    public List<AgentLogEntry> Activity(int max)
    {
        lock (_lock)
        {
            if (!File.Exists(LogFile)) return [];
            var lines = File.ReadAllLines(LogFile);
            var list = new List<AgentLogEntry>();
            for (var i = lines.Length - 1; i >= 0 && list.Count < max; i--)
                try { if (JsonSerializer.Deserialize<AgentLogEntry>(lines[i], Line) is { } e) list.Add(e); }
                catch (JsonException) { }
            return list;
        }
    }

    /// <summary>Forgets everything learned: back-offs, mutes, routines, threads, ideas and the log.</summary>
    public void Reset()
    {
        lock (_lock)
            foreach (var f in new[] { StateFile, MemoryFile, IdeasFile, LogFile })
                if (File.Exists(f)) File.Delete(f);
    }

    /// <summary>
    /// A missing file, a JSON null, malformed JSON or an IO error all read as null.
    /// </summary>
    private T? Read<T>(string file) where T : class
    {
        lock (_lock)
        {
            try { return File.Exists(file) ? JsonSerializer.Deserialize<T>(File.ReadAllText(file), Json) : null; }
            catch (Exception e) when (e is JsonException or IOException) { return null; }
        }
    }

    private void Write<T>(string file, T value)
    {
        lock (_lock)
        {
            Directory.CreateDirectory(dataDirectory);
            File.WriteAllText(file + ".tmp", JsonSerializer.Serialize(value, Json));
            File.Move(file + ".tmp", file, overwrite: true);
        }
    }
}
