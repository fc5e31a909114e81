using System.Text.Json.Nodes;
using Dalrovan.Core.Agent;
using Dalrovan.Core.Assistant;

namespace Dalrovan.Tests;

public sealed class AgentTests : IDisposable
{
    private static readonly DateTime Now = new(2025, 3, 12, 14, 0, 0, DateTimeKind.Utc);
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "dalrovan-agent-" + Guid.NewGuid().ToString("N"));

    public void Dispose() { if (Directory.Exists(_dir)) Directory.Delete(_dir, true); }

    private static AgentSignal Sig(string id, int priority) =>
        new(new Suggestion(id, id + " title", "detail", priority, new SuggestionAction.Page("Home"), "Open"), id + "|fp", "why");

    private static AgentProposal Idea(ProposalTier tier) =>
        new("p1", "tidy", "Tidy Downloads", "installers pile up", tier, ["Review installers"], 0.8, Now.AddHours(1), ["junk"]);

    [Fact]
    public void Store_round_trips_state_memory_and_ideas_and_reset_forgets_them()
    {
        var store = new AgentStore(_dir);
        var st = new AgentPolicyState
        {
            Kinds = new() { ["junk"] = new KindRecord(Dismissals: 2, LastDismissed: Now, Muted: true) },
            Runs = [new AutopilotRun("r1", Now, AutopilotAction.SmartScan, "scan", "Smart Scan", Undone: true)],
            Baseline = new SignalBaseline(Now, Free: 1000),
        };
        store.SaveState(st);
        store.SaveMemory(new AgentMemory { DeclinedRoutines = ["audit:Downloads"] });
        store.SaveIdeas([Idea(ProposalTier.Act)]);
        store.Log("held", "junk", "Junk", "not notified: quiet");

        var back = new AgentStore(_dir);
        Assert.True(back.LoadState().Kinds["junk"].Muted);
        Assert.Equal(2, back.LoadState().Kinds["junk"].Dismissals);
        var run = Assert.Single(back.LoadState().Runs);
        Assert.Equal((AutopilotAction.SmartScan, true), (run.Action, run.Undone));
        Assert.Equal(1000, back.LoadState().Baseline!.Free);
        Assert.Contains("audit:Downloads", back.LoadMemory().DeclinedRoutines);
        var idea = Assert.Single(back.LoadIdeas());
        Assert.Equal((ProposalTier.Act, "Review installers", "junk"), (idea.Tier, idea.Steps[0], idea.Evidence[0]));

        back.Reset();
        Assert.Empty(back.LoadState().Kinds);
        Assert.Empty(back.LoadMemory().DeclinedRoutines);
        Assert.Empty(back.LoadIdeas());
        Assert.Empty(back.Activity(10));
    }

    [Fact]
    public void Store_reads_a_broken_file_as_empty_and_activity_is_newest_first()
    {
        Directory.CreateDirectory(_dir);
        File.WriteAllText(Path.Combine(_dir, "agent-state.json"), "{ not json");
        var store = new AgentStore(_dir);
        Assert.Empty(store.LoadState().Kinds);

        store.Log("notified", "disk-low", "first");
        store.Log("muted", "junk", "second", "third dismissal");
        store.Log("accepted", "scan", "third");
        var two = store.Activity(2);
        Assert.Equal(["third", "second"], two.Select(e => e.Title));
        Assert.Equal(("muted", "third dismissal"), (two[1].What, two[1].Note));
    }

    [Fact]
    public async Task Recorded_autopilot_run_blocks_a_repeat_and_is_acknowledged()
    {
        var engine = new AgentEngine(new AgentStore(_dir));
        await engine.RecordAutopilotAsync(Sig("scan", 1), AutopilotAction.SmartScan, "Smart Scan", Now);
        var runs = engine.Store.LoadState().Runs;
        Assert.True(Assert.Single(runs).Acknowledged);
        var ctx = new AttentionContext(Now.AddHours(2), TimeZoneInfo.Utc);
        Assert.Equal("done recently", AgentAutopilot.Blocker(AutopilotAction.SmartScan, runs, ctx));
        Assert.Equal("acted", engine.Store.Activity(1)[0].What);
    }

    private static AgentWake.Inputs Wake(string[] fps, string[]? last = null, DateTime? lastRun = null) =>
        new(fps.ToHashSet(), last ?? [], lastRun, Now);

    [Fact]
    public void Wake_needs_two_signals_something_new_and_a_pause()
    {
        Assert.Null(AgentWake.Reason(Wake(["a"])));
        Assert.Equal("first look at 2 signals", AgentWake.Reason(Wake(["a", "b"])));
        Assert.Null(AgentWake.Reason(Wake(["a", "b"], ["b", "a"], Now.AddHours(-3))));
        Assert.Null(AgentWake.Reason(Wake(["a", "b", "c"], ["a"], Now.AddMinutes(-10))));
        Assert.Equal("2 new of 3 signals", AgentWake.Reason(Wake(["a", "b", "c"], ["a"], Now.AddMinutes(-15))));
    }

    [Fact]
    public void Wake_spares_a_hot_or_draining_machine_only_for_a_local_model()
    {
        var w = Wake(["a", "b"]);
        Assert.Null(AgentWake.Reason(w with { ModelReady = false }));
        Assert.Null(AgentWake.Reason(w with { Hot = true }));
        Assert.NotNull(AgentWake.Reason(w with { Hot = true, ModelIsLocal = false }));
        Assert.Null(AgentWake.Reason(w with { OnAC = false, BatteryPercent = 30 }));
        Assert.NotNull(AgentWake.Reason(w with { OnAC = false, BatteryPercent = 80 }));
        Assert.NotNull(AgentWake.Reason(w with { OnAC = false }));
    }

    [Fact]
    public void Policy_notifies_critical_signals_within_budget_and_flags_low_ones()
    {
        var ctx = new AttentionContext(Now, TimeZoneInfo.Utc);
        var config = new AgentConfig(DailyBudget: 1);
        var (ds, st) = AgentPolicy.Decide([Sig("disk-low", 3), Sig("drive", 3), Sig("junk", 1)], ctx, new AgentPolicyState(), config);

        Assert.True(ds[0].Has(AgentChannels.Notify));
        Assert.Equal(1, ds[1].Channels);
        Assert.Equal("not notified: daily limit of 1 reached", ds[1].Note);
        Assert.Equal(1 | 4, ds[2].Channels);
        Assert.Single(st.Interruptions);

        var muted = AgentPolicy.RecordDismissal(Sig("junk", 1), new AgentPolicyState(), config with { MuteAfter = 1 }, Now).State;
        var (again, _) = AgentPolicy.Decide([Sig("junk", 1)], ctx, muted, config);
        Assert.Equal((AgentChannels.None, "muted"), (again[0].Channels, again[0].Note));
    }

    [Theory]
    [InlineData("act", ProposalTier.Act)]
    [InlineData("OBSERVE", ProposalTier.Observe)]
    [InlineData("never", ProposalTier.Never)]
    [InlineData("ask before acting", ProposalTier.Never)]
    [InlineData("automatic", ProposalTier.Act)]
    [InlineData(null, ProposalTier.Suggest)]
    public void Parser_reads_tier_wire_text_then_keywords(string? text, ProposalTier tier)
    {
        Assert.Equal(tier, AgentProposalParser.Tier(text is null ? null : JsonValue.Create(text)));
        Assert.Equal(tier.ToString().ToLowerInvariant(), AgentProposal.Wire(tier));
    }

    [Fact]
    public void Routine_offer_is_blocked_only_by_a_scheduled_workflow_with_its_prompt()
    {
        var r = new Routine("audit:SmartClean", "Clean the safe junk", RoutineRepeat.Daily, 9, DayOfWeek.Monday, 4, Now);
        var step = RoutineFinder.DraftStep(r)!;
        Assert.Single(RoutineFinder.Offers([r], new AgentMemory(), [new Workflow("w", "Mine", step, WorkflowSchedule.None)]));
        Assert.Empty(RoutineFinder.Offers([r], new AgentMemory(), [new Workflow("w", "Mine", step, WorkflowSchedule.Daily)]));
        Assert.Empty(RoutineFinder.Offers([r], new AgentMemory { DeclinedRoutines = [r.Key] }, []));
    }
}
