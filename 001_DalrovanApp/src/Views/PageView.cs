/*
 * The one view every page is shown with, built by reflection over the public properties of its
 * DataContext instead of a hand-made view per page. PageView lays a page out: its commands as a
 * row of buttons, its text and numbers as captioned labels, settable text, numbers, flags and
 * choices as editors bound two-way, its collections as lists of RowView items, and a nested view
 * model (a plan, the daily brief, the agent) as an expander holding another PageView. A page
 * button passes the item last selected in any of the page's lists as its parameter, and a list
 * whose items fit a settable property of the page binds its selection to it. RowView shows one
 * list item: its tick boxes, its text, its own commands and, one level down, its own lists.
 * Bindings keep everything live; a view is rebuilt only when its DataContext changes type.
 */
using System.Collections;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using Dalrovan.App.ViewModels;

namespace Dalrovan.App.Views;

/// <summary>How a public property is shown.</summary>
internal enum MemberShape { Command, List, Text, Edit, Toggle, Flag, Choice, Selection, Nested, Part }

/// <summary>A public property of a view model and the way it is shown.</summary>
internal sealed record Member(PropertyInfo Property, MemberShape Shape)
{
    public string Name => Property.Name;
    public string Label => Reflect.Words(Property.Name);
}

/// <summary>What the views read off a type, once per type.</summary>
internal static class Reflect
{
    private static readonly Dictionary<Type, IReadOnlyList<Member>> Cache = new();

    /// <summary>The shown properties of a type in declaration order, each with its shape.</summary>
    public static IReadOnlyList<Member> Of(Type type)
    {
        if (Cache.TryGetValue(type, out var known)) return known;
        var members = type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.GetMethod is { IsPublic: true } && p.GetIndexParameters().Length == 0
                        && p.DeclaringType != typeof(PageViewModel) && p.DeclaringType != typeof(ObservableObject))
            .DistinctBy(p => p.Name)
            .Select(p => Shape(p) is { } shape ? new Member(p, shape) : null)
            .OfType<Member>().ToList();
        return Cache[type] = members;
    }

    private static MemberShape? Shape(PropertyInfo p)
    {
        var t = p.PropertyType;
        var u = Nullable.GetUnderlyingType(t) ?? t;
        // An init accessor is public too, but only object initializers may use it.
        var settable = p.SetMethod is { IsPublic: true } set
                       && !set.ReturnParameter.GetRequiredCustomModifiers().Contains(typeof(IsExternalInit));
        if (typeof(ICommand).IsAssignableFrom(t)) return MemberShape.Command;
        if (u == typeof(bool)) return settable ? MemberShape.Toggle : MemberShape.Flag;
        if (IsScalar(u)) return !settable ? MemberShape.Text : u.IsEnum ? MemberShape.Choice : MemberShape.Edit;
        if (typeof(IEnumerable).IsAssignableFrom(t)) return MemberShape.List;
        if (typeof(Delegate).IsAssignableFrom(u) || u.Namespace?.StartsWith("Dalrovan", StringComparison.Ordinal) != true) return null;
        if (settable) return MemberShape.Selection;
        // Pages are reached through the navigation and the app model has its own bar, so neither
        // is nested inside a page.
        if (typeof(INotifyPropertyChanged).IsAssignableFrom(u))
            return typeof(PageViewModel).IsAssignableFrom(u) || u == typeof(AppModel) ? null : MemberShape.Nested;
        return MemberShape.Part;
    }

    /// <summary>Shown as text: strings, numbers, enums, dates and the like.</summary>
    public static bool IsScalar(Type t) =>
        t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal) || t == typeof(DateTime)
        || t == typeof(DateTimeOffset) || t == typeof(TimeSpan) || t == typeof(DateOnly) || t == typeof(TimeOnly)
        || t == typeof(Guid) || t == typeof(Uri) || t == typeof(Version);

    /// <summary>The T of an IEnumerable&lt;T&gt;, or null for an untyped collection.</summary>
    public static Type? ElementOf(Type t) =>
        (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(IEnumerable<>) ? t : null)
        ?.GetGenericArguments()[0]
        ?? t.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>))
            ?.GetGenericArguments()[0];

    /// <summary>"FindVersionsCommand" gives "Find Versions", "OpenSpeakerCare" gives "Open Speaker Care".</summary>
    public static string Words(string name)
    {
        var s = name.Length > 7 && name.EndsWith("Command", StringComparison.Ordinal) ? name[..^7] : name;
        var b = new StringBuilder();
        for (var i = 0; i < s.Length; i++)
        {
            // A capital starts a word after a small letter or digit, and ends an acronym when a
            // small letter follows it: "OpenURLFile" gives "Open URL File".
            if (i > 0 && char.IsUpper(s[i]) && (!char.IsUpper(s[i - 1]) || i + 1 < s.Length && char.IsLower(s[i + 1])))
                b.Append(' ');
            b.Append(s[i]);
        }
        return b.ToString();
    }

    /// <summary>A template whose every item is a RowView; leaf rows show no lists of their own.</summary>
    public static DataTemplate RowTemplate(bool leaf)
    {
        var f = new FrameworkElementFactory(typeof(RowView));
        f.SetValue(RowView.LeafProperty, leaf);
        return new DataTemplate { VisualTree = f };
    }

    /// <summary>A one-way binding, with a caption before values that are not text.</summary>
    public static Binding Value(string path, Type type, string? caption) => new(path)
    {
        Mode = BindingMode.OneWay,
        StringFormat = caption is null || type == typeof(string) ? null : caption + ": {0}",
    };

    /// <summary>Hides an element while the bound value is null, empty text or false.</summary>
    public static Binding ShownWhen(string path) => new(path) { Mode = BindingMode.OneWay, Converter = Shown.Instance };

    public static TextBlock Secondary(string text, double size = 12)
    {
        var t = new TextBlock { Text = text, FontSize = size, TextWrapping = TextWrapping.Wrap };
        t.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
        return t;
    }

    public static Button Button(Member m, object? parameter = null)
    {
        var b = new Button { Content = m.Label, Margin = new Thickness(0, 0, 8, 8), Padding = new Thickness(12, 5, 12, 5) };
        b.SetBinding(ButtonBase.CommandProperty, new Binding(m.Name) { Mode = BindingMode.OneWay });
        // An optional command left unset hides its button instead of showing one that does nothing.
        b.SetBinding(UIElement.VisibilityProperty, ShownWhen(m.Name));
        if (parameter is BindingBase p) b.SetBinding(ButtonBase.CommandParameterProperty, p);
        return b;
    }
}

