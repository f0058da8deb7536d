/*
 * Draws a tab-shaped trapezoid behind a single child. The bottom corners sit at the full width,
 * the top edge is pulled inward by the slope, and the top corners can be rounded. Measure and
 * arrange reserve SlopeWidth on each side so the child sits between the slanted edges. OnRender
 * fills and strokes a cached frozen geometry, then may add a separate line along the long bottom
 * base. Property-changed callbacks only drop the cached geometry or pens, and OnRender rebuilds
 * them lazily on the next pass.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MarkdownMonster.Controls.Workspace;

public class TabTrapezoid : Decorator
{
    /// <summary>
    /// Shares Panel's Background property; it has no callback because the brush is passed straight
    /// to DrawGeometry on each render and is never cached.
    /// </summary>
    public static readonly DependencyProperty BackgroundProperty =
        Panel.BackgroundProperty.AddOwner(typeof(TabTrapezoid),
            new FrameworkPropertyMetadata((Brush)null,
                FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// A border brush change clears both cached pens but keeps the geometry, since the outline's
    /// shape does not depend on the brush.
    /// </summary>
    public static readonly DependencyProperty BorderBrushProperty =
        Border.BorderBrushProperty.AddOwner(typeof(TabTrapezoid),
            new FrameworkPropertyMetadata((Brush)null,
                FrameworkPropertyMetadataOptions.AffectsRender,
                OnPenPropertyChanged));

    /// <summary>
    /// The pen thickness feeds both the pens and the geometry's half-pen insets, so
    /// OnShapePropertyChanged also clears the pens for this property.
    /// </summary>
    public static readonly DependencyProperty PenThicknessProperty =
        DependencyProperty.Register(
            nameof(PenThickness),
            typeof(double),
            typeof(TabTrapezoid),
            new FrameworkPropertyMetadata(1.5,
                FrameworkPropertyMetadataOptions.AffectsRender,
                OnShapePropertyChanged));

    /// <summary>
    /// A null value skips the base line entirely; otherwise it is stroked with PenThickness + 0.5.
    /// </summary>
    public static readonly DependencyProperty LongBasePenBrushProperty =
        DependencyProperty.Register(
            nameof(LongBasePenBrush),
            typeof(Brush),
            typeof(TabTrapezoid),
            new FrameworkPropertyMetadata((Brush)null,
                FrameworkPropertyMetadataOptions.AffectsRender,
                OnPenPropertyChanged));

    /// <summary>
    /// Affects measure as well as render because the slope is reserved as horizontal padding on
    /// both sides of the child.
    /// </summary>
    public static readonly DependencyProperty SlopeWidthProperty =
        DependencyProperty.Register(
            nameof(SlopeWidth),
            typeof(double),
            typeof(TabTrapezoid),
            new FrameworkPropertyMetadata(12.0,
                FrameworkPropertyMetadataOptions.AffectsMeasure |
                FrameworkPropertyMetadataOptions.AffectsRender,
                OnShapePropertyChanged));

    public static readonly DependencyProperty TopCornerRadiusProperty =
        DependencyProperty.Register(
            nameof(TopCornerRadius),
            typeof(double),
            typeof(TabTrapezoid),
            new FrameworkPropertyMetadata(6.0,
                FrameworkPropertyMetadataOptions.AffectsRender,
                OnShapePropertyChanged));

    /// <summary>
    /// Valid only for _geometrySize; OnRender rebuilds it when the size changes or a shape property
    /// nulls it.
    /// </summary>
    private StreamGeometry _geometry;
    private Size _geometrySize;
    /// <summary>
    /// Both pens are null until the first render that needs them, and are recreated after any
    /// pen-related property changes.
    /// </summary>
    private Pen _borderPen;
    private Pen _basePen;

    public Brush Background
    {
        get => (Brush)GetValue(BackgroundProperty);
        set => SetValue(BackgroundProperty, value);
    }

    public Brush BorderBrush
    {
        get => (Brush)GetValue(BorderBrushProperty);
        set => SetValue(BorderBrushProperty, value);
    }

    public double PenThickness
    {
        get => (double)GetValue(PenThicknessProperty);
        set => SetValue(PenThicknessProperty, value);
    }

    public Brush LongBasePenBrush
    {
        get => (Brush)GetValue(LongBasePenBrushProperty);
        set => SetValue(LongBasePenBrushProperty, value);
    }

    public double SlopeWidth
    {
        get => (double)GetValue(SlopeWidthProperty);
        set => SetValue(SlopeWidthProperty, value);
    }

    public double TopCornerRadius
    {
        get => (double)GetValue(TopCornerRadiusProperty);
        set => SetValue(TopCornerRadiusProperty, value);
    }

    private static void OnShapePropertyChanged(
        DependencyObject d,
        DependencyPropertyChangedEventArgs e)
    {
        TabTrapezoid shape = (TabTrapezoid)d;
        shape._geometry = null;
        if (e.Property == PenThicknessProperty)
            shape.ClearPens();
    }

    private static void OnPenPropertyChanged(
        DependencyObject d,
        DependencyPropertyChangedEventArgs e)
    {
        ((TabTrapezoid)d).ClearPens();
    }

    private void ClearPens()
    {
        _borderPen = null;
        _basePen = null;
    }

    /// <summary>
    /// For example, a 200-wide constraint with slope 12 measures the child at 176; a child wanting
    /// 100 yields a desired width of 124. An infinite width is passed through as is, and with no
    /// child the result is at most twice the slope wide and 0 high.
    /// </summary>
    protected override Size MeasureOverride(Size constraint)
    {
        double slope = SlopeWidth;
        UIElement child = Child;

        if (child is null)
            return new Size(Math.Min(slope * 2, constraint.Width), 0);

        child.Measure(new Size(
            double.IsInfinity(constraint.Width)
                ? constraint.Width
                : Math.Max(0, constraint.Width - slope * 2),
            constraint.Height));

        Size childSize = child.DesiredSize;
        return new Size(
            Math.Min(childSize.Width + slope * 2, constraint.Width),
            Math.Min(childSize.Height, constraint.Height));
    }

    protected override Size ArrangeOverride(Size arrangeSize)
    {
        double slope = SlopeWidth;
        // Insets the child by the slope on both sides, clamped to zero width so narrow
        // arrangements never produce a negative rect.
        Child?.Arrange(new Rect(
            slope,
            0,
            Math.Max(0, arrangeSize.Width - slope * 2),
            arrangeSize.Height));
        return arrangeSize;
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        Size renderSize = RenderSize;
        if (renderSize.Width <= 0 || renderSize.Height <= 0)
            return;

        if (_geometry is null || _geometrySize != renderSize)
        {
            _geometry = CreateGeometry(renderSize);
            _geometrySize = renderSize;
        }

        double penWidth = PenThickness;
        Brush borderBrush = BorderBrush;
        // With no border brush or a zero thickness the pen stays null, so DrawGeometry only fills
        // the shape.
        if (_borderPen is null && borderBrush != null && penWidth > 0)
        {
            _borderPen = FreezeIfPossible(new Pen(borderBrush, penWidth)
            {
                LineJoin = PenLineJoin.Round
            });
        }

        drawingContext.DrawGeometry(Background, _borderPen, _geometry);

        Brush longBasePenBrush = LongBasePenBrush;
        if (longBasePenBrush != null && penWidth > 0)
        {
            if (_basePen is null)
                _basePen = FreezeIfPossible(new Pen(longBasePenBrush, penWidth + 0.5));

            // The base line is centered on the bottom edge and inset by the pen width at each end.
            drawingContext.DrawLine(
                _basePen,
                new Point(penWidth, renderSize.Height),
                new Point(Math.Max(penWidth, renderSize.Width - penWidth), renderSize.Height));
        }

        // The pen is frozen only when its brush is already frozen; otherwise it stays unfrozen.
        static Pen FreezeIfPossible(Pen pen)
        {
            Brush brush = pen.Brush;
            if (brush?.IsFrozen == true && pen.CanFreeze)
                pen.Freeze();
            return pen;
        }
    }

    /// <summary>
    /// Example: 100x30 with thickness 1.5, slope 12 and radius 6 gives top 0.75, shoulder 7.8, top
    /// right x 89.8, bottom corners at 0.75 and 99.25, and a radius of 6. The left shoulder uses
    /// 0.65 of the slope and the right uses 0.85, so the shape is not symmetric.
    /// </summary>
    private StreamGeometry CreateGeometry(Size size)
    {
        double halfPen = PenThickness / 2;
        // Keeps the top edge at least half a pen down so the stroke is not clipped at y = 0.
        double top = Math.Max(0.5, halfPen);
        double bottom = size.Height;
        double slope = Math.Min(SlopeWidth, size.Width / 2);
        double shoulder = slope * 0.65;

        // The top right corner never falls left of the top left one, even when the control is very
        // narrow.
        double topRightX = Math.Max(shoulder, size.Width - slope * 0.85);
        Point bottomLeft = new(halfPen, bottom);
        Point topLeft = new(shoulder, top);
        Point topRight = new(topRightX, top);
        Point bottomRight = new(Math.Max(halfPen, size.Width - halfPen), bottom);
        double topMiddleLength = Math.Max(0, topRight.X - topLeft.X);
        // Caps the radius by the length of the top edge and by the height, for example min(6,
        // 82/2.5, 29.25*0.45) = 6.
        double requestedRadius = Math.Min(TopCornerRadius, Math.Min(topMiddleLength / 2.5, (bottom - top) * 0.45));

        StreamGeometry geometry = new();
        using (StreamGeometryContext context = geometry.Open())
        {
            // The figure is filled and closed, so the closing segment runs along the bottom from
            // bottomRight back to bottomLeft.
            context.BeginFigure(bottomLeft, true, true);
            if (requestedRadius > 0.5)
            {
                // Cap the corner insets at 45% of each slope so a tiny render size
                // cannot request overlapping corners.
                Vector leftEdge = topLeft - bottomLeft;
                double leftLength = leftEdge.Length;
                // Converts the corner length into a fraction of the slanted edge, so
                // leftStraightEnd steps back from topLeft along that edge.
                double leftInset = leftLength > 0 ? Math.Min(requestedRadius, leftLength * 0.45) / leftLength : 0;
                Point leftStraightEnd = topLeft - leftEdge * leftInset;
                Point leftCornerEnd = new Point(topLeft.X + requestedRadius, top);

                Vector rightEdge = bottomRight - topRight;
                double rightLength = rightEdge.Length;
                double rightInset = rightLength > 0 ? Math.Min(requestedRadius, rightLength * 0.45) / rightLength : 0;
                Point rightCornerStart = new Point(topRight.X - requestedRadius, top);
                Point rightStraightStart = topRight + rightEdge * rightInset;

                // Goes up the left slant, curves through topLeft onto the top edge, runs across,
                // curves through topRight, then goes down the right slant.
                context.LineTo(leftStraightEnd, true, false);
                context.QuadraticBezierTo(topLeft, leftCornerEnd, true, false);
                context.LineTo(rightCornerStart, true, false);
                context.QuadraticBezierTo(topRight, rightStraightStart, true, false);
                context.LineTo(bottomRight, true, false);
            }
            else
            {
                context.LineTo(topLeft, true, false);
                context.LineTo(topRight, true, false);
                context.LineTo(bottomRight, true, false);
            }
        }

        // Freezing makes the geometry immutable so it can be cached and drawn again on later
        // renders.
        geometry.Freeze();
        return geometry;
    }
}
