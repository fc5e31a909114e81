/*
 * Builds a centred blank-state card: a state illustration, a title, an optional secondary message
 * and up to two buttons, wrapped in a surface tinted by the resolved state kind. Each dependency
 * property registered through Reg rebuilds the entire content on change, so the view always
 * reflects the latest values and keeps no other state. The state kind comes from Kind when it is
 * set and otherwise from Mood, and it drives both the illustration and the card's tint.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Dalrovan.Core.Illustrations;

namespace Dalrovan.App.Controls;

/// <summary>The mood of a zero-data surface. Mood picks the vector state kind and its tint;
/// it is never decorative color. New code may pass <see cref="EmptyState.Kind"/> directly
/// instead; <see cref="EmptyState.Mood"/> remains for existing call sites.</summary>
public enum EmptyMood { Neutral, Attention, Success }

/// <summary>The designed blank state for a page or card: a faintly tinted vector mark plus
/// a title, optional message, an optional secondary action and an optional primary action.
/// It never traps focus or uses raster art.</summary>
public sealed class EmptyState : UserControl
{
    /// <summary>
    /// Every property shares this change callback, so setting several properties in a row rebuilds
    /// the tree once per change.
    /// </summary>
    private static DependencyProperty Reg(string name, Type type, object? def) =>
        DependencyProperty.Register(name, type, typeof(EmptyState),
            new PropertyMetadata(def, (d, _) => ((EmptyState)d).Build()));

    public static readonly DependencyProperty GlyphProperty = Reg(nameof(Glyph), typeof(string), "\uE946");
    public static readonly DependencyProperty TitleProperty = Reg(nameof(Title), typeof(string), "");
    public static readonly DependencyProperty MessageProperty = Reg(nameof(Message), typeof(string), "");
    public static readonly DependencyProperty MoodProperty = Reg(nameof(Mood), typeof(EmptyMood), EmptyMood.Neutral);
    public static readonly DependencyProperty CompactProperty = Reg(nameof(Compact), typeof(bool), false);
    public static readonly DependencyProperty ActionTextProperty = Reg(nameof(ActionText), typeof(string), null);
    public static readonly DependencyProperty CommandProperty = Reg(nameof(Command), typeof(ICommand), null);
    /// <summary>The vector state kind. Overrides <see cref="Mood"/> when set.</summary>
    public static readonly DependencyProperty KindProperty = Reg(nameof(Kind), typeof(StateKind?), null);
    public static readonly DependencyProperty SecondaryTextProperty = Reg(nameof(SecondaryText), typeof(string), null);
    public static readonly DependencyProperty SecondaryCommandProperty = Reg(nameof(SecondaryCommand), typeof(ICommand), null);

    public string Glyph { get => (string)GetValue(GlyphProperty); set => SetValue(GlyphProperty, value); }
    public string Title { get => (string)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
    public string Message { get => (string)GetValue(MessageProperty); set => SetValue(MessageProperty, value); }
    public EmptyMood Mood { get => (EmptyMood)GetValue(MoodProperty); set => SetValue(MoodProperty, value); }
    public bool Compact { get => (bool)GetValue(CompactProperty); set => SetValue(CompactProperty, value); }
    public string? ActionText { get => (string?)GetValue(ActionTextProperty); set => SetValue(ActionTextProperty, value); }
    public ICommand? Command { get => (ICommand?)GetValue(CommandProperty); set => SetValue(CommandProperty, value); }
    public StateKind? Kind { get => (StateKind?)GetValue(KindProperty); set => SetValue(KindProperty, value); }
    public string? SecondaryText { get => (string?)GetValue(SecondaryTextProperty); set => SetValue(SecondaryTextProperty, value); }
    public ICommand? SecondaryCommand { get => (ICommand?)GetValue(SecondaryCommandProperty); set => SetValue(SecondaryCommandProperty, value); }

    /// <summary>
    /// Without Kind, Success maps to Finished, Attention to Watching, and Neutral or any unnamed
    /// enum value to Empty.
    /// </summary>
    private StateKind ResolvedKind => Kind ?? Mood switch
    {
        EmptyMood.Success => StateKind.Finished,
        EmptyMood.Attention => StateKind.Watching,
        _ => StateKind.Empty,
    };

    /// <summary>
    /// Building in the constructor means a new control already shows the default Empty card before
    /// any property is set.
    /// </summary>
    public EmptyState() => Build();

    private void Build()
    {
        var kind = ResolvedKind;
        // Compact shrinks the art from 152 to 104 and, further down, the title from 22 to 17 and
        // the card padding.
        var art = new StateArtView { Kind = kind, Glyph = Glyph, Size = Compact ? 104 : 152, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };

        var title = new TextBlock
        {
            Text = Title, FontSize = Compact ? 17 : 22, FontWeight = FontWeights.SemiBold,
            TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 0, 0),
        };
        // MaxWidth 460 keeps long text wrapping into a readable column and bounds the button row.
        var stack = new StackPanel { MaxWidth = 460 };
        stack.Children.Add(art);
        stack.Children.Add(title);
        // A null, empty or whitespace Message adds no block, so no stray 6 px gap appears under
        // the title.
        if (!string.IsNullOrWhiteSpace(Message))
        {
            var message = new TextBlock
            {
                Text = Message, FontSize = 13, TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0),
            };
            message.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
            stack.Children.Add(message);
        }

        var actions = new WrapPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new Thickness(0, 12, 0, 0) };
        // A button appears only when it has both non-empty text and a command; either one alone is
        // ignored. The secondary button is added first, so it sits left of the primary, and the
        // WrapPanel moves buttons to a new line when 460 px is too narrow.
        if (!string.IsNullOrEmpty(SecondaryText) && SecondaryCommand != null)
            actions.Children.Add(new Button
            {
                Content = SecondaryText, Command = SecondaryCommand,
                Padding = new Thickness(16, 6, 16, 6), Margin = new Thickness(4, 0, 4, 4),
            });
        if (!string.IsNullOrEmpty(ActionText) && Command != null)
        {
            var primary = new Button { Content = ActionText, Command = Command,
                Padding = new Thickness(16, 6, 16, 6), Margin = new Thickness(4, 0, 4, 4) };
            // A resource reference, so the accent style is looked up in the surrounding resources
            // and follows theme changes.
            primary.SetResourceReference(StyleProperty, "AccentButtonStyle");
            actions.Children.Add(primary);
        }
        // With no buttons the panel is left out, so its 12 px top margin adds no space.
        if (actions.Children.Count > 0) stack.Children.Add(actions);

        // Tinted state surface: the kind's colour only marks the mark and rim; fill stays neutral chrome.
        var card = Palette.StateSurface(stack, Palette.Tint(kind), Compact ? new Thickness(16, 12, 16, 18) : new Thickness(24, 16, 24, 24));
        card.VerticalAlignment = VerticalAlignment.Top;
        card.Margin = new Thickness(0, 4, 0, 12);
        Content = card;
        // The accessible name is the title alone, so screen readers announce the card by its
        // heading.
        AutomationPropertiesHelper.Name(this, Title);
    }
}