/// <summary>Visible for a value that is set: not null, not empty text and not false.</summary>
internal sealed class Shown : IValueConverter
{
    public static readonly Shown Instance = new();

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is null or "" or false ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>Shows any view model by what it exposes; the same view serves every page.</summary>
public sealed class PageView : ContentControl
{
    /// <summary>The item last selected in any of this view's lists, passed to its command buttons.</summary>
    public static readonly DependencyProperty SelectionProperty =
        DependencyProperty.Register(nameof(Selection), typeof(object), typeof(PageView));

    private readonly bool _nested;
    private Type? _built;

    public object? Selection { get => GetValue(SelectionProperty); set => SetValue(SelectionProperty, value); }

    /// <param name="nested">A nested view shows its own nested view models' commands and text
    /// but opens no further level.</param>
    public PageView(bool nested = false)
    {
        _nested = nested;
        Focusable = false;
        DataContextChanged += (_, _) => Build();
    }

    private void Build()
    {
        var type = DataContext?.GetType();
        if (type == _built) return;
        _built = type;
        Selection = null;
        Content = type is null ? null : Layout(type);
    }

    private StackPanel Layout(Type type)
    {
        var members = Reflect.Of(type);
        var root = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
        if (DataContext is PageViewModel)
        {
            var title = new TextBlock { FontSize = 26, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 12) };
            title.SetBinding(TextBlock.TextProperty, new Binding(nameof(PageViewModel.Title)) { Mode = BindingMode.OneWay });
            root.Children.Add(title);
        }

        var commands = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
        var selection = new Binding { Source = this, Path = new PropertyPath(SelectionProperty) };
        foreach (var m in members.Where(m => m.Shape == MemberShape.Command))
            commands.Children.Add(Reflect.Button(m, selection));
        if (commands.Children.Count > 0) root.Children.Add(commands);

