/*
 * A modal picker that filters the supplied pages by title as the user types and keeps the first
 * match selected. Up and Down arrow keys in the search box move the selection. Opening through the
 * button, Enter or a double click sets DialogResult, which closes the window and leaves the choice
 * in SelectedPage. Filter is a local function over the captured pages and controls, run once
 * during construction so every page shows before any typing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Dalrovan.App.ViewModels;

namespace Dalrovan.App;

internal sealed class LauncherWindow : Window
{
    private readonly TextBox _query;
    private readonly ListBox _results;

    /// <summary>
    /// Null when no item is selected, including when nothing matches.
    /// </summary>
    public PageViewModel? SelectedPage => _results.SelectedItem as PageViewModel;

    public LauncherWindow(IReadOnlyList<PageViewModel> pages)
    {
        // Created first because the label below names it as its Target.
        _query = new TextBox { Margin = new Thickness(0, 6, 0, 10), Padding = new Thickness(8, 6, 8, 6) };

        Title = "Quick Launcher";
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Width = 460; Height = 420;
        ShowInTaskbar = false;
        ResizeMode = ResizeMode.NoResize;
        UseLayoutRounding = true;

        DockPanel root = new DockPanel { Margin = new Thickness(18) };

        Label l = new Label
        {
            Content = "Find a page",
            Target = _query,
            FontWeight = FontWeights.SemiBold,
            Padding = new Thickness(0)
        };
        DockPanel.SetDock(l, Dock.Top);
        root.Children.Add(l);

        DockPanel.SetDock(_query, Dock.Top);
        root.Children.Add(_query);

        StackPanel actions = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 10, 0, 0)
        };
        DockPanel.SetDock(actions, Dock.Bottom);
        Button cancel = new Button { Content = "Cancel", IsCancel = true };
        // Enter in the search box triggers Open, and Cancel closes with Escape.
        Button open = new Button { Content = "Open", IsDefault = true };
        open.SetResourceReference(FrameworkElement.StyleProperty, "AccentButtonStyle");
        open.Click += (_, _) => Open();
        actions.Children.Add(cancel);
        actions.Children.Add(open);
        root.Children.Add(actions);

        _results = new ListBox { DisplayMemberPath = nameof(PageViewModel.Title) };
        // Shares the Grid cell with the list and lies over it. Hit testing is off so clicks still
        // reach the list.
        TextBlock empty = new TextBlock
        {
            Text = "No pages match your search.",
            Margin = new Thickness(10),
            TextWrapping = TextWrapping.Wrap,
            IsHitTestVisible = false
        };
        empty.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
        Grid listHost = new Grid();
        listHost.Children.Add(_results);
        listHost.Children.Add(empty);
        root.Children.Add(listHost);

        Content = root;
        _query.TextChanged += (_, _) => Filter();
        _query.PreviewKeyDown += (_, e) =>
        {
            // Other keys and an empty list fall through, so typing and caret movement stay normal.
            if (_results.Items.Count == 0 || e.Key is not (System.Windows.Input.Key.Down or System.Windows.Input.Key.Up))
            {
                return;
            }

            int delta = e.Key == System.Windows.Input.Key.Up ? -1 : 1;
            // Clamped at both ends: Up at index 0 stays at 0, and Down on the last item stays
            // there.
            _results.SelectedIndex = Math.Clamp(_results.SelectedIndex + delta, 0, _results.Items.Count - 1);
            _results.ScrollIntoView(_results.SelectedItem);
            // Handled so the arrow does not also move the caret inside the text box.
            e.Handled = true;
        };
        // A double click on blank list space reaches Open too, which does nothing without a
        // selection.
        _results.MouseDoubleClick += (_, _) => Open();
        Loaded += (_, _) => _query.Focus();
        Filter();

        void Filter()
        {
            string query = _query.Text.Trim();
            // An empty or all-space query trims to "", which every title contains, so all pages
            // are listed. Matching is case-insensitive under the current culture.
            var items = pages.Where(page => page.Title.Contains(query, StringComparison.CurrentCultureIgnoreCase)).ToList();
            _results.ItemsSource = items;
            _results.SelectedIndex = items.Count > 0 ? 0 : -1;
            empty.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // Disabling Open also stops Enter from triggering it when there are no matches.
            open.IsEnabled = items.Count > 0;
        }
    }

    private void Open()
    {
        if (SelectedPage is not null)
        {
            // Setting this closes the window and needs it to have been shown with ShowDialog.
            DialogResult = true;
        }
    }
}
