/*
 * Builds a loading placeholder card: a caption beside a loading mark, then rows of rounded grey
 * blocks shaped like an avatar, two text lines and a badge. Every block gets a child border
 * painted with one shared gradient brush whose RelativeTransform is the single _shimmer transform,
 * so one animation on that transform sweeps the highlight across all blocks at once. Changing Rows
 * or Caption rebuilds the whole tree through Build, which then calls UpdateMotion, while load,
 * unload and visibility events start or stop the sweep.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Dalrovan.Core.Illustrations;

namespace Dalrovan.App.Controls;

/// <summary>A calm shimmer placeholder shown while a list loads for the first time.
/// Deliberately quiet: a few muted rounded rows under a static caption and a loading
/// state glyph. One shared gradient highlight sweeps across every block; nothing traps
/// focus. Motionless when animation is off or in high contrast.</summary>
public sealed class SkeletonList : UserControl
{
    public static readonly DependencyProperty RowsProperty = DependencyProperty.Register(
        nameof(Rows), typeof(int), typeof(SkeletonList),
        new PropertyMetadata(5, (d, _) => ((SkeletonList)d).Build()));

    public int Rows { get => (int)GetValue(RowsProperty); set => SetValue(RowsProperty, value); }

    public static readonly DependencyProperty CaptionProperty = DependencyProperty.Register(
        nameof(Caption), typeof(string), typeof(SkeletonList),
        new PropertyMetadata(null, (d, _) => ((SkeletonList)d).Build()));

    public string? Caption { get => (string?)GetValue(CaptionProperty); set => SetValue(CaptionProperty, value); }

    /// <summary>
    /// Shared by every block's highlight brush; its X is in brush-relative units, where 1 equals a
    /// block's full width.
    /// </summary>
    private readonly TranslateTransform _shimmer = new();

    public SkeletonList()
    {
        Build();
        IsVisibleChanged += (_, _) => UpdateMotion();
        Loaded += (_, _) => UpdateMotion();
        // Passing null removes the animation, so an unloaded control keeps no running clock.
        Unloaded += (_, _) => _shimmer.BeginAnimation(TranslateTransform.XProperty, null);
    }

    private void Build()
    {
        var caption = string.IsNullOrWhiteSpace(Caption) ? "Loading…" : Caption!;

        // Static (never moving) quiet label: keeps skeleton identity without reading as content.
        var label = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        var mark = new StateArtView { Kind = StateKind.Loading, Size = 58 };
        mark.Margin = new Thickness(0, 0, 12, 0);
        label.Children.Add(mark);
        label.Children.Add(new TextBlock
        {
            Text = caption, VerticalAlignment = VerticalAlignment.Center,
            FontSize = 14, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap,
        });

        var stack = new StackPanel();
        stack.Children.Add(label);

        // The band is transparent at 0.25 and 0.75 and peaks at 0.25 alpha accent at 0.5, so only
        // a soft stripe across the middle half of each block ever shows.
        var highlight = new LinearGradientBrush(Colors.Transparent, Colors.Transparent,
            new Point(0, 0), new Point(1, 0)) { RelativeTransform = _shimmer };
        highlight.GradientStops = new GradientStopCollection
        {
            new GradientStop(Palette.WithAlpha(Palette.Accent, 0.00), 0.25),
            new GradientStop(Palette.WithAlpha(Palette.Accent, 0.25), 0.50),
            new GradientStop(Palette.WithAlpha(Palette.Accent, 0.00), 0.75),
        };

        // Makes a bar whose width is a share of its row: with fraction 0.7 the two star columns
        // are 0.7* and 0.3*, and the block sits in column 0, so it takes 70%; a radius of height/2
        // rounds the ends fully.
        Grid Line(double fraction, double height)
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(fraction, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1 - fraction, GridUnitType.Star) });
            grid.Children.Add(Block(height, height / 2, highlight));
            return grid;
        }

        var fractions = new[] { 0.7, 0.55, 0.78, 0.63 };
        // At least one row is drawn even when Rows is zero or negative; widths cycle through the
        // four fractions, so the fifth row reuses 0.7.
        for (int i = 0; i < Math.Max(1, Rows); i++)
        {
            var row = new DockPanel { Margin = new Thickness(2, 7, 2, 7) };
            var avatar = Block(30, 8, highlight);
            avatar.Width = 30;
            row.Children.Add(avatar);
            var badge = Block(9, 4.5, highlight);
            badge.Width = 42;
            badge.VerticalAlignment = VerticalAlignment.Center;
            // The badge is added before the body because a DockPanel's last child fills the
            // remaining space; the body must come last to stretch between avatar and badge.
            DockPanel.SetDock(badge, Dock.Right);
            row.Children.Add(badge);

            var body = new StackPanel { Margin = new Thickness(12, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center,
                MaxWidth = 360, HorizontalAlignment = HorizontalAlignment.Stretch };
            var fraction = fractions[i % fractions.Length];
            body.Children.Add(Line(fraction, 9));
            // The second line is shorter than the first: a fraction of 0.7 gives 0.434 of the
            // width.
            var sub = Line(fraction * 0.62, 7);
            sub.Margin = new Thickness(0, 6, 0, 0);
            body.Children.Add(sub);
            row.Children.Add(body);

            stack.Children.Add(row);
        }

        var card = Palette.StateSurface(stack, Palette.Accent, new Thickness(16, 10, 16, 14));
        card.Margin = new Thickness(0, 4, 0, 12);
        card.VerticalAlignment = VerticalAlignment.Top;
        Content = card;
        AutomationPropertiesHelper.Name(this, caption);
        UpdateMotion();
    }

    private static Border Block(double height, double radius, Brush highlight)
    {
        var block = new Border { Height = height, CornerRadius = new CornerRadius(radius) };
        // A resource reference, so the grey follows theme changes.
        block.SetResourceReference(Border.BackgroundProperty, "ControlFillColorSecondaryBrush");
        // High contrast is checked only when the block is built, so a later switch changes the
        // blocks only on the next Build.
        if (!SystemParameters.HighContrast)
            block.Child = new Border { Background = highlight, CornerRadius = block.CornerRadius };
        return block;
    }

    private void UpdateMotion()
    {
        // Sweeps the shared highlight horizontally; when animation is off, in high contrast
        // or on an unmounted surface the skeleton stays still.
        _shimmer.X = -1;
        _shimmer.BeginAnimation(TranslateTransform.XProperty,
            IsLoaded && IsVisible && Palette.Animate && !SystemParameters.HighContrast
                ? new DoubleAnimation(-0.85, 0.85, TimeSpan.FromSeconds(1.9)) { RepeatBehavior = RepeatBehavior.Forever }
                : null);
    }
}
