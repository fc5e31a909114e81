/*
 * Assess turns one battery snapshot into plain-language findings and a headline. It keeps readings
 * from the last seven days and health points from the last year, both up to nowUtc. It checks, in
 * a fixed order, for drain while asleep, the health level and its yearly trend, time spent full on
 * the charger, near-empty days and the cycle count. The findings are then sorted so the most
 * serious come first, and the headline is chosen from the most serious tone present. Nothing is
 * stored between calls.
 */
using System.Globalization;

namespace Dalrovan.Core.Battery;

/// <summary>
/// Looks at how a machine's battery has been doing and says, in plain words,
/// what is normal and what is not.
/// </summary>
public static class BatteryCoach
{
    public enum Kind { Laptop, Phone }
    /// <summary>
    /// The declared order is the sort order used for findings: Attention, then Info, then Good.
    /// Reordering these members changes which findings come first.
    /// </summary>
    public enum Tone { Attention, Info, Good }

    /// <param name="Percent">0-100, charge when sampled.</param>
    /// <param name="Plugged">On external power at that moment.</param>
    public sealed record Sample(DateTime AtUtc, int Percent, bool Plugged);

    /// <param name="Percent">0-100, usable capacity compared with when new.</param>
    public sealed record HealthPoint(DateTime AtUtc, int Percent);

    /// <param name="Cycles">Charge cycles so far. Null when the machine does not report them.</param>
    /// <param name="MaxCycles">What the manufacturer says the battery is rated for.</param>
    public sealed record Input(
        Kind Kind,
        IReadOnlyList<Sample> Samples,
        IReadOnlyList<HealthPoint> Health,
        int? CurrentHealth,
        int? Cycles,
        int? MaxCycles);

    public sealed record Finding(string Id, Tone Tone, string Title, string Detail, string Advice)
    {
        /// <summary>
        /// Identifies a finding by what it is about and how serious it is,
        /// independent of its wording.
        /// </summary>
        public string Signature => $"{Id}:{Tone.ToString().ToLowerInvariant()}";
    }

    public sealed record Result(IReadOnlyList<Finding> Findings, string Headline);

    /// <summary>
    /// Uses the invariant culture, so the decimal mark is always a dot, for example 2 becomes
    /// "2.0".
    /// </summary>
    static string One(double x) => x.ToString("0.0", CultureInfo.InvariantCulture);

