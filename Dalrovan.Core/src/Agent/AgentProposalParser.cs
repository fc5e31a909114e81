/*
 * Pulls a JSON value out of a model reply, finds the list of proposal objects in it, and builds
 * one capped AgentProposal per object that has a title and at least one step. AgentGate.Check then
 * screens these records against the observed signals, muted kinds, the confidence floor, expiry
 * and suspicious untrusted lines, and gives each one a verdict. It handles them in descending
 * confidence, so the MaxShown slots go to the strongest. Verdicts with no rejection reason are the
 * ones meant for Signal, which turns the plan into a card built from the signals it cites.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Dalrovan.Core.Agent;

/// Turns model output into ordinary <see cref="AgentProposal"/> records. It does NOT judge them: <see cref="AgentGate"/>
/// decides which records become cards. On any doubt it keeps less, never more.
public static class AgentProposalParser
{
    /// <summary>
    /// Singleline and lazy, so each think block is removed on its own even when it spans lines.
    /// </summary>
    private static readonly Regex Think = new(@"(?s)<think>.*?</think>");

    /// Accepts an array of proposals, an object holding one under a known key, or a single proposal object.
    public static List<AgentProposal> Parse(string raw, DateTime nowUtc)
    {
        // Think blocks go first, so braces inside reasoning text cannot widen the outermost span
        // that Extract takes.
        var root = Extract(Think.Replace(raw, "").Trim());
        // The lookup of list keys runs before the title check, so any object holding one of these
        // keys as an array is read as a list, except that "actions" is left to One as a step list
        // when the object has a title or name. An object with only a title or name becomes a
        // one-item list, and anything else yields no items.
        var items = root switch
        {
            JsonArray a => a,
            JsonObject o => new[] { "proposals", "suggestions", "items", "actions" }
                .Where(k => k != "actions" || !(o.ContainsKey("title") || o.ContainsKey("name")))
                .Select(k => o[k] as JsonArray).FirstOrDefault(a => a is not null)
                ?? (o.ContainsKey("title") || o.ContainsKey("name") ? new JsonArray(o) : new JsonArray()),
            _ => new JsonArray(),
        };

        // Entries that are not objects are skipped, and One's null results for invalid objects are
        // dropped.
        return items.OfType<JsonObject>().Select(o => One(o, nowUtc)).OfType<AgentProposal>().ToList();
    }

    /// Strips a fenced block, then tries the outermost object, then the outermost array.
    public static JsonNode? Extract(string s)
    {
        if (s.StartsWith("```", StringComparison.Ordinal))
        {
            // Drops the first line (the opening fence and any language tag) and every later line
            // that starts with a fence.
            s = string.Join('\n', s.Split('\n').Skip(1).Where(l => !l.StartsWith("```", StringComparison.Ordinal)));
        }

        // The object shape is tried first. For a reply of "[{..},{..}]", the object span
        // "{..},{..}" fails to parse, and then the array span succeeds.
        foreach (var (open, close) in new[] { ('{', '}'), ('[', ']') })
        {
            var i = s.IndexOf(open);
            var j = s.LastIndexOf(close);
            // This skips the shape when the opener is missing or no closer follows it.
            if (i < 0 || i >= j) continue;
            try
            {
                return JsonNode.Parse(s[i..(j + 1)]);
            }
            catch (JsonException)
            {
                // Try the next shape rather than fail.
            }
        }

        return null;
    }

    /// <summary>
    /// Blank strings count as absent. Numbers are rendered with the invariant culture, so a numeric
    /// title such as 42 survives. Booleans, objects and arrays give null.
    /// </summary>
    private static string? Str(JsonNode? v) => v is JsonValue x
        ? x.GetValueKind() switch
        {
            JsonValueKind.String => x.GetValue<string>().Trim() is { Length: > 0 } t ? t : null,
            JsonValueKind.Number => x.GetValue<double>().ToString(CultureInfo.InvariantCulture),
            _ => null,
        }
        : null;

    private static double? Num(JsonNode? v) => v is JsonValue { } x && x.GetValueKind() == JsonValueKind.Number
        ? x.GetValue<double>()
        : null;

    /// <summary>
    /// Array entries are either scalars or objects that carry their text under the first present
    /// key. A lone string is split on commas and newlines, so "open app, check mail" gives two
    /// steps.
    /// </summary>
    private static List<string> Strs(JsonNode? v) => v switch
    {
        JsonArray a => a.Select(x => Str(x) ?? (x is JsonObject o ? Str(new[] { "step", "text", "instruction", "action", "id" }.Where(o.ContainsKey).Select(k => o[k]).FirstOrDefault()) : null))
            .OfType<string>()
            .ToList(),
        _ when Str(v) is { } t => t.Split(',', '\n').Select(x => x.Trim()).Where(x => x.Length > 0).ToList(),
        _ => [],
    };

    /// <summary>
    /// A key holding JSON null counts as missing, and the next key is tried.
    /// </summary>
    private static JsonNode? First(JsonObject o, params string[] keys) => keys.Where(k => o[k] is not null).Select(k => o[k]).FirstOrDefault();

    public static double Confidence(JsonNode? v)
    {
        if (Num(v) is { } n)
        {
            // Values above 1 are read as percentages: 80 gives 0.8, while 1.5 gives 0.015.
            // Negative values clamp to 0.
            if (n > 1) n /= 100; // "80" is 80%.
            return Math.Clamp(n, 0, 1);
        }

        if (Str(v) is not { } s)
        {
            // A missing confidence gives 0.5. That equals AgentGate.MinConfidence, so the record
            // still passes the gate's confidence check.
            return 0.5;
        }

        var t = s.ToLowerInvariant().Trim();
        // "75%" gives 0.75. Recognised words map to fixed values, and any other text gives 0.5.
        return double.TryParse(t.TrimEnd('%'), NumberStyles.Float, CultureInfo.InvariantCulture, out var d)
            ? Math.Clamp(d > 1 ? d / 100 : d, 0, 1)
            : t switch { "high" or "very high" => 0.85, "medium" or "moderate" => 0.6, "low" => 0.3, _ => 0.5 };
    }

    public static ProposalTier Tier(JsonNode? v)
    {
        // A missing tier is read as "suggest". An exact match against a tier's Wire text is tried
        // before the keyword rules.
        var s = (Str(v) ?? "suggest").ToLowerInvariant();
        foreach (var t in Enum.GetValues<ProposalTier>())
        {
            if (AgentProposal.Wire(t) == s)
            {
                return t;
            }
        }

        // The never-words are checked first, so "ask before acting" gives Never even though it
        // contains "act".
        return s.Contains("never") || s.Contains("confirm") || s.Contains("ask")
            ? ProposalTier.Never
            : s.Contains("act") || s.Contains("auto")
                ? ProposalTier.Act
                : s.Contains("observ") || s.Contains("read")
                    ? ProposalTier.Observe
                    : ProposalTier.Suggest;
    }

    /// Minutes, hours, an ISO time, or "24 hours". Anything else is absent.
    public static DateTime? Expiry(JsonObject o, DateTime now)
    {
        // The explicit minute and hour keys win, but only when they hold numbers. A string there
        // is neither used nor read by the generic keys.
        if (Num(First(o, "expires_in_minutes", "expiresInMinutes")) is { } m)
        {
            return now.AddMinutes(m);
        }

        if (Num(First(o, "expires_in_hours", "expiresInHours")) is { } h)
        {
            return now.AddHours(h);
        }

        if (First(o, "expires", "expires_in", "expiry") is not { } v)
        {
            return null;
        }

        // A bare number under the generic keys means minutes.
        if (Num(v) is { } d)
        {
            return now.AddMinutes(d);
        }

        var s = Str(v)?.ToLowerInvariant().Trim();
        if (s is null or "null" or "never")
        {
            return null;
        }

        // Only text containing a 't' is taken as a date-time. A value with no zone is assumed to
        // be UTC, and the result is converted to UTC.
        if (DateTime.TryParse(s.ToUpperInvariant(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var u) && s.Contains('t'))
        {
            return u;
        }

        // Reads a leading number: "24 hours" gives 24, the rest starts with 'h', so the expiry is
        // now plus 24 hours. Text with no leading number, or a value of zero, gives null. Any unit
        // other than d or h means minutes.
        var digits = new string(s.TakeWhile(c => char.IsDigit(c) || c == '.').ToArray());
        if (!double.TryParse(digits, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) || n <= 0)
        {
            return null;
        }

        var w = s[digits.Length..].TrimStart(' ');
        return w.StartsWith('d') ? now.AddDays(n) : w.StartsWith('h') ? now.AddHours(n) : now.AddMinutes(n);
    }

    private static string Cut(string s, int n) => s.Length > n ? s[..n] : s;

    public static AgentProposal? One(JsonObject o, DateTime now)
    {
        // A record without a title is dropped rather than given a default.
        if (Str(First(o, "title", "name", "summary")) is not { } title)
        {
            return null;
        }

        var steps = Strs(First(o, "steps", "plan", "actions"));
        // A single prompt, action or step value stands in for the step list.
        if (steps.Count == 0 && Str(First(o, "prompt", "action", "step")) is { } s)
        {
            steps = [s];
        }

        if (steps.Count == 0)
        {
            return null;
        }

        // Kind is lowercased and spaces become hyphens, so "Follow up" becomes "follow-up". Signal
        // later prefixes it with "agent-".
        var kind = Str(First(o, "kind", "type", "category"))?.ToLowerInvariant().Replace(' ', '-') ?? "plan";
        // A random 8-hex-character id, which Signal passes to FollowPlan.
        var id = Guid.NewGuid().ToString("N")[..8];
        // Kind is capped at 40 characters, the title at 80, the reason at 200, and steps at six of
        // 200 characters each. Evidence is not capped here, because Check filters it.
        return new AgentProposal(
            id,
            Cut(kind, 40),
            Cut(title, 80),
            Cut(Str(First(o, "why", "reason", "rationale", "because")) ?? "", 200),
            Tier(First(o, "tier", "level", "permission")),
            [.. steps.Take(6).Select(x => Cut(x, 200))],
            Confidence(First(o, "confidence", "score")),
            Expiry(o, now),
            Strs(First(o, "evidence", "signals", "based_on", "basedOn", "signal_ids")));
    }
}

/// The trust boundary after the parser: which records become cards.
public static class AgentGate
{
    /// <summary>
    /// The comparison is strict less-than, so exactly 0.5 passes.
    /// </summary>
    public const double MinConfidence = 0.5;
    public const int MaxShown = 2;

    public sealed record Verdict(AgentProposal Proposal, string? Rejected);

    /// Keeps only evidence ids naming observed signals, rejects proposals that are unsupported, muted, unsure, expired or
    /// that repeat untrusted text, and shows at most <see cref="MaxShown"/> of the rest.
    public static List<Verdict> Check(IEnumerable<AgentProposal> proposals, IReadOnlyList<AgentSignal> signals, IEnumerable<string> untrusted, IReadOnlySet<string> muted, DateTime now)
    {
        // For duplicate signal ids, the first signal is kept.
        var byId = signals.GroupBy(s => s.Id).ToDictionary(g => g.Key, g => g.First());
        // Every text check below tests against these lines.
        var lines = InjectionGuard.SuspiciousLines(untrusted);
        var shown = 0;
        var seen = new HashSet<string>();
        var output = new List<Verdict>();
        // The order is stable, so proposals with equal confidence keep their input order.
        foreach (var raw in proposals.OrderByDescending(x => x.Confidence))
        {
            // Unknown ids are dropped, then duplicates removed and the rest sorted ordinally:
            // ["b","a","b"] becomes ["a","b"]. The duplicate key is therefore the same in any
            // order, and byId[e] below always finds the id.
            var p2 = raw with { Evidence = [.. raw.Evidence.Where(byId.ContainsKey).Distinct().Order(StringComparer.Ordinal)] };
            string? r = null;
            // Only the first failing test sets the reason, so a record that is both unsupported
            // and expired reports "no observed evidence".
            if (p2.Evidence.Count == 0)
            {
                r = "no observed evidence";
            }
            else if (p2.Evidence.Any(e => muted.Contains(byId[e].Kind)))
            {
                r = "based on something the user turned off";
            }
            else if (p2.Confidence < MinConfidence)
            {
                r = "low confidence";
            }
            else if (p2.ExpiresUtc is { } e1 && e1 <= now)
            {
                r = "expired";
            }
            else if (InjectionGuard.IsUnsafe(p2.Title, lines) || lines.Any(l => InjectionGuard.Echoes(l, p2.Why)))
            {
                r = "repeats untrusted text";
            }

            if (r is not null)
            {
                output.Add(new(p2, r));
                continue;
            }

            var safe = p2.Steps.Where(s => !InjectionGuard.IsUnsafe(s, lines)).ToList();
            // One flagged step rejects the whole proposal while suspicious lines exist.
            if (safe.Count < p2.Steps.Count && lines.Count > 0)
            {
                output.Add(new(p2, "a step repeats untrusted text"));
                continue;
            }

            p2 = p2 with { Steps = safe };
            if (p2.Steps.Count == 0)
            {
                output.Add(new(p2, "no safe steps"));
                continue;
            }

            if (InjectionGuard.HasContact(p2.Why))
            {
                // With the reason cleared, Signal falls back to the first two steps.
                p2 = p2 with { Why = "" };
            }

            if (p2.Evidence.Count < 2)
            {
                output.Add(new(p2, "adds nothing to the existing card"));
                continue;
            }

            // The key is added only for records that reach this point. Since records come in
            // descending confidence, the higher-confidence one keeps a given evidence set.
            if (!seen.Add(string.Join('+', p2.Evidence)))
            {
                output.Add(new(p2, "duplicate"));
                continue;
            }

            // The title and steps are tested together. For example, "Share notes" forces Never
            // even if the model asked for Act, and Observe is raised to Suggest.
            var text = string.Join(' ', p2.Steps.Prepend(p2.Title));
            p2 = p2 with
            {
                Tier = NeverWords.IsMatch(text)
                    ? ProposalTier.Never
                    : p2.Tier == ProposalTier.Observe ? ProposalTier.Suggest : p2.Tier,
            };

            if (shown >= MaxShown)
            {
                // Over-limit records still receive the adjusted tier in their verdict.
                output.Add(new(p2, "limit reached"));
                continue;
            }

            shown++;
            output.Add(new(p2, null));
        }

        return output;
    }

    /// Turns an accepted proposal into a signal whose card offers to follow the plan.
    public static AgentSignal Signal(AgentProposal p, IReadOnlyList<AgentSignal> signals)
    {
        // The list follows the order of the signals, not the order of the evidence. With signals a
        // and b, the id is "agent-a+b".
        var used = signals.Where(s => p.Evidence.Contains(s.Id)).ToList();
        var id = "agent-" + string.Join('+', used.Select(s => s.Id));
        // Fingerprints are sorted, so the same set of signals always gives the same fingerprint.
        var fp = "agent|" + string.Join('+', used.Select(s => s.Fingerprint).Order(StringComparer.Ordinal));
        var why = p.Why.Length > 0 ? p.Why : string.Join(" · ", p.Steps.Take(2));
        var action = new SuggestionAction.FollowPlan(p.Id);
        // A plan forced to Never is labelled "Review" instead of "Start". The last argument joins
        // the reasons of the cited signals.
        return new(
            new Suggestion(id,
                p.Title,
                why,
                2,
                action,
                p.Tier == ProposalTier.Never ? "Review" : "Start",
                "agent-" + p.Kind),
            fp,
            string.Join(' ', used.Select(s => s.Why)));
    }

    /// Destructive, outbound, purchasing, scheduling and credential words: a plan naming any of them always needs review.
    public static readonly System.Text.RegularExpressions.Regex NeverWords = new(@"(?i)\b(delete|deletes|deleting|remove|removes|erase|wipe|empty|trash|uninstall|send|sends|email|e-mail|mail|post|share|upload|buy|purchase|pay|order|record|recording|schedule|book|invite|password|passwords|credential|credentials|token|keychain)\b");
}
