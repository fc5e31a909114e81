/*
 * The base of every page in the navigation: its title, its Segoe Fluent glyph, the group it is
 * listed under and an optional badge. PageGroups holds the one ordered list of page titles that
 * decides both the order of the navigation and each page's group.
 */
namespace Dalrovan.App.ViewModels;

public abstract class PageViewModel : ObservableObject
{
    private string? _badge;

    public abstract string Title { get; }
    public abstract string Glyph { get; }
    public string Group => PageGroups.Of(Title);

    /// <summary>A short count or note beside the title in the navigation; null shows none.</summary>
    public string? Badge { get => _badge; set => Set(ref _badge, value); }

    /// <summary>Called each time the page is brought into view.</summary>
    public virtual void OnShown() { }
}

public static class PageGroups
{
    private static readonly (string Group, string[] Titles)[] Groups =
    [
        ("Home", ["Overview", "Assistant", "Workflows", "Meetings", "Toolbox"]),
        ("Clean up", ["Smart Cleanup", "Large Files", "Duplicates", "Similar Photos", "Downloads", "Browsers",
                      "Storage", "Growth", "Space Savers", "Recycle Bin & History"]),
        ("Speed & apps", ["Apps", "App Updates", "Startup Apps", "Left Running", "Activity", "Battery", "Speaker Care"]),
        ("Health & safety", ["Diagnose", "Drive Health", "Crashes", "Changes", "App Permissions", "Backup",
                             "Recover Files", "Maintenance", "Runbooks"]),
        ("Dalrovan", ["Visit", "Portable Visits", "Track Record", "Settings"]),
    ];

    private static readonly List<string> Ordered = [.. Groups.SelectMany(g => g.Titles)];

    /// <summary>The title's place in the navigation; an unknown title goes last.</summary>
    public static int Order(string title) => Ordered.IndexOf(title) is var i and >= 0 ? i : Ordered.Count;

    public static string Of(string title) => Groups.FirstOrDefault(g => g.Titles.Contains(title)).Group ?? "More";
}
