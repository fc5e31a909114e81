/*
 * Holds the user's per-area help setting and resolves it so callers see only allowed modes. Mode
 * reads a stored choice but drops it back to Suggest when the area can't be turned off or has no
 * autopilot summary. Instances are immutable: With and WithoutAutopilot return fresh copies.
 * Encode and Decode turn the stored map into comma-separated Category=Mode pairs and back.
 */
namespace Dalrovan.Core.Agent;

/// <summary>
/// What assistant help the user has chosen, per area (through to full autopilot). The default
/// never acts on its own: it asks first. What's safe to turn off is decided by
/// <c>AgentCategories.CanTurnOff</c>.
/// </summary>
public sealed record AgentModes(Dictionary<AgentCategory, AgentMode>? Modes = null)
{
    /// <summary>The mode for an area, falling back to Suggest when nothing is stored or the stored
    /// choice isn't allowed for that area.</summary>
    public AgentMode Mode(AgentCategory c)
    {
        // Both a null map and a missing key give Suggest.
        var m = Modes?.GetValueOrDefault(c, AgentMode.Suggest) ?? AgentMode.Suggest;
        if (m == AgentMode.Off && !AgentCategories.CanTurnOff(c)) return AgentMode.Suggest;
        if (m == AgentMode.Autopilot && AgentCategories.AutopilotSummary(c) is null) return AgentMode.Suggest;
        return m;
    }

    /// <summary>The mode for a sort of <see cref="AgentSignal"/> Kind.</summary>
    public AgentMode ModeForKind(string kind) => Mode(AgentCategories.Of(kind));

    /// <summary>
    /// Copies the map before setting the key, so the original record's dictionary is never changed.
    /// </summary>
    public AgentModes With(AgentCategory c, AgentMode m) =>
        new(new Dictionary<AgentCategory, AgentMode>(Modes ?? new Dictionary<AgentCategory, AgentMode>())
        {
            [c] = m,
        });

    public string Encode() =>
        string.Join(",", (Modes ?? new Dictionary<AgentCategory, AgentMode>()).Select(kv => $"{kv.Key}={kv.Value}"));

    /// <summary>
    /// Pieces without exactly one '=', or with an unknown name on either side, are dropped. A null
    /// or empty string therefore yields an empty map, which means Suggest everywhere.
    /// </summary>
    public static AgentModes Decode(string s) => new(
        (s ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Split('='))
            .Where(p => p.Length == 2 && Enum.TryParse<AgentCategory>(p[0], out _) && Enum.TryParse<AgentMode>(p[1], out _))
            .ToDictionary(
                p => Enum.Parse<AgentCategory>(p[0]),
                p => Enum.Parse<AgentMode>(p[1])));

    /// <summary>True when every category reads the same as <paramref name="o"/>.</summary>
    public bool SameAs(AgentModes o) =>
        Enum.GetValues<AgentCategory>().All(c => Mode(c) == o.Mode(c));

    /// <summary>A copy with every stored autopilot choice turned back into Suggest. <see
    /// cref="Mode"/> already refuses autopilot where it can't run, so this only cleans up the
    /// stored settings.</summary>
    public AgentModes WithoutAutopilot() =>
        new((Modes ?? new Dictionary<AgentCategory, AgentMode>()).ToDictionary(
            kv => kv.Key,
            kv => kv.Value == AgentMode.Autopilot ? AgentMode.Suggest : kv.Value));
}
