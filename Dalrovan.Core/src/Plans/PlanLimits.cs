/*
 * Holds the free-tier limits and the title and description text shown for each ProFeature. It also
 * holds the model ids that need Pro and the full feature list.
 */
namespace Dalrovan.Core.Plans;

/// <summary>
/// Detail builds its text from these constants, so changing a limit here also changes the wording
/// the user sees.
/// </summary>
public static class PlanLimits
{
    /// <summary>
    /// Shown in the UnlimitedAssistant description as the daily message allowance.
    /// </summary>
    public const int FreeAssistantMessagesPerDay = 15;
    /// <summary>
    /// Shown in the FullGrowthHistory description as the number of days the free tier shows.
    /// </summary>
    public const int FreeGrowthDays = 7;
    /// <summary>
    /// Counted in decimal megabytes. FreeRecoveryBytes is 500 × 1,000,000 = 500,000,000 bytes, not
    /// 500 × 1,048,576.
    /// </summary>
    public const int FreeRecoveryMB = 500;

    /// <summary><see cref="FreeRecoveryMB"/> in bytes.</summary>
    public const long FreeRecoveryBytes = FreeRecoveryMB * 1_000_000L;

    /// <summary>
    /// Any value without its own arm, including a member added to the enum later, falls to the
    /// default arm and gets "Advanced file recovery". A new feature therefore needs a case here and
    /// in Detail.
    /// </summary>
    public static string Title(ProFeature f) => f switch
    {
        ProFeature.UnlimitedAssistant => "Unlimited assistant",
        ProFeature.LargeModels => "Larger AI models",
        ProFeature.ScheduledWorkflows => "Scheduled workflows",
        ProFeature.SpaceSaverActions => "Compression and VM disk clean-up",
        ProFeature.FullGrowthHistory => "Full growth history",
        ProFeature.SimilarPhotoRemoval => "Similar photo clean-up",
        ProFeature.UnlimitedRecovery => "Unlimited file recovery",
        ProFeature.FullSlowdownReport => "Full diagnosis",
        ProFeature.ChangeHistory => "Change history",
        ProFeature.CrashExplainer => "Every crash explained",
        ProFeature.PermissionControl => "Permission control and alerts",
        ProFeature.BatteryCoach => "Battery coach",
        ProFeature.AgentAutopilot => "Autopilot",
        ProFeature.AgentPlans => "Plans carried out for you",
        ProFeature.AgentThinking => "An agent that thinks ahead",
        ProFeature.PerformanceOptimizer => "Performance Optimizer",
        ProFeature.DriverCheck => "Every driver checked and updated",
        ProFeature.CustomerReport => "Health report for customers",
        ProFeature.PortableVisit => "Portable visits",
        ProFeature.CustomRunbooks => "Custom runbooks",
        _ => "Advanced file recovery",
    };

    /// <summary>
    /// Uses the same default arm as Title, so both methods must be extended together when a feature
    /// is added. Several texts interpolate the limit constants, so those texts always match the
    /// enforced values.
    /// </summary>
    public static string Detail(ProFeature f) => f switch
    {
        ProFeature.UnlimitedAssistant => $"Free includes {FreeAssistantMessagesPerDay} assistant messages a day.",
        ProFeature.LargeModels => "Qwen3 8B and Gemma 4 E4B for the built-in assistant.",
        ProFeature.ScheduledWorkflows => "Workflows that run every day or week by themselves.",
        ProFeature.SpaceSaverActions => "Compress cold folders and shrink WSL and Docker disks. Free shows how much you'd save.",
        ProFeature.FullGrowthHistory => $"See what grew this month and beyond. Free shows the last {FreeGrowthDays} days.",
        ProFeature.SimilarPhotoRemoval => "Remove bursts and retakes in one go.",
        ProFeature.UnlimitedRecovery => $"Free recovers up to {FreeRecoveryMB} MB in total from File History backups. Putting files back from the Recycle Bin or Dalrovan's History is always free.",
        ProFeature.FullSlowdownReport => "Diagnose and Why Is It Slow? list everything they find, each with its fix. Free shows the main finding and anything serious.",
        ProFeature.BatteryCoach => "Battery drain while asleep, how fast the battery is wearing, and charging habits to change. Free shows the main finding.",
        ProFeature.PermissionControl => "Take a Store app's camera, microphone or other access away in one click, and get told when an app gets new access. Free shows the list.",
        ProFeature.CrashExplainer => "Why Did It Crash? explains every app that crashed, with what to do, and can ask the assistant. Free explains the one that crashed most.",
        ProFeature.ChangeHistory => "See what changed since any day in the last 30, or since a snapshot you took. Free compares with the two most recent.",
        ProFeature.AgentAutopilot => "Dalrovan runs scans and applies safe fixes by itself. Free suggests them and you decide.",
        ProFeature.AgentPlans => "Dalrovan carries out a plan step by step, asking before anything that removes, moves or sends, and picks up unfinished plans later.",
        ProFeature.AgentThinking => "The local model looks across everything Dalrovan notices and connects it into plans. Free shows each suggestion on its own.",
        ProFeature.PerformanceOptimizer => "Put busy background apps to sleep in one click (efficiency mode). They keep running and wake when you switch to them. Free shows which ones.",
        ProFeature.DriverCheck => "Every driver that needs attention, with what to do, and driver updates installed from Windows Update with a restore point first. Free shows the most serious one.",
        ProFeature.CustomerReport => "One report with storage, drive, battery, crashes, startup and backups, what needs doing and what you fixed, with your name and logo.",
        ProFeature.PortableVisit => "Run Dalrovan from a USB stick or with a one-time code, without installing it. The visit ends with a report and leaves nothing behind.",
        ProFeature.CustomRunbooks => "Write or record your own fixes, run them the same way every time with the same safety questions, and share them with your HumLens team.",
        _ => "Copy a failing drive or memory card and search the copy for lost photos and documents.",
    };

    /// <summary>Models that require Pro. Everything else is free.</summary>
    public static readonly IReadOnlySet<string> ProModelIds = new HashSet<string> { "qwen3_8b", "gemma4_e4b" };

    /// <summary>
    /// Holds every enum member sorted by value, including any member that only the default arms
    /// describe.
    /// </summary>
    public static IReadOnlyList<ProFeature> All { get; } = Enum.GetValues<ProFeature>();
}
