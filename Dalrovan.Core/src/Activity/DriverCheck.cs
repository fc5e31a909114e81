/*
 * Turns a list of device, extension and kext records into ranked findings, each carrying a title,
 * a detail and a suggested fix. Check copies the items once and runs each through the local Find,
 * where the first matching switch case decides the finding, or null for none. The non-null
 * findings are sorted and counted into a headline. Maker supplies a fallback maker name for the
 * messages, and Days measures a driver's age from date strings.
 */
using System.Globalization;

namespace Dalrovan.Core.Activity;

/// Drivers — the devices and the software that let the computer talk to them.
///
/// A device that's off is a Low, not a missing driver — it's someone's choice, so
/// it can't be an emergency.
public static class DriverCheck
{
    /// <summary>
    /// The numbers rise with urgency, so sorting by descending Severity puts High findings first.
    /// </summary>
    public enum Severity { Low = 1, Medium = 2, High = 3 }

    public enum FixKind { InstallUpdate, OpenDeviceManager, OpenSettings, CheckMaker }

    /// `Provider` is the maker as the driver records it.
    public sealed record Item(
        string Key, string Name, string Kind, string Provider, string Version, string Date,
        int Problem, bool Signed, bool ThirdParty, string State, bool AppPresent,
        string? Update, string? UpdateId = null);

    public sealed record Finding(
        string Rule, Severity Severity, string Key, string Name,
        string Title, string Detail, FixKind Fix, string FixLabel, string? UpdateId)
    {
        /// <summary>
        /// Joins rule, lowercase severity, snake-case fix and key with colons; rule "disabled",
        /// Low, OpenDeviceManager and key "k" give "disabled:low:open_device_manager:k".
        /// </summary>
        public string Signature =>
            $"{Rule}:{Severity.ToString().ToLowerInvariant()}:{Snake(Fix)}:{Key}";

        /// <summary>
        /// CheckMaker has no arm of its own and is handled by the default arm, as is any other
        /// value.
        /// </summary>
        private static string Snake(FixKind k) => k switch
        {
            FixKind.InstallUpdate => "install_update",
            FixKind.OpenDeviceManager => "open_device_manager",
            FixKind.OpenSettings => "open_settings",
            _ => "check_maker",
        };
    }

    public sealed record Result(string Headline, IReadOnlyList<Finding> Findings, int Checked);

    /// <summary>
    /// Compared with Days using a strict greater-than, so a driver exactly 1825 days old is not
    /// reported.
    /// </summary>
    private const int OldAfterDays = 1825;   // five years

    /// Device Manager's codes are documented; there's no human name to fetch.
    public static string Meaning(int code) => code switch
    {
        1  => "Windows couldn't set it up properly.",
        3  => "Its driver may be damaged, or Windows is short of memory.",
        10 => "It can't start.",
        12 => "It can't find enough free resources to use.",
        14 => "It won't work until Windows restarts.",
        18 or 19 or 31 or 39 => "Its driver is missing or damaged.",
        21 => "Windows is removing it.",
        24 => "It isn't there, isn't working properly, or its driver isn't installed.",
        28 => "No driver is installed for it.",
        43 => "Windows stopped it because it reported a problem.",
        48 => "Its driver was blocked because it's known to cause problems.",
        52 => "Windows can't check its driver's digital signature.",
        _  => $"Device Manager reports error {code}.",
    };

