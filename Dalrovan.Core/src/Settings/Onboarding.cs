/*
 * Turns first-run wizard answers into settings, and builds the wizard's project-folder pick list
 * and tip cards. ShouldShow compares the stored onboarding version with CurrentVersion. Apply and
 * Skip both stamp CurrentVersion, so after either one runs the wizard stays hidden until
 * CurrentVersion is raised. Apply merges the chosen drives and folders into the existing lists
 * instead of replacing them, then returns the result of Sanitized. FoundProjectFolders and
 * Suggestions never change settings, so the pages can call them in any order.
 */
using Dalrovan.Core.Cleanup;
using Dalrovan.Core.Safety;

namespace Dalrovan.Core.Settings;

/// <summary>
/// What the first-run setup wizard captures. A plain record keeps the pages honest and
/// keeps <see cref="Onboarding.Apply"/> a pure function over data.
/// </summary>
public sealed record OnboardingChoices
{
    /// <summary>
    /// Defaults to Everyday, and Apply also maps an explicit None to Everyday, so the wizard never
    /// writes None into settings.
    /// </summary>
    public UseCase UseCases { get; init; } = UseCase.Everyday;
    public IReadOnlyList<string> ExtraDrives { get; init; } = [];
    public IReadOnlyList<string> ProjectFolders { get; init; } = [];
    /// <summary>
    /// Apply copies this straight over the stored value, unlike the drive and folder lists, which
    /// are merged.
    /// </summary>
    public bool ShowTrayIcon { get; init; } = true;
}

/// <summary>
/// One "you could do this" card for the final wizard page.
/// </summary>
public sealed record Suggestion(string Title, string Detail, string Page);

/// <summary>
/// First-run setup wizard logic: version stamp + the pure input/output stages.
/// </summary>
public static class Onboarding
{
    /// <summary>Bump this only when a new user needs to hear something once more.</summary>
    public const int CurrentVersion = 1;

    /// <summary>True while this user has never finished (or dismissed) setup.</summary>
    public static bool ShouldShow(DalrovanSettings s) => s.OnboardingVersion < CurrentVersion;

    /// <summary>Folds the wizard's answers into settings. Existing entries are never dropped.</summary>
    public static DalrovanSettings Apply(DalrovanSettings s, OnboardingChoices c) => (s with
    {
        UseCases = c.UseCases == UseCase.None ? UseCase.Everyday : c.UseCases,
        ExtraScanRoots = Merge(s.ExtraScanRoots, c.ExtraDrives),
        ProjectRoots = Merge(s.ProjectRoots, c.ProjectFolders),
        ShowTrayIcon = c.ShowTrayIcon,
        OnboardingVersion = CurrentVersion,
    }).Sanitized();

    /// <summary>Skipping still counts as "don't ask again" so it never nags a second time.</summary>
    public static DalrovanSettings Skip(DalrovanSettings s) => s with { OnboardingVersion = CurrentVersion };

    /// <summary>
    /// Keeps every existing entry in its order and appends each non-blank new one that is not
    /// already present, comparing case-insensitively. For example, existing [D:\] plus added [d:\,
    /// "", E:\] gives [D:\, E:\]. Duplicates already inside existing are left in place.
    /// </summary>
    private static List<string> Merge(IEnumerable<string> existing, IEnumerable<string> added)
    {
        var list = existing.ToList();
        foreach (var item in added)
        {
            if (string.IsNullOrWhiteSpace(item)) continue;
            if (!list.Contains(item, StringComparer.OrdinalIgnoreCase)) list.Add(item);
        }
        return list;
    }

    /// <summary>
    /// Project-root candidates that actually exist on this machine, for the wizard's pick
    /// list. Reuses the cleanup's default project-root list so the two never diverge.
    /// </summary>
    public static List<string> FoundProjectFolders(UserFolders f) =>
        CleanupContext.DefaultProjectRoots(f).Where(Directory.Exists).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>
    /// Up to five suggestions, to match what the user said they care about. Every fact the
    /// text leans on is a caller-supplied input, so this is trivially testable.
    /// </summary>
    public static List<Suggestion> Suggestions(UseCase use, bool lowOnSpace, bool hasBattery)
    {
        // Cards are added in priority order and the final Take(5) cuts from the end. For example,
        // Developer plus PhotosAndVideo with low space yields Free up space, both developer cards
        // and the first two photo cards, and drops the rest.
        var s = new List<Suggestion>();
        if (lowOnSpace) s.Add(new("Free up space", "Your system drive is nearly full. Smart Cleanup finds what's safe to remove.", "Smart Cleanup"));
        if (use.HasFlag(UseCase.Developer))
        {
            s.Add(new("Clear developer caches", "npm, NuGet, Gradle, Cargo, pip and old node_modules or bin/obj folders, shown under Developer Junk.", "Smart Cleanup"));
            s.Add(new("See what's eating your disk", "The Storage map shows big repos, Docker and WSL disks at a glance.", "Storage"));
        }
        if (use.HasFlag(UseCase.PhotosAndVideo))
        {
            s.Add(new("Find duplicate photos and videos", "Exact copies, confirmed byte for byte. One copy is always kept.", "Duplicates"));
            s.Add(new("Check your files open", "The File Integrity Check finds photos and videos that are cut short.", "Drive Health"));
            s.Add(new("Rescue a memory card", "Copy a card or USB drive and recover deleted photos from the copy.", "Recover Files"));
        }
        // None is treated like Everyday, so a user who picked nothing still gets the general
        // cards.
        if (use.HasFlag(UseCase.Everyday) || use == UseCase.None)
        {
            // This card is skipped when space is low, because the Free up space card already
            // points at Smart Cleanup.
            if (!lowOnSpace) s.Add(new("Run a Smart Cleanup", "Temporary files, caches and leftovers, sorted by how safe they are to remove.", "Smart Cleanup"));
            s.Add(new("Speed up sign-in", "Turn off apps that start with Windows but you don't need straight away.", "Startup Apps"));
            s.Add(new("Remove apps you don't use", "Apps shows when you last opened each one, and cleans up what they leave behind.", "Apps"));
        }
        if (hasBattery) s.Add(new("Check battery health", "Activity › Battery shows how much of its original capacity your battery still holds.", "Activity"));
        // This card is always added, but last, so it only survives when fewer than five cards came
        // before it.
        s.Add(new("Keep an eye on your drives", "Drive Health shows wear and warnings before a drive fails.", "Drive Health"));
        // DistinctBy keeps the first card with each title before the cap of five is applied.
        return s.DistinctBy(x => x.Title).Take(5).ToList();
    }
}
