/*
 * Draws storage entries as treemap tiles and turns mouse and keyboard input into selection and
 * open requests. Each render keeps only the bound items with a positive size, asks Treemap.Layout
 * for rectangles that fill the control's current size, and caches the entry–rectangle pairs in
 * _layout. Clicks, tooltips and double-clicks are hit-tested against that cache, so they always
 * match the last drawn frame. Selection goes out through the two-way SelectedItem, and opening
 * goes through OpenCommand with the entry as its parameter.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Dalrovan.App.ViewModels;
using Dalrovan.Core.Models;
using Dalrovan.Core.Scan;

namespace Dalrovan.App.Controls;

/// <summary>
/// Proportional space map (squarified treemap) over <see cref="StorageEntry"/> items. Click selects;
/// double-click or Enter opens.
/// </summary>
public sealed class TreemapView : FrameworkElement
{
    /// <summary>
    /// Replacing the source re-renders, and OnItemsChanged moves the collection-change subscription
    /// to the new source so in-place edits also redraw.
    /// </summary>
    public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register(
        nameof(ItemsSource), typeof(System.Collections.IEnumerable), typeof(TreemapView),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, OnItemsChanged));
    /// <summary>
    /// Two-way by default, so a click writes the picked entry back to the bound view model, and a
    /// change from outside redraws the highlight.
    /// </summary>
    public static readonly DependencyProperty SelectedItemProperty =
        DependencyProperty.Register(nameof(SelectedItem), typeof(StorageEntry), typeof(TreemapView),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault | FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty OpenCommandProperty = DependencyProperty.Register(nameof(OpenCommand), typeof(ICommand), typeof(TreemapView));

    public System.Collections.IEnumerable? ItemsSource { get => (System.Collections.IEnumerable?)GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }
    public StorageEntry? SelectedItem { get => (StorageEntry?)GetValue(SelectedItemProperty); set => SetValue(SelectedItemProperty, value); }
    public ICommand? OpenCommand { get => (ICommand?)GetValue(OpenCommandProperty); set => SetValue(OpenCommandProperty, value); }

    private static readonly Brush FolderBrush = Freeze(0x3A, 0x7B, 0xD5);
    private static readonly Brush SmallBrush = Freeze(0x7F, 0x8C, 0x8D);
    /// <summary>
    /// Lookup uses the indexer, so every category that reaches a file tile needs an entry here.
    /// </summary>
    private static readonly Dictionary<FileCategory, Brush> CategoryBrushes = new()
    {
        [FileCategory.Videos] = Freeze(0xB9, 0x77, 0x0E), [FileCategory.Images] = Freeze(0x23, 0x86, 0x36),
        [FileCategory.Applications] = Freeze(0xC0, 0x39, 0x2B), [FileCategory.Archives] = Freeze(0x8E, 0x44, 0xAD),
        [FileCategory.Documents] = Freeze(0xA0, 0x5A, 0x2C), [FileCategory.Audio] = Freeze(0x0E, 0x7C, 0x86),
        [FileCategory.Developer] = Freeze(0x5D, 0x6D, 0x7E), [FileCategory.System] = Freeze(0x56, 0x65, 0x73),
        [FileCategory.Other] = Freeze(0x6C, 0x7A, 0x89),
    };
    /// <summary>
    /// Zero-width transparent outline, so the visible gap between tiles comes only from the 1 px
    /// inset in OnRender.
    /// </summary>
    private static readonly Pen Gap = FreezePen(Brushes.Transparent, 0);
    private static readonly Pen SelectedPen = FreezePen(Brushes.White, 3);

    private static Brush Freeze(byte r, byte g, byte b) { var br = new SolidColorBrush(Color.FromRgb(r, g, b)); br.Freeze(); return br; }
    private static Pen FreezePen(Brush b, double w) { var p = new Pen(b, w); p.Freeze(); return p; }

    /// <summary>
    /// Rebuilt on every render and read by HitTest, in the same order as the sizes passed to the
    /// layout.
    /// </summary>
    private List<(StorageEntry Entry, Rect Rect)> _layout = new();

    public TreemapView()
    {
        // Focusable so Enter reaches OnKeyDown after a click gives the control focus.
        Focusable = true;
        ClipToBounds = true;
        ToolTipService.SetInitialShowDelay(this, 300);
    }

    private static void OnItemsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var self = (TreemapView)d;
        if (e.OldValue is INotifyCollectionChanged oldC) oldC.CollectionChanged -= self.OnCollectionChanged;
        if (e.NewValue is INotifyCollectionChanged newC) newC.CollectionChanged += self.OnCollectionChanged;
    }

    private void OnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e) => InvalidateVisual();

    protected override void OnRender(DrawingContext dc)
    {
        // A transparent background makes the whole area hit-testable, so a click on empty space
        // still arrives and clears the selection.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
        // Items that are not StorageEntry or have a zero or negative size get no tile, and a null
        // source gives an empty map.
        var items = (ItemsSource?.OfType<StorageEntry>().Where(e => e.Size > 0).ToList()) ?? new List<StorageEntry>();
        var rects = Treemap.Layout(items.Select(e => (double)e.Size).ToList(), new RectD(0, 0, ActualWidth, ActualHeight));
        _layout = items.Select((e, i) => (e, new Rect(rects[i].X, rects[i].Y, rects[i].Width, rects[i].Height))).ToList();

        double ppd = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var typeface = new Typeface("Segoe UI");
        foreach (var (entry, rect) in _layout)
        {
            // Tiles under 1 px are not drawn but stay in _layout, so they can still be hit.
            if (rect.Width < 1 || rect.Height < 1) continue;
            // Shrinks each side by 1 px, so neighbours show a 2 px gap: a 100×50 tile at (0,0) is
            // drawn as (1,1,98,48).
            var deflated = new Rect(rect.X + 1, rect.Y + 1, Math.Max(0, rect.Width - 2), Math.Max(0, rect.Height - 2));
            Brush fill = entry.IsFolder ? FolderBrush : (entry.Node is null ? SmallBrush : CategoryBrushes[entry.Category]);
            dc.DrawRoundedRectangle(fill, Gap, deflated, 3, 3);
            // Labels only tiles larger than 60×30 after the inset: a 98 px wide tile gets 5 px
            // padding and an 88 px text width, with an ellipsis for overflow.
            if (deflated.Width > 60 && deflated.Height > 30)
            {
                var text = new FormattedText(entry.Name + "\n" + entry.SizeText, System.Globalization.CultureInfo.CurrentUICulture,
                    FlowDirection.LeftToRight, typeface, 12, Brushes.White, ppd)
                {
                    MaxTextWidth = deflated.Width - 10, MaxTextHeight = deflated.Height - 8,
                    Trimming = TextTrimming.CharacterEllipsis,
                };
                dc.DrawText(text, new Point(deflated.X + 5, deflated.Y + 4));
            }
        }
        var sel = SelectedItem;
        if (sel is not null)
        {
            // Matches by reference, so a selected entry that was filtered out or replaced by an
            // equal copy gets no highlight; a miss returns a default tuple with a null Entry.
            var hit = _layout.FirstOrDefault(l => ReferenceEquals(l.Entry, sel));
            if (hit.Entry is not null)
                dc.DrawRoundedRectangle(null, SelectedPen, new Rect(hit.Rect.X + 1.5, hit.Rect.Y + 1.5, Math.Max(0, hit.Rect.Width - 3), Math.Max(0, hit.Rect.Height - 3)), 3, 3);
        }
    }

    /// <summary>
    /// Returns the first tile containing the point, or null outside every tile.
    /// </summary>
    private StorageEntry? HitTest(Point p) => _layout.FirstOrDefault(l => l.Rect.Contains(p)).Entry;

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        Focus();
        var entry = HitTest(e.GetPosition(this));
        // The first click of a double-click has already selected the entry, and clicking outside
        // every tile sets the selection to null.
        SelectedItem = entry;
        if (e.ClickCount == 2 && entry is not null && entry.CanOpen)
        {
            if (OpenCommand?.CanExecute(entry) == true) OpenCommand.Execute(entry);
        }
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        var entry = HitTest(e.GetPosition(this));
        // Rebuilt on every move, so the tooltip follows the tile under the cursor.
        ToolTip = entry is null ? null : $"{entry.Name}\n{entry.SizeText} · {entry.Detail}{(entry.CanOpen ? "\nDouble-click to open" : "")}";
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            var entry = SelectedItem;
            // Marked handled only when an open runs, so otherwise Enter continues to bubble.
            if (entry?.CanOpen == true && OpenCommand?.CanExecute(entry) == true) { OpenCommand.Execute(entry); e.Handled = true; }
        }
    }

    protected override void OnRenderSizeChanged(SizeChangedInfo info)
    {
        base.OnRenderSizeChanged(info);
        // The layout is computed from ActualWidth and ActualHeight, so a resize must redraw.
        InvalidateVisual();
    }
}
