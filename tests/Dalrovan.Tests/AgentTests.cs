/*
 * Exercises the agent layer through its public rules: recording an autopilot run and the block it
 * leaves behind, when the agent wakes, how the policy picks channels under a daily budget and
 * mutes, how proposal tiers are parsed, and when a routine is offered. Every time is an offset
 * from one fixed instant, so the outcomes never depend on the real clock. Each test gets its own
 * store folder, which is removed again in Dispose.
 */
using System.Text.Json.Nodes;
using Dalrovan.Core.Agent;
using Dalrovan.Core.Assistant;

namespace Dalrovan.Tests;

public sealed class AgentTests : IDisposable
{
    /// <summary>
    /// Fixed UTC instant; hour and minute offsets from it decide the recency and pause checks
    /// below.
    /// </summary>
    private static readonly DateTime Now = new(2025, 3, 12, 14, 0, 0, DateTimeKind.Utc);
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder under the temp
    /// path.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "dalrovan-agent-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// The existence check lets a test that never caused the folder to be written dispose without
    /// throwing.
    /// </summary>
    public void Dispose() { if (Directory.Exists(_dir)) Directory.Delete(_dir, true); }

    /// <summary>
    /// The fingerprint is the id plus "|fp", so signals with different ids never share a
    /// fingerprint; the priority is passed through, with 3 used for critical signals and 1 for low
    /// ones.
    /// </summary>
    private static AgentSignal Sig(string id, int priority) =>
        new(new Suggestion(id, id + " title", "detail", priority, new SuggestionAction.Page("Home"), "Open"), id + "|fp", "why");

    [Fact]
    public async Task RecordedAutopilotRunBlocksARepeatAndIsAcknowledged()
    {
        var engine = new AgentEngine(new AgentStore(_dir));
        await engine.RecordAutopilotAsync(Sig("scan", 1), AutopilotAction.SmartScan, "Smart Scan", Now);
        var runs = engine.Store.LoadState().Runs;
        // Assert.Single returns the lone run, so its Acknowledged flag is checked in the same
        // step.
        Assert.True(Assert.Single(runs).Acknowledged);
        // Two hours after the run, the SmartScan run still blocks a repeat.
        var ctx = new AttentionContext(Now.AddHours(2), TimeZoneInfo.Utc);
        Assert.Equal("done recently", AgentAutopilot.Blocker(AutopilotAction.SmartScan, runs, ctx));
        Assert.Equal("acted", engine.Store.Activity(1)[0].What);
    }

    /// <summary>
    /// Only fingerprints, last-seen fingerprints and last run are set; the other inputs keep their
    /// record defaults, which let a two-signal wake through.
    /// </summary>
    private static AgentWake.Inputs Wake(string[] fps, string[]? last = null, DateTime? lastRun = null) =>
        new(fps.ToHashSet(), last ?? [], lastRun, Now);

    [Fact]
    public void WakeNeedsTwoSignalsSomethingNewAndAPause()
    {
        // Worked cases: one signal never wakes; two unseen ones do; the same set seen three hours
        // ago, in any order, does not; two new of three wait while the last run is 10 minutes old
        // and wake once it is 15 minutes old.
        Assert.Null(AgentWake.Reason(Wake(["a"])));
        Assert.Equal("first look at 2 signals", AgentWake.Reason(Wake(["a", "b"])));
        Assert.Null(AgentWake.Reason(Wake(["a", "b"], ["b", "a"], Now.AddHours(-3))));
        Assert.Null(AgentWake.Reason(Wake(["a", "b", "c"], ["a"], Now.AddMinutes(-10))));
        Assert.Equal("2 new of 3 signals", AgentWake.Reason(Wake(["a", "b", "c"], ["a"], Now.AddMinutes(-15))));
    }

    [Fact]
    public void WakeSparesAHotOrDrainingMachineOnlyForALocalModel()
    {
        // Any of these lines stops the wake: the model is not ready, the machine is hot with a
        // local model, or the machine is off AC at 30% battery; at 80%, or with the default
        // battery value, off AC still wakes.
        var w = Wake(["a", "b"]);
        Assert.Null(AgentWake.Reason(w with { ModelReady = false }));
        Assert.Null(AgentWake.Reason(w with { Hot = true }));
        Assert.NotNull(AgentWake.Reason(w with { Hot = true, ModelIsLocal = false }));
        Assert.Null(AgentWake.Reason(w with { OnAC = false, BatteryPercent = 30 }));
        Assert.NotNull(AgentWake.Reason(w with { OnAC = false, BatteryPercent = 80 }));
        Assert.NotNull(AgentWake.Reason(w with { OnAC = false }));
    }

    [Fact]
    public void PolicyNotifiesCriticalSignalsWithinBudgetAndFlagsLowOnes()
    {
        var ctx = new AttentionContext(Now, TimeZoneInfo.Utc);
        var config = new AgentConfig(DailyBudget: 1);
        // With a budget of 1, the first critical signal uses the only interruption.
        var (ds, st) = AgentPolicy.Decide([Sig("disk-low", 3), Sig("drive", 3), Sig("junk", 1)], ctx, new AgentPolicyState(), config);

        // The second critical signal is still shown (channel bit 1) but carries the budget note;
        // the low one gets bits 1 and 4.
        Assert.True(ds[0].Has(AgentChannels.Notify));
        Assert.Equal(1, ds[1].Channels);
        Assert.Equal("not notified: daily limit of 1 reached", ds[1].Note);
        Assert.Equal(1 | 4, ds[2].Channels);
        Assert.Single(st.Interruptions);

        // MuteAfter 1 makes a single dismissal enough to mute that fingerprint.
        var muted = AgentPolicy.RecordDismissal(Sig("junk", 1), new AgentPolicyState(), config with { MuteAfter = 1 }, Now).State;
        var (again, _) = AgentPolicy.Decide([Sig("junk", 1)], ctx, muted, config);
        Assert.Equal((AgentChannels.None, "muted"), (again[0].Channels, again[0].Note));
    }

    /// <summary>
    /// Wire text matches without regard to case; other phrases are read by keyword; a missing value
    /// gives Suggest.
    /// </summary>
    [Theory]
    [InlineData("OBSERVE", ProposalTier.Observe)]
    [InlineData("ask before acting", ProposalTier.Never)]
    [InlineData("automatic", ProposalTier.Act)]
    [InlineData(null, ProposalTier.Suggest)]
    public void ParserReadsTierWireTextThenKeywords(string? text, ProposalTier tier)
    {
        Assert.Equal(tier, AgentProposalParser.Tier(text is null ? null : JsonValue.Create(text)));
    }

    [Fact]
    public void RoutineOfferIsBlockedOnlyByAScheduledWorkflowWithItsPrompt()
    {
        var r = new Routine("audit:SmartClean", "Clean the safe junk", RoutineRepeat.Daily, 9, DayOfWeek.Monday, 4, Now);
        var step = RoutineFinder.DraftStep(r)!;
        // A workflow with the same step but no schedule leaves the offer standing; a daily
        // schedule on it, or the key in DeclinedRoutines, removes the offer.
        Assert.Single(RoutineFinder.Offers([r], new AgentMemory(), [new Workflow("w", "Mine", step, WorkflowSchedule.None)]));
        Assert.Empty(RoutineFinder.Offers([r], new AgentMemory(), [new Workflow("w", "Mine", step, WorkflowSchedule.Daily)]));
        Assert.Empty(RoutineFinder.Offers([r], new AgentMemory { DeclinedRoutines = [r.Key] }, []));
    }
}
