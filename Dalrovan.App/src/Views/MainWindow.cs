/*
 * The main window, built in code like the app's other windows. The navigation lists the pages of
 * MainViewModel.Navigation under their group headers, each with its glyph, title and badge, and
 * selecting one sets Current. Above the page sit the app model's result banner and its busy bar
 * (status, progress and Cancel). The page itself is one PageView built from the current page,
 * rebuilt whenever Current changes; while onboarding runs, its model is shown instead and the
 * navigation is off. While the plan's ShowPaywall is set, its offer covers the page. The Visit
 * page of a portable run not yet unlocked also hosts the visit's own start panel. The first page
 * is told it is shown once the window has loaded.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using Dalrovan.App.ViewModels;

namespace Dalrovan.App.Views;

public sealed class MainWindow : Window
{
    private readonly MainViewModel _main;
    private readonly ListBox _navigation;
    private readonly ScrollViewer _page;

    public MainWindow(MainViewModel main)
    {
        _main = main;
        Title = "Dalrovan";
        Width = 1180; Height = 780;
        MinWidth = 820; MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        UseLayoutRounding = true;

        DockPanel root = new DockPanel();
        _navigation = Navigation();
        Border side = new Border { Width = 250, Padding = new Thickness(8, 12, 8, 12), Child = _navigation };
        side.SetResourceReference(Border.BackgroundProperty, "ControlFillColorSecondaryBrush");
        DockPanel.SetDock(side, Dock.Left);
        root.Children.Add(side);

        DockPanel right = new DockPanel { Margin = new Thickness(28, 18, 20, 0) };
        FrameworkElement banner = Banner(main.App), busy = Busy(main.App);
        DockPanel.SetDock(banner, Dock.Top);
        DockPanel.SetDock(busy, Dock.Top);
        right.Children.Add(banner);
        right.Children.Add(busy);
        _page = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Padding = new Thickness(0, 0, 8, 18),
            Focusable = false
        };
        // A refused Pro check opens the plan's offer, with its Buy and Activate, over the page until
        // the plan closes it; the check itself stays where it is.
        Border offer = new Border
        {
            MaxWidth = 640,
            Padding = new Thickness(24),
            CornerRadius = new CornerRadius(8),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = new PageView(nested: true) { DataContext = main.App.Plan } }
        };
        offer.SetResourceReference(Border.BackgroundProperty, "ApplicationBackgroundBrush");
        Border paywall = new Border { Padding = new Thickness(24), Child = offer };
        paywall.SetResourceReference(Border.BackgroundProperty, "SmokeFillColorDefaultBrush");
        paywall.SetBinding(VisibilityProperty, new Binding(nameof(PlanViewModel.ShowPaywall)) { Source = main.App.Plan, Mode = BindingMode.OneWay, Converter = Shown.Instance });
        Grid area = new Grid();
        area.Children.Add(_page);
        area.Children.Add(paywall);
        // Every page view in it reads whether the app is busy, for its lists' loading state.
        area.SetBinding(PageView.BusyProperty, new Binding(nameof(AppModel.IsBusy)) { Source = main.App, Mode = BindingMode.OneWay });
        right.Children.Add(area);
        root.Children.Add(right);
        Content = root;

        main.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(MainViewModel.Current) or nameof(MainViewModel.Onboarding)) ShowCurrent();
        };
        // Redeeming a visit code or a key unlocks the visit, which then leaves the start panel.
        main.App.Plan.PlanChanged += () => Dispatcher.BeginInvoke(() => { if (ReferenceEquals(_main.Current, _main.Visit)) ShowCurrent(); });
        // MainViewModel sets its first page without calling OnShown, so it is called once here,
        // when that page is first in view.
        Loaded += (_, _) => _main.Current.OnShown();
        ShowCurrent();
    }

    /// <summary>Shows the window again from the tray, a balloon or the launcher, in front.</summary>
    public void Bring()
    {
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    private void ShowCurrent()
    {
        _navigation.IsEnabled = !_main.IsOnboarding;
        if (_main.IsOnboarding)
        {
            _page.Content = new PageView { DataContext = _main.Onboarding };
            return;
        }
        PageView view = new PageView { DataContext = _main.Current };
        if (ReferenceEquals(_main.Current, _main.Visit) && _main.Visit.IsPortable && !_main.App.Plan.IsPro)
        {
            StackPanel both = new StackPanel();
            FrameworkElement start = _main.Visit.StartPanel();
            start.Margin = new Thickness(0, 12, 0, 28);
            both.Children.Add(start);
            both.Children.Add(view);
            _page.Content = both;
        }
        else _page.Content = view;
        _page.ScrollToTop();
    }

    private ListBox Navigation()
    {
        // Not synchronised with the view's current item, which would select the first page and
        // override the Visit page a portable run starts on.
        ListBox list = new ListBox
        {
            ItemsSource = _main.Navigation,
            IsSynchronizedWithCurrentItem = false,
            ItemTemplate = NavigationItem(),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent
        };
        ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
        AutomationProperties.SetName(list, "Pages");
        FrameworkElementFactory header = new FrameworkElementFactory(typeof(TextBlock));
        header.SetBinding(TextBlock.TextProperty, new Binding(nameof(CollectionViewGroup.Name)));
        header.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
        header.SetValue(TextBlock.FontSizeProperty, 12.0);
        header.SetValue(FrameworkElement.MarginProperty, new Thickness(8, 14, 0, 4));
        header.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
        list.GroupStyle.Add(new GroupStyle { HeaderTemplate = new DataTemplate { VisualTree = header } });
        list.SetBinding(Selector.SelectedItemProperty, new Binding(nameof(MainViewModel.Current)) { Source = _main, Mode = BindingMode.TwoWay });
        return list;
    }

    /// <summary>A page in the navigation: its glyph, its title and, at the right, its badge.</summary>
    private static DataTemplate NavigationItem()
    {
        FrameworkElementFactory row = new FrameworkElementFactory(typeof(DockPanel));
        row.SetValue(FrameworkElement.MarginProperty, new Thickness(2, 3, 2, 3));
        FrameworkElementFactory glyph = new FrameworkElementFactory(typeof(TextBlock));
        glyph.SetBinding(TextBlock.TextProperty, new Binding(nameof(PageViewModel.Glyph)) { Mode = BindingMode.OneWay });
        glyph.SetValue(TextBlock.FontFamilyProperty, new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"));
        glyph.SetValue(TextBlock.FontSizeProperty, 16.0);
        glyph.SetValue(FrameworkElement.WidthProperty, 28.0);
        glyph.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        glyph.SetValue(DockPanel.DockProperty, Dock.Left);
        FrameworkElementFactory badge = new FrameworkElementFactory(typeof(TextBlock));
        badge.SetBinding(TextBlock.TextProperty, new Binding(nameof(PageViewModel.Badge)) { Mode = BindingMode.OneWay });
        badge.SetBinding(UIElement.VisibilityProperty, Reflect.ShownWhen(nameof(PageViewModel.Badge)));
        badge.SetValue(TextBlock.FontSizeProperty, 12.0);
        badge.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        badge.SetValue(DockPanel.DockProperty, Dock.Right);
        badge.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
        FrameworkElementFactory title = new FrameworkElementFactory(typeof(TextBlock));
        title.SetBinding(TextBlock.TextProperty, new Binding(nameof(PageViewModel.Title)) { Mode = BindingMode.OneWay });
        title.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        title.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        // The docked glyph and badge come first, so the title fills what is left.
        row.AppendChild(glyph);
        row.AppendChild(badge);
        row.AppendChild(title);
        return new DataTemplate { VisualTree = row };
    }

    /// <summary>The result of the last removal or task, until it is dismissed or, for a success, times out.</summary>
    private static FrameworkElement Banner(AppModel app)
    {
        Border banner = new Border
        {
            DataContext = app,
            Padding = new Thickness(14, 10, 14, 10),
            Margin = new Thickness(0, 0, 0, 12),
            CornerRadius = new CornerRadius(6)
        };
        banner.SetResourceReference(Border.BackgroundProperty, "ControlFillColorSecondaryBrush");
        banner.SetBinding(VisibilityProperty, new Binding(nameof(AppModel.HasResult)) { Mode = BindingMode.OneWay, Converter = Shown.Instance });
        AutomationProperties.SetLiveSetting(banner, AutomationLiveSetting.Polite);
        DockPanel row = new DockPanel();
        Button dismiss = new Button { Content = "Dismiss", VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(12, 0, 0, 0) };
        dismiss.SetBinding(ButtonBase.CommandProperty, new Binding(nameof(AppModel.DismissResultCommand)) { Mode = BindingMode.OneWay });
        DockPanel.SetDock(dismiss, Dock.Right);
        row.Children.Add(dismiss);
        StackPanel text = new StackPanel();
        TextBlock title = new TextBlock { FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
        title.SetBinding(TextBlock.TextProperty, new Binding("Result.Title") { Mode = BindingMode.OneWay });
        TextBlock message = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
        message.SetBinding(TextBlock.TextProperty, new Binding("Result.Message") { Mode = BindingMode.OneWay });
        text.Children.Add(title);
        text.Children.Add(message);
        row.Children.Add(text);
        banner.Child = row;
        return banner;
    }

    /// <summary>What the app is doing, how far it has got, and Cancel; shown only while busy.</summary>
    private static FrameworkElement Busy(AppModel app)
    {
        DockPanel bar = new DockPanel { DataContext = app, Margin = new Thickness(0, 0, 0, 12) };
        bar.SetBinding(VisibilityProperty, new Binding(nameof(AppModel.IsBusy)) { Mode = BindingMode.OneWay, Converter = Shown.Instance });
        Button cancel = new Button { Content = "Cancel", Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        cancel.SetBinding(ButtonBase.CommandProperty, new Binding(nameof(AppModel.CancelCommand)) { Mode = BindingMode.OneWay });
        DockPanel.SetDock(cancel, Dock.Right);
        bar.Children.Add(cancel);
        StackPanel progress = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        TextBlock status = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 0, 0, 4) };
        status.SetBinding(TextBlock.TextProperty, new Binding(nameof(AppModel.Status)) { Mode = BindingMode.OneWay });
        AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Polite);
        // Fraction runs from 0 to 1; the setter is private, so the bar only reads it.
        ProgressBar meter = new ProgressBar { Minimum = 0, Maximum = 1, Height = 4 };
        meter.SetBinding(RangeBase.ValueProperty, new Binding(nameof(AppModel.Fraction)) { Mode = BindingMode.OneWay });
        meter.SetBinding(ProgressBar.IsIndeterminateProperty, new Binding(nameof(AppModel.Indeterminate)) { Mode = BindingMode.OneWay });
        AutomationProperties.SetName(meter, "Progress");
        progress.Children.Add(status);
        progress.Children.Add(meter);
        bar.Children.Add(progress);
        return bar;
    }
}
