/*
 * Stores self-check runs as one JSON array in self-checks.json in the given directory; Add
 * rewrites the whole file from what All returns.
 */
using System.Text.Json;

namespace Dalrovan.Core.Tech;

/// <summary>
/// Keeps the last hundred self-check runs.
/// </summary>
public sealed class SelfCheckStore
{
    private readonly string _path;
    public SelfCheckStore(string directory) => _path = Path.Combine(directory, "self-checks.json");

    // A missing or damaged file reads as an empty history rather than failing.
    public List<TrackRecord.Run> All()
    {
        try
        {
            return !File.Exists(_path) ? []
                : JsonSerializer.Deserialize<List<TrackRecord.Run>>(File.ReadAllText(_path)) ?? [];
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    /// <summary>
    /// With 100 runs stored, adding one drops the oldest. A damaged file reads as empty, so Add
    /// replaces it with only the new run.
    /// </summary>
    public void Add(TrackRecord.Run r) => File.WriteAllText(_path, JsonSerializer.Serialize(All().Append(r).TakeLast(TrackRecord.Keep)));
}
