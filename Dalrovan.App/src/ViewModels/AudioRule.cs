/*
 * An immutable saved rule that renders its trigger and action as one readable summary and picks
 * the label for its enable toggle.
 */
namespace Dalrovan.App.ViewModels;

public sealed record AudioRule(
    string Id,
    string Title,
    AudioRuleTrigger Trigger,
    AudioRuleAction Action,
    int Hour,
    int Minute,
    string? OutputId,
    string OutputName,
    int Level,
    string Preset,
    bool Enabled,
    string? LastDay = null)
{
    /// <summary>
    /// Joins the two phrases with an arrow, e.g. Daily, 7, 5, SetLevel, "Speakers", 40 gives "Daily
    /// at 07:05 → set Speakers to 40%".
    /// </summary>
    public string Summary => $"{describeTrigger()} → {describeAction()}";

    public string ToggleLabel => Enabled ? "Pause" : "Review & enable";

    /// <summary>
    /// Any trigger value not named here reads as "On demand", and Hour and Minute appear only for
    /// Daily.
    /// </summary>
    private string describeTrigger() => Trigger switch
    {
        AudioRuleTrigger.Daily => $"Daily at {Hour:00}:{Minute:00}",
        AudioRuleTrigger.Headphones => "When headphones become active",
        AudioRuleTrigger.Output => "When the selected output becomes active",
        _ => "On demand",
    };

    /// <summary>
    /// Any action not named here becomes the reminder text, which ignores OutputName, Level and
    /// Preset.
    /// </summary>
    private string describeAction() => Action switch
    {
        AudioRuleAction.SetLevel => $"set {OutputName} to {Level}%",
        AudioRuleAction.Preset => $"apply {Preset} to {OutputName}",
        AudioRuleAction.Restore => $"restore the previous level on {OutputName}",
        _ => "send a Speaker Care reminder",
    };
}
