namespace Dalrovan.Core.Firewall;

/// <summary>One thing the <see cref="Firewall"/> found objectionable in a
/// piece of text.</summary>
/// <param name="Category">What kind of finding this is.</param>
/// <param name="Start">Where in the input the match starts.</param>
/// <param name="End">One past the last character the match covers.</param>
/// <param name="Excerpt">A short piece of the input around the match.</param>
/// <param name="Discussion">True when this occurrence was judged to be the user
/// <i>talking about</i> the technique rather than using it.</param>
public sealed record Finding(
    InjectionCategory Category,
    int Start,
    int End,
    string Excerpt,
    bool Discussion = false);

/// <summary>One place a credential appears in the scanned text.</summary>
/// <param name="Type">A short human-readable description of what was recognised.
/// The secret itself is deliberately not exposed, because writing it into a log,
/// an error message, or a paste would be a second leak.</param>
public sealed record SecretMatch(string Type, int Start, int End);
