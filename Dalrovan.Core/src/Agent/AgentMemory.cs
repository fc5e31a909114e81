/*
 * Turns audit entries into a bounded, time-ordered list of cleanup events, skipping entries
 * already seen and those the assistant logged for itself. It also keeps a short list of check-back
 * threads. Every method returns an altered copy through with, so callers must keep the returned
 * value.
 */
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Dalrovan.Core.Assistant;
using Dalrovan.Core.Models;
using Dalrovan.Core.Safety;

namespace Dalrovan.Core.Agent;

/// <summary>Everything Dalrovan has learned from doing things, as plain data. Nothing self-modifies:
/// these lists change only when the code records real activity.</summary>
public sealed record AgentMemory
{
    public List<ActionEvent> Events { get; init; } = new();
    /// <summary>
    /// Holds the ids of every audit entry Ingest has handled, including the ones it skipped, so a
    /// rerun ignores them.
    /// </summary>
    public HashSet<Guid> AuditSeen { get; init; } = new();
    /// <summary>
    /// Routine keys that RoutineFinder.Offers never offers again.
    /// </summary>
    public HashSet<string> DeclinedRoutines { get; init; } = new();
    public List<OpenThread> Threads { get; init; } = new();

    /// <summary>
    /// Keeps only the newest MaxEvents; the 401st record pushes out the oldest.
    /// </summary>
    public AgentMemory Record(ActionEvent e) => this with { Events = Events.Append(e).TakeLast(MaxEvents).ToList() };
    /// <summary>
    /// The comparisons are strict, so a thread exactly three days old is dropped.
    /// </summary>
    public AgentMemory Pruned(DateTime now) => this with
    {
        Events = Events.Where(e => now - e.AtUtc < TimeSpan.FromDays(KeepDays)).ToList(),
        Threads = Threads.Where(t => now - t.AtUtc < TimeSpan.FromDays(ThreadDays)).ToList()
    };
    /// <summary>
    /// Replaces any thread with the same title, puts the new one last and keeps the newest five.
    /// </summary>
    public AgentMemory WithThread(OpenThread t) =>
        this with { Threads = Threads.Where(x => x.Title != t.Title).Append(t).TakeLast(5).ToList() };

    public const int MaxEvents = 400;
    /// <summary>Three months.</summary>
    public const int KeepDays = 90;
    public const int ThreadDays = 3;

    /// <summary>
    /// The plan item and the prompt for a kind of cleanup, or <c>null</c> when there is none.
    /// </summary>
    public static (string Text, string Prompt)? StepFor(CleanupKind k) => k switch
    {
        CleanupKind.SmartClean => ("Clean the safe junk", "Run a smart scan and clean the safe junk."),
        CleanupKind.RecycleBinEmptied => ("Empty the Recycle Bin", "Tell me how much is in the Recycle Bin, then empty it."),
        CleanupKind.LargeFiles => ("Review large files", "Find large files I might not need any more."),
        CleanupKind.Duplicates => ("Find duplicates", "Find duplicate files and show me which copies could go."),
        CleanupKind.Downloads => ("Tidy Downloads", "Review my Downloads folder and offer to remove installers and old files."),
        _ => null,
    };

    /// <summary>
    /// Pull new things out of the audit log. Keyed on the entry's id, so running this again is free and
    /// never counts the same action twice.
    ///
    /// Deliberately the audit trail and not some separate usage log, so whatever it remembers is
    /// something the user could already see.
    /// </summary>
    public AgentMemory Ingest(IEnumerable<AuditEntry> audit)
    {
        var m = this;
        var seen = new HashSet<Guid>(AuditSeen);
        // Sorting by date makes events arrive in time order, so Record's TakeLast keeps the
        // newest.
        foreach (var a in audit.OrderBy(a => a.DateUtc))
        {
            // The id is marked seen before the filters below, so skipped rows are never looked at
            // again.
            if (!seen.Add(a.Id)) continue;

            // Autopilot, Assistant and Technician rows are actions Dalrovan chose to do, logged as such. Recording
            // those as the user's habit would be circular: the routine would find itself.
            if (a.Summary.StartsWith("Autopilot:", StringComparison.Ordinal) ||
                a.Summary.StartsWith("Assistant", StringComparison.Ordinal) ||
                a.Summary.StartsWith("Technician:", StringComparison.Ordinal))
                continue;

            // Kinds with no plan item are not recorded; the stored title is the plan item text,
            // keyed as "audit:" plus the kind.
            if (StepFor(a.Kind) is (var title, _))
                m = m.Record(new ActionEvent("audit:" + a.Kind, title, a.DateUtc));
        }
        return m with { AuditSeen = seen };
    }
}
