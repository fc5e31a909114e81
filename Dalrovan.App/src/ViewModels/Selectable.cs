namespace Dalrovan.App.ViewModels;

/// <summary>A row with a tick box around any value; SelectionChanged runs when the tick changes.</summary>
public sealed class Selectable<T>(T value, bool selected = false) : ObservableObject
{
    private bool _selected = selected;

    public T Value { get; } = value;
    public Action? SelectionChanged { get; set; }

    public bool IsSelected
    {
        get => _selected;
        set { if (Set(ref _selected, value)) SelectionChanged?.Invoke(); }
    }
}
