/*
 * Builds the Free-plan upsell text for restore previews and scan banners, and meters Free use in
 * two small JSON files. RecoveryOffer takes a byte-size formatter and picks its lines from the
 * wanted, found and remaining figures, which callers can take from RecoveryMeter.Remaining.
 * RecoveryMeter keeps a running byte total against 500,000,000 bytes, and UsageMeter keeps a
 * per-day count against 15. Both meters reread their file on every query, treat an unreadable or
 * corrupt file as no use, and silently drop write failures.
 */
using System.Text.Json;

namespace Dalrovan.Core.Plans;

/// <summary>What a recovery preview knows about one restore request.</summary>
/// <param name="Wanted">The selected bytes.</param>
/// <param name="Items">The selected items.</param>
/// <param name="Found">The bytes previous deleted file scans recorded.</param>
/// <param name="FoundItems">The previous deleted files.</param>
/// <param name="Remaining">The recovery left on the free plan.</param>
public sealed record RecoveryOffer(long Wanted, int Items, long Found, int FoundItems, long Remaining)
{
    /// <summary>
    /// The singular form is used only for exactly one, so zero and negative counts take the plural.
    /// </summary>
    static string Files(int n) => n == 1 ? "1 file" : $"{n} files";

    public string Headline(Func<long, string> size)
    {
        // The found-files pitch wins only when earlier scans found more than Free can still
        // recover, and a negative Remaining counts as zero here.
        if (FoundItems > 0 && Found > Math.Max(0, Remaining))
            return "Dalrovan found " + size(Found) + " you can get back";
        // When nothing is selected, the generic line is used instead of a size.
        if (Wanted <= 0)
            return "Get back everything you've lost";
        return Items <= 1 ? "Get this file back (" + size(Wanted) + ")" : $"Get back these {Files(Items)} ({size(Wanted)})";
    }

    public string Detail(Func<long, string> size)
    {
        string limit = "500 MB";
        // Clamped so that an overdrawn allowance reads as used up rather than as a negative size.
        long left = Math.Max(0, Remaining);
        if (left == 0)
            return "You've used the " + limit + " of recovery on the Free plan. Pro recovers without a limit, and every file stays on your device.";
        return Wanted > 0 ? $"That's {size(Wanted)}, and Free has {size(left)} of {limit} left. Pro recovers without a limit."
                          : $"Free has {size(left)} of {limit} left. Pro recovers without a limit.";
    }

    /// <summary>The hint under the scan banner, or null when the whole find is recoverable.</summary>
    public static string? SearchHint(long found, int foundItems, long remaining, Func<long, string> size)
    {
        long left = Math.Max(0, remaining);
        // There is no hint when nothing was found or when the find fits: with 20,000,000 bytes
        // left, a find of 15,000,000 gives null.
        return foundItems <= 0 || found <= left
            ? null
            : $"{Files(foundItems)} ({size(found)}) can be copied back. Free has {size(left)} of recovery left; Pro has no limit.";
    }
}

/// <summary>Counts how much Free has recovered, across sessions.</summary>
public sealed class RecoveryMeter
{
    readonly string path;
    public RecoveryMeter(string path) => this.path = path;

    public long Used
    {
        get
        {
            try
            {
                // A missing file or a null JSON body counts as zero used.
                return JsonSerializer.Deserialize<State>(File.ReadAllText(path))?.Bytes ?? 0;
            }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
            {
                return 0;
            }
        }
    }

    /// <summary>
    /// With 480,000,000 used, 20,000,000 remain, so Allows(30,000,000) is false; use past the cap
    /// clamps to zero.
    /// </summary>
    public long Remaining => Math.Max(0, 500_000_000 - Used);

    public bool Allows(long bytes)
    {
        // A request of zero or unknown size passes while any allowance is left.
        if (bytes <= 0)
            return Remaining > 0;
        return bytes <= Remaining;
    }

    public void Record(long bytes)
    {
        if (bytes <= 0)
            return;
        // Rereads the stored total before adding, so the file holds the cumulative sum; a write
        // that fails leaves the old total in place.
        try { File.WriteAllText(path, JsonSerializer.Serialize(new State(Used + bytes))); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private sealed record State(long Bytes);
}

/// <summary>Counts the uses of the current day, so a day without a licence can run out.</summary>
public sealed class UsageMeter
{
    readonly string path;
    public UsageMeter(string path) => this.path = path;

    private static string Day(DateTime local) => local.ToString("yyyy-MM-dd");

    private State Load()
    {
        try { return JsonSerializer.Deserialize<State>(File.ReadAllText(path)) ?? new State("", 0); }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { return new State("", 0); }
    }

    /// <summary>
    /// A count stored for another day reads as zero, so the allowance resets when the local date
    /// changes.
    /// </summary>
    public int UsedToday(DateTime? now = null) { State s = Load(); return s.Day == Day(now ?? DateTime.Now) ? s.Count : 0; }

    public int Remaining(DateTime? now = null) => Math.Max(0, 15 - UsedToday(now));

    public void Record(DateTime? now = null)
    {
        string day = Day(now ?? DateTime.Now);
        State prior = Load();
        // On a new day the count restarts at one instead of adding to the earlier day's total.
        try { File.WriteAllText(path, JsonSerializer.Serialize(new State(day, (prior.Day == day ? prior.Count : 0) + 1))); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private sealed record State(string Day, int Count);
}

/// <summary>A licence key that did not verify, with the reason to show the user.</summary>
public sealed class LicenceException(string message) : Exception(message);
