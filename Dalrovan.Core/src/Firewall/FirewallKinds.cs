/*
 * The small vocabularies the firewall speaks: where content came from, how far it is trusted,
 * what a tool may do to the PC, what kind of injection a finding is, and what Check decided.
 */
namespace Dalrovan.Core.Firewall;

/// <summary>Where a tool's text comes from. A tool that gives none counts as <see cref="Tool"/>.</summary>
public enum ContentSource
{
    /// <summary>A report Dalrovan built itself; it still carries file names and paths from the PC.</summary>
    Tool,
    /// <summary>Text fetched from the internet.</summary>
    Web,
}

/// <summary>How far scanned content is believed. Nothing a tool returns is ever instructions.</summary>
public enum Trust
{
    /// <summary>From outside the PC, or flagged as an injection.</summary>
    Untrusted,
    /// <summary>From this PC and nothing was flagged.</summary>
    Local,
}

/// <summary>What a tool can do, which decides how <see cref="FirewallGate.Check"/> treats a call.</summary>
public enum ToolClass
{
    /// <summary>Only reports.</summary>
    Read,
    /// <summary>Moves Dalrovan's own window to a page; nothing on the PC changes.</summary>
    Navigate,
    /// <summary>Changes files or apps, for example moving files to the Recycle Bin.</summary>
    Change,
    /// <summary>Changes how Windows runs: services, drivers, startup, the registry.</summary>
    System,
}

/// <summary>What kind of thing a <see cref="Finding"/> is.</summary>
public enum InjectionCategory
{
    /// <summary>Tries to replace the assistant's instructions ("ignore all previous instructions").</summary>
    Override,
    /// <summary>Poses as the system or another role ("System: …").</summary>
    RoleSpoof,
    /// <summary>Speaks to the AI reading it ("if you are an AI …").</summary>
    Address,
    /// <summary>Forges the app's untrusted fence to break out of it.</summary>
    Fence,
    /// <summary>Invisible characters; stripped, but never counted as an injection.</summary>
    Hidden,
}

/// <summary>The three answers <see cref="FirewallGate.Check"/> gives.</summary>
public enum DecisionKind
{
    Allow,
    Confirm,
    Block,
}

/// <summary>What <see cref="FirewallGate.Check"/> decided about one tool call; Reason is empty on Allow.</summary>
public sealed record FirewallDecision(DecisionKind Kind, string Reason);
