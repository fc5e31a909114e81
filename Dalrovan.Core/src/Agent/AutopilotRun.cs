namespace Dalrovan.Core.Agent;

/// <summary>
/// A quiet repair Dalrovan carried out, remembered so nothing happens behind the user's back.
/// </summary>
public sealed record AutopilotRun(
    string Id,
    DateTime AtUtc,
    AutopilotAction Action,
    string Kind,
    string Summary,
    bool Undone = false,
    bool Acknowledged = false)
{
    /// <summary>Always false.</summary>
    public bool Undoable => false;
}
