/*
 * Describes browser data found on disk: each item is one data kind in one profile, with its paths,
 * size and risk. A report groups a browser's items with its profile list and whether it is
 * running, and can total a kind across profiles. Extension methods give each kind a title and a
 * plain-language explanation of what clearing it does.
 */
using Dalrovan.Core.Models;

namespace Dalrovan.Core.Browsers;

/// <summary>
/// One category of one browser profile, as found on disk.
///
/// Profiles are listed per item rather than flattened, because "clear my
/// browsing data" is per profile — a person with a work profile and a
/// personal one wants to be able to say which.
/// </summary>
public sealed record BrowserItem(
    string BrowserId,
    string Profile,
    BrowserDataKind Kind,
    IReadOnlyList<string> Paths,
    long Size,
    RiskLevel Risk,
    string Reason);

/// <summary>
/// Size filters Items by kind and sums their sizes, so a kind with no items gives 0.
/// </summary>
public sealed record BrowserReport(
    BrowserDefinition Browser,
    bool Running,
    IReadOnlyList<string> Profiles,
    IReadOnlyList<BrowserItem> Items)
{
    /// <summary>Total of one kind across all profiles.</summary>
    public long Size(BrowserDataKind kind) => Items.Where(i => i.Kind == kind).Sum(i => i.Size);
}

public static class BrowserDataKinds
{
    /// <summary>
    /// Every kind other than Cache and History falls to the cookies text. Explanation below follows
    /// the same rule.
    /// </summary>
    public static string Title(this BrowserDataKind k) => k switch
    {
        BrowserDataKind.Cache   => "Cache",
        BrowserDataKind.History => "Browsing & download history",
        _                       => "Cookies & site data",
    };

    /// <summary>What clearing it actually means, in the plainest words available.</summary>
    public static string Explanation(this BrowserDataKind k) => k switch
    {
        BrowserDataKind.Cache   => "Copies of pages and images. Sites load a little slower the first time afterwards.",
        BrowserDataKind.History => "Removes the list of sites you visited and files you downloaded. Bookmarks and passwords stay.",
        _                       => "Signs you out of websites, and sites lose data they stored on this PC. Passwords and bookmarks stay.",
    };
}