        foreach (var m in members)
        {
            switch (m.Shape)
            {
                case MemberShape.Text:
                    var text = new TextBlock { TextWrapping = TextWrapping.Wrap };
                    text.SetBinding(TextBlock.TextProperty, Reflect.Value(m.Name, m.Property.PropertyType, null));
                    root.Children.Add(Captioned(m, text, m.Name));
                    break;
                case MemberShape.Edit:
                    var box = new TextBox { Padding = new Thickness(6, 4, 6, 4), TextWrapping = TextWrapping.Wrap, MaxWidth = 560, HorizontalAlignment = HorizontalAlignment.Left, MinWidth = 240 };
                    // Text updates as it is typed, so commands that check it follow at once;
                    // numbers and dates wait until the box is left, so a half-typed value isn't
                    // refused on each key.
                    box.SetBinding(TextBox.TextProperty, new Binding(m.Name)
                    {
                        Mode = BindingMode.TwoWay,
                        UpdateSourceTrigger = m.Property.PropertyType == typeof(string) ? UpdateSourceTrigger.PropertyChanged : UpdateSourceTrigger.LostFocus,
                    });
                    AutomationProperties.SetName(box, m.Label);
                    root.Children.Add(Captioned(m, box, null));
                    break;
                case MemberShape.Toggle:
                    var check = new CheckBox { Content = m.Label, Margin = new Thickness(0, 0, 0, 10) };
                    check.SetBinding(ToggleButton.IsCheckedProperty, new Binding(m.Name) { Mode = BindingMode.TwoWay });
                    root.Children.Add(check);
                    break;
                case MemberShape.Choice when ListFor(members, m) is null:
                    // An enum choice without a list of its values offers every value.
                    var kind = Nullable.GetUnderlyingType(m.Property.PropertyType) ?? m.Property.PropertyType;
                    var combo = new ComboBox { ItemsSource = Enum.GetValues(kind), MinWidth = 240, HorizontalAlignment = HorizontalAlignment.Left };
                    combo.SetBinding(Selector.SelectedItemProperty, new Binding(m.Name) { Mode = BindingMode.TwoWay });
                    AutomationProperties.SetName(combo, m.Label);
                    root.Children.Add(Captioned(m, combo, null));
                    break;
                case MemberShape.List:
                    root.Children.Add(List(members, m));
                    break;
                case MemberShape.Part when !_nested:
                    // A record the page holds (a plan, a summary) shows its own text like a row.
                    var part = new RowView { Leaf = true };
                    part.SetBinding(DataContextProperty, new Binding(m.Name) { Mode = BindingMode.OneWay });
                    root.Children.Add(Captioned(m, part, m.Name));
                    break;
                case MemberShape.Nested when !_nested:
                    var inner = new PageView(nested: true);
                    inner.SetBinding(DataContextProperty, new Binding(m.Name) { Mode = BindingMode.OneWay });
                    var expander = new Expander { Header = m.Label, IsExpanded = true, Content = inner, Margin = new Thickness(0, 4, 0, 12) };
                    expander.SetBinding(VisibilityProperty, Reflect.ShownWhen(m.Name));
                    root.Children.Add(expander);
                    break;
            }
        }
        return root;
    }

    /// <summary>A settable property whose type the list's items have takes the list's selection.
    /// Lists of text or numbers never drive a text or number field; lists of an enum may.</summary>
    private static Member? SelectionFor(IReadOnlyList<Member> members, Member list)
    {
        if (Reflect.ElementOf(list.Property.PropertyType) is not { } element || Reflect.IsScalar(element) && !element.IsEnum) return null;
        return members.FirstOrDefault(m => m.Shape is MemberShape.Selection or MemberShape.Choice
            && (Nullable.GetUnderlyingType(m.Property.PropertyType) ?? m.Property.PropertyType).IsAssignableFrom(element));
    }

    private static Member? ListFor(IReadOnlyList<Member> members, Member selection) =>
        members.FirstOrDefault(m => m.Shape == MemberShape.List && SelectionFor(members, m) == selection);

    private FrameworkElement List(IReadOnlyList<Member> members, Member m)
    {
        var list = new ListBox
        {
            MaxHeight = 380,
            ItemTemplate = Reflect.RowTemplate(leaf: false),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
        };
        ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
        AutomationProperties.SetName(list, m.Label);
        list.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(m.Name) { Mode = BindingMode.OneWay });
        if (SelectionFor(members, m) is { } selected)
            list.SetBinding(Selector.SelectedItemProperty, new Binding(selected.Name) { Mode = BindingMode.TwoWay });
        list.SelectionChanged += (_, _) => { if (list.SelectedItem is not null) Selection = list.SelectedItem; };
        var panel = Captioned(m, list, null);
        // An empty list shows nothing, not even its caption.
        panel.SetBinding(VisibilityProperty, new Binding(nameof(ListBox.HasItems))
        { Source = list, Converter = Shown.Instance });
        return panel;
    }

    private static StackPanel Captioned(Member m, FrameworkElement content, string? hideWhenEmpty)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
        var caption = Reflect.Secondary(m.Label);
        caption.FontWeight = FontWeights.SemiBold;
        caption.Margin = new Thickness(0, 0, 0, 3);
        panel.Children.Add(caption);
        panel.Children.Add(content);
        if (hideWhenEmpty is not null) panel.SetBinding(VisibilityProperty, Reflect.ShownWhen(hideWhenEmpty));
        return panel;
    }
}

/// <summary>One item of a list: its tick boxes, its text, its commands and its own lists.</summary>
public sealed class RowView : ContentControl
{
    /// <summary>A leaf row leaves out the lists inside it, so rows nest one level only.</summary>
    public static readonly DependencyProperty LeafProperty =
        DependencyProperty.Register(nameof(Leaf), typeof(bool), typeof(RowView));

