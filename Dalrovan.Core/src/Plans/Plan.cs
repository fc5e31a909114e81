namespace Dalrovan.Core.Plans;

public enum Plan { Free, Pro }

/// <summary>What Pro unlocks; PlanLimits gives each its title and description.</summary>
public enum ProFeature
{
    UnlimitedAssistant, LargeModels, ScheduledWorkflows, SpaceSaverActions, FullGrowthHistory, SimilarPhotoRemoval,
    UnlimitedRecovery, FullSlowdownReport, ChangeHistory, CrashExplainer, PermissionControl, BatteryCoach,
    AgentAutopilot, AgentPlans, AgentThinking, PerformanceOptimizer, DriverCheck, CustomerReport, PortableVisit,
    CustomRunbooks, DriveImaging,
}
