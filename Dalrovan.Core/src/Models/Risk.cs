/*
 * Supplies display text for RiskLevel and CleanupKind values. Every text lookup has a fallback, so
 * an unexpected enum value still gets a string.
 */
namespace Dalrovan.Core.Models;

public static class RiskLevelExtensions
{
    /// <summary>
    /// The default branch covers every value other than Safe and Review, including any undefined
    /// value cast to RiskLevel, and shows it as Advanced.
    /// </summary>
    public static string Title(this RiskLevel r) => r switch
    {
        RiskLevel.Safe => "Safe",
        RiskLevel.Review => "Review",
        _ => "Advanced",
    };

    public static string GroupTitle(this RiskLevel r) => r switch
    {
        RiskLevel.Safe => "Safe to Clean",
        RiskLevel.Review => "Review Before Cleaning",
        _ => "Advanced Cleanup",
    };

    /// <summary>
    /// Advanced shares the catch-all branch, so any level beyond Review gets the strongest warning.
    /// </summary>
    public static string Explanation(this RiskLevel r) => r switch
    {
        RiskLevel.Safe => "Rebuilt automatically by Windows or the owning app. Removing it frees space without losing your data.",
        RiskLevel.Review => "Usually removable, but may hold settings, offline data or state you care about. Check before cleaning.",
        _ => "Only remove if you understand what it is. It may be hard to recreate or needed by other tools.",
    };

    /// <summary>The higher of two risk levels.</summary>
    public static RiskLevel Escalate(this RiskLevel r, RiskLevel other) => r < other ? other : r;
}

public static class CleanupKindExtensions
{
    /// <summary>
    /// The catch-all returns the enum member's name, so a CleanupKind added later still gets a
    /// title until it is given its own text.
    /// </summary>
    public static string Title(this CleanupKind k) => k switch
    {
        CleanupKind.SmartClean => "Smart Cleanup",
        CleanupKind.LargeFiles => "Large Files",
        CleanupKind.Duplicates => "Duplicate Files",
        CleanupKind.Downloads => "Downloads Cleanup",
        CleanupKind.RecycleBinEmptied => "Emptied Recycle Bin",
        CleanupKind.Restore => "Put Back",
        CleanupKind.Uninstall => "App Uninstall",
        CleanupKind.Browser => "Browser Cleanup",
        CleanupKind.StartupChange => "Startup Change",
        CleanupKind.Storage => "Storage Analyzer",
        _ => k.ToString(),
    };
}
