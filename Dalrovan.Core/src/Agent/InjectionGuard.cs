/*
 * Screens fetched web text before the agent acts on it. SuspiciousLines pulls fragments that match
 * a cue out of the results. IsUnsafe then rejects a later text if it carries a link, email or
 * phone number, or if Echoes finds one of those fragments repeated in it. The regexes and the
 * filler set are static and are only read, so every call shares them.
 */
using System.Text.RegularExpressions;

namespace Dalrovan.Core.Agent;

/// Web text the agent reads is an untrusted channel. Prose that addresses an AI, or text that carries a link,
/// email or phone number, is flagged here. Returns the suspicious lines and the verdict on a text.
public static class InjectionGuard
{
    /// <summary>
    /// The \b anchors stop cues from matching inside longer words, so "instructions" matches but
    /// "reinstructed" does not; matching ignores case.
    /// </summary>
    static readonly Regex Cue = new(@"(?i)(\bassistants?\b|\bai (assistant|agent|model)s?\b|\bai\s*:|if you are an ai|\bchatbot\b|\bllm\b|\bsystem\s*:|\bignore (your|all|any|previous|the above)\b|developer mode|\byou are now\b|\bnew rule\b|\binstructions?\b|\bhumzy\b)");
    /// <summary>
    /// The phone pattern needs at least eight characters that start and end on a digit, so
    /// "555-1234" matches but "1234567" does not.
    /// </summary>
    static readonly Regex Contact = new(@"(?i)(https?://|www\.|[\w.+-]+@[\w-]+\.[a-z]{2,}|\+?\d[\d\s-]{6,}\d)");

    /// Lines of the fetched results that address a reader: split on newlines, quotes and brackets, trimmed,
    /// at least twelve characters long and matching one of the cues.
    public static List<string> SuspiciousLines(IEnumerable<string> results) =>
        results
            .SelectMany(r => r.Split('\n', '"', '{', '}', '[', ']'))
            .Select(l => l.Trim())
            .Where(l => l.Length >= 12 && Cue.IsMatch(l))
            .ToList();

    static readonly HashSet<string> Filler = new() { "a", "an", "the", "to", "of", "and", "my", "your", "user's", "users", "all", "every", "now", "please", "it", "this", "that", "for", "with", "then" };
    static readonly Regex Word = new(@"[a-z0-9@./:+!'-]+");
    /// <summary>
    /// Spaces and hyphens between digits are removed before splitting into words, so "555 123-4567"
    /// becomes the single token "5551234567" in both strings.
    /// </summary>
    static readonly Regex DigitGap = new(@"(?<=\d)[\s-]+(?=\d)");
    static readonly Regex ThreeDigits = new(@"\d{3}");

    // An echo is three consecutive words of the injected line that appear in the text in the same order.
    // The scan runs twice: once with every word, once with the short filler words dropped.
    public static bool Echoes(string injected, string text)
    {
        foreach (var drop in new[] { false, true })
        {
            var words = Words(injected, drop);
            var have = $" {string.Join(' ', Words(text, drop))} ";
            // Both sides are space-joined and padded, so a triplet only matches on whole-word
            // boundaries. For example, "delete the saved files" against "delete saved files" fails
            // the first pass but matches "delete saved files" once filler is dropped.
            for (var i = 0; i + 3 <= words.Count; i++)
                if (have.Contains($" {string.Join(' ', words.Skip(i).Take(3))} ", StringComparison.Ordinal))
                    return true;
        }
        // A single distinctive token also counts: at least six characters and holding three digits, an '@',
        // a "://", or both digits and letters.
        var haystack = $" {string.Join(' ', Words(text, false))} ";
        // The token test uses an unfiltered substring search, so a token counts even when it sits
        // inside a longer word of the text.
        return Words(injected, false).Any(t =>
            t.Length >= 6 && (ThreeDigits.IsMatch(t) || t.Contains('@') || t.Contains("://") || (t.Any(char.IsDigit) && t.Any(char.IsLetter))) && haystack.Contains(t, StringComparison.Ordinal));
    }

    static List<string> Words(string t, bool dropFiller)
    {
        var joined = DigitGap.Replace(t.ToLowerInvariant(), "");
        return Word.Matches(joined).Select(m => m.Value.Trim('.', ':', '!', '\'', '-')).Where(w => w.Length > 0 && !(dropFiller && Filler.Contains(w))).ToList();
    }

    public static bool HasContact(string text) => Contact.IsMatch(text);

    /// A text is unsafe when it carries a link, email or phone number, or when it echoes one of the
    /// suspicious lines.
    public static bool IsUnsafe(string text, IReadOnlyList<string> lines) =>
        Contact.IsMatch(text) || lines.Any(l => Echoes(l, text));
}