    public static Result Assess(Input i, DateTime nowUtc)
    {
        // A reading exactly seven days old is excluded, and readings later than nowUtc are
        // dropped.
        var samples = i.Samples.Where(s => s.AtUtc > nowUtc.AddDays(-7)
                                        && s.AtUtc <= nowUtc)
                               .OrderBy(s => s.AtUtc)
                               .ToList();
        var findings = new List<Finding>();

        double idleLimit = i.Kind == Kind.Laptop ? 2.0 : 4.0;
        double sleepIdleLimit = i.Kind == Kind.Laptop ? 1.0 : 2.0;

        // Walks adjacent pairs from newest to oldest, so only the most recent qualifying gap can
        // produce a finding.
        for (int k = samples.Count - 1; k >= 1; k--)
        {
            var a = samples[k - 1]; var b = samples[k];
            double hours = (b.AtUtc - a.AtUtc).TotalHours;
            // A pair is skipped if either end was on power, the gap is under four hours, or the
            // charge rose. This also means hours is never zero below.
            if (a.Plugged || b.Plugged || hours < 4 || a.Percent < b.Percent) continue;

            int lost = a.Percent - b.Percent;
            double perHour = lost / hours;
            // The loop stops at the first gap that passes the skip test, whether or not it drained
            // fast. Older gaps are never looked at once one gap has passed.
            if (perHour < sleepIdleLimit) break;   // not idle, or not enough hours

            string what = i.Kind == Kind.Laptop
                ? "a sleeping laptop usually loses under 1% an hour"
                : "an idle phone usually loses about 1–2% an hour";
            string advice = i.Kind == Kind.Laptop
                ? "Something is waking it up. Check Activity for apps that keep running, and unplug accessories before closing the lid."
                : "An app is probably working in the background. Check Battery usage in Settings for the app at the top.";
            // For a laptop going from 80% to 70% over 5 hours, the rate is 2.0 an hour, which
            // meets the limit of 2.0 and gives Attention. Going from 80% to 75% gives 1.0 an hour,
            // which gives Info.
            findings.Add(new Finding("idle_drain", perHour >= idleLimit ? Tone.Attention : Tone.Info,
                $"Lost {lost}% in {(int)hours} hours while asleep",
                $"That's about {One(perHour)}% an hour; {what}.", advice));
            break;
        }

        // Prefer the value just read; fall back to the newest point in history.
        var points = i.Health.Where(h => h.AtUtc > nowUtc.AddDays(-365)
                                        && h.AtUtc <= nowUtc)
                           .OrderBy(h => h.AtUtc).ToList();
        // If there is no current value and no point in the last year, the whole health section is
        // skipped.
        int? current = i.CurrentHealth ?? points.LastOrDefault()?.Percent;
        if (current is int pct)
        {
            double? perYear = null;
            // Needs at least three points spread over at least 60 days before any trend is
            // estimated.
            if (points.Count >= 3 && (points[^1].AtUtc - points[0].AtUtc).TotalDays >= 60)
            {
                // Fits a least-squares slope in percent per day. The value is multiplied by 365
                // and negated so that a decline reads as positive, and clamped at 0 so rising
                // health counts as no wear.
                var xs = points.Select(p => (p.AtUtc - points[0].AtUtc).TotalDays).ToList();
                var ys = points.Select(p => (double)p.Percent).ToList();
                double mx = xs.Average(), my = ys.Average();
                double den = xs.Sum(x => (x - mx) * (x - mx));
                double num = xs.Zip(ys).Sum(t => (t.First - mx) * (t.Second - my));
                if (den > 0) perYear = Math.Max(0, -(num / den) * 365);
            }

            // Below 80% the battery is reported as worn, whatever the trend.
            if (pct < 80)
                findings.Add(new Finding("worn", Tone.Attention, $"Battery health {pct}%",
                    "It holds noticeably less charge than when new. A battery replacement brings back full battery life.", null));
            else if (perYear is >= 10)
                findings.Add(new Finding("wearing_fast", Tone.Info,
                    $"Battery health {pct}%, dropping about {(int)Math.Round(perYear.Value, MidpointRounding.AwayFromZero)}% a year",
                    $"That's faster than usual (about 5–8% a year). Heat and long stretches at 100% wear a battery fastest. At this rate it reaches 80% in about {(int)Math.Floor((pct - 80) / perYear.Value * 12)} months.", null));
            else
                findings.Add(new Finding("health", Tone.Good, $"Battery health {pct}%",
                    perYear is double p ? $"Dropping about {(int)Math.Round(p, MidpointRounding.AwayFromZero)}% a year, which is normal." : $"Not enough history yet to see a trend.", null));
        }

        if (samples.Count >= 24)
        {
            // Counts readings that were plugged in and at 99% or more. For example, 30 of 48
            // readings gives 0.625, shown as 63%.
            double fullFrac = (double)samples.Count(s => s.Plugged && s.Percent >= 99) / samples.Count;
            if (fullFrac >= 0.5)
                findings.Add(new Finding("full_while_plugged", Tone.Info,
                    "Kept at 100% most of the time",
                    $"It was plugged in and full in {(int)Math.Round(fullFrac * 100, MidpointRounding.AwayFromZero)}% of this week's readings. Sitting at 100% wears a battery faster.",
                    i.Kind == Kind.Laptop ? "Turn on Optimized Battery Charging, or a charge limit if your computer has one." : "Turn on Adaptive or Protect charging in Battery settings, if your phone has it."));
        }

        int flatDays = samples.Where(s => !s.Plugged && s.Percent < 10)
                              .Select(s => (long)Math.Floor((s.AtUtc - DateTime.UnixEpoch).TotalDays))
                              .Distinct().Count();
        if (flatDays >= 2)
            findings.Add(new Finding("ran_flat", Tone.Info,
                $"Ran below 10% on {flatDays} days this week",
                "Running a battery nearly flat often wears it faster. Charge it before it gets that low when you can.", null));

        // ---- ageing that the rest of a week can't show -------------------------------
        if (i.Cycles is int cycles && i.MaxCycles is int rated && rated > 0
            && cycles >= rated * 0.8)
        {
            findings.Add(new Finding("cycles", Tone.Info, $"{cycles} charge cycles",
                $"The battery is rated for about {rated}. It's near the end of its rated life.", null));
        }

        // Sorts by tone, and the original index breaks ties, so findings of the same tone keep the
        // order they were checked in.
        var ordered = findings
            .Select((f, idx) => (f, idx))
            .OrderBy(t => (int)t.f.Tone)
            .ThenBy(t => t.idx)
            .Select(t => t.f)
            .ToList();

        string headline = ordered.Any(f => f.Tone == Tone.Attention)
            ? "Your battery needs attention"
            : ordered.Any(f => f.Tone == Tone.Info)
                ? "A few things would help your battery"
                : (ordered.Count == 0 && samples.Count == 0
                    ? "Not enough battery history yet"
                    : "Your battery looks healthy");

        return new Result(ordered, headline);
    }
}
