/*
 * Checks CustomRunbooks: importing an encoded runbook, which is stored switched off with its
 * source label, refusing one that names an unknown task, and recording tasks as they run into a
 * draft that is not saved by itself.
 */
using Dalrovan.Core.Tech;

namespace Dalrovan.Tests;

public sealed class CustomRunbooksTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("runbooks").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// A blank runbook with one known step, flushDns.
    /// </summary>
    static CustomRunbook Sample() =>
        CustomRunbooks.Blank() with { Title = "Fix the web", About = "Clears the DNS cache.", Steps = [new("flushDns", null)] };

    [Fact]
    public void ImportKeepsASafeRunbookSwitchedOffWithItsSource()
    {
        var books = new CustomRunbooks(_dir);
        var changed = 0;
        books.Changed += () => changed++;

        // Import returns null on success; reading back through a new instance shows the runbook
        // was stored.
        Assert.Null(books.Import(Sample().Encoded(), "From Ana, Support"));

        var stored = Assert.Single(new CustomRunbooks(_dir).All);
        Assert.Equal((RunbookSource.Shared, false, "From Ana, Support"), (stored.Source, stored.Enabled, stored.From));
        Assert.Equal(1, changed);
    }

    [Fact]
    public void ImportRefusesARunbookWithAnUnknownTask()
    {
        var books = new CustomRunbooks(_dir);
        var text = (Sample() with { Steps = [new("formatDrive", null)] }).Encoded();
        // The refusal message is the one Explain gives for "task", and nothing is stored.
        Assert.Equal(CustomRunbook.Explain("task"), books.Import(text, null));
        Assert.Empty(books.All);
    }

    [Fact]
    public void RecordingDraftsTheKnownTasksThatRanWhileItWasOn()
    {
        var books = new CustomRunbooks(_dir);
        // A task that runs before recording starts is not captured.
        books.Ran("flushDns");
        Assert.False(books.IsRecording);

        books.StartRecording();
        foreach (var id in new[] { "flushDns", "flushDns", "noSuchTask", "iconCache" }) books.Ran(id);
        Assert.True(books.IsRecording);
        // Three of the four runs count; noSuchTask does not, and the draft keeps flushDns only
        // once.
        Assert.Equal(3, books.Recorded);

        var draft = books.StopRecording();
        Assert.False(books.IsRecording);
        Assert.Equal(0, books.Recorded);
        Assert.NotNull(draft);
        Assert.Equal(["flushDns", "iconCache"], draft.Steps.Select(s => s.Task));
        Assert.Empty(draft.Problems(RunbookSource.Own));
        // Stopping gives a draft only; the stored list stays empty.
        Assert.Empty(books.All);

        books.StartRecording();
        // A recording with nothing in it gives no draft.
        Assert.Null(books.StopRecording());
    }
}
