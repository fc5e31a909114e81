/*
 * Checks how BackgroundOptimizer.PickApps chooses apps: exclusions that override heavy use, a
 * floor below which an app counts as idle, and ordering by the busiest resource, each pick having
 * a reason and a headline.
 */
using Dalrovan.Core.Activity;

namespace Dalrovan.Tests;

public class BackgroundOptimizerTests
{
    /// <summary>
    /// The defaults describe an idle, observed background app running for 30 minutes, so each test
    /// changes only the factor it checks.
    /// </summary>
    private static BackgroundOptimizer.App App(string name, double cpu = 0, long memory = 0, double disk = 0,
        bool skip = false, bool front = false, double minutes = 30, bool observed = true) =>
        new(name, name + " app", cpu, memory, disk, skip, front, minutes, observed);

    [Fact]
    public void ForegroundSkippedAndUnobservedAppsAreNeverPicked()
    {
        // Every app here uses 80% CPU and is ruled out by exactly one trait; the last one has run
        // for only one minute.
        var result = BackgroundOptimizer.PickApps([
            App("front", cpu: 80, front: true),
            App("skipped", cpu: 80, skip: true),
            App("unseen", cpu: 80, observed: false),
            App("recent", cpu: 80, minutes: 1)]);
        Assert.Empty(result.Picks);
        Assert.Contains("Nothing", result.Headline);
    }

    [Fact]
    public void IdleAppsAreNotPicked()
    {
        // 0.5% CPU, 50 MiB of memory and 1000 units of disk are all too little to pick the app.
        var result = BackgroundOptimizer.PickApps([App("idle", cpu: 0.5, memory: 50L << 20, disk: 1000)]);
        Assert.Empty(result.Picks);
    }

    [Fact]
    public void BusiestAppsComeFirstWithAReason()
    {
        var result = BackgroundOptimizer.PickApps([
            App("memory", memory: 2L << 30),
            App("cpu", cpu: 60),
            App("disk", disk: 2 << 20)]);
        // The apps are given in the order memory, cpu, disk, yet come back as cpu, memory, disk.
        Assert.Equal(["cpu", "memory", "disk"], result.Picks.Select(p => p.Key));
        Assert.Equal("cpu app", result.Picks[0].Name);
        Assert.Contains("60% CPU", result.Picks[0].Reason);
        Assert.StartsWith("3 background apps", result.Headline);
    }
}
