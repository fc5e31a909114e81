/*
 * Holds the finished brief; Summary joins the headline and the first two Attention item texts, in
 * list order, with single spaces.
 */
namespace Dalrovan.Core.Activity;

using Dalrovan.Core.Models;

/// <summary>What's worth knowing today. Pre-written strings and pre-decided tones —
/// the panel is a dumb renderer.</summary>
public sealed record DailyBrief(DateTime CreatedUtc, string Headline, IReadOnlyList<BriefItem> Items)
{
    /// <summary>The short version of the day for other surfaces — the
    /// headline plus up to two Attention items, one line, pre-written.</summary>
    public string Summary => string.Join(" ", Items
        .Where(i => i.Tone == BriefTone.Attention).Take(2).Select(i => i.Text).Prepend(Headline));
}

/// <summary>
/// Id is a fixed key such as "space" or "battery"; Page holds a destination label such as "Growth".
/// </summary>
public sealed record BriefItem(string Id, string Glyph, string Text, BriefTone Tone, string Page);
