/*
 * Builds a WPF Viewbox whose Canvas holds one shape, text block or image for each drawing call,
 * mapping logical coordinates to view coordinates through the RenderContext.
 * StartCanvasWithGeometry has to run first because it creates the root canvas.
 * FinishCanvasWithGeometry and Freeze come after the last drawing call. Each element goes through
 * AddElement into the innermost clip canvas. Drawing state such as the current position, the open
 * path and the pen, brush, font and alignment is read from and written back to the RenderContext
 * passed with every call. This object itself keeps only the canvas tree, the clip stack and the
 * polyline being extended.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

using Brush = System.Windows.Media.Brush;
using Color = System.Windows.Media.Color;
using Image = System.Windows.Controls.Image;
using Point = System.Windows.Point;

// Turns the drawing records that MetafilePlayer dispatches into WPF shapes on a Canvas,
// using the current pen, brush, font, transformation, fill mode and clip of the RenderContext.
// Drawing calls made while a path is open (BeginPath) add figures to the path instead.
internal class ColorCodec
{
    // SETTEXTALIGN flags
    private const int TA_UPDATECP = 1;
    /// <summary>
    /// TA_CENTER (6) contains the TA_RIGHT bit (2), so the text code tests for centre before right.
    /// </summary>
    private const int TA_RIGHT = 2;
    /// <summary>
    /// A centred alignment also matches the right test, so ExtTextOut must check this value first.
    /// </summary>
    private const int TA_CENTER = 6;
    /// <summary>
    /// TA_BASELINE (24) contains the TA_BOTTOM bit (8), so the text code tests for baseline before
    /// bottom.
    /// </summary>
    private const int TA_BOTTOM = 8;
    /// <summary>
    /// A baseline alignment also matches the bottom test, so ExtTextOut must check this value
    /// first.
    /// </summary>
    private const int TA_BASELINE = 24;

    // PolyDraw point types
    private const byte PT_CLOSEFIGURE = 1;
    /// <summary>
    /// PT_MOVETO (6) contains both PT_LINETO (2) and PT_BEZIERTO (4), so PolyDraw tests for a move
    /// before the other two types.
    /// </summary>
    private const byte PT_LINETO = 2;
    /// <summary>
    /// Each bezier point type starts a group of three points that PolyDraw consumes together.
    /// </summary>
    private const byte PT_BEZIERTO = 4;
    /// <summary>
    /// Only a type whose 2 and 4 bits are both set counts as a move.
    /// </summary>
    private const byte PT_MOVETO = 6;

    // ExtTextOut option that fills the rectangle with the background colour
    private const uint ETO_OPAQUE = 2;

    /// <summary>
    /// Compared with the low four bits of the pen style in GetStroke; a match means the pen draws
    /// nothing.
    /// </summary>
    private const uint PS_NULL = 5;

    /// <summary>
    /// Used to measure a TextBlock with no size limit, so DesiredSize gives its natural width and
    /// height.
    /// </summary>
    private static readonly Size InfiniteSize = new Size(double.PositiveInfinity, double.PositiveInfinity);

    /// <summary>
    /// Nested clip canvases; the top one receives new elements, and an empty stack means elements
    /// go to rootCanvas.
    /// </summary>
    private readonly Stack<Canvas> clipCanvases = new Stack<Canvas>();
    /// <summary>
    /// Created by StartCanvasWithGeometry; it is null until that call, so every drawing call
    /// depends on it having run.
    /// </summary>
    private Canvas rootCanvas;
    /// <summary>
    /// Owns the NameScope that DrawImage registers image names in.
    /// </summary>
    private Viewbox resultViewbox;
    /// <summary>
    /// Set only when AddElement runs, so a shape skipped for having neither fill nor stroke leaves
    /// it unchanged; LineTo relies on this.
    /// </summary>
    private UIElement lastElement;
    /// <summary>
    /// The polyline LineTo may still extend; cleared by any other element, move or clip change so
    /// later lines cannot join across them.
    /// </summary>
    private Polyline openPolyline;
    /// <summary>
    /// The pen object that was current when openPolyline was created; a different pen object starts
    /// a new polyline.
    /// </summary>
    private PenInfo openPolylinePen;
    /// <summary>
    /// Null unless CombineGradientPolygons was set at the last StartCanvasWithGeometry; otherwise
    /// it receives every added shape and is flushed at each non-shape element and clip change.
    /// </summary>
    private ShapeGrouper shapeGrouper;

    /// <summary>
    /// Read only in StartCanvasWithGeometry, so changing it takes effect from the next canvas.
    /// </summary>
    public bool CombineGradientPolygons;

    /// <summary>
    /// When false, ExtTextOut ignores the per-character advances and lays text out at its natural
    /// width.
    /// </summary>
    public bool ProcessCharacterSpacing;

    /// <summary>
    /// When true, text with usable spacing is always split into one TextBlock per character.
    /// </summary>
    public bool CreateTextBlockForEachCharacter;

    /// <summary>
    /// When true, whole text is never stretched to its spacing width, and a scaling ratio outside
    /// the allowed range no longer causes a split.
    /// </summary>
    public bool DisableTextScaling;

    /// <summary>
    /// Tolerance for stretching text in X; the default 1.5 is at least 1, which IsAllowedScaling
    /// treats as allowing any ratio.
    /// </summary>
    public double AllowedCharacterSpacingWidthDifference;

    public ColorCodec(RenderContext renderContext)
    {
        // Defaults: advances are used, and because the tolerance is at least 1 any ratio is
        // accepted.
        ProcessCharacterSpacing = true;
        AllowedCharacterSpacingWidthDifference = 1.5;
    }

    /// <summary>
    /// Viewbox with the Canvas that holds the drawn shapes.
    /// </summary>
    public Viewbox ResultViewbox
    {
        get { return resultViewbox; }
    }

    /// <summary>
    /// True when a path geometry was drawn.
    /// </summary>
    public bool HasPathData { get; private set; }

    /// <summary>
    /// True while a clip is applied to the drawn shapes.
    /// </summary>
    public bool IsClipped
    {
        // Becomes true at the first PushClip and returns to false only when EndClip or
        // FinishCanvasWithGeometry clears the stack.
        get { return clipCanvases.Count > 0; }
    }

    private Canvas Container
    {
        // Elements go into the innermost clip canvas, so they are clipped by that canvas and by
        // every canvas that contains it.
        get { return clipCanvases.Count > 0 ? clipCanvases.Peek() : rootCanvas; }
    }

    #region Colors

    public static Color FromEmr(NativeGdi.COLORREF color)
    {
        // The COLORREF carries no alpha, so the result is always fully opaque.
        return Color.FromRgb(color.red, color.green, color.blue);
    }

    #endregion

    #region Start and finish

    public void StartCanvasWithGeometry()
    {
        // Every call replaces the whole tree, so elements from an earlier run are not carried
        // over.
        rootCanvas = new Canvas();
        resultViewbox = new Viewbox { Child = rootCanvas };
        // Gives DrawImage a scope to register image names in and to check them with FindName.
        NameScope.SetNameScope(resultViewbox, new NameScope());
        clipCanvases.Clear();
        lastElement = null;
        openPolyline = null;
        HasPathData = false;
        // The grouper is created once per canvas, according to the flag at this moment.
        shapeGrouper = CombineGradientPolygons ? new ShapeGrouper() : null;
    }

    public void FinishCanvasWithGeometry()
    {
        // Shapes still waiting in the grouper are flushed here, so this call must follow the last
        // drawing call.
        if (shapeGrouper != null)
            shapeGrouper.FlushGroup();

        // Later drawing calls, if any, go to the root canvas again.
        clipCanvases.Clear();
        openPolyline = null;
    }

    /// <summary>
    /// Freezes the geometries and brushes of the drawn shapes.
    /// </summary>
    public void Freeze()
    {
        FreezeChildren(rootCanvas);
    }

    private static void FreezeChildren(Panel panel)
    {
        // Recurses into nested panels, which are the clip canvases, so shapes at any clip depth
        // are frozen.
        foreach (UIElement child in panel.Children)
        {
            var shape = child as Shape;
            if (shape != null)
            {
                FreezeIfPossible(shape.Fill);
                FreezeIfPossible(shape.Stroke);
                // Only a Path carries a geometry in Data; Polygon, Polyline, Rectangle and Ellipse
                // keep theirs in properties that are not frozen here.
                if (shape is Path)
                    FreezeIfPossible(((Path)shape).Data);
            }
            else if (child is Panel)
            {
                FreezeChildren((Panel)child);
            }

            // Applies to every child, which covers the clip geometry of each clip canvas.
            FreezeIfPossible(child.Clip);
        }
    }

    private static void FreezeIfPossible(Freezable freezable)
    {
        // Anything already frozen or not freezable is left as it is, so calling Freeze twice does
        // not fail.
        if (freezable != null && !freezable.IsFrozen && freezable.CanFreeze)
            freezable.Freeze();
    }

    public void SetDimensions(Size size)
    {
        // Fixes the canvas size that the Viewbox scales to fit.
        rootCanvas.Width = size.Width;
        rootCanvas.Height = size.Height;
    }

    #endregion

    #region Pen, brush and transformation

    // The stroke of the current pen, or null for a null pen
    private Brush GetStroke(RenderContext state, out double thickness)
    {
        // The current pen is read from the Annotations property of the state.
        PenInfo pen = state.Annotations;
        // The minimum stroke width is state.Angle when that is positive, otherwise 1.
        double minimum = state.Angle > 0 ? state.Angle : 1;

        if (pen == null)
        {
            // With no pen selected, lines are drawn black at the minimum width.
            thickness = minimum;
            return Brushes.Black;
        }

        // A null pen yields no stroke, so ApplyPen leaves the shape unstroked.
        if (pen.IsNull || (pen.StyleFlags & 0xF) == PS_NULL)
        {
            thickness = 0;
            return null;
        }

        // A simple pen keeps its width as given; any other pen has its width scaled by the state.
        // NaN or too thin results are raised to the minimum.
        thickness = pen.IsSimple ? pen.PenWidth : state.ScaleStrokeWidth(pen.PenWidth);
        if (double.IsNaN(thickness) || thickness < minimum)
            thickness = minimum;

        return new SolidColorBrush(pen.Color);
    }

    private void ApplyPen(Shape shape, RenderContext state)
    {
        double thickness;
        Brush stroke = GetStroke(state, out thickness);
        // With a null pen the shape keeps Stroke null; AddShape then drops it unless it has a
        // fill.
        if (stroke == null)
            return;

        shape.Stroke = stroke;
        shape.StrokeThickness = thickness;

        PenInfo pen = state.Annotations;
        if (pen != null)
        {
            shape.StrokeLineJoin = pen.LineJoin;
            shape.StrokeStartLineCap = pen.LineCap;
            shape.StrokeEndLineCap = pen.LineCap;

            // Only a non-solid dash style sets a dash array; the dashes are cloned so that the
            // shape does not share the pen's collection.
            System.Windows.Media.DashStyle dashStyle = pen.DashStyle;
            if (dashStyle != DashStyles.Solid)
            {
                shape.StrokeDashArray = dashStyle.Dashes.Clone();
                shape.StrokeDashCap = pen.LineCap;
            }
        }
    }

    private static Brush GetFill(RenderContext state)
    {
        // When no brush is selected, shapes are filled white.
        return state.Brush != null ? state.Brush.CreateBrush() : Brushes.White;
    }

    private static FillRule GetFillRule(RenderContext state)
    {
        // The WINDING mode selects Nonzero filling and every other value selects EvenOdd, for
        // polygons, paths and path clips.
        return state.ScaleMode == NativeGdi.BackgroundMode.WINDING ? FillRule.Nonzero : FillRule.EvenOdd;
    }

    // The mapping from logical to view coordinates (RenderContext.TransformPoint is affine)
    private static Matrix GetMatrix(RenderContext state)
    {
        // The affine map is recovered from three images. For example, if TransformPoint(x, y)
        // gives (2x+10, 3y+5), then origin is (10,5), unitX is (12,5) and unitY is (10,8), which
        // yields Matrix(2,0,0,3,10,5).
        Point origin = state.TransformPoint(new Point(0, 0));
        Point unitX = state.TransformPoint(new Point(1, 0));
        Point unitY = state.TransformPoint(new Point(0, 1));

        return new Matrix(unitX.X - origin.X, unitX.Y - origin.Y, unitY.X - origin.X, unitY.Y - origin.Y, origin.X, origin.Y);
    }

    private static bool IsAxisAligned(Matrix matrix)
    {
        // With no rotation or skew, a rectangle maps to a rectangle, so TransformRect and
        // Canvas.Left/Top can place it directly.
        return matrix.M12 == 0 && matrix.M21 == 0;
    }

    private static Point Transform(RenderContext state, double x, double y)
    {
        // Logical coordinates go in and view coordinates come out; the current position is kept in
        // logical coordinates and goes through this mapping each time it is used.
        return state.TransformPoint(new Point(x, y));
    }

    // The geometry with its transform applied to its points, so that it is in view coordinates like the other shapes
    private static PathGeometry ToViewCoordinates(Geometry geometry)
    {
        var pathGeometry = new PathGeometry();
        // AddGeometry converts the geometry into figures in the new PathGeometry.
        pathGeometry.AddGeometry(geometry);
        return pathGeometry;
    }

    #endregion

    #region Adding elements

    private void AddElement(UIElement element)
    {
        // The element is added to the innermost clip canvas, or to the root canvas when no clip is
        // active.
        Container.Children.Add(element);
        lastElement = element;
        // Any element other than the extended polyline ends the run of merged lines.
        openPolyline = null;

        // Set by any Path, which includes every path, arc, poly-polygon and Bezier drawing, and
        // never reset except by StartCanvasWithGeometry.
        if (element is Path)
            HasPathData = true;

        if (shapeGrouper != null)
        {
            var shape = element as Shape;
            if (shape != null)
                shapeGrouper.AddShape(shape);
            else
                shapeGrouper.FlushGroup();
        }
    }

    // Adds a shape that is filled with the current brush and outlined with the current pen
    private void AddShape(Shape shape, RenderContext state, bool filled, bool stroked)
    {
        if (filled)
            shape.Fill = GetFill(state);

        if (stroked)
            ApplyPen(shape, state);

        // A shape with neither a fill nor a stroke, such as a polyline drawn with a null pen, is
        // dropped and not added at all.
        if (shape.Fill == null && shape.Stroke == null)
            return;

        AddElement(shape);
    }

    private void AddGeometry(Geometry geometry, RenderContext state, bool filled, bool stroked)
    {
        // The same geometry instance becomes the Path's Data without being copied.
        AddShape(new Path { Data = geometry }, state, filled, stroked);
    }

    // Adds figures to the open path; returns false when no path is open
    private static bool AddToPath(RenderContext state, IEnumerable<PathFigure> figures)
    {
        // Returns false both when no path is open and when the path has no figure collection;
        // callers then draw the figures as a shape.
        if (!state.IsFigureOpen || state.Figures == null)
            return false;

        foreach (PathFigure figure in figures)
        {
            // Each figure is rebuilt through state.AddFigure so the state registers it as the
            // current figure; segments are cloned so the path owns its own copies.
            PathFigure pathFigure = state.AddFigure(figure.StartPoint);
            pathFigure.IsClosed = figure.IsClosed;
            foreach (PathSegment segment in figure.Segments)
                pathFigure.Segments.Add(segment.Clone());
        }

        return true;
    }

    // Adds a geometry, with its transform applied, to the open path
    private static void AddToPath(RenderContext state, Geometry geometry)
    {
        // Curves and arcs are flattened into line segments before they join the path.
        AddToPath(state, geometry.GetFlattenedPathGeometry().Figures);
    }

    /// <summary>
    /// The last drawn element.
    /// </summary>
    public UIElement GetLastElement()
    {
        return lastElement;
    }

    #endregion

    #region Lines and paths

    /// <summary>
    /// MoveTo: starts a new figure of the open path and moves the current position.
    /// </summary>
    public void MoveTo(int x, int y, RenderContext state)
    {
        // Inside an open path a move always starts a new figure, even if the current figure is
        // empty.
        if (state.IsFigureOpen)
            state.AddFigure(Transform(state, x, y));

        // The current position is stored untransformed, in logical units.
        state.StartPoint = new Point(x, y);
        openPolyline = null;
    }

    /// <summary>
    /// LineTo: a line from the current position.
    /// </summary>
    public void LineTo(NativeGdi.POINT point, RenderContext state)
    {
        // The end point is computed from the logical position before StartPoint is changed.
        Point end = Transform(state, point.x, point.y);

        if (state.IsFigureOpen)
        {
            // A line that comes first in a path, with no MoveTo before it, starts its figure at
            // the current position.
            if (state.CurrentFigure == null)
                state.AddFigure(state.TransformPoint(state.StartPoint));

            state.AddSegment(new LineSegment(end, true));
            state.StartPoint = new Point(point.x, point.y);
            return;
        }

        Point start = state.TransformPoint(state.StartPoint);

        // Consecutive lines are drawn as one polyline.
        if (openPolyline != null && lastElement == openPolyline && openPolylinePen == state.Annotations && openPolyline.Points[openPolyline.Points.Count - 1] == start)
        {
            openPolyline.Points.Add(end);
            return;
        }

        var polyline = new Polyline { Points = new PointCollection { start, end } };
        AddShape(polyline, state, false, true);
        // If AddShape dropped the polyline because the pen is null, there is nothing to extend.
        if (lastElement == polyline)
        {
            openPolyline = polyline;
            openPolylinePen = state.Annotations;
        }
    }

    /// <summary>
    /// Fills and/or strokes the path.
    /// </summary>
    public void FillAndStrokePath(bool fill, bool stroke, RenderContext state)
    {
        // An empty or missing path draws nothing.
        if (state.Figures == null || state.Figures.Count == 0)
            return;

        // The figures are cloned so that drawing does not change the path kept in the state.
        PathFigureCollection figures = state.Figures.Clone();
        // When TryGetRectangle returns a geometry it is used as is and gets no fill rule;
        // otherwise the figures become a PathGeometry with the state's fill rule.
        Geometry geometry = GeometryConverter.TryGetRectangle(figures);
        if (geometry == null)
        {
            var pathGeometry = (PathGeometry)GeometryConverter.ToGeometry(figures);
            pathGeometry.FillRule = GetFillRule(state);
            geometry = pathGeometry;
        }

        AddGeometry(geometry, state, fill, stroke);
    }

    /// <summary>
    /// Polygon (closed and filled) or polyline; a polyline that is not a new figure starts at the current position.
    /// </summary>
    public void Polygon(NativeGdi.PointsRecord record, RenderContext state, bool closed, bool filled, bool newFigure)
    {
        var points = new PointCollection();
        // A polyline that continues from the current position gets that position as its first
        // point.
        if (!newFigure)
            points.Add(state.TransformPoint(state.StartPoint));

        foreach (NativeGdi.POINTS point in record.aPts)
            points.Add(Transform(state, point.x, point.y));

        // Only the continuing form moves the current position. The update happens before the
        // two-point check, so even a record that draws nothing moves the position.
        if (record.aPts.Length > 0 && !newFigure)
        {
            NativeGdi.POINTS last = record.aPts[record.aPts.Length - 1];
            state.StartPoint = new Point(last.x, last.y);
        }

        // One point, or none, cannot form a line.
        if (points.Count < 2)
            return;

        if (state.IsFigureOpen && state.Figures != null)
        {
            // Inside an open path, a continuing polyline appends to the current figure and starts
            // a figure only when none exists; the closed flag is set only on a figure created
            // here.
            if (newFigure || state.CurrentFigure == null)
            {
                PathFigure figure = state.AddFigure(points[0]);
                figure.IsClosed = closed;
            }

            for (int i = 1; i < points.Count; i++)
                state.AddSegment(new LineSegment(points[i], true));

            return;
        }

        if (closed)
            AddShape(new Polygon { Points = points, FillRule = GetFillRule(state) }, state, filled, true);
        else
            AddShape(new Polyline { Points = points }, state, false, true);
    }

    /// <summary>
    /// PolyPolygon (filled) or PolyPolyline as one path.
    /// </summary>
    public void PolyPolygon(NativeGdi.PolyPolyRecord record, bool polygon, RenderContext state)
    {
        var figures = new List<PathFigure>();
        int index = 0;

        foreach (uint count in record.aPolyCounts)
        {
            // A zero count, or one that runs past the points array, adds no figure, but index
            // still advances by the count. For example, counts {3,0,4} over 7 points give figures
            // from points 0–2 and 3–6.
            if (count > 0 && index + count <= record.aPts.Length)
            {
                // A polyline figure is neither closed nor filled, so an open path is only stroked.
                var figure = new PathFigure { StartPoint = Transform(state, record.aPts[index].x, record.aPts[index].y), IsClosed = polygon, IsFilled = polygon };
                var segment = new PolyLineSegment();
                for (int i = 1; i < count; i++)
                    segment.Points.Add(Transform(state, record.aPts[index + i].x, record.aPts[index + i].y));

                figure.Segments.Add(segment);
                figures.Add(figure);
            }

            index += (int)count;
        }

        // Inside an open path the figures join the path and nothing is drawn now.
        if (figures.Count == 0 || AddToPath(state, figures))
            return;

        AddGeometry(new PathGeometry(figures, GetFillRule(state), null), state, polygon, true);
    }

    /// <summary>
    /// PolyBezier: a start point followed by control, control and end points.
    /// </summary>
    public void PolyBezier(NativeGdi.PointsRecord record, RenderContext state)
    {
        // Fewer than 4 points cannot make one full Bezier from a start point.
        if (record.aPts.Length < 4)
            return;

        var points = new List<Point>();
        foreach (NativeGdi.POINTS point in record.aPts)
            points.Add(Transform(state, point.x, point.y));

        // The first point is the start and the rest are taken in groups of three.
        DrawBeziers(points[0], points.GetRange(1, points.Count - 1), state, true);
    }

    /// <summary>
    /// PolyBezierTo with 16 bit points: beziers from the current position.
    /// </summary>
    public void PolyBezierTo(NativeGdi.PointsRecord record, RenderContext state)
    {
        var points = new List<Point>();
        foreach (NativeGdi.POINTS point in record.aPts)
            points.Add(Transform(state, point.x, point.y));

        // Only a non-empty record reaches DrawBeziersTo; the current position becomes the last
        // point even when leftover points that are not a full group of three are dropped later.
        if (record.aPts.Length > 0)
        {
            NativeGdi.POINTS last = record.aPts[record.aPts.Length - 1];
            DrawBeziersTo(points, new Point(last.x, last.y), state);
        }
    }

    /// <summary>
    /// PolyBezierTo with 32 bit points.
    /// </summary>
    public void PolyBezierTo(NativeGdi.PointLRecord record, RenderContext state)
    {
        var points = new List<Point>();
        foreach (NativeGdi.POINTL point in record.aPts)
            points.Add(Transform(state, point.x, point.y));

        if (record.aPts.Length > 0)
        {
            NativeGdi.POINTL last = record.aPts[record.aPts.Length - 1];
            DrawBeziersTo(points, new Point(last.x, last.y), state);
        }
    }

    private void DrawBeziersTo(List<Point> points, Point logicalEnd, RenderContext state)
    {
        Point start = state.TransformPoint(state.StartPoint);
        // The new current position is set before drawing, so it moves even when no full Bezier is
        // drawn.
        state.StartPoint = logicalEnd;
        DrawBeziers(start, points, state, false);
    }

    private void DrawBeziers(Point start, List<Point> points, RenderContext state, bool newFigure)
    {
        // Leftover points that do not make a full group are dropped. For example, 7 points give
        // count 6, which is two Beziers.
        int count = points.Count - points.Count % 3;
        if (count == 0)
            return;

        var segment = new PolyBezierSegment(points.GetRange(0, count), true);

        if (state.IsFigureOpen && state.Figures != null)
        {
            // In an open path a PolyBezier always starts a figure, while PolyBezierTo continues
            // the current figure and starts one only when none exists.
            if (newFigure || state.CurrentFigure == null)
                state.AddFigure(start);

            state.AddSegment(segment);
            return;
        }

        // Loose Beziers are stroked only, never filled.
        var figure = new PathFigure(start, new PathSegment[] { segment }, false) { IsFilled = false };
        AddGeometry(new PathGeometry(new[] { figure }), state, false, true);
    }

    /// <summary>
    /// PolyDraw: lines, beziers and moves given by point types.
    /// </summary>
    public void PolyDraw(NativeGdi.BytePointsRecord record, RenderContext state)
    {
        var figures = new List<PathFigure>();
        PathFigure figure = null;
        // Drawing starts at the current position; the first drawing point after it starts a figure
        // from there.
        Point current = state.TransformPoint(state.StartPoint);

        for (int i = 0; i < record.aPts.Length; i++)
        {
            byte type = record.intercepTable[i];
            Point point = Transform(state, record.aPts[i].x, record.aPts[i].y);

            // A move only ends the figure; the next drawing point starts a new figure at this
            // point, because current is set to it at the end of the loop.
            if ((type & PT_MOVETO) == PT_MOVETO)
            {
                figure = null;
            }
            else
            {
                if (figure == null)
                {
                    figure = new PathFigure { StartPoint = current, IsFilled = false };
                    figures.Add(figure);
                }

                // A Bezier takes this point and the next two; if fewer than two points remain, no
                // segment is added because the Bezier type has no LINETO bit.
                if ((type & PT_BEZIERTO) == PT_BEZIERTO && i + 2 < record.aPts.Length)
                {
                    figure.Segments.Add(new BezierSegment(point,
                                                          Transform(state, record.aPts[i + 1].x, record.aPts[i + 1].y),
                                                          Transform(state, record.aPts[i + 2].x, record.aPts[i + 2].y), true));
                    i += 2;
                    // After the Bezier, the close flag and the current point come from the last of
                    // its three points.
                    type = record.intercepTable[i];
                    point = Transform(state, record.aPts[i].x, record.aPts[i].y);
                }
                else if ((type & PT_LINETO) == PT_LINETO)
                {
                    figure.Segments.Add(new LineSegment(point, true));
                }

                // The close flag closes the figure, and the next drawing point starts a new
                // figure.
                if ((type & PT_CLOSEFIGURE) != 0)
                {
                    figure.IsClosed = true;
                    figure = null;
                }
            }

            current = point;
            // The current position follows every point, including moves, in logical units.
            state.StartPoint = new Point(record.aPts[i].x, record.aPts[i].y);
        }

        if (figures.Count == 0 || AddToPath(state, figures))
            return;

        // The figures are stroked only and never filled, so filling a PolyDraw shape needs an open
        // path and FillAndStrokePath.
        AddGeometry(new PathGeometry(figures), state, false, true);
    }

    #endregion

    #region Rectangles, ellipses and arcs

    /// <summary>
    /// Rectangle with corners rounded by an ellipse of the given width and height.
    /// </summary>
    public void RoundRect(Rect rect, int cornerWidth, int cornerHeight, RenderContext state)
    {
        // The corner width and height are full ellipse sizes, so the radii are half of them.
        Matrix matrix = GetMatrix(state);

        // In an open path the rounded corners are flattened into line segments.
        if (state.IsFigureOpen && state.Figures != null)
        {
            AddToPath(state, new RectangleGeometry(rect, cornerWidth / 2.0, cornerHeight / 2.0, new MatrixTransform(matrix)));
            return;
        }

        // A rotated or skewed mapping cannot be shown as a Canvas-positioned Rectangle, so the
        // mapped geometry is drawn as a path.
        if (!IsAxisAligned(matrix))
        {
            AddGeometry(ToViewCoordinates(new RectangleGeometry(rect, cornerWidth / 2.0, cornerHeight / 2.0, new MatrixTransform(matrix))), state, true, true);
            return;
        }

        Rect bounds = state.TransformRect(rect);
        var rectangle = new Rectangle
        {
            Width = bounds.Width,
            Height = bounds.Height,
            RadiusX = Math.Abs(cornerWidth / 2.0 * matrix.M11),
            RadiusY = Math.Abs(cornerHeight / 2.0 * matrix.M22)
        };

        Canvas.SetLeft(rectangle, bounds.X);
        Canvas.SetTop(rectangle, bounds.Y);
        AddShape(rectangle, state, true, true);
    }

    /// <summary>
    /// Ellipse in the rectangle.
    /// </summary>
    public void Ellipse(Rect rect, RenderContext state)
    {
        // Used both as the geometry transform and to test for rotation or skew.
        Matrix matrix = GetMatrix(state);
        var center = new Point(rect.X + rect.Width / 2, rect.Y + rect.Height / 2);

        // In an open path the ellipse is flattened into line segments.
        if (state.IsFigureOpen && state.Figures != null)
        {
            AddToPath(state, new EllipseGeometry(center, rect.Width / 2, rect.Height / 2, new MatrixTransform(matrix)));
            return;
        }

        if (!IsAxisAligned(matrix))
        {
            AddGeometry(ToViewCoordinates(new EllipseGeometry(center, rect.Width / 2, rect.Height / 2, new MatrixTransform(matrix))), state, true, true);
            return;
        }

        // TransformRect is used only for axis-aligned mappings, where a mapped rectangle stays a
        // rectangle.
        Rect bounds = state.TransformRect(rect);
        var ellipse = new Ellipse { Width = bounds.Width, Height = bounds.Height };
        Canvas.SetLeft(ellipse, bounds.X);
        Canvas.SetTop(ellipse, bounds.Y);
        AddShape(ellipse, state, true, true);
    }

    /// <summary>
    /// Arc of the ellipse in the box, counterclockwise from the radial through start to the radial through end;
    /// a pie adds the lines to the centre, a chord closes the arc. Pies and chords are filled.
    /// </summary>
    public void Arc(Rect box, NativeGdi.POINTL start, NativeGdi.POINTL end, bool pie, bool chord, RenderContext state)
    {
        double radiusX = box.Width / 2;
        double radiusY = box.Height / 2;
        // A box with zero or negative width or height draws nothing.
        if (radiusX <= 0 || radiusY <= 0)
            return;

        var center = new Point(box.X + radiusX, box.Y + radiusY);
        // The angles are computed in the unit circle of the ellipse, by dividing by each radius,
        // so that they match the parametric points below even for a non-circular box.
        double startAngle = Math.Atan2((start.y - center.Y) / radiusY, (start.x - center.X) / radiusX);
        double endAngle = Math.Atan2((end.y - center.Y) / radiusY, (end.x - center.X) / radiusX);

        // Counterclockwise on the screen (y down) is a decreasing angle.
        double sweep = startAngle - endAngle;
        // Example with a unit circle centred at (0,0): start (1,0) gives angle 0, end (0,-1) gives
        // -π/2, and the sweep is π/2, a small arc. Equal angles give a sweep of 2π.
        if (sweep <= 0)
            sweep += 2 * Math.PI;

        var arcStart = new Point(center.X + radiusX * Math.Cos(startAngle), center.Y + radiusY * Math.Sin(startAngle));
        var arcEnd = new Point(center.X + radiusX * Math.Cos(endAngle), center.Y + radiusY * Math.Sin(endAngle));

        // A pie runs from the centre out to the arc and back. A chord closes the arc with a
        // straight line. A plain arc stays open and unfilled.
        var figure = new PathFigure { StartPoint = pie ? center : arcStart, IsClosed = pie || chord, IsFilled = pie || chord };
        if (pie)
            figure.Segments.Add(new LineSegment(arcStart, true));

        figure.Segments.Add(new ArcSegment(arcEnd, new Size(radiusX, radiusY), 0, sweep > Math.PI, SweepDirection.Counterclockwise, true));

        // The figure is built in logical units and mapped through the current matrix, so rotation
        // and skew apply to the arc.
        PathGeometry geometry = ToViewCoordinates(new PathGeometry(new[] { figure }) { Transform = new MatrixTransform(GetMatrix(state)) });

        if (state.IsFigureOpen && state.Figures != null)
        {
            AddToPath(state, geometry);
            return;
        }

        // A plain arc is only stroked; pies and chords are also filled with the current brush.
        AddGeometry(geometry, state, pie || chord, true);
    }

    /// <summary>
    /// SetPixel: one pixel of the record's colour.
    /// </summary>
    public void SetPixel(NativeGdi.EllipseRecord record, RenderContext state)
    {
        Point point = Transform(state, record.ptlPixel.x, record.ptlPixel.y);
        // The pixel is one view unit wide and ignores the current pen and brush.
        var pixel = new Rectangle { Width = 1, Height = 1, Fill = new SolidColorBrush(FromEmr(record.crColor)) };
        Canvas.SetLeft(pixel, point.X);
        Canvas.SetTop(pixel, point.Y);
        // AddElement is called directly, so the pixel is drawn even when no brush or pen is
        // selected.
        AddElement(pixel);
    }

    #endregion

    #region Text

    /// <summary>
    /// ExtTextOut: the text at the record's reference point with the current font, text colour and alignment;
    /// characterSpacing holds the advance of each character in logical units; rect, the bounds of the record, is not needed.
    /// </summary>
    public void ExtTextOut(NativeGdi.ExtTextRecord record, RenderContext state, string text, Rect rect, bool removeEmptyText, int[] characterSpacing)
    {
        NativeGdi.RECTL opaque = record.emrtext.rcl;
        // The opaque background is drawn only for a non-empty rectangle. It is added before the
        // text, and even when the text is empty.
        if ((record.emrtext.fOptions & ETO_OPAQUE) != 0 && opaque.right != opaque.left && opaque.bottom != opaque.top)
        {
            Rect background = state.TransformRect(InteropHelper.CreateRect(opaque.left, opaque.top, opaque.right - opaque.left, opaque.bottom - opaque.top));
            var rectangle = new Rectangle { Width = background.Width, Height = background.Height, Fill = new SolidColorBrush(state.BackColor) };
            Canvas.SetLeft(rectangle, background.X);
            Canvas.SetTop(rectangle, background.Y);
            AddElement(rectangle);
        }

        // With removeEmptyText, text made only of whitespace is skipped as well.
        if (string.IsNullOrEmpty(text) || (removeEmptyText && text.Trim().Length == 0))
            return;

        // The current font is read from Adornments, and a default FontInfo is used when none is
        // selected.
        FontInfo font = state.Adornments ?? new FontInfo();
        // The text alignment flags are read from the state's LayerIndex.
        int align = state.LayerIndex;
        Matrix matrix = GetMatrix(state);

        // With TA_UPDATECP, text is placed at the current position instead of the record's
        // reference point.
        Point logicalOrigin = (align & TA_UPDATECP) != 0
            ? state.StartPoint
            : new Point(record.emrtext.ptlReference.x, record.emrtext.ptlReference.y);
        Point origin = state.TransformPoint(logicalOrigin);

        // The font is scaled by the geometric mean of the axis scales. For example, a mapping that
        // scales both axes by 2 has determinant 4 and scale 2.
        double scale = Math.Sqrt(Math.Abs(matrix.Determinant));
        double fontSize = FontInfo.NormalizeFontSize(font.FontSize, state) * (scale > 0 ? scale : 1);

        double logicalWidth = 0;
        if (characterSpacing != null)
        {
            foreach (int advance in characterSpacing)
                logicalWidth += advance;
        }

        // Only the X scale of the mapping converts the summed advances into a view width.
        double targetWidth = Math.Abs(logicalWidth * matrix.M11);
        // Advances are used only when there is one per character and their width is positive.
        bool useSpacing = ProcessCharacterSpacing && characterSpacing != null && characterSpacing.Length == text.Length && targetWidth > 0;

        // The current position moves right by the summed logical advances, but only when advances
        // were given.
        if ((align & TA_UPDATECP) != 0 && characterSpacing != null)
            state.StartPoint = new Point(logicalOrigin.X + logicalWidth, logicalOrigin.Y);

        TextBlock whole = CreateTextBlock(text, font, fontSize, state);
        whole.Measure(InfiniteSize);
        double naturalWidth = whole.DesiredSize.Width;
        // Alignment uses the spaced width when advances are used, otherwise the measured width.
        double width = useSpacing ? targetWidth : naturalWidth;

        // Left, centre or right of the text at the origin
        double left = origin.X;
        if ((align & TA_CENTER) == TA_CENTER)
            left -= width / 2;
        else if ((align & TA_RIGHT) == TA_RIGHT)
            left -= width;

        double top = origin.Y;
        if ((align & TA_BASELINE) == TA_BASELINE)
            top -= whole.FontFamily.Baseline * whole.FontSize;
        else if ((align & TA_BOTTOM) == TA_BOTTOM)
            top -= whole.DesiredSize.Height;

        // The ratio stretches the natural width to the spaced width. For example, a natural width
        // of 100 and a target of 120 give 1.2.
        double ratio = naturalWidth > 0 ? width / naturalWidth : 1;
        // Text is split into characters when that is requested, or when scaling is allowed but the
        // ratio is outside the tolerance.
        bool splitCharacters = useSpacing && (CreateTextBlockForEachCharacter || (!DisableTextScaling && !IsAllowedScaling(ratio)));

        var elements = new List<FrameworkElement>();
        if (splitCharacters)
        {
            double offset = 0;
            for (int i = 0; i < text.Length; i++)
            {
                TextBlock character = CreateTextBlock(text[i].ToString(), font, fontSize, state);
                Canvas.SetLeft(character, left + offset);
                Canvas.SetTop(character, top);
                elements.Add(character);
                // Each character is placed at the running sum of the advances before it, converted
                // by |M11|.
                offset += Math.Abs(characterSpacing[i] * matrix.M11);
            }
        }
        else
        {
            // Stretching is skipped when the ratio is within 0.001 of 1.
            if (useSpacing && !DisableTextScaling && Math.Abs(ratio - 1) > 0.001)
                whole.RenderTransform = new ScaleTransform(ratio, 1);

            Canvas.SetLeft(whole, left);
            Canvas.SetTop(whole, top);
            elements.Add(whole);
        }

        foreach (FrameworkElement element in elements)
        {
            if (font.RotationAngle != 0)
            {
                // The centre is given relative to the element's own top-left, so every element
                // turns about the text origin. For split characters, the whole line turns as one
                // piece.
                var rotation = new RotateTransform(font.RotationAngle, origin.X - Canvas.GetLeft(element), origin.Y - Canvas.GetTop(element));
                // A scale transform already on the whole text is kept, with the rotation applied
                // after it.
                element.RenderTransform = element.RenderTransform != null && !element.RenderTransform.Value.IsIdentity
                    ? new TransformGroup { Children = { element.RenderTransform, rotation } }
                    : (Transform)rotation;
            }

            AddElement(element);
        }
    }

    // True when the text may be scaled in X by the ratio to fit its character spacing
    private bool IsAllowedScaling(double ratio)
    {
        double allowed = AllowedCharacterSpacingWidthDifference;
        // NaN allows only a ratio within 0.001 of 1.
        if (double.IsNaN(allowed))
            return Math.Abs(ratio - 1) < 0.001;

        // A tolerance of 1 or more allows any ratio.
        if (allowed >= 1)
            return true;

        // Otherwise the range is symmetric in proportion. For example, a tolerance of 0.2 allows
        // ratios from 0.8 to 1.25.
        return ratio >= 1 - allowed && ratio <= 1 / (1 - allowed);
    }

    private static TextBlock CreateTextBlock(string text, FontInfo font, double fontSize, RenderContext state)
    {
        // A weight of zero or less means normal (400), and weights above 999 are capped at 999.
        int weight = font.Weight <= 0 ? 400 : Math.Min(999, font.Weight);
        var textBlock = new TextBlock
        {
            Text = text,
            FontFamily = new FontFamily(string.IsNullOrEmpty(font.FontFamily) ? "Arial" : font.FontFamily),
            FontSize = fontSize > 0 ? fontSize : 12,
            FontWeight = FontWeight.FromOpenTypeWeight(weight),
            Foreground = new SolidColorBrush(state.ForeColor)
        };

        if (font.IsItalic)
            textBlock.FontStyle = FontStyles.Italic;

        if (font.IsUnderline)
            textBlock.TextDecorations = TextDecorations.Underline;

        return textBlock;
    }

    #endregion

    #region Images

    /// <summary>
    /// Image in the logical rectangle; the image is named so that it can be found in the Viewbox.
    /// </summary>
    public void DrawImage(string name, BitmapSource bitmap, int x, int y, int width, int height, RenderContext state)
    {
        // The logical rectangle is mapped with TransformRect, and the image is stretched to fill
        // it exactly.
        Rect bounds = state.TransformRect(InteropHelper.CreateRect(x, y, width, height));
        var image = new Image
        {
            Source = bitmap,
            Width = bounds.Width,
            Height = bounds.Height,
            Stretch = Stretch.Fill
        };

        Canvas.SetLeft(image, bounds.X);
        Canvas.SetTop(image, bounds.Y);

        // The name is passed by reference, so MakeIdentifier may change the caller's variable.
        string identifier = IdentifierBuilder.MakeIdentifier(ref name);
        // A name that is empty or already registered is not registered again, so only the first
        // image with a given identifier can be found by name.
        if (!string.IsNullOrEmpty(identifier) && resultViewbox.FindName(identifier) == null)
        {
            image.Name = identifier;
            NameScope.GetNameScope(resultViewbox).RegisterName(identifier, image);
        }

        AddElement(image);
    }

    #endregion

    #region Clipping

    /// <summary>
    /// Clips what is drawn next to the current path.
    /// </summary>
    public void ClipToPath(RenderContext state)
    {
        // An empty path sets no clip.
        if (state.Figures == null || state.Figures.Count == 0)
            return;

        // The figures are cloned, so the clip geometry does not share the state's figures.
        var geometry = (PathGeometry)GeometryConverter.ToGeometry(state.Figures.Clone());
        geometry.FillRule = GetFillRule(state);
        PushClip(geometry);
    }

    /// <summary>
    /// Clips what is drawn next to the rectangle, in logical coordinates when isLogical, else already scaled.
    /// </summary>
    public void ClipToRect(RenderContext state, Rect rect, bool isLogical)
    {
        Geometry clip;
        if (!isLogical)
        {
            // A rectangle that is not logical is taken as already in view coordinates and used
            // unchanged.
            clip = new RectangleGeometry(rect);
        }
        else
        {
            Matrix matrix = GetMatrix(state);
            // With rotation or skew, the logical rectangle keeps the matrix as its transform and
            // is not mapped through TransformRect.
            clip = IsAxisAligned(matrix)
                ? new RectangleGeometry(state.TransformRect(rect))
                : new RectangleGeometry(rect, 0, 0, new MatrixTransform(matrix));
        }

        PushClip(clip);
    }

    private void PushClip(Geometry clip)
    {
        // Grouped shapes are flushed first, so a group never spans a change of clip.
        if (shapeGrouper != null)
            shapeGrouper.FlushGroup();

        var canvas = new Canvas { Clip = clip };
        // The new canvas goes inside the current container, so each new clip is nested in the ones
        // before it and drawing is clipped by all of them.
        Container.Children.Add(canvas);
        clipCanvases.Push(canvas);
        openPolyline = null;
    }

    /// <summary>
    /// Ends clipping: what is drawn next is not clipped.
    /// </summary>
    public void EndClip()
    {
        if (shapeGrouper != null)
            shapeGrouper.FlushGroup();

        // Every nested clip ends at once: later elements go to the root canvas, while the clip
        // canvases stay in the tree with their contents.
        clipCanvases.Clear();
        openPolyline = null;
    }

    #endregion
}