    /// <summary>At most this many texts per row: its own first, then those of its parts.</summary>
    private const int Texts = 8;
    private Type? _built;

    public bool Leaf { get => (bool)GetValue(LeafProperty); set => SetValue(LeafProperty, value); }

    public RowView()
    {
        Focusable = false;
        DataContextChanged += (_, _) => Build();
    }

    private void Build()
    {
        var type = DataContext?.GetType();
        if (type == _built) return;
        _built = type;
        if (type is null) { Content = null; return; }
        if (Reflect.IsScalar(type))
        {
            var plain = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 2) };
            plain.SetBinding(TextBlock.TextProperty, new Binding { Mode = BindingMode.OneWay });
            Content = plain;
            return;
        }

        var members = Reflect.Of(type);
        var line = new WrapPanel { Margin = new Thickness(0, 3, 0, 3) };
        foreach (var m in members.Where(m => m.Shape == MemberShape.Toggle))
        {
            // A Selectable's tick needs no words: the row beside it says what it selects.
            var check = new CheckBox { Content = m.Name == nameof(Selectable<int>.IsSelected) ? null : m.Label, Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
            check.SetBinding(ToggleButton.IsCheckedProperty, new Binding(m.Name) { Mode = BindingMode.TwoWay });
            AutomationProperties.SetName(check, m.Label);
            line.Children.Add(check);
        }

        // Its own text, then one level into its parts (a Selectable's Value, a row's record).
        var texts = members.Where(m => m.Shape is MemberShape.Text or MemberShape.Edit or MemberShape.Choice)
            .Select(m => (Path: m.Name, m.Property.PropertyType, m.Label))
            .Concat(members.Where(m => m.Shape is MemberShape.Part or MemberShape.Selection or MemberShape.Nested)
                .SelectMany(part => Reflect.Of(Nullable.GetUnderlyingType(part.Property.PropertyType) ?? part.Property.PropertyType)
                    .Where(m => m.Shape is MemberShape.Text or MemberShape.Edit or MemberShape.Choice)
                    .Select(m => (Path: part.Name + "." + m.Name, m.Property.PropertyType, m.Label))))
            .Take(Texts).ToList();
        for (var i = 0; i < texts.Count; i++)
        {
            var (path, valueType, label) = texts[i];
            var t = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 14, 0), VerticalAlignment = VerticalAlignment.Center, ToolTip = label };
            // The first text names the row; the rest are its details.
            if (i == 0) t.FontWeight = FontWeights.SemiBold;
            else t.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
            t.SetBinding(TextBlock.TextProperty, Reflect.Value(path, valueType, i == 0 ? null : label));
            t.SetBinding(VisibilityProperty, Reflect.ShownWhen(path));
            line.Children.Add(t);
        }
        if (texts.Count == 0 && members.All(m => m.Shape != MemberShape.Toggle))
        {
            var whole = new TextBlock { TextWrapping = TextWrapping.Wrap };
            whole.SetBinding(TextBlock.TextProperty, new Binding { Mode = BindingMode.OneWay });
            line.Children.Add(whole);
        }
        // A read-only flag shows its name only while it is true, like a tag: "Keep", "Unused".
        foreach (var m in members.Where(m => m.Shape == MemberShape.Flag))
        {
            var tag = Reflect.Secondary(m.Name.StartsWith("Is", StringComparison.Ordinal) && m.Name.Length > 2 && char.IsUpper(m.Name[2]) ? m.Label[3..] : m.Label);
            tag.Margin = new Thickness(0, 0, 14, 0);
            tag.FontStyle = FontStyles.Italic;
            tag.VerticalAlignment = VerticalAlignment.Center;
            tag.SetBinding(VisibilityProperty, Reflect.ShownWhen(m.Name));
            line.Children.Add(tag);
        }
        // The row's own commands run on it.
        foreach (var m in members.Where(m => m.Shape == MemberShape.Command))
        {
            var b = Reflect.Button(m, new Binding { Mode = BindingMode.OneWay });
            b.Margin = new Thickness(0, 0, 8, 0);
            b.Padding = new Thickness(8, 2, 8, 2);
            line.Children.Add(b);
        }

        var lists = Leaf ? new List<Member>() : members.Where(m => m.Shape == MemberShape.List).ToList();
        if (lists.Count == 0) { Content = line; return; }
        var stack = new StackPanel();
        stack.Children.Add(line);
        foreach (var m in lists)
        {
            var items = new ItemsControl { ItemTemplate = Reflect.RowTemplate(leaf: true), Margin = new Thickness(24, 0, 0, 4), Focusable = false };
            items.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(m.Name) { Mode = BindingMode.OneWay });
            AutomationProperties.SetName(items, m.Label);
            stack.Children.Add(items);
        }
        Content = stack;
    }
}
