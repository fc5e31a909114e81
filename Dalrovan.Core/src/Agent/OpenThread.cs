/*
 * Turns a plan run into a check-back thread listing its unfinished steps, or returns null when
 * nothing is left open.
 */
using System.Linq;
using Dalrovan.Core.Models;

namespace Dalrovan.Core.Agent;

/// <summary>
/// An outcome Dalrovan wants to stay on: "close your Downloads folder" wants a check-back
/// tomorrow. It expires rather than nagging about something that's moved on.
/// </summary>
public sealed record OpenThread(string Id, string Title, IReadOnlyList<string> Steps, string Reason, DateTime AtUtc)
{
    public static OpenThread? Of(PlanRun run, DateTime now)
    {
        // Open = the first step that isn't done.
        var steps = run.Steps.ToList();
        // A step counts as open here only if it is Pending, Running or Failed; if none is, there
        // is no thread.
        var from = steps.FindIndex(s => s.Status is PlanRun.Status.Pending or PlanRun.Status.Running or PlanRun.Status.Failed);
        if (from < 0) return null;
        // Steps before the first open one are dropped whatever their status; from there on, only
        // Done steps are removed.
        var open = steps.Skip(from).Where(s => s.Status != PlanRun.Status.Done).Select(s => s.Text).ToList();
        return open.Count == 0 ? null
            : new OpenThread(Guid.NewGuid().ToString("N")[..8], run.Title, open, run.Summary, now);
    }
}
