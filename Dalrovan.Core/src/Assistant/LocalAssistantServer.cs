using System.Text.Json.Nodes;
using Dalrovan.Core.Firewall;

namespace Dalrovan.Core.Assistant;

/// <summary>
/// One message in the conversation, in the form the chat endpoint expects.
/// </summary>
/// <param name="Role">One of <i>user</i>, <i>assistant</i>, or <i>tool</i>.</param>
/// <param name="Content">The message text. May be empty on an assistant message that only requests a tool.</param>
/// <param name="ToolCalls">Requests the model made, carried back so the next request reflects what already happened.</param>
/// <param name="ToolName">Which tool a <i>tool</i> message is the answer to.</param>
public sealed record ChatMessage(
    string Role,
    string Content,
    IReadOnlyList<ToolCall>? ToolCalls = null,
    string? ToolName = null);

/// <summary>
/// A tool invocation the model has decided to make.
/// </summary>
/// <param name="Name">The tool name, matching a <see cref="ToolSpec.Name"/> exactly.</param>
/// <param name="Arguments">The arguments the model supplied. May be missing required fields — nothing is assumed about these.</param>
public sealed record ToolCall(string Name, JsonObject Arguments);

/// <summary>
/// What a tool says about itself to the model and to the UI, apart from how
/// to run it.
/// </summary>
/// <param name="Name">The name the model uses to call it, lowercase, no spaces.</param>
/// <param name="Description">Shown to the model, so it can decide when a request calls for this tool.</param>
/// <param name="Parameters">The arguments, as a JSON Schema object the model can read.</param>
/// <param name="ChangesThings">Whether this tool alters the machine rather than reporting on it.</param>
/// <param name="Class">The tool's class, if one was given.</param>
/// <param name="Source">Where the tool's content comes from, if that was given.</param>
public sealed record ToolSpec(
    string Name,
    string Description,
    JsonObject Parameters,
    bool ChangesThings = false,
    ToolClass? Class = null,
    ContentSource? Source = null);
