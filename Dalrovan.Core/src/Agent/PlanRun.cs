/*
 * Models a numbered request as immutable steps that move from Pending through Running to an
 * outcome. The host calls Start, runs the step with Prompt, then calls Finish. Every call returns
 * a new PlanRun. A declined or failed step, or Cancel, marks all still-pending steps Skipped,
 * which ends NextIndex.
 */
namespace Dalrovan.Core.Agent;

/// <summary>
/// A numbered, multi-step request (“1) clear my temp files 2) scan 3) open the crash log”) carried
/// out one confirmable step at a time, so it never smuggles through mass-action permission that a
/// single request wouldn't get. Pure data; the host wraps each step in the normal confirmation
/// flow and feeds the outcome back in.
/// </summary>
public sealed record PlanRun(string Id, string Title, IReadOnlyList<PlanRun.Step> Steps, bool Cancelled = false)
{
    public enum Status { Pending, Running, Done, Declined, Failed, Skipped }

    /// <summary>A step: the text shown to the user and whether it contains words that call for
    /// asking the user first.</summary>
    public sealed record Step(string Text, bool Asks, Status Status = Status.Pending, string? Note = null);

    /// <summary>
    /// The Id is the first eight hex characters of a new GUID. A step asks first when its text
    /// matches AgentGate.NeverWords.
    /// </summary>
    public static PlanRun Of(string title, IEnumerable<string> steps) =>
        new(Guid.NewGuid().ToString("N")[..8], title,
            steps.Select(s => new Step(s, AgentGate.NeverWords.IsMatch(s))).ToList());

    /// <summary>Index of the next step to run, or null when there's nothing left to do.</summary>
    public int? NextIndex => Cancelled ? null
        : Steps.ToList() is var list && list.FindIndex(s => s.Status == Status.Pending) is var i && i >= 0 ? i : null;

    /// <summary>
    /// A step left Running keeps the plan unfinished even when nothing is pending.
    /// </summary>
    public bool IsFinished => NextIndex is null && Steps.All(s => s.Status != Status.Running);

    /// <summary>A copy with step <paramref name="i"/> transformed.</summary>
    private PlanRun Set(int i, Func<Step, Step> f) =>
        this with { Steps = Steps.Select((s, j) => j == i ? f(s) : s).ToList() };

    /// <summary>A copy with every step still pending marked skipped.</summary>
    private PlanRun SkipRest(string note) =>
        this with { Steps = Steps.Select(s => s.Status == Status.Pending ? s with { Status = Status.Skipped, Note = note } : s).ToList() };

    /// <summary>
    /// Only the status changes. An index outside the list matches no step and returns an unchanged
    /// copy.
    /// </summary>
    public PlanRun Start(int i) => Set(i, s => s with { Status = Status.Running });

    /// <summary>Records an outcome; declining or a failure drops the rest of the plan, since the
    /// later steps were written against the earlier ones.</summary>
    public PlanRun Finish(int i, Status st, string? note = null)
    {
        // SkipRest touches only Pending steps, so the finished step keeps the status and note just
        // set.
        var done = Set(i, s => s with { Status = st, Note = note });
        return st switch
        {
            Status.Declined => done.SkipRest("Stopped because you declined a step."),
            Status.Failed => done.SkipRest("Stopped after a step failed."),
            _ => done,
        };
    }

    /// <summary>
    /// Cancelled makes NextIndex null at once, and skipping the pending steps keeps their statuses
    /// in line with that.
    /// </summary>
    public PlanRun Cancel() => (this with { Cancelled = true }).SkipRest("Stopped.");

    /// <summary>What to tell the assistant when running step <paramref name="i"/> — one step only,
    /// with a reminder that anything destructive must go through its normal confirmation.</summary>
    public string Prompt(int i) =>
        $"Step {i + 1} of {Steps.Count} of the plan “{Title}”: {Steps[i].Text}\n" +
        "Do only this step now, then say in one sentence what happened. If it removes, moves, sends or changes " +
        "anything, use the tool so I'm asked to confirm. Don't start the other steps.";

    /// <summary>How it ended, in a sentence the audit log and the chat can show.</summary>
    public string Summary
    {
        get
        {
            // Checks run in a fixed order: cancellation, then a declined step, then a failed one.
            // So a cancelled plan that also has a declined step still reads as stopped after its
            // done count.
            var list = Steps.ToList();
            var ok = list.Count(s => s.Status == Status.Done);
            if (Cancelled) return $"Stopped after {ok} of {Steps.Count} steps.";
            var declined = list.FindIndex(s => s.Status == Status.Declined);
            if (declined >= 0) return $"Stopped: you declined step {declined + 1}.";
            var failed = list.FindIndex(s => s.Status == Status.Failed);
            if (failed >= 0) return $"Stopped: step {failed + 1} didn't work.";
            // Step numbers shown are one-based. With three steps and NextIndex 1, the text is
            // "Step 2 of 3…".
            return IsFinished ? $"Done: all {Steps.Count} steps." : $"Step {NextIndex.GetValueOrDefault() + 1} of {Steps.Count}…";
        }
    }
}
