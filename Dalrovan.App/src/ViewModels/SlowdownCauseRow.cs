/*
 * Decorates one SlowdownDiagnosis.Cause for the Activity card. It fetches the cause's runbook
 * once, keyed by its Rule, and derives the marker colour, the fix presentation and the runbook
 * caption from the cause's severity, fix kind and label.
 */
using Dalrovan.Core.Activity;
using Dalrovan.Core.Tech;

namespace Dalrovan.App.ViewModels;

/// <summary>A ranked "what's slowing your PC" finding, decorated for the Activity tab: it carries its one-tap fix and,
/// where one applies, the tech readiness runbook ("what must happen before I restart this machine — and did both happen").
/// The card binds <see cref="HasRunbook"/> and <see cref="RunbookText"/>.</summary>
public sealed class SlowdownCauseRow
{
    public SlowdownCauseRow(SlowdownDiagnosis.Cause c)
    {
        Cause = c;
        // This is the only lookup. The result sits in a get-only property, so HasRunbook and
        // RunbookText never query PerformanceRunbooks again.
        Runbook = PerformanceRunbooks.ForCause(c.Rule);
    }

    public SlowdownDiagnosis.Cause Cause { get; }

    public string Title  => Cause.Title;
    public string Detail => Cause.Detail;
    /// <summary>
    /// This is the enum member's name, such as "High".
    /// </summary>
    public string Severity => Cause.Severity.ToString();

    /// <summary>The coloured marker, keyed off severity (grey / amber / red) in the hex form the card's palette uses.</summary>
    public string Dot => Cause.Severity switch
    {
        SlowdownDiagnosis.Severity.High     => "#D13438",
        SlowdownDiagnosis.Severity.Medium   => "#CA5010",
        _                                   => "#8A8A8A"
    };

    /// <summary>True when the fix is a button (wait / change setting) rather than a text note or nothing.</summary>
    public bool HasButton => Cause.Fix.Kind is SlowdownDiagnosis.FixKind.Wait
        or SlowdownDiagnosis.FixKind.PowerSettings;

    /// <summary>True when the fix is plain text (a trust note or an on-device suggestion).</summary>
    public bool HasNote => !HasButton && Cause.Fix.Label.Length > 0;

    /// <summary>
    /// The label is button text when HasButton is true, or note text when HasNote is true. The two
    /// flags never both hold, and a non-button fix with an empty label gets neither.
    /// </summary>
    public string Label => Cause.Fix.Label;

    /// <summary>The maintainer's readiness runbook for this cause, or null when it has none — no section is drawn then.</summary>
    public CustomRunbook? Runbook { get; }

    public bool HasRunbook => Runbook is not null;
    /// <summary>
    /// With no runbook, the null-conditional yields null, which concatenates as empty and gives Run
    /// “”…. HasRunbook is what marks the section as absent.
    /// </summary>
    public string RunbookText => "Run “" + Runbook?.Title + "”…";
}
