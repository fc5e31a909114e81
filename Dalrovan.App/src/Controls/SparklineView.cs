/*
 * Draws values as an evenly spaced line across the element's width, scaled so the maximum reaches
 * the top, with a translucent area beneath it. OnRender builds two frozen geometries from Values,
 * Maximum and the current size, and AffectsRender on every property makes a new assignment redraw.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace Dalrovan.App.Controls;

/// <summary>A tiny, dependency-free trend line: one line in the stroke tone over a faint
/// fill. Values are normalised to <see cref="Maximum"/> when it is positive, otherwise to
/// the largest value. Geometry is frozen for cheap repeated renders.</summary>
public sealed class SparklineView : FrameworkElement
{
    /// <summary>
    /// Only assigning a new list triggers a redraw; changing items inside the current list does
    /// not.
    /// </summary>
    public static readonly DependencyProperty ValuesProperty = DependencyProperty.Register(
        nameof(Values), typeof(IReadOnlyList<double>), typeof(SparklineView),
        new FrameworkPropertyMetadata(System.Array.Empty<double>(),
            FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register(
        nameof(Maximum), typeof(double), typeof(SparklineView),
        new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty StrokeProperty = DependencyProperty.Register(
        nameof(Stroke), typeof(Brush), typeof(SparklineView),
        new FrameworkPropertyMetadata(new SolidColorBrush(Color.FromRgb(0x3A, 0x7B, 0xD5)),
            FrameworkPropertyMetadataOptions.AffectsRender));

    public IReadOnlyList<double> Values
    {
        get => (IReadOnlyList<double>)GetValue(ValuesProperty);
        set => SetValue(ValuesProperty, value);
    }

    public double Maximum
    {
        get => (double)GetValue(MaximumProperty);
        set => SetValue(MaximumProperty, value);
    }

    public Brush Stroke
    {
        get => (Brush)GetValue(StrokeProperty);
        set => SetValue(StrokeProperty, value);
    }

    protected override void OnRender(DrawingContext dc)
    {
        var w = ActualWidth; var h = ActualHeight;
        // Drawn first and before any early return, so the full bounds stay hit-testable even when
        // no line appears.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, w, h));
        var values = Values ?? System.Array.Empty<double>();
        // At least two values are needed, because step divides by Count - 1.
        if (values.Count < 2 || w <= 0 || h <= 0) return;

        // The 1e-9 floor avoids dividing by zero when every value is zero or below; such values
        // then clamp to the bottom. With values 2, 4, 8 and Maximum 0, max is 8.
        var max = Maximum > 0 ? Maximum : System.Math.Max(1e-9, values.Max());
        var step = w / (values.Count - 1);
        // Heights are clamped to 0..1 and inset 1 px from top and bottom: with h 30, a value at
        // max gives y 1 and zero gives y 29, and values above max flatten at the top.
        Point P(int i) => new(i * step, h - System.Math.Clamp(values[i] / max, 0, 1) * (h - 2) - 1);

        var line = new StreamGeometry();
        var fill = new StreamGeometry();
        using (var lc = line.Open())
        using (var fc = fill.Open())
        {
            lc.BeginFigure(P(0), false, false);
            // The fill runs from the bottom-left corner through every point to the bottom-right
            // corner and closes back; the last point sits at x = (Count-1)*step = w.
            fc.BeginFigure(new Point(0, h), true, true);
            fc.LineTo(P(0), false, false);
            for (int i = 1; i < values.Count; i++)
            {
                lc.LineTo(P(i), true, true);
                fc.LineTo(P(i), false, false);
            }
            fc.LineTo(new Point(w, h), false, false);
        }
        line.Freeze(); fill.Freeze();

        // Cloning lets the fill take 0.18 opacity without altering the caller's Stroke brush.
        var veil = Stroke.Clone();
        veil.Opacity = 0.18;
        veil.Freeze();
        dc.DrawGeometry(veil, null, fill);
        dc.DrawGeometry(null, new Pen(Stroke, 1.5), line);
    }
}
