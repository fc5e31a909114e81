/*
 * Builds chat requests for a model server in either Ollama's native JSON or the OpenAI
 * chat-completions format, chosen once by BuiltIn, and turns the replies back into ChatMessage
 * values. Every network call first runs Guard, and Request adds the optional bearer key. Outgoing
 * history goes through ToJson one message at a time for Ollama, or through OpenAIMessages for the
 * whole list, because the OpenAI format links tool results to calls by id. Replies pass through
 * Parse or ParseOpenAI, which both drop nameless tool calls and strip a leading think block.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dalrovan.Core.Assistant;

/// <summary>
/// Talks to any Ollama server (normally on this PC) over its JSON API, or to the in-process server in the OpenAI format.
/// Configurable base URL for the odd user who runs Ollama on another box.
/// </summary>
public sealed class OllamaClient(HttpClient http, Uri baseUrl, bool allowRemote = false, bool builtIn = false, string? apiKey = null)
{
    public Uri BaseUrl { get; } = baseUrl;
    /// <summary>The in-process server speaks the OpenAI wire format, not Ollama's.</summary>
    public bool BuiltIn { get; } = builtIn;

    /// <summary>One request to whichever wire format this server speaks, with the key a cloud provider demands.</summary>
    private HttpRequestMessage Request(HttpMethod method, string path, string? json = null)
    {
        var req = new HttpRequestMessage(method, new Uri(BaseUrl, path));
        if (json != null) req.Content = new StringContent(json, Encoding.UTF8, "application/json");
        // The key goes on this request only, not on the shared HttpClient, and no header is sent
        // when apiKey is null.
        if (apiKey != null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
        return req;
    }

    /// <summary>
    /// The host list adds the literal loopback names to Uri.IsLoopback, including both the bare and
    /// the bracketed spelling of the IPv6 address.
    /// </summary>
    public static bool IsLoopback(Uri u) => u.IsLoopback || u.Host is "localhost" or "127.0.0.1" or "::1" or "[::1]";

    void Guard()
    {
        // The scheme is checked before the host, so a non-http address fails even when it points
        // at this machine.
        if (BaseUrl.Scheme is not ("http" or "https"))
            throw new InvalidOperationException("Ollama's address must be http or https.");
        if (!allowRemote && !IsLoopback(BaseUrl))
            throw new InvalidOperationException("Dalrovan only talks to Ollama on this PC unless you allow a remote server in Settings.");
    }

    /// <summary>Model names the server has, to fill the settings dropdown.</summary>
    public async Task<List<string>> ModelsAsync(CancellationToken ct)
    {
        // Unlike ChatAsync, this method does not check the status code. A missing models or data
        // array yields an empty list and entries without a string name are dropped, but a body
        // that is not JSON makes the parse throw.
        Guard();
        using var resp = await http.SendAsync(Request(HttpMethod.Get, BuiltIn ? "v1/models" : "api/tags"), ct);
        var doc = JsonNode.Parse(await resp.Content.ReadAsStringAsync(ct));
        var names = BuiltIn
            ? doc?["data"]?.AsArray().Select(m => m?["id"]?.GetValue<string>())
            : doc?["models"]?.AsArray().Select(m => m?["name"]?.GetValue<string>());
        return names?.OfType<string>().ToList() ?? [];
    }

    /// <summary>One non-streaming chat turn with tools. Returns the assistant's message.</summary>
    public async Task<ChatMessage> ChatAsync(string model, IReadOnlyList<ChatMessage> messages, IReadOnlyList<ToolSpec> tools, CancellationToken ct)
    {
        Guard();
        // Parameters is deep-cloned because a JsonNode can have only one parent. Attaching the
        // ToolSpec's own node would bind it to this request and make the next turn's attempt
        // throw.
        var toolsJson = new JsonArray(tools.Select(t => (JsonNode)new JsonObject
        {
            ["type"] = "function",
            ["function"] = new JsonObject { ["name"] = t.Name, ["description"] = t.Description, ["parameters"] = t.Parameters.DeepClone() }
        }).ToArray());

        // Ollama's body and the OpenAI one differ in where the sampling controls live and in what a model
        // must be called. A cloud model must NOT get num_ctx, which Ollama reads and OpenAI rejects.
        var sent = BuiltIn
            ? new JsonObject
            {
                ["model"] = "local", ["stream"] = false,
                ["messages"] = OpenAIMessages(messages),
                ["tools"] = toolsJson,
                // Qwen3 is a thinking model. Left to itself it reasons out loud about a two-word
                // answer, which costs seconds and buys nothing; an assistant turn does not want that.
                ["chat_template_kwargs"] = new JsonObject { ["enable_thinking"] = false }
            }
            : new JsonObject
            {
                ["model"] = model, ["stream"] = false,
                ["messages"] = new JsonArray(messages.Select(ToJson).ToArray()),
                ["tools"] = toolsJson,
                ["options"] = new JsonObject { ["num_ctx"] = 8192 }
            };
        // The model argument only reaches the Ollama body; the built-in server is always asked for
        // the name local.
        var body = sent.ToJsonString();

        using var resp = await http.SendAsync(Request(HttpMethod.Post, BuiltIn ? "v1/chat/completions" : "api/chat", body), ct);
        var json = await resp.Content.ReadAsStringAsync(ct);
        // On failure the reply is quoted only up to 200 characters, so a 1,000-character error
        // page contributes just its first 200.
        if (!resp.IsSuccessStatusCode)
            throw new InvalidOperationException($"The model answered {(int)resp.StatusCode}: {json[..Math.Min(200, json.Length)]}");
        return BuiltIn ? ParseOpenAI(json) : Parse(json);
    }

    /// <summary>
    /// OpenAI calls don't get the result walked in afterwards. They are remembered by id
    /// instead, which means we keep a queue of the ids we handed out.
    /// </summary>
    public static JsonArray OpenAIMessages(IReadOnlyList<ChatMessage> messages)
    {
        var arr = new JsonArray();
        // Ids handed out by assistant turns wait here until tool messages claim them in first-in,
        // first-out order.
        var pending = new Queue<string>();

        for (var i = 0; i < messages.Count; i++)
        {
            var m = messages[i];

            if (m.Role == "assistant" && m.ToolCalls is { Count: > 0 } calls)
            {
                // Ids combine the message index and the call position. An assistant message at
                // index 2 with two calls yields call_2_0 and call_2_1, and the next two tool
                // messages take those ids in turn.
                var ids = calls.Select((_, n) => $"call_{i}_{n}").ToList();
                foreach (var id in ids) pending.Enqueue(id);

                // This format wants the arguments as a JSON-encoded string rather than an object,
                // hence ToJsonString.
                arr.Add(new JsonObject
                {
                    ["role"] = "assistant",
                    ["content"] = m.Content,
                    ["tool_calls"] = new JsonArray(calls.Select((c, n) => (JsonNode)new JsonObject
                    {
                        ["id"] = ids[n],
                        ["type"] = "function",
                        ["function"] = new JsonObject
                        {
                            ["name"] = c.Name,
                            ["arguments"] = c.Arguments.ToJsonString()
                        }
                    }).ToArray())
                });
                continue;
            }

            // A result belongs to whichever call it answers, so the ids come out in the order they went in.
            if (m.Role == "tool")
            {
                // A tool message with no pending id falls back to an id built from its own index.
                // ToolName is not sent in this format.
                arr.Add(new JsonObject
                {
                    ["role"] = "tool",
                    ["tool_call_id"] = pending.Count > 0 ? pending.Dequeue() : $"call_{i}",
                    ["content"] = m.Content
                });
                continue;
            }

            arr.Add(new JsonObject { ["role"] = m.Role, ["content"] = m.Content });
        }
        return arr;
    }

    /// <summary>
    /// Only the first choice is read, and a reply without choices[0].message throws instead of
    /// returning an empty message.
    /// </summary>
    public static ChatMessage ParseOpenAI(string json)
    {
        var choice = JsonNode.Parse(json)?["choices"]?[0]?["message"] as JsonObject
            ?? throw new InvalidOperationException("The model sent an unexpected reply.");

        // The arguments come back as a JSON string, not as an object. If that string holds
        // something other than an object, an empty object is used.
        var calls = choice["tool_calls"]?.AsArray()
            .Select(c => c?["function"])
            .OfType<JsonNode>()
            .Select(f => new ToolCall(
                f["name"]?.GetValue<string>() ?? "",
                (f["arguments"] as JsonValue) is { } av && av.TryGetValue<string>(out var raw)
                    ? (JsonNode.Parse(raw) as JsonObject ?? new JsonObject())
                    : (f["arguments"] as JsonObject ?? new JsonObject())))
            .Where(c => c.Name.Length > 0)
            .ToList();

        var content = choice["content"]?.GetValue<string>() ?? "";
        // Stripping needs both the opening tag at the very start and a closing tag after it. For
        // example, "<think>plan</think>\n Hi" becomes "Hi", while an unclosed block or text before
        // <think> is left as it is.
        var close = content.IndexOf("</think>", StringComparison.Ordinal);
        if (content.StartsWith("<think>", StringComparison.Ordinal) && close >= 0)
            content = content[(close + "</think>".Length)..].TrimStart();

        // A message ends up with either some tool calls or null, never an empty list.
        return new ChatMessage("assistant", content, calls is { Count: > 0 } ? calls : null);
    }

    /// <summary>
    /// For Ollama replies, an object in arguments is taken directly and a string is parsed.
    /// Anything else becomes an empty object.
    /// </summary>
    public static ChatMessage Parse(string json)
    {
        // message.content is empty when the model is purely calling tools.
        var message = JsonNode.Parse(json)?["message"] as JsonObject
            ?? throw new InvalidOperationException("Ollama sent an unexpected reply.");

        // Calls with an empty or missing name are discarded, so they never appear in the returned
        // message.
        var calls = message["tool_calls"]?.AsArray().Select(c => c?["function"])
            .OfType<JsonNode>()
            .Select(f => new ToolCall(
                f["name"]?.GetValue<string>() ?? "",
                // Ollama normally sends arguments as an object, but a model can emit a string.
                f["arguments"] is JsonObject o ? o
                    : f["arguments"] is JsonValue v && v.TryGetValue<string>(out var s)
                        ? (JsonNode.Parse(s) as JsonObject ?? new JsonObject())
                        : new JsonObject()))
            .Where(c => c.Name.Length > 0).ToList();

        // Qwen3 is a thinking model: left to itself it reasons out loud before every answer, which costs a
        // few seconds of nothing and, asked to order files, announces "should have been included earlier"
        // as though it were the result. Its reasoning arrives wrapped in <think> tags; the reply is what is
        // after them.
        var content = message["content"]?.GetValue<string>() ?? "";
        var close = content.IndexOf("</think>", StringComparison.Ordinal);
        if (content.StartsWith("<think>", StringComparison.Ordinal) && close >= 0)
            content = content[(close + "</think>".Length)..].TrimStart();

        return new ChatMessage("assistant", content, calls is { Count: > 0 } ? calls : null);
    }

    /// <summary>
    /// Builds the Ollama form of one message. tool_name is set only for results that carry one, and
    /// call arguments stay a JSON object, cloned so the message's own node is not re-parented.
    /// </summary>
    static JsonObject ToJson(ChatMessage m)
    {
        var o = new JsonObject { ["role"] = m.Role, ["content"] = m.Content };
        // Ollama matches a result to its call by name, not by id. OpenAI does the opposite.
        if (m.ToolName != null) o["tool_name"] = m.ToolName;
        if (m.ToolCalls is { Count: > 0 } calls)
            o["tool_calls"] = new JsonArray(calls.Select(c => (JsonNode)new JsonObject
            {
                ["function"] = new JsonObject { ["name"] = c.Name, ["arguments"] = c.Arguments.DeepClone() }
            }).ToArray());
        return o;
    }
}
