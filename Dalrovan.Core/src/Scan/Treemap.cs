/*
 * Computes a squarified treemap. Layout scales the positive values into areas and sorts them
 * largest first. It then grows a line of items for as long as Worst says the worst aspect ratio
 * does not get larger, hands that line to PlaceRow, and carries on in the rectangle PlaceRow
 * leaves free. Rectangles are written back at each value's original index, so callers can match
 * them to their items directly.
 */
namespace Dalrovan.Core.Scan;

/// <summary>
/// Pure geometry: split a rectangle into pieces whose areas are proportional to
/// the given values, choosing splits so the pieces stay square-ish (squarified,
/// Bruls/Huizing/van Wijk). Takes numbers in and gives rectangles out, so every
/// painter shares one layout and only differs in how it draws.
/// </summary>
public static class Treemap
{
    /// <summary>One rectangle per input value, in input order. Entries that are
    /// not positive (and degenerate inputs) receive an empty rectangle. The
    /// rectangles exactly tile <paramref name="bounds"/> whenever at least one
    /// value is positive and the bounds are non-empty.</summary>
    public static RectD[] Layout(IReadOnlyList<double> values, RectD bounds)
    {
        // The array starts filled with default RectD values (all zeros), which is the empty
        // rectangle returned for non-positive entries and for degenerate input.
        var results = new RectD[values.Count];
        var total = values.Where(v => v > 0).Sum();
        if (total <= 0 || bounds.Width <= 0 || bounds.Height <= 0)
            return results;

        // Largest first keeps the early aspect ratios reasonable; zeros are order noise.
        var order = Enumerable.Range(0, values.Count).Where(i => values[i] > 0)
            .OrderByDescending(i => values[i]).ToList();
        // Converts value units into area units so that the areas add up to bounds.Area. For
        // example, bounds of 6x4 with values [3,1] give a scale of 6 and areas [18,6].
        var scale = bounds.Area / total;
        var areas = order.Select(i => values[i] * scale).ToList();   // rectangle **area**, per item above

        var free = bounds;
        var row = new List<int>();   // indices into `order` of the current line
        // start only advances past items that have been placed, and every pass places at least one
        // item, so the loop always ends.
        for (var start = 0; start < order.Count;)
        {
            row.Clear();
            // Each line is laid along the shorter side of the space still free.
            var side = Math.Min(free.Width, free.Height);
            var worst = double.MaxValue;
            var i = start;
            while (i < order.Count)
            {
                var candidate = Worst(areas, start, i + 1, side);
                // The first item of a line is always taken, and ties keep the line growing. In the
                // 6x4 example, [18] alone scores 1.125 on side 4 while [18,6] scores 6, so 18 is
                // placed alone as a 4.5x4 strip and 6 then fills the remaining 1.5x4.
                if (row.Count > 0 && candidate > worst) break;   // adding it hurts → lay the line out
                worst = candidate;
                row.Add(i);
                i++;
            }
            // The half-open range [start, i) is exactly the set of items accepted by the inner
            // loop.
            free = PlaceRow(areas, order, start, i, free, results);
            start = i;
        }

        return results;
    }

    /// <summary>Worst aspect ratio of the rectangles produced by laying one line of
    /// areas [from, to) against a side of length <paramref name="side"/>. A rectangle
    /// with area <c>a</c> in a line along a side of length <c>s</c> has length
    /// <c>a*s/T</c> and breadth <c>T/s</c>, so its aspect is <c>(a*s/T)/(T/s) = a*s²/T²</c>.</summary>
    private static double Worst(List<double> areas, int from, int to, double side)
    {
        double total = 0, max = 0, min = double.MaxValue;
        for (var i = from; i < to; i++)
        {
            total += areas[i];
            max = Math.Max(max, areas[i]);
            min = Math.Min(min, areas[i]);
        }
        // Returns MaxValue instead of dividing by zero; this is the same value Layout starts its
        // comparison from.
        if (total <= 0 || side <= 0) return double.MaxValue;
        var side2 = side * side;
        var total2 = total * total;
        // The first term is the longest piece's length over its breadth, and the second is the
        // smallest piece's breadth over its length. For side 4 and areas [8,8], T is 16, the terms
        // are 0.5 and 2, and the result is 2.
        return Math.Max(side2 * max / total2, total2 / (side2 * min));
    }

    /// <summary>Place one line of areas [from, to) along the free rectangle's short
    /// side and return what is left over, to be laid out by the next line.</summary>
    private static RectD PlaceRow(List<double> areas, List<int> order, int from, int to,
        RectD free, RectD[] result)
    {
        double total = 0;
        for (var i = from; i < to; i++) total += areas[i];

        // The strip runs along the shorter side, matching the side that Layout passed to Worst.
        if (free.Width >= free.Height)
        {
            // The row is a vertical strip on the left; its length is total / strip width.
            var width = free.Height > 0 ? Math.Min(free.Width, total / free.Height) : 0d;
            var y = free.Y;
            for (var i = from; i < to; i++)
            {
                var height = width > 0 ? areas[i] / width : 0d;
                result[order[i]] = new RectD(free.X, y, width, height);
                y += height;
            }
            // Math.Max keeps the leftover width from going negative after rounding.
            return new RectD(free.X + width, free.Y, Math.Max(0, free.Width - width), free.Height);
        }

        // The row is a horizontal strip along the top; its length is total / strip height.
        var height2 = free.Width > 0 ? Math.Min(free.Height, total / free.Width) : 0d;
        var x = free.X;
        for (var i = from; i < to; i++)
        {
            var width2 = height2 > 0 ? areas[i] / height2 : 0d;
            result[order[i]] = new RectD(x, free.Y, width2, height2);
            x += width2;
        }
        return new RectD(free.X, free.Y + height2, free.Width, Math.Max(0, free.Height - height2));
    }
}

/// <summary>An axis-aligned rectangle in whatever units the caller works in (cells, in our case).</summary>
public readonly record struct RectD(double X, double Y, double Width, double Height)
{
    public double Area => Width * Height;

    /// <summary>
    /// The right and bottom edges are exclusive, so a point on an edge shared by two tiles hits
    /// only one of them.
    /// </summary>
    public bool Contains(double x, double y) =>
        x >= X && x < X + Width && y >= Y && y < Y + Height;
}
