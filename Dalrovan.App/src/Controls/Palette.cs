/*
 * Shared colours and surfaces for the state visuals: the system accent, the tint each state kind
 * is drawn in, an alpha helper, and the card surface that empty, loading and error states sit on.
 * Animate reports whether Windows wants client-area animations, so moving visuals can stay still.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Dalrovan.Core.Illustrations;

namespace Dalrovan.App.Controls;

/// <summary>Colours and the tinted card surface shared by the state controls.</summary>
public static class Palette
{
    /// <summary>The user's Windows accent colour, read on every access so it follows changes.</summary>
    public static Color Accent => SystemColors.AccentColor;

    /// <summary>False when Windows has client-area animations turned off.</summary>
    public static bool Animate => SystemParameters.ClientAreaAnimation;

    /// <summary>The colour a state kind's mark and rim are drawn in.</summary>
    public static Color Tint(StateKind kind) => kind switch
    {
        StateKind.Success or StateKind.Finished or StateKind.Saved => Color.FromRgb(0x0F, 0x7B, 0x0F),
        StateKind.Problem => Color.FromRgb(0xC4, 0x2B, 0x1C),
        StateKind.ActionNeeded or StateKind.Watching => Color.FromRgb(0x9D, 0x5D, 0x00),
        StateKind.Empty => Color.FromRgb(0x6C, 0x7A, 0x89),
        // Loading, Partial, Search, NoResults and NotFound are informational: the accent.
        _ => Accent,
    };

    /// <summary>The same colour with its alpha set to <paramref name="alpha"/> (0 to 1).</summary>
    public static Color WithAlpha(Color color, double alpha) =>
        Color.FromArgb((byte)Math.Round(Math.Clamp(alpha, 0, 1) * 255), color.R, color.G, color.B);

    /// <summary>Wraps content in a rounded card: neutral card fill, a faint rim in the tint.</summary>
    public static Border StateSurface(UIElement content, Color tint, Thickness padding)
    {
        var rim = new SolidColorBrush(WithAlpha(tint, 0.35));
        rim.Freeze();
        var card = new Border
        {
            Child = content, Padding = padding, CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1), BorderBrush = rim,
        };
        // A resource reference, so the fill follows theme changes.
        card.SetResourceReference(Border.BackgroundProperty, "CardBackgroundFillColorDefaultBrush");
        return card;
    }
}
