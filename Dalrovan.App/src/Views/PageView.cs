/*
 * The one view every page is shown with, built by reflection over the public properties of its
 * DataContext instead of a hand-made view per page. PageView lays a page out: its commands as a
 * row of buttons, its text and numbers as captioned labels, settable text, numbers, flags and
 * choices as editors bound two-way, its collections as lists of RowView items (a series of numbers
 * as a sparkline, storage entries also as a treemap) with an empty state, or a skeleton while the
 * page loads, in their place, and a nested view model (a plan, the daily brief, the agent) as an
 * expander holding another PageView. A page button passes the item last picked in any of the
 * page's lists as its parameter, until that item leaves its list; a command that takes text gets
 * only the pick of the list it reads (TextFrom), and a command that reads a value no list holds
 * gets the values in Values, one button each. A list whose items fit a settable property of the
 * page binds its selection to it. RowView shows one list item: its tick boxes and choices, its
 * text and flags (its own and two levels into its parts), its own commands, a Reveal passing its
 * path where the page's Reveal takes one, and, one level down, its own lists, selectable like the
 * page's.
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
using System.Windows.Media;
using Dalrovan.App.Controls;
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
            // An override (a page's Title and Glyph) is declared where it overrides, so its base decides.
            .Where(p => p.GetMethod is { IsPublic: true } get && p.GetIndexParameters().Length == 0
                        && get.GetBaseDefinition().DeclaringType is var d && d != typeof(PageViewModel) && d != typeof(ObservableObject))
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

    /// <summary>A type's members, then those one and two levels into its parts (a Selectable's
    /// Value, a row's record, that record's file), each with its binding path and its shape in a row.</summary>
    public static IEnumerable<(string Path, Member Member)> Deep(Type type, string prefix = "", int depth = 2) =>
        InRow(type, prefix.Length == 0).Select(m => (prefix + m.Name, m)).Concat(depth == 0 ? [] : Of(type)
            .Where(m => m.Shape is MemberShape.Part or MemberShape.Selection)
            .SelectMany(m => Deep(Nullable.GetUnderlyingType(m.Property.PropertyType) ?? m.Property.PropertyType, prefix + m.Name + ".", depth - 1)));

    /// <summary>A row's members as the row shows them. It edits only what a page's job changes in
    /// it: its own tick boxes and the choices its own lists offer (Settings' agent mode), on a row
    /// that reports their changes. Measured values (a folder's size, an app's) and its parts'
    /// values are shown, as text and flags.</summary>
    public static List<Member> InRow(Type type, bool own = true) => Of(type).Select(m =>
        own && typeof(INotifyPropertyChanged).IsAssignableFrom(type)
            && (m.Shape == MemberShape.Toggle || m.Shape == MemberShape.Choice && ListFor(Of(type), m) is not null) ? m
            : m with { Shape = m.Shape switch
            {
                MemberShape.Toggle => MemberShape.Flag,
                MemberShape.Edit or MemberShape.Choice => MemberShape.Text,
                var shape => shape,
            } }).ToList();

    /// <summary>The texts a row shows, at most eight: its own, then its parts', its title first.
    /// Ids and glyphs are left out, and so are the values it edits itself.</summary>
    public static List<(string Path, Member Member)> Texts(Type type) => Deep(type)
        .Where(x => x.Member.Shape == MemberShape.Text && x.Member.Name != "Glyph" && !x.Member.Name.EndsWith("Id", StringComparison.Ordinal))
        .OrderBy(x => x.Member.Name == "Title" ? 0 : 1).Take(8).ToList();

    /// <summary>A settable property whose type the list's items have takes the list's selection.
    /// Lists of text or numbers never drive a text or number field; lists of an enum may.</summary>
    public static Member? SelectionFor(IReadOnlyList<Member> members, Member list)
    {
        if (ElementOf(list.Property.PropertyType) is not { } element || IsScalar(element) && !element.IsEnum) return null;
        return members.FirstOrDefault(m => m.Shape is MemberShape.Selection or MemberShape.Choice
            && (Nullable.GetUnderlyingType(m.Property.PropertyType) ?? m.Property.PropertyType).IsAssignableFrom(element));
    }

    public static Member? ListFor(IReadOnlyList<Member> members, Member selection) =>
        members.FirstOrDefault(m => m.Shape == MemberShape.List && SelectionFor(members, m) == selection);

    /// <summary>An editor bound two-way: a box for text and numbers, or, for a choice, a drop-down
    /// offering the values of its list.</summary>
    public static Control Editor(Member m, Member? list)
    {
        if (m.Shape == MemberShape.Edit)
        {
            var box = new TextBox
            {
                Padding = new Thickness(6, 4, 6, 4), TextWrapping = TextWrapping.Wrap, MaxWidth = 560,
                HorizontalAlignment = HorizontalAlignment.Left, MinWidth = 240,
            };
            // Text updates as it is typed, so commands that check it follow at once; numbers and
            // dates wait until the box is left, so a half-typed value isn't refused on each key.
            box.SetBinding(TextBox.TextProperty, new Binding(m.Name)
            {
                Mode = BindingMode.TwoWay,
                UpdateSourceTrigger = m.Property.PropertyType == typeof(string) ? UpdateSourceTrigger.PropertyChanged : UpdateSourceTrigger.LostFocus,
            });
            AutomationProperties.SetName(box, m.Label);
            return box;
        }
        var combo = new ComboBox { MinWidth = 240, HorizontalAlignment = HorizontalAlignment.Left };
        combo.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(list!.Name) { Mode = BindingMode.OneWay });
        combo.SetBinding(Selector.SelectedItemProperty, new Binding(m.Name) { Mode = BindingMode.TwoWay });
        AutomationProperties.SetName(combo, m.Label);
        return combo;
    }

    /// <summary>A selectable list of rows. Its selection binds to the property its items fit; a
    /// pick, also of the row already selected, becomes the parameter of the buttons of the page view
    /// around it until it leaves the list or the list's selection is cleared, and a pick in a list of
    /// text sets the field named for one item (Models sets Model, Presets sets SelectedPreset). A
    /// plain value picked in a row's own list (a process id, a volume) leaves the row as the pick.</summary>
    public static ListBox List(IReadOnlyList<Member> members, Member m, bool leaf, bool grouped = false)
    {
        var list = new ListBox { ItemTemplate = RowTemplate(leaf, grouped), HorizontalContentAlignment = HorizontalAlignment.Stretch };
        ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
        AutomationProperties.SetName(list, m.Label);
        list.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(m.Name) { Mode = BindingMode.OneWay });
        if (SelectionFor(members, m) is { } selected)
            list.SetBinding(Selector.SelectedItemProperty, new Binding(selected.Name) { Mode = BindingMode.TwoWay });
        var field = members.FirstOrDefault(f => f.Shape == MemberShape.Edit && f.Property.PropertyType == ElementOf(m.Property.PropertyType)
            && (f.Name + "s" == m.Name || f.Name + "s" == "Selected" + m.Name));
        // The page and the pick this list gave it, so that the pick goes with the list's selection,
        // even once the list has left the page along with its row.
        PageView? page = null;
        object? given = null;
        void Pick()
        {
            if (list.SelectedItem is not { } item) return;
            field?.Property.SetValue(list.DataContext, item);
            for (DependencyObject? d = list; d is not null; d = VisualTreeHelper.GetParent(d))
                if (d is PageView view)
                {
                    page = view;
                    page.Selection = given = leaf && IsScalar(item.GetType()) ? list.DataContext : item;
                    return;
                }
        }
        void Drop()
        {
            if (page is not null && Equals(page.Selection, given)) page.Selection = given = null;
        }
        // A nested list's selection changes bubble up to the list around it, which takes only its own.
        list.SelectionChanged += (_, e) =>
        {
            if (e.OriginalSource != list) return;
            if (list.SelectedItem is null) Drop();
            else Pick();
        };
        list.PreviewMouseLeftButtonUp += (_, _) => Pick();
        // A row's own list leaves the page with its row, keeping its selection.
        if (leaf) list.Unloaded += (_, _) => Drop();
        return list;
    }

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
    public static DataTemplate RowTemplate(bool leaf, bool grouped = false)
    {
        var f = new FrameworkElementFactory(typeof(RowView));
        f.SetValue(RowView.LeafProperty, leaf);
        f.SetValue(RowView.GroupedProperty, grouped);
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

    public static Button Button(Member m, BindingBase? parameter = null)
    {
        var b = new Button { Content = m.Label, Margin = new Thickness(0, 0, 8, 8), Padding = new Thickness(12, 5, 12, 5) };
        b.SetBinding(ButtonBase.CommandProperty, new Binding(m.Name) { Mode = BindingMode.OneWay });
        // An optional command left unset hides its button instead of showing one that does nothing.
        b.SetBinding(UIElement.VisibilityProperty, ShownWhen(m.Name));
        if (parameter is not null) b.SetBinding(ButtonBase.CommandParameterProperty, parameter);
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

    /// <summary>The page's command that each row's Reveal passes the row's path to, on the pages in RowPaths.</summary>
    public static readonly DependencyProperty RowCommandProperty =
        DependencyProperty.Register(nameof(RowCommand), typeof(ICommand), typeof(PageView));

    /// <summary>Whether the app is busy: bound once on the window's page area and inherited by the
    /// views in it, so the lists of a page without a Loading flag of its own show a skeleton meanwhile.</summary>
    public static readonly DependencyProperty BusyProperty = DependencyProperty.RegisterAttached(
        "Busy", typeof(bool), typeof(PageView), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));

    /// <summary>Pages whose RevealCommand takes a path, which no list selection gives: it is on each row with a Path instead.</summary>
    private static readonly HashSet<Type> RowPaths =
    [
        typeof(LargeFilesViewModel), typeof(DownloadsViewModel), typeof(DuplicatesViewModel),
        typeof(GrowthViewModel), typeof(SpaceSaversViewModel), typeof(SimilarPhotosViewModel), typeof(HealthViewModel),
    ];

    /// <summary>Commands that take text, by page and command, with the one list of their page whose
    /// pick they read, or none (workflows send Ask its prompt): any other pick is text they would
    /// send or store as it is.</summary>
    private static readonly Dictionary<(Type, string), string?> TextFrom = new()
    {
        [(typeof(AssistantViewModel), nameof(AssistantViewModel.AskCommand))] = null,
        [(typeof(SettingsViewModel), nameof(SettingsViewModel.UnmuteCommand))] = nameof(SettingsViewModel.AgentMuted),
    };

    /// <summary>Values a command reads that no list of its page holds, by page and command: each gets
    /// a button of its own in place of the one passing the selection. A type is a control the user
    /// fills in, shown before its button and passed itself (the password box the sign-in reads).</summary>
    private static readonly Dictionary<(Type, string), (string Label, object? Value)[]> Values = new()
    {
        [(typeof(GrowthViewModel), nameof(GrowthViewModel.PeriodCommand))] =
            [("Since Yesterday", "0"), ("This Week", "1"), ("This Month", "2")],
        [(typeof(AudioRulesViewModel), nameof(AudioRulesViewModel.TemplateCommand))] =
            [("Bedtime", "bedtime"), ("Headphones", "headphones"), ("Desk Speakers", "desk"), ("Blank", null)],
        [(typeof(SpeakerCareViewModel), nameof(SpeakerCareViewModel.TestCommand))] =
            [("Test Both", "Both"), ("Test Left", "Left"), ("Test Right", "Right")],
        [(typeof(PlanViewModel), nameof(PlanViewModel.BuyCommand))] = [("Buy Monthly", "monthly"), ("Buy Yearly", "yearly")],
        [(typeof(PlanViewModel), nameof(PlanViewModel.SignInCommand))] = [("Sign In", typeof(PasswordBox))],
        [(typeof(OnboardingViewModel), nameof(OnboardingViewModel.FinishCommand))] = [("Finish", null), ("Finish and Scan Now", "scan")],
    };

    private static readonly ListStateConverter States = new();

    private readonly bool _nested;
    /// <summary>The buttons of the commands in TextFrom, by the list whose pick they pass.</summary>
    private readonly Dictionary<string, Button> _readers = [];
    private Type? _built;

    public object? Selection { get => GetValue(SelectionProperty); set => SetValue(SelectionProperty, value); }
    public ICommand? RowCommand { get => (ICommand?)GetValue(RowCommandProperty); set => SetValue(RowCommandProperty, value); }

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
        var reveal = RowPaths.Contains(type) ? members.First(m => m.Name == "RevealCommand") : null;
        RowCommand = reveal?.Property.GetValue(DataContext) as ICommand;
        _readers.Clear();
        foreach (var m in members.Where(m => m.Shape == MemberShape.Command && m != reveal))
        {
            if (TextFrom.TryGetValue((type, m.Name), out var from))
            {
                var reader = Reflect.Button(m);
                if (from is not null) _readers[from] = reader;
                commands.Children.Add(reader);
                continue;
            }
            if (!Values.TryGetValue((type, m.Name), out var values))
            {
                commands.Children.Add(Reflect.Button(m, selection));
                continue;
            }
            foreach (var (label, value) in values)
            {
                var parameter = value is Type control ? Activator.CreateInstance(control) : value;
                if (parameter is FrameworkElement field)
                {
                    field.MinWidth = 200;
                    field.Margin = new Thickness(0, 0, 8, 8);
                    AutomationProperties.SetName(field, Reflect.Words(field.GetType().Name));
                    commands.Children.Add(field);
                }
                var b = Reflect.Button(m);
                b.Content = label;
                b.CommandParameter = parameter;
                commands.Children.Add(b);
            }
        }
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
                    root.Children.Add(Captioned(m, Reflect.Editor(m, null), null));
                    break;
                case MemberShape.Toggle:
                    var check = new CheckBox { Content = m.Label, Margin = new Thickness(0, 0, 0, 10) };
                    check.SetBinding(ToggleButton.IsCheckedProperty, new Binding(m.Name) { Mode = BindingMode.TwoWay });
                    root.Children.Add(check);
                    break;
                case MemberShape.List:
                    root.Children.Add(List(members, m));
                    break;
                case MemberShape.Part when !_nested:
                    // A record the page holds (a plan, a summary) shows like a row, with its lists.
                    var part = new RowView();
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

    private FrameworkElement List(IReadOnlyList<Member> members, Member m)
    {
        var element = Reflect.ElementOf(m.Property.PropertyType);
        // A series of numbers (Activity's history, Growth's timeline) is drawn as a line.
        if (element == typeof(double))
        {
            var line = new SparklineView { Height = 48 };
            line.SetBinding(SparklineView.ValuesProperty, new Binding(m.Name) { Mode = BindingMode.OneWay });
            return Captioned(m, line, null);
        }
        // Rows the view model groups (duplicates, by content) sit under a header with the text they
        // share, which their own line then leaves out.
        var grouped = element is not null && CollectionViewSource.GetDefaultView(m.Property.GetValue(DataContext)) is { GroupDescriptions.Count: > 0 };
        var list = Reflect.List(members, m, leaf: false, grouped);
        list.MaxHeight = 380;
        if (_readers.TryGetValue(m.Name, out var reader))
            reader.SetBinding(ButtonBase.CommandParameterProperty, new Binding(nameof(ListBox.SelectedItem)) { Source = list });
        if (grouped)
        {
            var header = new FrameworkElementFactory(typeof(TextBlock));
            var first = Reflect.Texts(element!).FirstOrDefault().Path;
            header.SetBinding(TextBlock.TextProperty, new Binding("Items[0]." + first) { Mode = BindingMode.OneWay });
            header.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
            header.SetValue(MarginProperty, new Thickness(4, 10, 0, 2));
            list.GroupStyle.Add(new GroupStyle { HeaderTemplate = new DataTemplate { VisualTree = header } });
        }
        var panel = Captioned(m, list, null);
        var shown = new List<(FrameworkElement View, string State)> { (list, "list") };
        // Storage's entries are drawn as a map too, sharing the page's selection and opening a folder on a double-click.
        if (element == typeof(StorageEntry))
        {
            var map = new TreemapView { Height = 260, Margin = new Thickness(0, 0, 0, 8) };
            map.SetBinding(TreemapView.ItemsSourceProperty, new Binding(m.Name) { Mode = BindingMode.OneWay });
            if (Reflect.SelectionFor(members, m) is { } selected) map.SetBinding(TreemapView.SelectedItemProperty, new Binding(selected.Name));
            map.SetBinding(TreemapView.OpenCommandProperty, new Binding(nameof(StorageViewModel.OpenCommand)) { Mode = BindingMode.OneWay });
            panel.Children.Insert(1, map);
            shown.Add((map, "list"));
        }
        var empty = new EmptyState { Compact = true, Title = "Nothing here yet" };
        // A page's own empty state (App Updates, Recover Files) is that of its first list.
        if (members.Any(x => x.Name == "EmptyTitle") && members.First(x => x.Shape == MemberShape.List) == m)
        {
            empty.SetBinding(EmptyState.TitleProperty, new Binding("EmptyTitle") { Mode = BindingMode.OneWay });
            empty.SetBinding(EmptyState.MessageProperty, new Binding("EmptyMessage") { Mode = BindingMode.OneWay });
            empty.SetBinding(EmptyState.KindProperty, new Binding("EmptyKind") { Mode = BindingMode.OneWay });
        }
        var skeleton = new SkeletonList { Rows = 3 };
        panel.Children.Add(empty);
        panel.Children.Add(skeleton);
        shown.Add((empty, "empty"));
        shown.Add((skeleton, "loading"));
        // One of the list, its empty state and, while the page (without a Loading flag of its own,
        // the app) is loading, a skeleton shows.
        var count = new Binding("Items.Count") { Source = list };
        var loading = members.Any(x => x.Name == "Loading" && x.Shape == MemberShape.Flag)
            ? new Binding("Loading") : new Binding { Source = this, Path = new PropertyPath(BusyProperty) };
        foreach (var (view, state) in shown)
        {
            var show = new MultiBinding { Converter = States, ConverterParameter = state };
            show.Bindings.Add(count);
            show.Bindings.Add(loading);
            view.SetBinding(VisibilityProperty, show);
        }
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

/// <summary>One item of a list: its tick boxes, editors, text, commands and its own lists.</summary>
public sealed class RowView : ContentControl
{
    /// <summary>A leaf row leaves out the lists inside it, so rows nest one level only.</summary>
    public static readonly DependencyProperty LeafProperty =
        DependencyProperty.Register(nameof(Leaf), typeof(bool), typeof(RowView));

    /// <summary>A row under a group header leaves out its first text, which the header shows.</summary>
    public static readonly DependencyProperty GroupedProperty =
        DependencyProperty.Register(nameof(Grouped), typeof(bool), typeof(RowView));

    private Type? _built;

    public bool Leaf { get => (bool)GetValue(LeafProperty); set => SetValue(LeafProperty, value); }
    public bool Grouped { get => (bool)GetValue(GroupedProperty); set => SetValue(GroupedProperty, value); }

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

        var members = Reflect.InRow(type);
        var line = new WrapPanel { Margin = new Thickness(0, 3, 0, 3) };
        foreach (var m in members.Where(m => m.Shape == MemberShape.Toggle))
        {
            // A Selectable's tick needs no words: the row beside it says what it selects.
            var check = new CheckBox
            {
                Content = m.Name == nameof(Selectable<int>.IsSelected) ? null : m.Label,
                Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center,
            };
            check.SetBinding(ToggleButton.IsCheckedProperty, new Binding(m.Name) { Mode = BindingMode.TwoWay });
            AutomationProperties.SetName(check, m.Label);
            line.Children.Add(check);
        }

        var texts = Reflect.Texts(type).Skip(Grouped ? 1 : 0).ToList();
        for (var i = 0; i < texts.Count; i++)
        {
            var (path, member) = texts[i];
            var t = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 14, 0),
                VerticalAlignment = VerticalAlignment.Center, ToolTip = member.Label,
            };
            // The first text names the row; the rest are its details.
            if (i == 0) t.FontWeight = FontWeights.SemiBold;
            else t.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
            t.SetBinding(TextBlock.TextProperty, Reflect.Value(path, member.Property.PropertyType, i == 0 ? null : member.Label));
            t.SetBinding(VisibilityProperty, Reflect.ShownWhen(path));
            line.Children.Add(t);
        }
        var lists = Leaf ? new List<Member>() : members
            .Where(m => m.Shape == MemberShape.List && Reflect.SelectionFor(members, m)?.Shape != MemberShape.Choice).ToList();
        if (texts.Count == 0 && lists.Count == 0 && members.All(m => m.Shape is not (MemberShape.Toggle or MemberShape.Choice)))
        {
            var whole = new TextBlock { TextWrapping = TextWrapping.Wrap };
            whole.SetBinding(TextBlock.TextProperty, new Binding { Mode = BindingMode.OneWay });
            line.Children.Add(whole);
        }
        // A choice it edits offers the row's list that fits it (Settings' agent mode offers its
        // modes), which is then not listed as well.
        foreach (var m in members.Where(m => m.Shape == MemberShape.Choice))
        {
            var editor = Reflect.Editor(m, Reflect.ListFor(members, m));
            editor.MinWidth = 160;
            editor.Margin = new Thickness(0, 0, 14, 0);
            line.Children.Add(editor);
        }
        // A flag it doesn't edit, its own or its part's, shows its name only while it is true, like
        // a tag: "Keep", "Needs Admin", "Unreadable".
        foreach (var (path, m) in Reflect.Deep(type).Where(x => x.Member.Shape == MemberShape.Flag))
        {
            var tag = Reflect.Secondary(m.Name.StartsWith("Is", StringComparison.Ordinal) && m.Name.Length > 2 && char.IsUpper(m.Name[2]) ? m.Label[3..] : m.Label);
            tag.Margin = new Thickness(0, 0, 14, 0);
            tag.FontStyle = FontStyles.Italic;
            tag.VerticalAlignment = VerticalAlignment.Center;
            tag.SetBinding(VisibilityProperty, Reflect.ShownWhen(path));
            line.Children.Add(tag);
        }
        // The row's own commands run on it.
        foreach (var m in members.Where(m => m.Shape == MemberShape.Command))
            line.Children.Add(Small(Reflect.Button(m, new Binding { Mode = BindingMode.OneWay })));
        // Where the page's Reveal takes a path (Large Files, Growth, Drive Health…), each row with
        // one, its own or its part's, passes it.
        if (Reflect.Deep(type).FirstOrDefault(x => x.Member.Name == "Path" && x.Member.Property.PropertyType == typeof(string)).Path
            is { } file)
        {
            var page = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(PageView), 1);
            var reveal = Small(new Button { Content = "Reveal" });
            reveal.SetBinding(ButtonBase.CommandProperty, new Binding(nameof(PageView.RowCommand)) { RelativeSource = page });
            reveal.SetBinding(ButtonBase.CommandParameterProperty, new Binding(file) { Mode = BindingMode.OneWay });
            reveal.SetBinding(VisibilityProperty, new Binding(nameof(PageView.RowCommand)) { RelativeSource = page, Converter = Shown.Instance });
            line.Children.Add(reveal);
        }

        if (lists.Count == 0) { Content = line; return; }
        var stack = new StackPanel();
        stack.Children.Add(line);
        foreach (var m in lists)
        {
            // Selectable like the page's own lists, so a run's single items reach the page's commands.
            var items = Reflect.List(members, m, leaf: true);
            items.Margin = new Thickness(24, 0, 0, 4);
            items.SetBinding(VisibilityProperty, new Binding(nameof(ListBox.HasItems)) { RelativeSource = RelativeSource.Self, Converter = Shown.Instance });
            stack.Children.Add(items);
        }
        Content = stack;
    }

    private static Button Small(Button b)
    {
        b.Margin = new Thickness(0, 0, 8, 0);
        b.Padding = new Thickness(8, 2, 8, 2);
        return b;
    }
}
