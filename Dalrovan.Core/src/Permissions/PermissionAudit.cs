/*
 * Turns per-permission grants into one row per app, ranks them by sensitivity, and finds grants
 * not seen before. Rows drops system grants, groups the rest by lowercased app key, and sorts each
 * app's permissions by their position in Order. It sets each row's state from the app's latest use
 * and puts unused apps first. Ids gives the app|permission ids a caller can keep, and NewGrants
 * compares later rows against such a set to phrase what has appeared since. Summary counts rows
 * and unused ones for a headline.
 */
namespace Dalrovan.Core.Permissions;

/// <summary>
/// Joins permission grants into plain per-app rows, ranks them by how sensitive
/// they are, and tells grants already seen apart from ones that appeared later.
/// </summary>
public static class PermissionAudit
{
    public enum State
    {
        /// <summary>Granted, but not used for 30 days or more. The one that matters.</summary>
        Unused,
        /// <summary>
        /// Last used less than UnusedDays days ago.
        /// </summary>
        Recent,

        /// <summary>The store gave no date, which is not the same as not being used lately.</summary>
        Unknown,
    }

    /// <summary>One grant, as the store reports it — exactly one permission, one app.</summary>
    public sealed record Grant(string Key, string Name, string Permission, DateTime? LastUsedUtc, bool System);

    /// <summary>One app, however many grants it holds.</summary>
    public sealed record Row(
        string Key,
        string OriginalKey,
        string Name,
        IReadOnlyList<string> Permissions,
        DateTime? LastUsedUtc,
        State State)
    {
        /// <summary>The app, its permissions and its state in one string.</summary>
        public string Signature => $"{Key}:{string.Join("+", Permissions)}:{State.ToString().ToLowerInvariant()}";
    }

    /// <summary>Days without use after which a grant counts as unused.</summary>
    public const int UnusedDays = 30;

    /// <summary>
    /// Permissions from most to least sensitive; permissions and rows are sorted by
    /// this, and anything not listed comes last.
    /// </summary>
    public static readonly string[] Order =
    [
        "accessibility", "input", "screen", "files", "camera", "microphone",
        "background_location", "location", "contacts", "sms", "notifications",
    ];

    /// <summary>
    /// A permission not listed here is shown by its raw name.
    /// </summary>
    public static string Label(string p) => p switch
    {
        "accessibility" => "Accessibility",
        "input" => "Input Monitoring",
        "screen" => "Screen Capture",
        "files" => "All Files",
        "camera" => "Camera",
        "microphone" => "Microphone",
        "background_location" => "Location (always)",
        "location" => "Location",
        "contacts" => "Contacts",
        "sms" => "Messages",
        "notifications" => "Notifications",
        _ => p,
    };

    /// <summary>How a newly granted permission is described to the person.</summary>
    public static string Phrase(string p) => p switch
    {
        "accessibility" => "control your device",
        "input" => "see what you type",
        "screen" => "record your screen",
        "files" => "read all your files",
        "camera" => "use your camera",
        "microphone" => "use your microphone",
        "background_location" => "see your location all the time",
        "location" => "see your location",
        "contacts" => "read your contacts",
        "sms" => "read your text messages",
        "notifications" => "read your notifications",
        _ => "use " + p,
    };

    private static int Rank(string p)
    {
        // Unlisted permissions get Order.Length and so rank after every listed one. Example:
        // "files" gives 3, and an unknown "bluetooth" gives 11.
        var i = Array.IndexOf(Order, p);
        return i >= 0 ? i : Order.Length;
    }

    /// <summary>
    /// Groups grants by app. An app carrying two ranks by the more dangerous one,
    /// so a mild grant can't hide a severe one sitting next to it.
    /// </summary>
    public static List<Row> Rows(IEnumerable<Grant> grants, DateTime nowUtc)
    {
        // Keys are grouped in lower case, so "App.X" and "app.x" make one row; the row's Key is
        // that lower-case form, while OriginalKey and Name come from the group's first grant.
        return grants
            .Where(g => !g.System)
            .GroupBy(g => g.Key.ToLowerInvariant())
            .Select(list =>
            {
                // Duplicates are removed, then permissions are sorted by rank and ties by ordinal
                // name. Example: camera, accessibility, camera becomes [accessibility, camera], so
                // Permissions[0] is always the most sensitive.
                var perms = list.Select(g => g.Permission)
                                .Distinct()
                                .OrderBy(Rank)
                                .ThenBy(p => p, StringComparer.Ordinal)
                                .ToList();

                // DefaultIfEmpty stops Max from throwing when no grant has a date; the Any check
                // on the next line then turns that default back into null.
                var latest = list.Where(g => g.LastUsedUtc is not null)
                                 .Select(g => g.LastUsedUtc!.Value)
                                 .DefaultIfEmpty()
                                 .Max();
                DateTime? used = list.Any(g => g.LastUsedUtc is not null) ? latest : null;

                // The state uses the app's latest use across all its grants, so one recently used
                // grant makes the whole app Recent. Example: exactly 30.0 days ago gives Unused,
                // 29.9 gives Recent.
                var state = used is null ? State.Unknown
                          : (nowUtc - used.Value).TotalDays >= UnusedDays ? State.Unused
                          : State.Recent;

                var first = list.First();
                return new Row(list.Key, first.Key, first.Name, perms, used, state);
            })
            .OrderBy(r => r.State != State.Unused) // the unused ones first
            .ThenBy(r => Rank(r.Permissions[0]))
            .ThenBy(r => r.Name.ToLowerInvariant(), StringComparer.Ordinal)
            .ThenBy(r => r.Key, StringComparer.Ordinal)
            .ToList();
    }

    public static List<(string Key, string Text)> NewGrants(
        IReadOnlySet<string>? previous, IEnumerable<Row> rows)
    {
        // With no earlier set there is nothing to compare against, so nothing is reported as new
        // rather than everything.
        if (previous is null) return [];

        // Ids are built from the lower-case row key and the permission, the same form Ids
        // produces, so a stored set from Ids matches.
        return rows.SelectMany(r => r.Permissions
                                     .Where(p => !previous.Contains(r.Key + "|" + p))
                                     .Select(p => (r.Key + "|" + p, r.Name + " can now " + Phrase(p) + ".")))
                   .ToList();
    }

    /// <param name="rows">From <see cref="Rows"/>.</param>
    public static string Summary(IReadOnlyList<Row> rows)
    {
        // The first count covers all rows; the unused count is added only when it is above zero.
        if (rows.Count == 0) return "No app has special access";
        var unused = rows.Count(r => r.State == State.Unused);
        var head = rows.Count == 1 ? "1 app has special access" : $"{rows.Count} apps have special access";
        return unused == 0 ? head : $"{head}, {unused} not used for {UnusedDays} days or more";
    }

    /// <summary>One id per app and permission, in the form <see cref="NewGrants"/> checks against.</summary>
    public static List<string> Ids(IEnumerable<Row> rows)
        => rows.SelectMany(r => r.Permissions.Select(p => r.Key + "|" + p)).ToList();
}
