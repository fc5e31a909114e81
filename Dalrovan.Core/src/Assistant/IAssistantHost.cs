/*
 * Defines what the assistant needs from its host: the tool list and a way to run a call. It also
 * offers confirmation and progress hooks, whose defaults decline every request and say nothing.
 */
namespace Dalrovan.Core.Assistant;

/// <summary>What the desktop must lend the assistant: the tools and a way to confirm the risky ones.</summary>
public interface IAssistantHost
{
    IReadOnlyList<ToolSpec> Tools { get; }

    Task<string> RunToolAsync(ToolCall call, CancellationToken ct);

    /// <summary>Ask the user; true only if they say yes.</summary>
    Task<bool> ConfirmAsync(string title, string message, CancellationToken ct) => Task.FromResult(false);

    /// <summary>One line of progress, for the places that don't show a thread. Default says nothing.</summary>
    void Notice(string text) { }
}
