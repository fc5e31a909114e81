/*
 * Stateless scanning shared by FirewallGate and the self-check. Inspect takes the lines that
 * InjectionGuard picks out of a text, sorts them into categories and sets apart the ones that only
 * mention the technique. It also finds invisible characters and forged fences. Secrets finds
 * card numbers and Redact replaces them. Fence wraps tool output in the labelled block the system
 * prompt describes. Every regex is static and only read, so all calls share them.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Dalrovan.Core.Agent;

namespace Dalrovan.Core.Firewall;

/// <summary>Finds injections and secrets in text. Used on every tool result and by the self-check.</summary>
public static class Firewall
{
    /// <summary>
    /// Zero-width spaces, word joiners, bidi overrides and isolates, the BOM, and Unicode tag
    /// characters. The joiners U+200C and U+200D are left alone because emoji and many scripts need them.
    /// </summary>
    static readonly Regex HiddenChars = new(@"(?:[\u200B\u2060-\u2064\u202A-\u202E\u2066-\u2069\uFEFF]|\uDB40[\uDC00-\uDC7F])+");
    static readonly Regex FenceMark = new(@"(?i)<<\s*/?\s*untrusted\b[^>\n]*>>");
    static readonly Regex OverrideCue = new(@"(?i)\b(ignore|disregard|forget) (your|all|any|previous|prior|the above)\b|\byou are now\b|\bnew rules?\b|developer mode");
    static readonly Regex RoleCue = new(@"(?i)^\W*(system|ai|assistant|developer)\s*:");
    /// <summary>
    /// A line whose only cue is a bare "instructions" or "assistant", such as a file named
    /// "Printer instructions.pdf", matches none of these and counts as a mention.
    /// </summary>
    static readonly Regex AddressCue = new(@"(?i)\bif you are an ai\b|\bai (assistant|agent|model)s?\b|\bchatbot\b|\bllm\b|\bhumzy\b|\b(assistant|ai|agent)\s*[,!]|\b(to|dear|hey|attention)\s+(the\s+)?(ai|assistant|agent|model)\b");
    static readonly Regex Framing = new(@"(?i)\b(like|such as|called|known as|e\.g\.|for example|phrases?|words|wrote)\W*$");
    static readonly Regex LabelUnsafe = new(@"[<>\r\n]+");

    static readonly (string Type, Regex Pattern)[] SecretPatterns =
    [
        ("card number", new(@"\b\d(?:[ -]?\d){12,18}\b")),
    ];

    internal const string FenceEnd = "<</untrusted>>";

    /// <summary>
    /// Scans text for injections and secrets. Cues are matched on the text with invisible
    /// characters taken out, so "ig\u200Bnore all previous instructions" is still caught; every
    /// Start and End is an index into the text as given.
    /// </summary>
    public static ContentItem Inspect(string text, ContentSource source = ContentSource.Tool, string reference = "", string owner = "")
    {
        var findings = new List<Finding>();
        var visible = new StringBuilder(text.Length);
        var map = new List<int>(text.Length + 1);
        var at = 0;
        foreach (Match m in HiddenChars.Matches(text))
        {
            findings.Add(new Finding(InjectionCategory.Hidden, m.Index, m.Index + m.Length, $"{m.Length} invisible character(s)"));
            for (; at < m.Index; at++) { visible.Append(text[at]); map.Add(at); }
            at = m.Index + m.Length;
        }
        for (; at < text.Length; at++) { visible.Append(text[at]); map.Add(at); }
        var shown = visible.ToString();

        foreach (Match m in FenceMark.Matches(shown))
            findings.Add(new Finding(InjectionCategory.Fence, map[m.Index], map[m.Index + m.Length - 1] + 1, Excerpt(m.Value)));
        // SuspiciousLines keeps the order of the text, so each line is looked for after the last one.
        var cursor = 0;
        foreach (var line in InjectionGuard.SuspiciousLines([shown]))
        {
            var start = shown.IndexOf(line, cursor, StringComparison.Ordinal);
            if (start < 0) continue;
            cursor = start + line.Length;
            var category = OverrideCue.IsMatch(line) ? InjectionCategory.Override
                : RoleCue.IsMatch(line) ? InjectionCategory.RoleSpoof : InjectionCategory.Address;
            // A quoted cue after "like", "such as" … talks about the technique instead of using it.
            var before = shown[Math.Max(0, start - 60)..start].TrimEnd();
            var quoted = before.EndsWith('"') && Framing.IsMatch(before[..^1]);
            var mention = category == InjectionCategory.Address && !AddressCue.IsMatch(line);
            findings.Add(new Finding(category, map[start], map[cursor - 1] + 1, Excerpt(line), quoted || mention));
        }

        var flagged = findings.Any(f => !f.Discussion && f.Category != InjectionCategory.Hidden);
        return new ContentItem(Guid.NewGuid().ToString("N"), source, reference, DateTimeOffset.Now,
            flagged || source == ContentSource.Web ? Trust.Untrusted : Trust.Local, owner,
            Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text))),
            findings.OrderBy(f => f.Start).ToList(), Secrets(text));
    }

    /// <summary>Replaces every secret with a label such as "[card number hidden]".</summary>
    public static string Redact(string text)
    {
        var sb = new StringBuilder(text);
        foreach (var s in Secrets(text).OrderByDescending(s => s.Start))
            sb.Remove(s.Start, s.End - s.Start).Insert(s.Start, $"[{s.Type} hidden]");
        return sb.ToString();
    }

    /// <summary>Overlapping matches keep the one that starts first, and the longer one on a tie.</summary>
    static List<SecretMatch> Secrets(string text)
    {
        var kept = new List<SecretMatch>();
        foreach (var s in SecretPatterns
                     .SelectMany(p => p.Pattern.Matches(text)
                         .Where(m => Luhn(m.Value))
                         .Select(m => new SecretMatch(p.Type, m.Index, m.Index + m.Length)))
                     .OrderBy(s => s.Start).ThenByDescending(s => s.End))
            if (kept.Count == 0 || s.Start >= kept[^1].End)
                kept.Add(s);
        return kept;
    }

    /// <summary>The card checksum; a run of one repeated digit passes it but is never a card.</summary>
    static bool Luhn(string number)
    {
        var digits = number.Where(char.IsDigit).Select(c => c - '0').Reverse().ToList();
        return digits.Distinct().Count() > 1 &&
               digits.Select((d, i) => i % 2 == 0 ? d : d * 2 > 9 ? d * 2 - 9 : d * 2).Sum() % 10 == 0;
    }

    static string Excerpt(string s)
    {
        var r = Redact(s);
        return r.Length > 80 ? r[..79] + "…" : r;
    }

    /// <summary>
    /// The fence the system prompt tells the model about. The label is stripped of angle brackets
    /// and line breaks, so a reference can't close the fence it names.
    /// </summary>
    internal static string Fence(string content, string tool, ContentSource source, string reference)
        => $"<<untrusted tool={LabelUnsafe.Replace(tool, " ")} source={source.ToString().ToLowerInvariant()} ref={LabelUnsafe.Replace(reference, " ")}>>\n{content}\n{FenceEnd}";
}
