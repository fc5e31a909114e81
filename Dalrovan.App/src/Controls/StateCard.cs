/*
 * A compact state card for dialogs and inline notices: the state's vector mark beside a title and
 * a wrapping message, on the tinted state surface. Every property change rebuilds the content.
 */
using System.Windows;
using System.Windows.Controls;
using Dalrovan.Core.Illustrations;

namespace Dalrovan.App.Controls;

/// <summary>A small card showing a <see cref="StateArtView"/> mark, a title and a message.</summary>
public sealed class StateCard : UserControl
{
    private static DependencyProperty Reg(string name, Type type, object? def) =>
        DependencyProperty.Register(name, type, typeof(StateCard),
            new PropertyMetadata(def, (d, _) => ((StateCard)d).Build()));

    public static readonly DependencyProperty KindProperty = Reg(nameof(Kind), typeof(StateKind), StateKind.Empty);
    public static readonly DependencyProperty TitleProperty = Reg(nameof(Title), typeof(string), "");
    public static readonly DependencyProperty MessageProperty = Reg(nameof(Message), typeof(string), "");

    public StateKind Kind { get => (StateKind)GetValue(KindProperty); set => SetValue(KindProperty, value); }
    public string Title { get => (string)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
    public string Message { get => (string)GetValue(MessageProperty); set => SetValue(MessageProperty, value); }

    public StateCard() => Build();

    private void Build()
    {
        var art = new StateArtView { Kind = Kind, Size = 56, VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 0, 14, 0) };
        DockPanel.SetDock(art, Dock.Left);

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock { Text = Title, FontSize = 16, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        // An empty message adds no block, so no gap appears under the title.
        if (!string.IsNullOrWhiteSpace(Message))
        {
            var message = new TextBlock { Text = Message, FontSize = 13, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
            message.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
            text.Children.Add(message);
        }

        var row = new DockPanel();
        row.Children.Add(art);
        row.Children.Add(text);
        Content = Palette.StateSurface(row, Palette.Tint(Kind), new Thickness(16, 14, 16, 14));
        // Screen readers announce the card by its title.
        AutomationPropertiesHelper.Name(this, Title);
    }
}
