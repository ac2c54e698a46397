/*
 * Holds the drawing state while a metafile is rendered (colors, brush, pen and font info, the path
 * being built, keyed tags) and maps metafile coordinates to output coordinates. Recalculate
 * derives the scales, origin and offset from ViewSize, ViewBox, Zoom, NominalWidth/ActualWidth,
 * Offset, Pivot and UseMillimeters. Only the Transform setter calls it by itself, so after
 * changing the other inputs it must be called before points are transformed. StartPath, AddFigure
 * and AddSegment build a PathFigureCollection step by step.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

// Current drawing state and the transformation applied to each point from WMF file
internal class RenderContext : ICloneable
{
    private double strokeWidth;

    // True, if scaleX = scaleY = 1
    private bool trivialScale;

    // Final scales applied to points
    private double scaleX, scaleY;

    // Scales from view box to view size multiplied by zoom
    private double baseScaleX, baseScaleY;

    private bool hasOffset;
    private double offsetX, offsetY;

    private bool hasOrigin;
    private double originX, originY;

    /// <summary>
    /// Set by Recalculate when Pivot is not the origin; TransformPoint then measures points from
    /// Pivot.
    /// </summary>
    private bool hasPivot;

    /// <summary>
    /// Lets TransformPoint skip the matrix step; kept in step with the matrix by the Transform
    /// setter.
    /// </summary>
    private bool identityTransform;
    private NativeGdi.AffineMatrix transform;

    private Dictionary<int, object> tags;

    public Size ViewSize { get; set; }

    public double Zoom { get; set; }

    public bool UseMillimeters { get; set; }

    public Rect ViewBox { get; set; }

    public int LayerIndex { get; set; }

    public Color ForeColor { get; set; }

    public string Label { get; set; }

    public bool IsFigureOpen { get; set; }

    public PathFigureCollection Figures { get; private set; }

    public PathFigure CurrentFigure { get; private set; }

    public Point StartPoint { get; set; }

    public Color BackColor { get; set; }

    public NativeGdi.ShapeStyle Style { get; set; }

    public BrushSpec Brush { get; set; }

    public double Tolerance { get; set; }

    public PenInfo Annotations { get; set; }

    public FontInfo Adornments { get; set; }

    public NativeGdi.LayoutInfo Layout { get; set; }

    public int Precision { get; set; }

    public NativeGdi.BackgroundMode ScaleMode { get; set; }

    public int Quality { get; set; }

    public bool IsSmooth { get; set; }

    public double NominalWidth { get; set; }

    public double NominalHeight { get; set; }

    public Point Offset { get; set; }

    public bool IsEnabled { get; set; }

    public double ActualWidth { get; set; }

    public double ActualHeight { get; set; }

    public Point Pivot { get; set; }

    public double Angle { get; set; }

    public double StrokeWidth
    {
        get { return strokeWidth; }
        // The stored width is already scaled by the current scales and matrix, so it does not
        // follow later changes to them.
        set { strokeWidth = ScaleStrokeWidth(value); }
    }

    public NativeGdi.AffineMatrix Transform
    {
        get { return transform; }
        set
        {
            transform = value;

            if (value.eDx == 0f && value.eDy == 0f && value.eM11 == 1f && value.eM12 == 0f && value.eM21 == 0f && value.eM22 == 1f)
                identityTransform = true;
            else
                identityTransform = false;

            // Changing the matrix also re-derives all scales from the current view properties.
            Recalculate();
        }
    }

    public double ViewScaleX { get; private set; }

    public double ViewScaleY { get; private set; }

    public bool IsFlippedX
    {
        get { return scaleX < 0.0; }
    }

    public bool IsFlippedY
    {
        get { return scaleY < 0.0; }
    }

    public RenderContext()
    {
        scaleX = 1;
        scaleY = 1;

        transform = new NativeGdi.AffineMatrix();
        transform.eDx = 0f;
        transform.eDy = 0f;
        transform.eM11 = 1f;
        transform.eM12 = 0f;
        transform.eM21 = 0f;
        transform.eM22 = 1f;
        // The matrix starts as identity, so TransformPoint applies only scaling, origin and offset
        // until Transform is set.
        identityTransform = true;

        ViewSize = Size.Empty;
        ViewScaleX = 1;
        ViewScaleY = 1;
        Zoom = 1;
        Tolerance = -1;
        ForeColor = Colors.Black;
        BackColor = Colors.White;
        Brush = new BrushSpec();
        Quality = 2;
        Label = "";
        ScaleMode = NativeGdi.BackgroundMode.Opaque;

        tags = new Dictionary<int, object>();
    }

    public void StartPath()
    {
        Figures = new PathFigureCollection();
        CurrentFigure = null;
        IsFigureOpen = true;
    }

    public void ClosePath()
    {
        CurrentFigure = null;
        Figures = null;
        IsFigureOpen = false;
    }

    /// <summary>
    /// While a path is open only the open flag is cleared and the figures stay readable; a second
    /// call then discards them.
    /// </summary>
    public void ResetPath()
    {
        if (IsFigureOpen)
        {
            IsFigureOpen = false;
            return;
        }

        CurrentFigure = null;
        Figures = null;
    }

    public void AddSegment(PathSegment segment)
    {
        // Segments are dropped when no figure was started with AddFigure.
        if (CurrentFigure != null)
            CurrentFigure.Segments.Add(segment);
    }

    public PathFigure AddFigure(Point startPoint)
    {
        // Outside StartPath the collection is null, so no figure is created and the previous
        // CurrentFigure is returned.
        if (Figures != null)
        {
            CurrentFigure = new PathFigure();
            CurrentFigure.StartPoint = startPoint;
            Figures.Add(CurrentFigure);
        }

        return CurrentFigure;
    }

    public void RecordPoint(double x, double y)
    {
        // Inside an open path the start point stays fixed.
        if (!IsFigureOpen)
            StartPoint = new Point(x, y);
    }

    public double ScaleLength(double length)
    {
        // Uses the mean of the two base scales and ignores the matrix; for example base scales 2
        // and 4 turn length 10 into 30, or into 3 with UseMillimeters.
        double result = length * (baseScaleX + baseScaleY) / 2;

        if (UseMillimeters)
            result /= 10;

        return result;
    }

    public void ScalePoint(ref Point p)
    {
        // Maps through the view box and base scales only; unlike TransformPoint it ignores the
        // matrix, Pivot, the nominal to actual ratio and Offset.
        p.X = (p.X - ViewBox.X) * baseScaleX;
        p.Y = (p.Y - ViewBox.Y) * baseScaleY;

        if (UseMillimeters)
        {
            p.X /= 10;
            p.Y /= 10;
        }
    }

    public void ScaleRect(ref Rect r)
    {
        r.X = (r.X - ViewBox.X) * baseScaleX;
        r.Y = (r.Y - ViewBox.Y) * baseScaleY;
        r.Width *= baseScaleX;
        r.Height *= baseScaleY;

        if (UseMillimeters)
        {
            r.X /= 10;
            r.Y /= 10;
            r.Width /= 10;
            r.Height /= 10;
        }
    }

    public Point ConvertPoint(System.Drawing.PointF p)
    {
        return TransformPoint(new Point(p.X, p.Y));
    }

    public double ScaleStrokeWidth(double width)
    {
        // Averages the absolute horizontal and vertical stretch; for example scaleX 2, scaleY 3
        // and an identity matrix turn width 4 into 10.
        return width * (Math.Abs(scaleX * transform.eM11) + Math.Abs(scaleY * transform.eM22)) / 2;
    }

    public Point TransformPoint(Point p)
    {
        double x, y;

        // Steps run in a fixed order: subtract Pivot, apply the matrix, scale, subtract the
        // view-box origin, add Offset; with an identity matrix, scaleX 2 and originX 20, x = 15
        // becomes 15 * 2 - 20 = 10. The matrix translation is scaled by the base scales, not by
        // scaleX and scaleY.
        if (hasPivot)
        {
            x = p.X - Pivot.X;
            y = p.Y - Pivot.Y;
        }
        else
        {
            x = p.X;
            y = p.Y;
        }

        if (!identityTransform)
        {
            double sourceX = x;
            double sourceY = y;

            x = transform.eM11 * sourceX + sourceY * transform.eM21;
            y = transform.eM12 * sourceX + sourceY * transform.eM22;

            x += transform.eDx * baseScaleX;
            y += transform.eDy * baseScaleY;
        }

        if (!trivialScale)
        {
            x *= scaleX;
            y *= scaleY;
        }

        if (hasOrigin)
        {
            x -= originX;
            y -= originY;
        }

        if (hasOffset)
        {
            x += offsetX;
            y += offsetY;
        }

        return new Point(x, y);
    }

    public double ScaleVerticalLength(double length)
    {
        // The absolute value keeps the length positive when the y axis is flipped.
        return length * Math.Abs(scaleY);
    }

    public Rect TransformRect(Rect r)
    {
        Point p = TransformPoint(new Point(r.X, r.Y));
        Point q = TransformPoint(new Point(r.X + r.Width, r.Y + r.Height));

        double x, y, w, h;

        w = q.X - p.X;
        h = q.Y - p.Y;

        x = p.X;
        y = p.Y;

        // A flipped axis puts q before p, so the rectangle is normalized to a non-negative size
        // anchored at its left/top corner.
        if (w < 0) { w = -w; x = q.X; }
        if (h < 0) { h = -h; y = q.Y; }

        return new Rect(x, y, w, h);
    }

    public object GetTag(int key)
    {
        object value = null;
        // A missing key yields null; SetTag overwrites an existing value.
        tags.TryGetValue(key, out value);
        return value;
    }

    public void SetTag(int key, object value)
    {
        tags[key] = value;
    }

    public void RemoveTag(int key)
    {
        tags.Remove(key);
    }

    // Recalculates the scales and offsets from the view size, view box, zoom and transform
    public void Recalculate()
    {
        if (!ViewSize.IsEmpty)
        {
            // A zero-sized view box falls back to the view size itself instead of dividing by
            // zero, and an empty ViewSize gives scale 1.
            if (ViewBox.Width != 0)
                ViewScaleX = ViewSize.Width / ViewBox.Width;
            else
                ViewScaleX = ViewSize.Width;

            if (ViewBox.Height != 0)
                ViewScaleY = ViewSize.Height / ViewBox.Height;
            else
                ViewScaleY = ViewSize.Height;
        }
        else
        {
            ViewScaleX = 1;
            ViewScaleY = 1;
        }

        baseScaleX = ViewScaleX * Zoom;
        baseScaleY = ViewScaleY * Zoom;

        // For example ViewSize width 800, ViewBox width 400 and Zoom 1.5 give baseScaleX 3, and
        // NominalWidth 100 with ActualWidth 200 then gives scaleX 1.5.
        if (ActualWidth != 0)
            scaleX = NominalWidth / ActualWidth * baseScaleX;
        else
            scaleX = baseScaleX;

        if (ActualHeight != 0)
            scaleY = NominalHeight / ActualHeight * baseScaleY;
        else
            scaleY = baseScaleY;

        // A zero nominal size or NaN input falls back to the base scale, so no axis collapses to
        // zero.
        if (double.IsNaN(scaleX) || scaleX == 0)
            scaleX = baseScaleX;

        if (double.IsNaN(scaleY) || scaleY == 0)
            scaleY = baseScaleY;

        if (UseMillimeters)
        {
            scaleX /= 10;
            scaleY /= 10;
        }

        // Evaluated after the millimeter division so the shortcut matches the scales actually
        // applied.
        trivialScale = scaleX == 1 && scaleY == 1;

        if (Offset.X != 0)
            offsetX = Offset.X * baseScaleX;
        else
            offsetX = 0;

        if (Offset.Y != 0)
            offsetY = Offset.Y * baseScaleY;
        else
            offsetY = 0;

        hasOffset = offsetX != 0 || offsetY != 0;

        // The view-box origin is expressed in output units to match the scaled point it is
        // subtracted from.
        if (ViewBox.X != 0)
            originX = ViewBox.X * baseScaleX;
        else
            originX = 0;

        if (ViewBox.Y != 0)
            originY = ViewBox.Y * baseScaleY;
        else
            originY = 0;

        hasOrigin = originX != 0 || originY != 0;

        hasPivot = Pivot.X != 0 || Pivot.Y != 0;
    }

    public object Clone()
    {
        // MemberwiseClone copies references, so Figures, CurrentFigure, Brush and the tags
        // dictionary are shared with the original.
        return MemberwiseClone();
    }
}
