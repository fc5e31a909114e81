/*
 * Immutable record of scanned content whose findings decide whether it counts as an injection and
 * which label it carries.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dalrovan.Core.Firewall;

public sealed record ContentItem(
    string Id,
    ContentSource Source,
    string Ref,
    DateTimeOffset CreatedAt,
    Trust Trust,
    string Owner,
    string Sha256,
    IReadOnlyList<Finding> Findings,
    IReadOnlyList<SecretMatch> Secrets)
{
    /// <summary>
    /// Discussion and Hidden findings never count; empty Findings gives false.
    /// </summary>
    public bool IsInjection => Findings.Any(f => !f.Discussion && f.Category != InjectionCategory.Hidden);

    public string Verification => IsInjection ? "flagged" : "scanned";
}
