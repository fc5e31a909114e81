/*
 * Drives the chat page. Each message is trimmed, checked against the plan's message allowance and
 * shown as a bubble. It is then handed, with the running conversation, to an AssistantEngine built
 * over whichever client Client() picks, and the reply or failure becomes another bubble. OnShown
 * decides whether the built-in server or Ollama answers, fills Models and sets Available, so it
 * should run before chatting. Ordinary sends, retries and multi-step plans share one _busy flag
 * and one FirewallGate, so only one exchange runs at a time. Plans send each step as its own
 * exchange through PlanHost, while RunOnceAsync serves workflows with an empty history and a fresh
 * gate.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Input;
using Dalrovan.App.Services;
using Dalrovan.Core.Agent;
using Dalrovan.Core.Assistant;
using Dalrovan.Core.Firewall;
using Dalrovan.Core.Illustrations;

namespace Dalrovan.App.ViewModels;

/// <summary>One message shown in the chat.</summary>
public sealed record ChatBubble(string Role, string Text)
{
    /// <summary>
    /// The roles this file uses are user, assistant, error and firewall; assistant has no flag of
    /// its own, so it is the bubble with none of these set.
    /// </summary>
    public bool IsUser => Role == "user";
    public bool IsError => Role == "error";
    public bool IsFirewall => Role == "firewall";
}

/// <summary>
/// Chat with the user's own (local) AI, whose hands are
/// Dalrovan's tools.
/// </summary>
public sealed class AssistantViewModel : PageViewModel
{
    private readonly AppModel _app;
    /// <summary>
    /// _conversation is the history handed to each engine call, while Messages is only what the
    /// page shows, so the two are cleared and trimmed separately.
    /// </summary>
    private readonly List<ChatMessage> _conversation = [];
    private readonly AssistantTools _tools;
    /// <summary>What the assistant did (not what it said), so it can be reviewed later.</summary>
    public FirewallLog FirewallLog { get; }
    /// <summary>
    /// Not readonly because a new chat replaces it with a fresh gate over the same log; chat sends
    /// and plans share it, while RunOnceAsync builds its own.
    /// </summary>
    private FirewallGate _firewall;
    private bool _busy;
    private string _model;
    private string _input = "";
    private string _status = "";
    private bool _available = true;
    /// <summary>
    /// One static HttpClient serves every OllamaClient that Client() builds; when the five-minute
    /// timeout runs out, SendAsync shows a TaskCanceledException as the model taking too long.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(5) };

    public AssistantViewModel(AppModel app, ActivityService activity, DailyModel daily,
                              Action<string> navigate)
    {
        _app = app;
        LocalModels = new LocalModelsViewModel(app);
        // Whenever the local model list changes, OnShown runs again to restart the built-in server
        // or re-query Ollama.
        LocalModels.Changed += () => OnShown();
        // Switching to Ollama saves the setting and stops the built-in server; OnShown then takes
        // the Ollama branch because BuiltIn now reads false.
        UseOllamaCommand = new RelayCommand(() =>
        {
            _app.Services.UpdateSettings(_app.Services.Settings with { AssistantEngine = "ollama" });
            LocalModels.Server.Stop();
            OnShown();
        });
        // Firewall notices are added through the dispatcher, so Messages, an ObservableCollection
        // the view binds to, is only changed on the UI thread.
        _tools = new AssistantTools(app, activity, daily, navigate,
            unattended: false,
            notice: text => Application.Current.Dispatcher.Invoke(
                () => Messages.Add(new ChatBubble("firewall", text))));
        FirewallLog = new FirewallLog(Path.Combine(app.Services.DataDirectory, "firewall.jsonl"));
        _firewall = new FirewallGate(FirewallLog);
        _model = app.Services.Settings.OllamaModel;

        SendCommand = new AsyncCommand(
            () => SendAsync(Input),
            () => !_busy && Input.Trim().Length > 0);
        // Takes its text from the command parameter, which is how workflows send their prompt
        // here; a non-string parameter becomes empty text, which SendAsync ignores.
        AskCommand = new AsyncCommand(p => SendAsync(p as string ?? ""), _ => !_busy);
        RetryCommand = new AsyncCommand(RetryAsync, () => !_busy && _lastFailed is not null);
        NewChatCommand = new RelayCommand(() =>
        {
            _conversation.Clear();
            Messages.Clear();
            _lastFailed = null;
            Status = "";
            // The gate is rebuilt along with the chat while FirewallLog is kept, so earlier
            // entries stay in the log file.
            _firewall = new FirewallGate(FirewallLog);
        });
        OpenOllamaCommand = new RelayCommand(() =>
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                "https://ollama.com/download") { UseShellExecute = true }));
    }

    public override string Title => "Assistant";
    public override string Glyph => "\uE8BD";

    public ObservableCollection<ChatBubble> Messages { get; } = [];
    /// <summary>Models the local Ollama has installed.</summary>
    public ObservableCollection<string> Models { get; } = [];
    public IReadOnlyList<string> Examples { get; } =
        ["How much space can I free safely?",
         "What's still running that I forgot?",
         "What grew this week?",
         "Find my largest old files"];

    public AsyncCommand SendCommand { get; }
    public AsyncCommand AskCommand { get; }
    public AsyncCommand RetryCommand { get; }
    public RelayCommand NewChatCommand { get; }
    public RelayCommand OpenOllamaCommand { get; }
    public RelayCommand UseOllamaCommand { get; }
    public LocalModelsViewModel LocalModels { get; }

    /// <summary>Whether the assistant runs its own built-in model rather than Ollama.</summary>
    public bool BuiltIn => _app.Services.Settings.AssistantEngine == "builtIn";

    public string Input { get => _input; set => Set(ref _input, value); }
    public string Status { get => _status; private set => Set(ref _status, value); }

    /// <summary>Whether a local model is reachable.</summary>
    public bool Available { get => _available; private set { Set(ref _available, value); OnPropertyChanged(nameof(Unavailable)); } }
    public bool Unavailable => !Available;

    public string Model
    {
        get => _model;
        // Settings are saved only when Set reports a change and the name is not empty, so
        // reselecting the same model or clearing the choice doesn't rewrite them.
        set { if (Set(ref _model, value) && !string.IsNullOrEmpty(value))
            _app.Services.UpdateSettings(_app.Services.Settings with { OllamaModel = value }); }
    }

    /// <summary>
    /// The built-in server is used only when BuiltIn is set and the server already has a Url;
    /// otherwise requests go to the Ollama URL from settings, with the AllowRemoteOllama setting
    /// passed along.
    /// </summary>
    OllamaClient Client() => BuiltIn && LocalModels.Server.Url is { } url
        ? new OllamaClient(Http, url, false, true, LocalModels.Server.Key)
        : new OllamaClient(Http, new Uri(_app.Services.Settings.OllamaUrl),
            _app.Services.Settings.AllowRemoteOllama);

    /// <summary>
    /// async void because it overrides the page hook; the failures it expects are caught inside and
    /// shown through Available and Status.
    /// </summary>
    public override async void OnShown()
    {
        OnPropertyChanged(nameof(BuiltIn));
        if (BuiltIn)
        {
            var model = LocalModels.Selected;
            if (model is null) { Available = false; Status = "Download a model below to use the assistant without Ollama."; return; }
            try
            {
                Status = $"Starting {model.Label}…";
                await LocalModels.Server.StartAsync(model, CancellationToken.None);
                Models.Clear();
                Models.Add(model.Label);
                // Writes the field directly so the Model setter doesn't save the built-in label as
                // the Ollama model in settings.
                _model = model.Label; OnPropertyChanged(nameof(Model));
                Available = true;
                Status = "";
            }
            catch (Exception ex) when (ex is InvalidOperationException or IOException or System.ComponentModel.Win32Exception)
            {
                Available = false;
                Status = ex.Message;
            }
            return;
        }
        try
        {
            var models = await Client().ModelsAsync(CancellationToken.None);
            Models.Clear();
            foreach (var m in models) Models.Add(m);
            Available = models.Count > 0;
            // If the saved model isn't installed, the first listed one is chosen through the
            // setter, which also saves it; e.g. if settings name A and Ollama lists B and C, B
            // becomes the model.
            if (models.Count > 0 && !models.Contains(Model)) Model = models[0];
            Status = models.Count == 0
                ? "Ollama is running but has no models. In Terminal: ollama pull qwen3:8b" : "";
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException
                                                               or TaskCanceledException)
        {
            Available = false;
            // The message of an InvalidOperationException is shown as is, while connection
            // failures and timeouts read as Ollama not running.
            Status = ex is InvalidOperationException
                ? ex.Message : "Ollama isn't running on this PC.";
        }
    }

    /// <summary>
    /// Text of the last send that failed; it enables RetryCommand and is cleared when a new send
    /// starts or a new chat begins.
    /// </summary>
    string? _lastFailed;

    async Task RetryAsync()
    {
        if (_busy || _lastFailed is null) return;
        // Drop the failure notice and the message that didn't get an answer, ready to resend.
        if (Messages.Count > 0 && Messages[^1].IsError) Messages.RemoveAt(Messages.Count - 1);
        // The user bubble is removed only when it matches the failed text, because SendAsync adds
        // it again.
        if (Messages.Count > 0 && Messages[^1].IsUser && Messages[^1].Text == _lastFailed) Messages.RemoveAt(Messages.Count - 1);
        await SendAsync(_lastFailed, retry: true);
    }

    Task SendAsync(string text) => SendAsync(text, false);

    private async Task SendAsync(string text, bool retry)
    {
        text = text.Trim();
        // Whitespace-only text, and any send while another exchange is running, are dropped
        // without a message.
        if (text.Length == 0 || _busy) return;
        // A retry is the same question being asked again, so it doesn't count as a new one.
        if (!retry && !_app.Plan.AllowAssistantMessage()) return;
        // Sending anything after a failure first removes the stale error bubble.
        if (Messages.Count > 0 && Messages[^1].IsError) Messages.RemoveAt(Messages.Count - 1);
        _lastFailed = null;
        // Set before the first await and cleared only in finally, so SendCommand, AskCommand and
        // RetryCommand report they can't run for the whole exchange, including when it fails.
        _busy = true;
        Input = "";
        Messages.Add(new ChatBubble("user", text));

        try
        {
            var engine = new AssistantEngine(Client(), Model, _tools, _firewall);
            // The callback lets the engine put progress text in the status line while it works.
            var reply = await engine.SendAsync(_conversation, text, CancellationToken.None,
                s => Status = s);
            Messages.Add(new ChatBubble("assistant", reply.Content));
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException
                                                               or TaskCanceledException)
        {
            // Drop the exchange so a retry doesn't ask the model the same question twice.
            var start = _conversation.FindLastIndex(m => m.Role == "user");
            // Everything from the last user entry onward is removed; e.g. with 7 entries and the
            // last user entry at index 4, entries 4 to 6 go.
            if (start >= 0) _conversation.RemoveRange(start, _conversation.Count - start);
            _lastFailed = text;
            Messages.Add(new ChatBubble("error",
                ex is TaskCanceledException ? "The model took too long to answer."
                    : "Couldn't reach the model: " + ex.Message));
        }
        finally
        {
            _busy = false;
            Status = "";
            // Asks WPF to query CanExecute again now that _busy is false and _lastFailed may be
            // set, so Send and Retry update without waiting for input.
            CommandManager.InvalidateRequerySuggested();
        }
    }

    // --- Multi-step plans -------------------------------------------
    // A plan is a list the person can see and stop.

    PlanRun? _plan;

    /// <summary>
    /// Start, Finish and Cancel each give back a PlanRun that is assigned here, and every
    /// assignment also raises PlanLines and HasPlan so the list redraws.
    /// </summary>
    public PlanRun? Plan { get => _plan; private set { Set(ref _plan, value); OnPropertyChanged(nameof(PlanLines)); OnPropertyChanged(nameof(HasPlan)); } }
    public bool HasPlan => _plan is not null;
    /// <summary>
    /// The summary comes first, then one line per step: a status mark, or the 1-based number for
    /// any other status, followed by the text; e.g. a second step in that state that asks first
    /// reads “2. Text  (asks first)”.
    /// </summary>
    public IReadOnlyList<string> PlanLines => _plan is null ? [] :
        [ _plan.Summary, .. _plan.Steps.Select((s, i) =>
            (s.Status switch
             {
                 PlanRun.Status.Done => "✓",
                 PlanRun.Status.Running => "…",
                 PlanRun.Status.Skipped => "✗",
                 PlanRun.Status.Failed => "!",
                 PlanRun.Status.Declined => "–",
                 _ => $"{i + 1}.",
             }) + " " + s.Text + (s.Asks ? "  (asks first)" : "")) ];

    /// <summary>Stops a running plan, or clears a finished one.</summary>
    public RelayCommand StopPlanCommand => new(() =>
    {
        // A plan still running is replaced by its cancelled form; any other plan is dismissed.
        if (_plan is { IsFinished: false }) Plan = _plan.Cancel();
        else Plan = null;
    });

    /// <summary>
    /// Runs a plan step by step. The person sees what's happening and can stop.
    /// </summary>
    public async Task FollowPlanAsync(PlanRun run, Func<PlanRun, Task> finished)
    {
        // Won't start during a send or while another plan is unfinished; the chat is cleared so
        // the plan runs in its own conversation.
        if (_busy || _plan is { IsFinished: false }) return;
        _conversation.Clear();
        Messages.Clear();
        Plan = run;
        // Loops while the plan reports a NextIndex: the step is marked started, its text is shown,
        // the prompt from current.Prompt is sent, and the outcome is recorded with Finish.
        while (Plan is { NextIndex: { } index } current)
        {
            Plan = current.Start(index);
            // A new PlanHost for each step, so Declined reflects only this step's tool results and
            // confirmations.
            var host = new PlanHost(_tools);
            Messages.Add(new ChatBubble("user", current.Steps[index].Text));
            _busy = true;
            string? note = null;
            PlanRun.Status result;
            try
            {
                var engine = new AssistantEngine(Client(), Model, host, _firewall);
                var reply = await engine.SendAsync(_conversation, current.Prompt(index),
                    CancellationToken.None, s => Status = s);
                Messages.Add(new ChatBubble("assistant", reply.Content));
                // A step where the person declined is marked Skipped even though the model
                // answered.
                result = host.Declined ? PlanRun.Status.Skipped : PlanRun.Status.Done;
            }
            catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException
                                                                   or TaskCanceledException)
            {
                result = PlanRun.Status.Failed;
                note = ex.Message;
            }
            finally { _busy = false; Status = ""; }
            // StopPlanCommand can swap in a cancelled run while the step is awaited; leaving here
            // keeps Finish from overwriting it, and this step's result is not recorded.
            if (Plan?.Cancelled == true) break;
            Plan = Plan!.Finish(index, result, note);
            note = null;
        }
        // finished runs only when the loop ends on a plan reporting IsFinished.
        if (Plan is { IsFinished: true } done) await finished(done);
    }

    /// <summary>One prompt, no thread and nothing shown. For workflows.</summary>
    public async Task<string> RunOnceAsync(string prompt, bool unattended, AssistantTools tools,
                                           CancellationToken ct)
    {
        // Each call gets its own FirewallGate over the shared log and an empty history, so nothing
        // from the chat reaches the model; exceptions are not caught here and reach the caller.
        var engine = new AssistantEngine(Client(), Model, tools, new FirewallGate(FirewallLog));
        var reply = await engine.SendAsync([], prompt, ct, null);
        return reply.Content;
    }

    /// <summary>
    /// Passes the tools through, and notices when the person declined — so a plan stops
    /// rather than carrying on into the next step on its own.
    /// </summary>
    private sealed class PlanHost(IAssistantHost inner) : IAssistantHost
    {
        public bool Declined { get; private set; }

        public IReadOnlyList<ToolSpec> Tools => inner.Tools;

        public async Task<string> RunToolAsync(ToolCall call, CancellationToken ct)
        {
            var result = await inner.RunToolAsync(call, ct);
            // A decline is recognised by the wrapped tool's result starting with this exact
            // phrase, compared ordinally; differently worded results don't mark the step.
            if (result.StartsWith("The person chose not", StringComparison.Ordinal)) Declined = true;
            return result;
        }

        public async Task<bool> ConfirmAsync(string title, string message, CancellationToken ct)
        {
            var ok = await inner.ConfirmAsync(title, message, ct);
            // A refused confirmation also marks the step declined, and the answer is passed back
            // unchanged.
            if (!ok) Declined = true;
            return ok;
        }

        public void Notice(string text) => inner.Notice(text);
    }
}
