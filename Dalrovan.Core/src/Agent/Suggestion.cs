/*
 * Models inbox suggestion cards as immutable records. Each Suggestion pairs its display text,
 * priority and button label with exactly one SuggestionAction, chosen from the nested sealed
 * records, so handlers can switch over a closed set of cases. The chip label shown on a card comes
 * from Kind, which uses an explicit override when one is set and otherwise derives the label from
 * the Id.
 */
using System;
using System.Linq;

namespace Dalrovan.Core.Agent;

/// <summary>What actually happens when the user taps a suggestion. Typed, not a prompt
/// string — so the agent's attack surface is "pick a suggestion", a finite list, not
/// "free text" — closing the prompt-injection
/// gap. `RunWorkflow` is deliberately narrow: it never carries a prompt string.</summary>
public abstract record SuggestionAction
{
    /// <summary>
    /// Names the page to open by its title string alone; no other navigation data travels with it.
    /// </summary>
    public sealed record Page(string Title) : SuggestionAction;
    public sealed record Prompt(string Text) : SuggestionAction;
    /// <summary>
    /// Only an identifier travels here, so whatever runs is looked up by Id rather than described
    /// in the card.
    /// </summary>
    public sealed record RunWorkflow(string Id) : SuggestionAction;
    /// <summary>
    /// Holds the identifier of the automatic run to reverse.
    /// </summary>
    public sealed record UndoAutopilot(string RunId) : SuggestionAction;
    public sealed record DraftRoutine(string Key) : SuggestionAction;
    /// <summary>Re-expand the tapped completed thread into a fresh chat thread's bubbles, so
    /// the user can read its full conversation rather than just seeing the Completed card
    /// grayed out.</summary>
    public sealed record ResumeThread(string Id) : SuggestionAction;
    public sealed record FollowPlan(string IdeaId) : SuggestionAction;

    /// <summary>Run a diagnostician's fix flow (RunbookCatalog) — a small, mostly-deterministic
    /// plan, distinct from validating ("testing") a proposed change. The two are never
    /// collapsed: the inbox card names which, because the local model is bad at telling
    /// one from the other. See docs/troubleshooting.md.</summary>
    public sealed record RunFix(string RunbookId) : SuggestionAction;

    /// <summary>Open the troubleshooting screen, which holds the per-run fix log until
    /// a dedicated chat thread exists for it.</summary>
    public sealed record ShowFixLog : SuggestionAction;
}

/// <summary>A concrete "Act next" card, distinct from a generic
/// "Ask about this": the thread's own diagnosis -> a specific test/change to make ->
/// per-backlayer pros/cons. Built deterministically from a Debugger analysis (Kind
/// "analysis") and persisted as a real, tappable inbox entry — reusing InboxStore rather
/// than a parallel "analysis line" record, so dismissal/completion/reconciliation all
/// stay the inbox's job. Kind is a display-only chip label (mirrors InboxEntry.StatusKind);
/// explicitly NOT a new classification taxonomy.</summary>
public sealed record Suggestion(
    string Id,
    string Title,
    string Detail,
    int Priority,
    SuggestionAction Action,
    string ActionTitle,
    string? KindOverride = null)
{
    /// <summary>
    /// A non-null KindOverride always wins. Otherwise an Id with the case-sensitive prefix "wf-"
    /// becomes "workflow-" plus the rest, so "wf-backup" yields "workflow-backup", while
    /// "WF-backup" or "analysis" pass through unchanged.
    /// </summary>
    public string Kind => KindOverride
        ?? (Id.StartsWith("wf-", StringComparison.Ordinal) ? $"workflow-{Id.Substring(3)}" : Id);
}