    /// <summary>
    /// The items are enumerated only once, by ToList, so Checked counts every item, including those
    /// with no finding.
    /// </summary>
    public static Result Check(IEnumerable<Item> items, string now)
    {
        var all = items.ToList();
        // Ties in severity are broken by the lowercased name under ordinal comparison, which keeps
        // the order independent of the current culture.
        var findings = all.Select(i => Find(i, now))
            .OfType<Finding>()
            .OrderByDescending(f => f.Severity)
            .ThenBy(f => f.Name.ToLowerInvariant(), StringComparer.Ordinal)
            .ToList();
        // A count of 0 gives "Every driver looks fine", 1 gives the singular form, and 3 gives "3
        // drivers need attention".
        var count = findings.Count;
        return new Result(
            count == 1 ? "1 driver needs attention" : count > 1 ? $"{count} drivers need attention"
                : "Every driver looks fine",
            findings, all.Count);

        // Cases are tested top to bottom and the first match wins. A device with a problem code
        // therefore never reaches the update, unsigned or old checks, and moving a case changes
        // which finding an item gets.
        Finding? Find(Item i, string now)
        {
            // Key and Name come from the item, and UpdateId is passed on only when the fix is
            // InstallUpdate.
            Finding F(string rule, Severity s, string title, string detail,
                      FixKind fix, string label) =>
                new(rule, s, i.Key, i.Name, title, detail, fix, label, fix == FixKind.InstallUpdate ? i.UpdateId : null);

            // Stays empty without an update and is only used in branches where Update is non-null.
            var offered = i.Update is { } u ? $"Windows Update offers {u}." : "";

            switch (i.Kind)
            {
                case "device" when i.Problem == 22:
                    return F("disabled", Severity.Low,
                        i.Name + " is turned off",
                        "Someone turned it off in Device Manager. Turn it back on if you use it.",
                        FixKind.OpenDeviceManager, "Open Device Manager");

                // The finding stays High either way, and only the fix changes: with an update it
                // becomes InstallUpdate, and without one it points to Device Manager.
                case "device" when i.Problem == 28:
                    return i.Update is null
                        ? F("no_driver", Severity.High, i.Name + " has no driver",
                            Meaning(28) + " Device Manager can search for one, or get it from the maker.",
                            FixKind.OpenDeviceManager, "Open Device Manager")
                        : F("no_driver", Severity.High, i.Name + " has no driver",
                            Meaning(28) + " " + offered,
                            FixKind.InstallUpdate, "Install from Windows Update");

                // Problem code 45 produces no finding at all.
                case "device" when i.Problem == 45:
                    return null;

                // Any other nonzero code; for example, 43 with no update gives "Windows stopped it
                // because it reported a problem. Reinstalling its driver or restarting often fixes
                // it."
                case "device" when i.Problem is not 0 and not 45:
                    return i.Update is null
                        ? F("device_error", Severity.High, i.Name + " isn't working",
                            Meaning(i.Problem) + " Reinstalling its driver or restarting often fixes it.",
                            FixKind.OpenDeviceManager, "Open Device Manager")
                        : F("device_error", Severity.High, i.Name + " isn't working",
                            Meaning(i.Problem) + " " + offered,
                            FixKind.InstallUpdate, "Install from Windows Update");

                // An empty Version is shown as "an older one".
                case "device" when i.Update is { } upd:
                    return F("update", Severity.Medium, "A newer driver for " + i.Name,
                        $"Windows Update offers {upd}. You have {(i.Version.Length == 0 ? "an older one" : i.Version)}.",
                        FixKind.InstallUpdate, "Install from Windows Update");

                case "device" when !i.Signed:
                    return F("unsigned", Severity.Medium, i.Name + " has an unsigned driver",
                        "Its driver isn't signed, so Windows can't check where it came from. Get a signed one from " + Maker(i) + ".",
                        FixKind.CheckMaker, "Check the maker's site");

                // If Days can't parse either date it returns null, which fails the pattern and
                // skips this case. A successful parse means Date has at least ten characters, so
                // d[..4] can't go out of range. For example, Date "2015-03-01" and now
                // "2021-01-01" are about 2133 days apart, which gives a Low "from 2015" finding.
                case "device" when i.ThirdParty && i.Date is { } d
                    && Days(d, now) is > OldAfterDays:
                    return F("old", Severity.Low, i.Name + "'s driver is from " + d[..4],
                        "It still works, but " + Maker(i) + " may have a newer one with fixes.",
                        FixKind.CheckMaker, "Check the maker's site");

                // Tested before the orphaned case, so a waiting extension whose app is gone
                // reports needs_approval.
                case "extension" when i.State == "waiting":
                    return F("needs_approval", Severity.Medium, i.Name + " is waiting for your approval",
                        "It won't work until you allow it in System Settings.",
                        FixKind.OpenSettings, "Open System Settings");

                // An extension whose app is gone but whose state is "terminated" gives no finding.
                case "extension" when !i.AppPresent && i.State != "terminated":
                    return F("orphaned", Severity.Medium, i.Name + " was left behind",
                        "The app that installed it is gone, but it still runs. Turn it off in System Settings.",
                        FixKind.OpenSettings, "Open System Settings");

                case "kext" when i.ThirdParty && i.State == "loaded":
                    return F("legacy_kext", Severity.Low, i.Name + " uses an old kind of driver",
                        "Kernel extensions slow down startup and can block macOS upgrades. " + Maker(i) + " may offer a newer version.",
                        FixKind.CheckMaker, "Check the maker's site");

                // Any kind other than "device", "extension" or "kext", and any item matching no
                // rule, yields no finding.
                default:
                    return null;
            }
        }
    }

    /// <summary>
    /// An empty Provider becomes "the maker", which still reads correctly inside the message
    /// sentences.
    /// </summary>
    private static string Maker(Item i) => i.Provider.Length > 0 ? i.Provider : "the maker";

    /// <summary>
    /// Each string is cut to at most ten characters and parsed strictly as yyyy-MM-dd, and either
    /// failure returns null. The whole-day difference is truncated toward zero and comes out
    /// negative when from is later than to.
    /// </summary>
    private static int? Days(string from, string to)
    {
        if (!DateTime.TryParseExact(from[..Math.Min(10, from.Length)], "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var a))
            return null;
        if (!DateTime.TryParseExact(to[..Math.Min(10, to.Length)], "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var b))
            return null;
        return (int)(b - a).TotalDays;
    }
}
