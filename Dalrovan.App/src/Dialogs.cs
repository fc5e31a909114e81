/*
 * Wraps MessageBox calls so each prompt is owned by the main window and returns a plain bool, with
 * Cancel or No as the default button so that pressing Enter on a risky prompt declines it. Error
 * takes a different path. Before the main window exists or is visible, it falls back to an unowned
 * message box. Otherwise it builds a modal WPF window that shows the message in a StateCard inside
 * a scroller.
 */
using System.Windows;
using System.Windows.Controls;

namespace Dalrovan.App;

/// <summary>
/// Single chokepoint for all user-facing dialogs so every error, confirmation,
/// and first-run notice has the same look and is always centered on the window.
/// </summary>
public static class Dialogs
{
    /// <summary>
    /// Read fresh on every call, so dialogs follow whichever window is the current MainWindow.
    /// </summary>
    private static Window? Owner => Application.Current?.MainWindow;

    public static bool Confirm(string title, string message, string action = "Move to Recycle Bin")
    {
        // With the default action, the appended line reads "Choose OK to move to recycle bin.",
        // because the action is lowercased.
        string full = message + "\n\nChoose OK to " + action.ToLowerInvariant() + ".";
        return MessageBox.Show(Owner, full, title, MessageBoxButton.OKCancel, MessageBoxImage.Question,
            MessageBoxResult.Cancel) == MessageBoxResult.OK;
    }

    /// <summary>
    /// Differs from YesNo only by the warning icon.
    /// </summary>
    public static bool ConfirmDanger(string title, string message)
    {
        return MessageBox.Show(Owner, message, title, MessageBoxButton.YesNo, MessageBoxImage.Warning,
            MessageBoxResult.No) == MessageBoxResult.Yes;
    }

    public static bool YesNo(string title, string message)
    {
        return MessageBox.Show(Owner, message, title, MessageBoxButton.YesNo, MessageBoxImage.Question,
            MessageBoxResult.No) == MessageBoxResult.Yes;
    }

    public static void Info(string title, string message)
    {
        MessageBox.Show(Owner, message, title, MessageBoxButton.OK, MessageBoxImage.Information);
    }

    public static void Error(string message)
    {
        if (Owner is null || !Owner.IsVisible)
        {
            // Startup/initialization errors can happen before MainWindow is shown.
            MessageBox.Show(message, "Dalrovan", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        // An owned WPF dialog keeps the message and input above/in front of the
        // parent window. MessageBoxOptions.ServiceNotification could make the
        // native message appear above other applications, which is wrong for a
        // normal modal window.
        Window window = new Window
        {
            Title = "Dalrovan",
            Owner = Owner,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false,
            SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize,
            Width = 520,
            MaxHeight = SystemParameters.WorkArea.Height * 0.85,
            UseLayoutRounding = true
        };

        // Width is fixed at 520 while height sizes to content up to 85% of the work area, so a
        // long message scrolls instead of growing past the screen.
        DockPanel root = new DockPanel { Margin = new Thickness(18) };

        // IsCancel makes both Escape and Enter close the modal dialog, since Enter clicks this
        // default button.
        Button close = new Button
        {
            Content = "OK",
            IsDefault = true,
            IsCancel = true,
            MinWidth = 82,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 14, 0, 0)
        };
        // Resolved by resource key, so the button takes the app's accent style if one is defined.
        close.SetResourceReference(FrameworkElement.StyleProperty, "AccentButtonStyle");
        // Added before the scroller because a DockPanel fills its remaining space with the last
        // child, which must be the message area.
        DockPanel.SetDock(close, Dock.Bottom);
        root.Children.Add(close);

        root.Children.Add(new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = new Controls.StateCard
            {
                Kind = Core.Illustrations.StateKind.ActionNeeded,
                Title = "Something went wrong",
                Message = message
            }
        });
        // Put focus on the close button once the dialog has opened.
        window.Loaded += (_, _) => close.Focus();
        window.Content = root;
        // Blocks until the user closes the dialog.
        window.ShowDialog();
    }
}
