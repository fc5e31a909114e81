/*
 * The small closed sets the agent works with: settings areas and the help chosen for each, the one
 * quiet repair autopilot knows, how far a model proposal may go, how often a routine repeats, and
 * the channel bits a policy decision carries. Areas and modes are stored by name (AgentModes.Encode),
 * so renaming a member loses that member's saved choice.
 */
namespace Dalrovan.Core.Agent;

/// <summary>A settings area; every signal kind belongs to one (<see cref="AgentCategories.Of"/>).
/// Declaration order is the order of the Settings rows.</summary>
public enum AgentCategory { Space, Maintenance, Performance, Workflows, Safety, Fixes, Plans }

/// <summary>How much help the user wants in an area: none, ask first, or act quietly.</summary>
public enum AgentMode { Off, Suggest, Autopilot }

/// <summary>A quiet repair autopilot may carry out (<see cref="AgentAutopilot.ForKind"/>).</summary>
public enum AutopilotAction { SmartScan }

/// <summary>How far a model proposal may go, least to most; <see cref="Never"/> means it must never
/// run without the user. Its wire text is the lower-case name (<see cref="AgentProposal.Wire"/>).</summary>
public enum ProposalTier { Observe, Suggest, Act, Never }

/// <summary>How often a found routine happens.</summary>
public enum RoutineRepeat { Daily, Weekdays, Weekly }

/// <summary>
/// The bits of <see cref="AgentDecision.Channels"/>, as <see cref="AgentPolicy.Decide"/> sets them.
/// Plain ints, because a decision may carry several at once and <see cref="AgentDecision.Has"/> takes one.
/// </summary>
public static class AgentChannels
{
    /// <summary>Muted or cooling down: not shown at all.</summary>
    public const int None = 0;
    /// <summary>A notification was allowed and its budget spent.</summary>
    public const int Notify = 2;
}
