using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Mirage.Launcher.Controls;

/// <summary>A border whose background is a rectangle with its corners cut off.</summary>
public sealed class ChamferBorder : Decorator
{
    /// <summary>
    /// Reuses Panel.Background's property identity. AffectsRender makes a change repaint.
    /// </summary>
    public static readonly DependencyProperty BackgroundProperty = Panel.BackgroundProperty.AddOwner(typeof(ChamferBorder),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Defaults to 8. A change repaints without a new layout pass.
    /// </summary>
    public static readonly DependencyProperty CutProperty = DependencyProperty.Register(nameof(Cut), typeof(double),
        typeof(ChamferBorder), new FrameworkPropertyMetadata(8.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty PaddingProperty = Border.PaddingProperty.AddOwner(typeof(ChamferBorder),
        new FrameworkPropertyMetadata(new Thickness(), FrameworkPropertyMetadataOptions.AffectsMeasure));

    public Brush? Background { get => (Brush?)GetValue(BackgroundProperty); set => SetValue(BackgroundProperty, value); }
    public double Cut { get => (double)GetValue(CutProperty); set => SetValue(CutProperty, value); }
    public Thickness Padding { get => (Thickness)GetValue(PaddingProperty); set => SetValue(PaddingProperty, value); }

    /// <summary>The cut-corner outline of a width × height box, moved in by <paramref name="inset"/>.</summary>
    public static Geometry Shape(double width, double height, double cut, double inset)
    {
        // r and b never fall below l and t, so an inset larger than half the box collapses it to
        // zero size instead of inverting it.
        double l = inset, t = inset, r = Math.Max(l, width - inset), b = Math.Max(t, height - inset);
        // Cut is capped at half the shorter inner side. For example, a 100 × 10 box with cut 8
        // uses 5.
        double c = Math.Min(cut, Math.Min(r - l, b - t) / 2);
        var figure = new PathFigure { StartPoint = new Point(l + c, t), IsClosed = true, IsFilled = true };
        foreach (var p in new[] { new Point(r - c, t), new Point(r, t + c), new Point(r, b - c), new Point(r - c, b),
                     new Point(l + c, b), new Point(l, b - c), new Point(l, t + c) })
            figure.Segments.Add(new LineSegment(p, false));
        // Segments are unstroked, so only the fill shows the outline.
        var geometry = new PathGeometry([figure]);
        // Frozen, so the geometry cannot change after it is returned.
        geometry.Freeze();
        return geometry;
    }

    protected override Size MeasureOverride(Size constraint)
    {
        var p = Padding;
        // Padding larger than the constraint is clamped to zero and never gives a negative size.
        var inner = new Size(Math.Max(0, constraint.Width - p.Left - p.Right), Math.Max(0, constraint.Height - p.Top - p.Bottom));
        Child?.Measure(inner);
        var child = Child?.DesiredSize ?? default;
        return new Size(child.Width + p.Left + p.Right, child.Height + p.Top + p.Bottom);
    }

    protected override Size ArrangeOverride(Size arrangeSize)
    {
        var p = Padding;
        Child?.Arrange(new Rect(p.Left, p.Top, Math.Max(0, arrangeSize.Width - p.Left - p.Right),
            Math.Max(0, arrangeSize.Height - p.Top - p.Bottom)));
        return arrangeSize;
    }

    protected override void OnRender(DrawingContext dc)
    {
        // With no Background nothing is drawn. Otherwise the geometry is rebuilt from the current
        // actual size on every render.
        if (Background is { } brush)
            dc.DrawGeometry(brush, null, Shape(ActualWidth, ActualHeight, Cut, 0));
    }
}
