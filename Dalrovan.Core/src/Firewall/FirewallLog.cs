/*
 * Keeps what the firewall did as one JSON object per line in the file it is given, and reads the
 * whole history back newest first. The app opens the same file from two pages, so all FirewallLog
 * instances share one lock. A corrupt line is skipped and the rest still load. A write that fails
 * is dropped, so a locked log never stops a chat.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalrovan.Core.Firewall;

/// <summary>
/// One thing the firewall did. Kind is one of flagged, block, confirm, approved, declined or
/// redacted; Tool is null when no tool was involved.
/// </summary>
public sealed record FirewallEvent(string Kind, string Detail, string? Tool, DateTimeOffset Date);

/// <summary>Append-only log of firewall events (JSON Lines), shown on the settings page.</summary>
public sealed class FirewallLog(string path)
{
    private static readonly object Lock = new();

    internal void Append(FirewallEvent e)
    {
        var line = JsonSerializer.Serialize(e, Json) + "\n";
        lock (Lock)
        {
            try
            {
                if (Path.GetDirectoryName(path) is { Length: > 0 } dir) Directory.CreateDirectory(dir);
                File.AppendAllText(path, line);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Losing one log line is better than failing the tool call that caused it.
            }
        }
    }

    /// <summary>Lines are written in order, so the file read backwards is newest first.</summary>
    public List<FirewallEvent> Events()
    {
        string[] lines;
        lock (Lock)
        {
            if (!File.Exists(path)) return [];
            lines = File.ReadAllLines(path);
        }
        var result = new List<FirewallEvent>();
        foreach (var line in lines.Where(l => !string.IsNullOrWhiteSpace(l)).Reverse())
        {
            try
            {
                if (JsonSerializer.Deserialize<FirewallEvent>(line, Json) is { } e) result.Add(e);
            }
            catch (JsonException)
            {
                // Skip a corrupt line rather than failing the whole history.
            }
        }
        return result;
    }

    /// <summary>Deleting a missing file doesn't throw, and the next Append recreates it.</summary>
    public void Clear()
    {
        lock (Lock) File.Delete(path);
    }

    private static readonly JsonSerializerOptions Json = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
}
