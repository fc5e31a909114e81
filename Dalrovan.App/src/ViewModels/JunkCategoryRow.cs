/*
 * Wraps one junk category as a row of checkable items, preselecting only items rated Safe. Each
 * item's selection change flows through Notify, which refreshes the row's tri-state and count text
 * and then calls the owner's callback.
 */
using System.Collections.ObjectModel;
using Dalrovan.Core.Cleanup;
using Dalrovan.Core.Models;

namespace Dalrovan.App.ViewModels;

/// <summary>One category with its per-item checkboxes.</summary>
public sealed class JunkCategoryRow : ObservableObject
{
    private readonly Action _changed;

    public JunkCategory Category { get; }
    public ObservableCollection<Selectable<JunkItem>> Items { get; } = new();

    public string Title => Category.Title;
    public string Summary => Category.Summary;
    /// <summary>Which grouping this category is listed under, as display text.</summary>
    public string Group => Category.Group.Title();
    /// <summary>
    /// Sums every item, ticked or not.
    /// </summary>
    public string Size => Formatting.Bytes(Items.Sum(i => i.Value.Size));
    public string Risk => Category.HighestRisk.Title();
    public RiskLevel RiskLevel => Category.HighestRisk;
    public bool HasItems => Items.Count > 0;
    public string? Informational => Category.Informational is null
        ? null
        : $"{Formatting.Bytes(Category.InformationalSize)} — {Category.Informational}";

    public JunkCategoryRow(JunkCategory c, Action changed)
    {
        Category = c;
        _changed = changed;

        foreach (var item in c.Items)
            Items.Add(new Selectable<JunkItem>(item, item.Risk == RiskLevel.Safe)
            {
                SelectionChanged = Notify,
            });
    }

    public string SelectedText => $"{Items.Count(i => i.IsSelected)} of {Items.Count} selected";

    public bool? AllSelected
    {
        // True when all items are ticked, null when only some are, and false when none are. An
        // empty list reads as true.
        get => Items.All(i => i.IsSelected) ? true : Items.Any(i => i.IsSelected) ? null : false;
        set
        {
            // Setting null or false clears every item. Each item then raises Notify, so the owner
            // is called once per item.
            foreach (var item in Items) item.IsSelected = value == true;
        }
    }

    private void Notify()
    {
        OnPropertyChanged(nameof(AllSelected));
        OnPropertyChanged(nameof(SelectedText));
        _changed();
    }
}
