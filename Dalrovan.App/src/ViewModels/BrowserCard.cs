/*
 * Builds one card per browser, folding the report's items into one selectable row per data kind,
 * with the kind's total size, its worst risk and a profile summary.
 */
using System.Collections.ObjectModel;
using Dalrovan.Core.Browsers;
using Dalrovan.Core.Models;

namespace Dalrovan.App.ViewModels;

public sealed record BrowserKindRow(
    BrowserDataKind Kind, long Size, IReadOnlyList<BrowserItem> Items, RiskLevel Risk)
{
    public string Title => BrowserDataKinds.Title(Kind);
    public string Explanation => BrowserDataKinds.Explanation(Kind);
    public string SizeText => Formatting.Bytes(Size);

    /// <summary>
    /// Which profiles a row covers — shown on the row instead of eighteen
    /// near-identical lines per profile, which no one will read.
    /// </summary>
    public string Profiles => Items.Count == 1
        ? Items[0].Profile
        : $"{Items.Select(i => i.Profile).Distinct().Count()} profiles";
}

/// <summary>One browser, with its profiles grouped by what the data is.</summary>
public sealed class BrowserCard
{
    public ObservableCollection<Selectable<BrowserKindRow>> Kinds { get; } = new();

    public BrowserReport Report { get; }

    public BrowserCard(BrowserReport report, Action changed)
    {
        Report = report;
        // Groups follow the enum order of BrowserDataKind, not size, so the rows keep a fixed
        // order between scans.
        foreach (var group in report.Items.GroupBy(i => i.Kind).OrderBy(g => g.Key))
        {
            // Each row's size is the sum of its items, and its risk is the highest among them, so
            // one risky item marks the whole row.
            var row = new BrowserKindRow(
                group.Key,
                group.Sum(i => i.Size),
                group.ToList(),
                group.Max(i => i.Risk));

            // Only Cache starts selected, and only when the browser is closed; every row reports
            // selection changes through the shared callback.
            Kinds.Add(new Selectable<BrowserKindRow>(row,
                group.Key == BrowserDataKind.Cache && !report.Running) { SelectionChanged = changed });
        }
    }

    public string Name => Report.Browser.Name;
    public bool Running => Report.Running;

    /// <summary>
    /// A running browser shows the close-it notice; otherwise, for example, "2 profiles · "
    /// followed by the byte total of all items.
    /// </summary>
    public string Status => Report.Running
        ? Report.Browser.Name + " is open. Close it to clean it — Dalrovan won't touch a browser while it's running."
        : Formatting.Count(Report.Profiles.Count, "profile") + " · " + Formatting.Bytes(Report.Items.Sum(i => i.Size));
}
