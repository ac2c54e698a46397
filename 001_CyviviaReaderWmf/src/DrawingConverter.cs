using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;
using Cyvivia.Common.ReaderSvg;
using Brushes = System.Windows.Media.Brushes;
using Image = System.Windows.Controls.Image;
using Point = System.Windows.Point;

/// <summary>
/// Converts a Canvas of shapes, text and images into a DrawingImage. Shapes with equal styles can
/// be merged into shared GeometryDrawings, and pen and color usage is counted along the way.
/// </summary>
class DrawingConverter
{
    private const string SizePreserverRectangle = "__SizePreserverRectangle";

    private Image _image;
    private System.Windows.Media.GeometryDrawing _lastGeometryDrawing; // If new element must be added to the existing drawing group, then try to merge the geometry of the elements with the same styles 

    private Dictionary<PenSettings, Pen> _penCache;  // Do not clear between drawings - allows setting the same Pen instance accross multiple image elements

    public Dictionary<System.Windows.Media.Pen, int> PenUsageCounts;
    public Dictionary<System.Windows.Media.Color, int> ColorUsageCounts;

    public List<GeometryDrawing> CombinedDrawings; // Used only when all colors are combined into one DrawingGeometry

    public Dictionary<string, object> NamedDrawings; // Drawings by their names
    public Dictionary<object, string> DrawingNames;  // Names by their drawings
    public Dictionary<object, string> ShapeNames;

    public string UnprocessedLog;

    public event ProgressChangedEventHandler ProgressChanged;

    private int _progressTotalElements;
    private int _progressCurrentElement;
    private int _lastPercentage; // Used to prevent too many percentage changes

    private GeometrySettings _geometrySettings;
    public GeometrySettings Settings
    {
        get { return _geometrySettings; }
        set { _geometrySettings = value; }
    }

    public DrawingConverter()
    {
        _penCache = new Dictionary<PenSettings, Pen>();
        PenUsageCounts = new Dictionary<Pen, int>();
        ColorUsageCounts = new Dictionary<Color, int>();
    }

    public DrawingConverter(GeometrySettings geometrySettings)
        : this()
    {
        _geometrySettings = geometrySettings;
    }

    /// <summary>
    /// Replaces the count dictionaries with the given instances, so several converters can share
    /// counts. ClearCaches then empties the shared dictionaries too.
    /// </summary>
    public void SetCaches(Dictionary<System.Windows.Media.Color, int> colorCount, Dictionary<Pen, int> penCount)
    {
        PenUsageCounts = penCount;
        ColorUsageCounts = colorCount;
    }

    /// <summary>
    /// ClearCaches clears the pen and styles cache.
    /// </summary>
    public void ClearCaches()
    {
        // The pen cache and the pen counts are cleared together because a reused cached pen is
        // looked up in PenUsageCounts by instance.
        _penCache.Clear();
        PenUsageCounts.Clear();
        ColorUsageCounts.Clear();

        if (CombinedDrawings != null)
            CombinedDrawings.Clear();
    }

    public Image ConvertViewbox(Viewbox viewbox, bool ignoreCanvasSize)
    {
        if (viewbox == null || viewbox.Child == null || !(viewbox.Child is Canvas))
            return null;

        var refCanvas = viewbox.Child as Canvas;

        // Names are gathered before conversion so that AddDrawingToDrawingGroup can register the
        // drawing made for each named shape. Only nested Panels are searched.
        ShapeNames = new Dictionary<object, string>();
        CollectShapeNames(refCanvas);

        return ConvertCanvas(refCanvas, ignoreCanvasSize);
    }

    // Names of the named shapes, so that their drawings keep the names
    private void CollectShapeNames(Panel panel)
    {
        foreach (UIElement child in panel.Children)
        {
            var shape = child as Shape;
            if (shape != null && !string.IsNullOrEmpty(shape.Name))
                ShapeNames[shape] = shape.Name;
            else if (child is Panel)
                CollectShapeNames((Panel)child);
        }
    }

    public Image ConvertCanvas(Canvas canvas, bool ignoreCanvasSize)
    {
        DrawingImage drawingImage = null;

        // An empty, hidden or null canvas gives null, not an empty Image.
        if (canvas == null || canvas.Children.Count == 0 || canvas.Visibility != Visibility.Visible)
            return null;

        // Descendants are counted only when there is a listener, because ReportPercent returns at
        // once without one.
        if (ProgressChanged != null)
        {
            _progressTotalElements = CanvasHelper.CountDescendants(canvas);
            _progressCurrentElement = 0;
        }

        UnprocessedLog = "";

        _image = new Image();
        _image.Stretch = System.Windows.Media.Stretch.Uniform;

        // Combine-all mode iterates CombinedDrawings, so the list must exist before
        // BuildDrawingGroup runs.
        if (Settings.CombineAllSameIntoOneGeometry)
            CombinedDrawings = new List<GeometryDrawing>();

        // NamedDrawings keeps its instance across conversions but is emptied. DrawingNames is
        // replaced.
        if (NamedDrawings == null)
            NamedDrawings = new Dictionary<string, object>();
        else
            NamedDrawings.Clear();

        DrawingNames = new Dictionary<object,string>();


        if (canvas != null && canvas.Children.Count > 0)
        {
            drawingImage = new DrawingImage();

            var ignoreCanvasSizeLocal = ignoreCanvasSize;
            // With IgnoreRootElementSize, the size rectangle is never added. Only the first child
            // is checked: when it is a Canvas, conversion starts from it instead of from the root.
            if (Settings.IgnoreRootElementSize)
            {
                ignoreCanvasSizeLocal = false;

                var childCanvas = canvas.Children[0] as Canvas;
                if (childCanvas != null)
                    canvas = childCanvas;
            }

            // Passed as addLayoutTransformation, so the root's transform and position are applied
            // only when the root size is not ignored.
            var addBackgroundRect = !Settings.IgnoreRootElementSize;
            var group = BuildDrawingGroup(canvas, addBackgroundRect);

            if (ignoreCanvasSizeLocal)
            {
                // A transparent stroked rectangle of the canvas size, inserted first, makes the
                // drawing bounds cover the whole canvas. Stretch.Uniform then scales the canvas
                // area and not just the content bounds.
                var drawing = new GeometryDrawing(null, new Pen(Brushes.Transparent, 0), new RectangleGeometry(new Rect(0, 0, canvas.Width, canvas.Height)));

                NamedDrawings.Add(SizePreserverRectangle, drawing);
                DrawingNames.Add(drawing, SizePreserverRectangle);

                group.Children.Insert(0, drawing);
            }
            else
            {
                // Without the size rectangle, the root's transform and position are discarded.
                group.Transform = null;
            }

            drawingImage.Drawing = group;

            if (Settings.IsFrozen)
            {
                // Freeze throws if any part cannot be frozen. The image is then returned unfrozen
                // instead of failing the conversion.
                try
                {
                    drawingImage.Freeze();
                }
                catch
                {
                }
            }
        }

        _image.Source = drawingImage;

        return _image;
    }

    /// <summary>
    /// Converts the Canvas with vector elements to WPF DrawingGroup.
    /// </summary>
    /// <param name="canvas"></param>
    /// <returns></returns>
    internal DrawingGroup BuildDrawingGroup(Canvas canvas)
    {
        return BuildDrawingGroup(canvas, true);
    }

    /// <summary>
    /// Converts the Canvas with vector elements to WPF DrawingGroup.
    /// </summary>
    /// <param name="canvas"></param>
    /// <param name="addLayoutTransformation">If true then the Canvas transformation and position are added to the returned DrawingGroup.</param>
    /// <returns>Returns a DrawingGroup that contain visual elements defined in the canvas.</returns>
    private DrawingGroup BuildDrawingGroup(Canvas canvas, bool addLayoutTransformation)
    {
        var mainDrawing = new DrawingGroup();

        if (canvas.Clip != null)
            mainDrawing.ClipGeometry = canvas.Clip;

        if (canvas == null || canvas.Visibility != Visibility.Visible)
            return mainDrawing;

        // Merging never crosses a canvas boundary, because each group starts with no previous
        // drawing.
        _lastGeometryDrawing = null;

        if (addLayoutTransformation)
            AddTransform(mainDrawing, canvas);


        foreach (var element in canvas.Children)
        {
            var frameworkElement = element as FrameworkElement;
            // Children that are not FrameworkElements are always processed. Hidden
            // FrameworkElements are skipped and not counted for progress.
            if (frameworkElement == null || frameworkElement.Visibility == Visibility.Visible)
            {
                if (element is Canvas)
                {
                    var drawing = BuildDrawingGroup(element as Canvas);
                    _lastGeometryDrawing = null; // Shapes after the child canvas are not merged into its drawings
                    if (!(drawing is DrawingGroup) || ((DrawingGroup)drawing).Children.Count > 0)
                    {
                        mainDrawing.Children.Add(drawing);
                    }
                }
                else if (element is Path)
                {
                    CreatePath(element as Path, mainDrawing);
                }
                else if (element is Polyline)
                {
                    CreateLine(element as Polyline, mainDrawing);
                }
                else if (element is Line)
                {
                    CreateLine(element as Line, mainDrawing);
                }
                else if (element is Polygon)
                {
                    CreatePolygon(element as Polygon, mainDrawing);
                }
                else if (element is Ellipse)
                {
                    CreateEllipse(element as Ellipse, mainDrawing);
                }
                else if (element is Rectangle)
                {
                    CreateRect(element as Rectangle, mainDrawing);
                }
                else if (element is TextBlock)
                {
                    if (Settings.GeometryTextExport != GeometryTextExportType.RemoveText)
                    {
                        CreateText(element as TextBlock, mainDrawing);
                    }
                }
                else if (element is Image)
                {
                    CreateImage(element as Image, mainDrawing);
                }
                else
                {
                    // Unsupported elements are logged with their XAML and otherwise left out.
                    UnprocessedLog += "Unprocessed: " + element.GetType().Name + ": " + XamlWriter.Save(element) + Environment.NewLine;
                }

                ReportPercent();
            }
        }
       
        return mainDrawing;
    }

    /// <summary>
    /// Raises the event only when the integer percentage changes. The current element is used
    /// before it is incremented.
    /// </summary>
    private void ReportPercent()
    {
        if (ProgressChanged == null)
            return;
        
        // Integer division. Example: element 37 of 200 gives 18.
        int newPercent = _progressCurrentElement*100/_progressTotalElements;

        if (newPercent != _lastPercentage)
        {
            ProgressChanged(this, new ProgressChangedEventArgs(newPercent, null));
            _lastPercentage = newPercent;
        }

        _progressCurrentElement++;
    }

    /// <summary>
    /// AddTransform adds transformation from RenderTransform or LayoutTransform (if they are defined on the Canvas) and the position of the Canvas to the DrawingGroup.
    /// </summary>
    /// <param name="drawingGroup">DrawingGroup to which we want to add a transformation</param>
    /// <param name="canvas">Source canvas</param>
    private void AddTransform(DrawingGroup drawingGroup, Canvas canvas)
    {
        Matrix matrix;
        
        if (canvas.RenderTransform != null)
        {
            matrix = canvas.RenderTransform.Value;
            if (!matrix.IsIdentity)
            {
                drawingGroup.Transform = canvas.RenderTransform.Clone();
            }
        }

        if (canvas.LayoutTransform != null)
        {
            matrix = canvas.LayoutTransform.Value;
            if (!matrix.IsIdentity)
            {
                // With WPF matrices, A * B applies A first, so the render transform acts before
                // the layout transform.
                drawingGroup.Transform = drawingGroup.Transform == null ? canvas.LayoutTransform.Clone() : new MatrixTransform(drawingGroup.Transform.Value * matrix);
            }
        }

        double minX, minY;
        CanvasHelper.TryGetPosition(canvas, out minX, out minY);

        // The position is appended after the transforms, so it is not scaled or rotated by them.
        // Example: with scale 2 and position (10,5), the group moves by (10,5), not (20,10).
        if (minX != 0 || minY != 0)
        {
            if (drawingGroup.Transform == null)
            {
                drawingGroup.Transform = new TranslateTransform(minX, minY);
                return;
            }

            if (drawingGroup.Transform is MatrixTransform)
            {
                var matrixTransform = drawingGroup.Transform as MatrixTransform;
                matrix = matrixTransform.Matrix;
                // Adding to the offsets is the same as appending a translation after the matrix.
                matrix.OffsetX += minX;
                matrix.OffsetY += minY;
                matrixTransform.Matrix = matrix;
                return;
            }

            if (drawingGroup.Transform is TransformGroup)
            {
                ((TransformGroup)drawingGroup.Transform).Children.Add(new TranslateTransform(minX, minY));
                return;
            }

            if (drawingGroup.Transform is TranslateTransform)
            {
                var translateTransform = drawingGroup.Transform as TranslateTransform;
                translateTransform.X += minX;
                translateTransform.Y += minY;
                return;
            }

            // Any other transform type is wrapped in a new group, followed by the translation.
            var oldTransform = drawingGroup.Transform;
            drawingGroup.Transform = null;
            var transformGroup = new TransformGroup();
            transformGroup.Children.Add(oldTransform);
            transformGroup.Children.Add(new TranslateTransform(minX, minY));
            drawingGroup.Transform = transformGroup;
        }
    }

    #region CreateText

    private void CreateText(TextBlock textBlock, DrawingGroup mainDrawing)
    {
        DrawingContext drawingContext = null;

        double x, y;
        CanvasHelper.TryGetPosition(textBlock, out x, out y);

        bool hasTransformOrLayout;

        // Only the RenderTransform is checked here.
        if (textBlock.RenderTransform != null && !textBlock.RenderTransform.Value.IsIdentity)
        {
            hasTransformOrLayout = true;
        }
        else
        {
            hasTransformOrLayout = false;
        }

        Point location;
        if (hasTransformOrLayout)
        {
            // With a transform, the text is built at the origin and the position is added after
            // the transform. The transform therefore acts around the text's own origin.
            location = new Point(0, 0);
        }
        else
        {
            location = new Point(x, y);
        }


        var typeface = new Typeface(textBlock.FontFamily, textBlock.FontStyle, textBlock.FontWeight, textBlock.FontStretch);
        var formattedText = new FormattedText(textBlock.Text, System.Globalization.CultureInfo.CurrentCulture, System.Windows.FlowDirection.LeftToRight,
                                              typeface, textBlock.FontSize, textBlock.Foreground);


        DrawingGroup textGeometryGroup;
        GeometryDrawing textGeometry;

        // DrawText records into a group whose first child is expected to be a DrawingGroup.
        // Anything else ends up as null, and nothing is added.
        if (Settings.GeometryTextExport == GeometryTextExportType.GlyphRun)
        {
            // This uses DrawText - which creates GlyphRunDrawing - that is non-vector
            var drawingGroup = new DrawingGroup();

            try
            {
                drawingContext = drawingGroup.Open();
                drawingContext.DrawText(formattedText, location);
            }
            finally
            {
                if (drawingContext != null)
                    drawingContext.Close();
            }

            if (drawingGroup == null || drawingGroup.Children.Count == 0)
                return;

            textGeometryGroup = drawingGroup.Children[0] as DrawingGroup;
        }
        else if (Settings.GeometryTextExport == GeometryTextExportType.PathGeometry)
        {
            // This approach uses PathGeometry
            textGeometryGroup = new DrawingGroup();

            textGeometry = new GeometryDrawing();
            textGeometry.Brush = textBlock.Foreground;

            // Glyph outlines become a geometry filled with the foreground and drawn with no pen,
            // so the text stays vector.
            textGeometry.Geometry = formattedText.BuildGeometry(location);

            textGeometryGroup.Children.Add(textGeometry);
        }
        else
        {
            // Other modes should not happen
            return;
        }

        if (textGeometryGroup == null || textGeometryGroup.Children.Count == 0)
            return;


        if (hasTransformOrLayout)
            textGeometryGroup.Transform = textBlock.RenderTransform.Clone();


        if (hasTransformOrLayout)
        {
            if (x != 0 || y != 0)
            {
                var translateTransform = new TranslateTransform(x, y);
                if (textGeometryGroup.Transform == null)
                    textGeometryGroup.Transform = translateTransform;
                else if (textGeometryGroup.Transform is TransformGroup)
                {
                    var transformGroup = (TransformGroup)textGeometryGroup.Transform;
                    transformGroup.Children.Add(translateTransform);
                }
                else if (textGeometryGroup.Transform is MatrixTransform)
                {
                    // Adding to the offsets of the cloned matrix is the same as applying the
                    // translation after the transform.
                    var matrix = ((MatrixTransform)textGeometryGroup.Transform).Matrix;
                    matrix.OffsetX += x;
                    matrix.OffsetY += y;

                    ((MatrixTransform)textGeometryGroup.Transform).Matrix = matrix;
                }
                else
                {
                    var oldTransform = textGeometryGroup.Transform;
                    var transformGroup = new TransformGroup();
                    transformGroup.Children.Add(oldTransform);
                    transformGroup.Children.Add(translateTransform);
                    textGeometryGroup.Transform = transformGroup;
                }
            }
        }


        Drawing finalDrawing;
        if (textGeometryGroup.Children.Count == 1 && textGeometryGroup.Transform == null)
            finalDrawing = textGeometryGroup.Children[0]; // If only one element with no Transform then return it instead of wrapping it in a DrawingGroup
        else
            finalDrawing = textGeometryGroup;

        mainDrawing.Children.Add(finalDrawing);
    }

    #endregion

    #region CreateImage
    private void CreateImage(System.Windows.Controls.Image img, DrawingGroup mainDrawing)
    {
        double x, y;
        CanvasHelper.TryGetPosition(img, out x, out y);

        // The transform's translation is folded into the position. Example: position (10,20) with
        // transform offset (5,5) gives (15,25).
        if (img.RenderTransform != null)
        {
            var matrix = img.RenderTransform.Value;
            if (!matrix.IsIdentity)
            {
                x += matrix.OffsetX;
                y += matrix.OffsetY;
            }
        }
        
        var rect = new Rect(x, y, img.Width, img.Height);
        var imageDrawing = new ImageDrawing(img.Source, rect);

        Drawing drawing = imageDrawing;
        if (img.RenderTransform != null)
        {
            var matrix = img.RenderTransform.Value;
            if (!matrix.IsIdentity)
            {
                var fullMatrix = img.RenderTransform.Value;
                // This is the linear part without translation. Identity means a pure translation,
                // which x and y already hold.
                var rotationOnlyMatrix = new Matrix(fullMatrix.M11, fullMatrix.M12, fullMatrix.M21, fullMatrix.M22, 0, 0);
                if (!rotationOnlyMatrix.IsIdentity)
                {
                    imageDrawing.Rect = new Rect(0, 0, img.Width, img.Height); // the position goes to the transform, so it is not rotated
                    drawing = new DrawingGroup()
                    {
                        Transform = new MatrixTransform(new Matrix(fullMatrix.M11, fullMatrix.M12, fullMatrix.M21, fullMatrix.M22, x, y)),
                        Children = { imageDrawing }
                    };
                }
            }
        }

        mainDrawing.Children.Add(drawing);
    }

    #endregion

    #region CreateRect

    /// <summary>
    /// The RenderTransform takes precedence. The LayoutTransform is used only when the
    /// RenderTransform is identity, and the two are never combined.
    /// </summary>
    private Matrix GetMatrixForShape(Shape s)
    {
        Matrix m;

        if (s.RenderTransform != null)
        {
            m = s.RenderTransform.Value;
            if (!m.IsIdentity)
                return s.RenderTransform.Value;
        }

        if (s.LayoutTransform != null)
        {
            m = s.LayoutTransform.Value;
            if (!m.IsIdentity)
                return s.LayoutTransform.Value;
        }

        return Matrix.Identity;
    }

    private void CreateRect(Rectangle rec, DrawingGroup mainDrawing)
    {
        double minX, minY;
        CanvasHelper.TryGetPosition(rec, out minX, out minY);

        // The position is multiplied by the inverse of the linear part. After the shape matrix is
        // applied later, the corner lands at the canvas position again. Example: scale 2 with
        // Canvas.Left 10 gives a rect at x 5, which is drawn at 10.
        if (minX != 0 || minY != 0)
        {
            Matrix m = GetMatrixForShape(rec);
            if (!m.IsIdentity)
            {                    
                m.Invert();

                double x = minX * m.M11 + minY * m.M21;
                double y = minX * m.M12 + minY * m.M22;

                minX = x;
                minY = y;
            }
        }


        double offset;

        if (rec.Stroke != null)
            offset = rec.StrokeThickness;
        else
            offset = 0;

        // The rect is inset by half the stroke on every side, so the stroke stays inside Width and
        // Height. Example: Width 100 with StrokeThickness 4 gives x + 2 and width 96, and the
        // stroke covers 0 to 100.
        double offsetDivided = offset/2;

        var rect = new Rect(offsetDivided + minX, offsetDivided + minY, Math.Max(0, rec.Width - offset), Math.Max(0, rec.Height - offset));

        // A shape no larger than its stroke collapses to zero and is skipped entirely, stroke
        // included. Example: Width 3 with stroke 4.
        if (rect.Width == 0 || rect.Height == 0)
            return;  // Draw nothing

        var rectGeometry = new RectangleGeometry(rect);
        
        if (rec.RadiusX != 0)
            rectGeometry.RadiusX = rec.RadiusX;

        if (rec.RadiusY != 0)
            rectGeometry.RadiusY = rec.RadiusY;

        // The position is already in the rect, so false keeps it out of the shape matrix.
        ApplyStylesToGeometryUsingBrushAndPen(rectGeometry, rec, mainDrawing, false); 

    }


    #endregion

    #region CreateEllipse
    private void CreateEllipse(Ellipse ell, DrawingGroup mainDrawing)
    {
        double minX, minY;
        CanvasHelper.TryGetPosition(ell, out minX, out minY);

        // Same inverse mapping as in CreateRect, so that the shape matrix brings the corner back
        // to the canvas position.
        if (minX != 0 || minY != 0)
        {
            Matrix m = GetMatrixForShape(ell);
            if (!m.IsIdentity)
            {
                m.Invert();

                double x = minX * m.M11 + minY * m.M21;
                double y = minX * m.M12 + minY * m.M22;

                minX = x;
                minY = y;
            }
        }


        double offset;
        
        if (ell.Stroke != null)
            offset = ell.StrokeThickness;
        else
            offset = 0;

        double offsetDivided = offset / 2;

        // Inset by half the stroke, as in CreateRect.
        var rect = new Rect(offsetDivided + minX, offsetDivided + minY, Math.Max(0, ell.Width - offset), Math.Max(0, ell.Height - offset));

        if (rect.Width == 0 || rect.Height == 0)
            return; // Draw nothing
        
        var ellGeometry = new EllipseGeometry(rect);
        ApplyStylesToGeometryUsingBrushAndPen(ellGeometry, ell, mainDrawing, false);
    }
    #endregion

    #region CreatePolygon
    private void CreatePolygon(Polygon poly, DrawingGroup mainDrawing)
    {
        // Fewer than two points draws nothing.
        if (poly.Points == null || poly.Points.Count < 2)
            return;

        PathGeometry geometry;
        // Reversing the points keeps the outline and only changes its winding, which affects
        // Nonzero filling.
        if (_geometrySettings.ForceCounterClockWisePointsOrder && IsGeometryDefinedClockWise(poly.Points))
            geometry = CreateGeometry(GeometryToCounterClockWise(poly.Points), true); // instead of reversing the order of lines - just reverse the order of points
        else
            geometry = CreateGeometry(poly.Points, true);

        ApplyStylesToGeometryUsingBrushAndPen(geometry, poly, mainDrawing, true);
    }

    private void CreateLine(Polyline line, DrawingGroup mainDrawing)
    {
        if (line.Points == null || line.Points.Count < 2)
            return;

        PathGeometry geometry;
        if (_geometrySettings.ForceCounterClockWisePointsOrder && IsGeometryDefinedClockWise(line.Points))
            geometry = CreateGeometry(GeometryToCounterClockWise(line.Points), false); // instead of reversing the order of lines - just reverse the order of points
        else                
            geometry = CreateGeometry(line.Points, false);

        ApplyStylesToGeometryUsingBrushAndPen(geometry, line, mainDrawing, true);
    }

    private void CreateLine(Line lin, DrawingGroup mainDrawing)
    {
        // The line's canvas position goes into the shape matrix, because the flag passed is true.
        var lineGeometry = new LineGeometry(new Point(lin.X1, lin.Y1), new Point(lin.X2, lin.Y2));
        ApplyStylesToGeometryUsingBrushAndPen(lineGeometry, lin, mainDrawing, true);
    }

    #endregion

    private void CreatePath(Path path, DrawingGroup mainDrawing)
    {
        // Cloned so that the FillRule changes and merging below never touch the Path's own Data,
        // which may also be frozen.
        ApplyStylesToGeometryUsingBrushAndPen(path.Data.Clone(), path, mainDrawing, true);
    }

    /// <summary>
    /// Returns true when the styles match, which is the merge condition. When checkDefaultPen is
    /// false, a match also needs no pen or no brush, so shapes with both a stroke and a fill never
    /// merge in that mode.
    /// </summary>
    private bool IsStyleDifferent(Pen defaultPen, Brush defaultBrush, GeometryDrawing lastGeometryDrawing, bool checkDefaultPen)
    {
        bool isTheSameStyle = false;

        if (checkDefaultPen)
        {
            if (IsPenTheSame(defaultPen, lastGeometryDrawing.Pen) && IsBrushTheSame(defaultBrush, lastGeometryDrawing.Brush))
                isTheSameStyle = true;
        }
        else
        {
            if (IsPenTheSame(defaultPen, lastGeometryDrawing.Pen) && IsBrushTheSame(defaultBrush, lastGeometryDrawing.Brush))
            {
                if (defaultPen == null || defaultBrush == null)
                    isTheSameStyle = true;
            }
        }

        return isTheSameStyle;
    }

    /// <summary>
    /// Depending on the style of the elements, element styles are set as styles of GeometryDrawings or of the DrawingGroup
    /// </summary>
    private void ApplyStylesToGeometryUsingBrushAndPen(Geometry geometry, Shape shape, DrawingGroup drawingGroup, bool checkDefaultPen)
    {
        Pen defaultPen = null;
        bool styleIsTheSame = false;

        if (shape.Stroke != null && drawingGroup.Transform != null && geometry is StreamGeometry)
        {
            var bounds = geometry.Bounds;
            if (bounds.Width == 0 && bounds.Height == 0)
                return;
        }

        // When the flag is true, the shape's points do not include its position, so the position
        // is added to the matrix offset. Any non-zero position then makes m non-identity, and the
        // shape is not merged.
        var m = GetMatrixForShape(shape);

        double x, y;
        CanvasHelper.TryGetPosition(shape, out x, out y);

        if (checkDefaultPen)
        {
            if (x != 0 || y != 0)
            {
                m = new Matrix(m.M11, m.M12, m.M21, m.M22, m.OffsetX + x, m.OffsetY + y);
            }
        }


        int penCount = -1;
        int brushCount = -1;

        Brush brush;
        bool hasOpacity;
        // Below full opacity, the fill and stroke are cloned with the shape opacity multiplied in,
        // leaving the source brushes untouched. Example: brush 0.8 with shape 0.5 gives 0.4. Such
        // shapes are neither counted nor merged.
        if (shape.Opacity < 1)
        {
            if (shape.Fill != null)
            {
                brush = shape.Fill.Clone();
                brush.Opacity *= shape.Opacity;
            }
            else
            {
                brush = null;
            }

            if (shape.Stroke != null)
            {
                defaultPen = new Pen(shape.Stroke.Clone(), shape.StrokeThickness);
                // Only values that differ from the Pen defaults (Flat, Miter, 10) are set.
                if (shape.StrokeStartLineCap != PenLineCap.Flat)
                    defaultPen.StartLineCap = shape.StrokeStartLineCap;
                if (shape.StrokeEndLineCap != PenLineCap.Flat)
                    defaultPen.EndLineCap = shape.StrokeEndLineCap;
                if (shape.StrokeDashCap != PenLineCap.Flat)
                    defaultPen.DashCap = shape.StrokeDashCap;
                if (shape.StrokeLineJoin != PenLineJoin.Miter)
                    defaultPen.LineJoin = shape.StrokeLineJoin;
                if (shape.StrokeMiterLimit != 10.0)
                    defaultPen.MiterLimit = shape.StrokeMiterLimit;

                defaultPen.Brush.Opacity *= shape.Opacity;
            }
            else
            {
                defaultPen = null;
            }

            hasOpacity = true;
        }
        else
        {
            brush = null;
            defaultPen = null;
            hasOpacity = false;
        }

        if (!hasOpacity)
        {
            // Solid strokes are keyed by PenSettings, so equal strokes share one Pen instance.
            // That lets IsPenTheSame and the counts match them.
            if (shape.Stroke != null)
            {
                if (shape.Stroke is System.Windows.Media.SolidColorBrush)
                {
                    var color = ((System.Windows.Media.SolidColorBrush)shape.Stroke).Color;
                    int currentValue;
                    // brushCount holds the stroke color here. A fill replaces it below, and only a
                    // fill color is written back at the end.
                    if (ColorUsageCounts.TryGetValue(color, out currentValue))
                        brushCount = currentValue + 1;
                    else
                    {
                        ColorUsageCounts.Add(color, 1);
                        brushCount = 1;
                    }

                    var styleInfo = new PenSettings(((System.Windows.Media.SolidColorBrush)shape.Stroke).Color,
                                                  shape.StrokeThickness, shape.StrokeStartLineCap, shape.StrokeEndLineCap,
                                                  shape.StrokeDashCap, shape.StrokeLineJoin, shape.StrokeMiterLimit);
                    if (_penCache.TryGetValue(styleInfo, out defaultPen))
                    {
                        // Every pen in _penCache is expected to have a PenUsageCounts entry;
                        // otherwise the indexer throws.
                        penCount = PenUsageCounts[defaultPen] + 1;
                    }
                    else
                    {
                        defaultPen = styleInfo.CreatePen();
                        _penCache.Add(styleInfo, defaultPen);
                        penCount = 1;
                    }
                }
                else
                {
                    // Non-solid strokes get a new pen every time, so they are never shared.
                    defaultPen = new Pen(shape.Stroke, shape.StrokeThickness);
                    if (shape.StrokeStartLineCap != PenLineCap.Flat)
                        defaultPen.StartLineCap = shape.StrokeStartLineCap;
                    if (shape.StrokeEndLineCap != PenLineCap.Flat)
                        defaultPen.EndLineCap = shape.StrokeEndLineCap;
                    if (shape.StrokeDashCap != PenLineCap.Flat)
                        defaultPen.DashCap = shape.StrokeDashCap;
                    if (shape.StrokeLineJoin != PenLineJoin.Miter)
                        defaultPen.LineJoin = shape.StrokeLineJoin;
                    if (shape.StrokeMiterLimit != 10.0)
                        defaultPen.MiterLimit = shape.StrokeMiterLimit;

                    var styleInfo = new PenSettings(defaultPen);
                    penCount = 1;
                }
            }
            else
            {
                defaultPen = null;
            }

            brush = shape.Fill;
            if (brush != null)
            {
                if (brush is System.Windows.Media.SolidColorBrush)
                {
                    var color = ((System.Windows.Media.SolidColorBrush)brush).Color;
                    int currentValue;
                    if (ColorUsageCounts.TryGetValue(color, out currentValue))
                        brushCount = currentValue + 1;
                    else
                        brushCount = 1;
                }

                // Only solid brushes can be reused in multiple elements
                else if (brush is System.Windows.Media.LinearGradientBrush)
                {
                    // Only Rectangle and Ellipse carry their position in the geometry. Their
                    // absolute gradient points are moved by the position, so the gradient follows
                    // the shape. Frozen brushes are used as they are.
                    if (shape is Rectangle || shape is Ellipse)
                    {
                        // We need to calculate the coordinates of the gradient correctly
                        var linearGradientBrush = brush as System.Windows.Media.LinearGradientBrush;
                        if (!linearGradientBrush.IsFrozen && linearGradientBrush.MappingMode == System.Windows.Media.BrushMappingMode.Absolute)
                        {
                            linearGradientBrush = linearGradientBrush.Clone();
                            brush = linearGradientBrush;

                            var translation = new Vector(x, y);
                            var brushTransform = linearGradientBrush.Transform;
                            if (brushTransform != null)
                            {
                                // The shift goes through the inverse of the brush transform's
                                // linear part, so that after the brush transform it equals the
                                // position. Example: brush scale 2 with position (10,0) moves the
                                // points by 5.
                                if (!brushTransform.Value.IsIdentity)
                                {
                                    // Apply the inverse transformation

                                    var inversedBrushTransform = brushTransform.Value;
                                    inversedBrushTransform.Invert();
                                    // now multiply by point 
                                    var newXValue = (translation.X * inversedBrushTransform.M11) + (translation.Y * inversedBrushTransform.M21);
                                    var newYValue = (translation.X * inversedBrushTransform.M12) + (translation.Y * inversedBrushTransform.M22);

                                    translation = new Vector(newXValue, newYValue);
                                }
                            }

                            linearGradientBrush.StartPoint += translation;
                            linearGradientBrush.EndPoint += translation;
                        }
                    }
                }
                else if (brush is System.Windows.Media.RadialGradientBrush)
                {
                    var translation = new Vector(x, y);

                    var radialGradientBrush = brush as System.Windows.Media.RadialGradientBrush;
                    if (!radialGradientBrush.IsFrozen && radialGradientBrush.MappingMode == System.Windows.Media.BrushMappingMode.Absolute)
                    {
                        radialGradientBrush = radialGradientBrush.Clone();
                        brush = radialGradientBrush;

                        var brushTransform = radialGradientBrush.Transform;
                        if (brushTransform != null)
                        {
                            if (!brushTransform.Value.IsIdentity)
                            {
                                // Apply the inverse transformation

                                var inversedBrushTransform = brushTransform.Value;
                                inversedBrushTransform.Invert();
                                // now multiply by point 
                                var newXValue = (translation.X * inversedBrushTransform.M11) + (translation.Y * inversedBrushTransform.M21);
                                var newYValue = (translation.X * inversedBrushTransform.M12) + (translation.Y * inversedBrushTransform.M22);

                                translation = new Vector(newXValue, newYValue);
                            }
                        }

                        radialGradientBrush.Center += translation;
                        radialGradientBrush.GradientOrigin += translation;
                    }
                }
            }
        }

        // Only opaque shapes without their own matrix are merged. Every other shape gets its own
        // GeometryDrawing.
        if (!hasOpacity && _geometrySettings.CombineGeometries && m.IsIdentity)
        {
            // Combine-all joins the first earlier drawing with the same style anywhere in the
            // image, so stacking order between different styles is not kept.
            if (_geometrySettings.CombineAllSameIntoOneGeometry)
            {
                foreach (var oneGeometryDrawing in CombinedDrawings)
                {
                    if (IsStyleDifferent(defaultPen, brush, oneGeometryDrawing, _geometrySettings.CombineElementWithPenAndBrush)) // this function compares styles to see if the geometry should be added to the existing GeometryDrawing
                    {                            
                        StreamGeometry streamGeometry;
                        if (!(geometry is StreamGeometry))
                            streamGeometry = StreamGeometryConverter.ToStreamGeometry(geometry);
                        else
                            streamGeometry = geometry as StreamGeometry;

                        // Merged geometries get EvenOdd. The first geometry in each group gets
                        // Nonzero.
                        streamGeometry.FillRule = FillRule.EvenOdd;
                        
                        ((GeometryGroup)oneGeometryDrawing.Geometry).Children.Add(streamGeometry);
                        styleIsTheSame = true;
                        break;
                    }
                }

                if (!styleIsTheSame)
                {
                    var newGeometryDrawing = new GeometryDrawing();

                    if (brush != null)
                        newGeometryDrawing.Brush = brush;

                    if (defaultPen != null)
                        newGeometryDrawing.Pen = defaultPen;

                    var geometryGroup = new GeometryGroup();
                    geometryGroup.FillRule = FillRule.Nonzero;

                    StreamGeometry streamGeometry;
                    if (!(geometry is StreamGeometry))
                        streamGeometry = StreamGeometryConverter.ToStreamGeometry(geometry);
                    else
                        streamGeometry = geometry as StreamGeometry;

                    streamGeometry.FillRule = FillRule.Nonzero;
                    geometryGroup.Children.Add(streamGeometry);

                    newGeometryDrawing.Geometry = geometryGroup;

                    CombinedDrawings.Add(newGeometryDrawing);

                    // Only new drawings go into the tree. Merged geometry appears through the
                    // drawing it joined.
                    AddDrawingToDrawingGroup(drawingGroup, newGeometryDrawing, shape);
                }
            }
            else
            {
                // Only consecutive shapes merge. _lastGeometryDrawing is the last drawing created
                // in this group and is reset at every canvas boundary.
                if (_lastGeometryDrawing != null && _lastGeometryDrawing.Geometry is GeometryGroup)
                    styleIsTheSame = IsStyleDifferent(defaultPen, brush, _lastGeometryDrawing, _geometrySettings.CombineElementWithPenAndBrush);

                if (styleIsTheSame)
                {
                    var geometryGroup = _lastGeometryDrawing.Geometry as GeometryGroup;

                    StreamGeometry streamGeometry;
                    if (!(geometry is StreamGeometry))
                        streamGeometry = StreamGeometryConverter.ToStreamGeometry(geometry);
                    else
                        streamGeometry = geometry as StreamGeometry;

                    streamGeometry.FillRule = FillRule.EvenOdd;

                    geometryGroup.Children.Add(streamGeometry);
                }
                else
                {
                    if (_lastGeometryDrawing != null && _lastGeometryDrawing.Geometry is GeometryGroup)
                    {
                        var lastGeometryGroup = _lastGeometryDrawing.Geometry as GeometryGroup;
                        // A previous group that received no merges is unwrapped to its single
                        // geometry. It is then no longer a GeometryGroup, so nothing merges into
                        // it later.
                        if (lastGeometryGroup.Children.Count == 1)
                        {
                            var oldGeometry = lastGeometryGroup.Children[0];  // Set child as geometry instead of setting group as geometry
                            lastGeometryGroup.Children.Clear();
                            _lastGeometryDrawing.Geometry = oldGeometry;
                        }
                    }


                    var newGeometryDrawing = new GeometryDrawing();

                    if (brush != null)
                        newGeometryDrawing.Brush = brush;

                    if (defaultPen != null)
                        newGeometryDrawing.Pen = defaultPen;


                    if (geometry != null)
                    {
                        var geometryGroup = new GeometryGroup();
                        geometryGroup.FillRule = FillRule.Nonzero;

                        StreamGeometry streamGeometry;
                        if (!(geometry is StreamGeometry))
                            streamGeometry = StreamGeometryConverter.ToStreamGeometry(geometry);
                        else
                            streamGeometry = geometry as StreamGeometry;

                        streamGeometry.FillRule = FillRule.Nonzero;
                        geometryGroup.Children.Add(streamGeometry);

                        newGeometryDrawing.Geometry = geometryGroup;
                    }


                    AddDrawingToDrawingGroup(drawingGroup, newGeometryDrawing, shape);

                    // The new drawing becomes the next merge target.
                    _lastGeometryDrawing = newGeometryDrawing;
                }
            }
        }
        else if (geometry != null)
        {
            var newGeometryDrawing = new GeometryDrawing();

            if (brush != null)
                newGeometryDrawing.Brush = brush;

            if (defaultPen != null)
                newGeometryDrawing.Pen = defaultPen;


            if (_geometrySettings.ConvertToStreamGeometry)
            {
                if (!(geometry is StreamGeometry))
                    newGeometryDrawing.Geometry = StreamGeometryConverter.ToStreamGeometry(geometry);
                else
                    newGeometryDrawing.Geometry = geometry as StreamGeometry;
            }
            else
            {
                newGeometryDrawing.Geometry = geometry;
            }
            


            if (!m.IsIdentity) // a transform, or a position that is not applied to the points
            {
                var drawingGroupWithShape = new DrawingGroup();
                drawingGroupWithShape.Children.Add(newGeometryDrawing);
                drawingGroupWithShape.Transform = new MatrixTransform(m);

                AddDrawingToDrawingGroup(drawingGroup, drawingGroupWithShape, shape);
            }
            else
            {
                AddDrawingToDrawingGroup(drawingGroup, newGeometryDrawing, shape);
            }
        }

        // Counts are written only when a new drawing was created, so merged shapes do not raise
        // them. Only solid fill colors are counted.
        if (!styleIsTheSame)
        {
            // Count pens and brushes
            if (defaultPen != null && penCount != -1)
            {
                PenUsageCounts[defaultPen] = penCount;
            }
            if (brush != null && brushCount != -1)
            {
                if (brush is System.Windows.Media.SolidColorBrush)
                    ColorUsageCounts[((System.Windows.Media.SolidColorBrush)brush).Color] = brushCount;
            }
        }
    }

    private void AddDrawingToDrawingGroup(DrawingGroup drawingGroup, Drawing geometryDrawing, Shape shape)
    {
        string elementKey;
        // Named shapes register the drawing made for them. Dictionary.Add throws if two shapes
        // share a name. Shapes merged into an earlier drawing are not registered.
        if (ShapeNames != null && ShapeNames.TryGetValue(shape, out elementKey))
        {
            NamedDrawings.Add(elementKey, geometryDrawing);
            DrawingNames.Add(geometryDrawing, elementKey);
        }

        if (shape.Clip != null)
        {
            // A drawing that is already a group, such as a transformed shape, takes the clip
            // itself. Otherwise the drawing is wrapped in a new group.
            var drawingGroupWithClip = geometryDrawing as DrawingGroup;
            if (drawingGroupWithClip == null)
            {
                drawingGroupWithClip = new DrawingGroup();
                drawingGroupWithClip.Children.Add(geometryDrawing);
                geometryDrawing = drawingGroupWithClip;
            }

            drawingGroupWithClip.ClipGeometry = shape.Clip;
        }


        drawingGroup.Children.Add(geometryDrawing);
    }

    /// <summary>
    /// The first point starts the figure and the rest form one PolyLineSegment. Closed is true for
    /// polygons. An empty or null collection gives null.
    /// </summary>
    private PathGeometry CreateGeometry(PointCollection points, bool closed)
    {
        if (points == null || points.Count == 0)
            return null;

        var pc2 = new PointCollection(points.Count - 1);
        for (int i = 1; i < points.Count; i++) // Not the first point
        {
            pc2.Add(points[i]);
        }

        var psl = new PolyLineSegment();
        psl.Points = pc2;
        psl.IsSmoothJoin = true;

        var pathFigure = new PathFigure();
        pathFigure.StartPoint = points[0];
        pathFigure.Segments.Add(psl);
        pathFigure.IsClosed = closed;

        var geometry = new PathGeometry {Figures = {pathFigure}};

        return geometry;
    }

    private bool IsPenTheSame(Pen p1, Pen p2)
    {
        if (p1 == null || p2 == null)
        {
            if (p1 == null && p2 == null)
                return true;
            return false;
        }

        if (IsBrushTheSame(p1.Brush, p2.Brush) &&
            IsDoubleEqual(p1.Thickness, p2.Thickness) &&
            p1.StartLineCap == p2.StartLineCap &&
            p1.EndLineCap == p2.EndLineCap &&
            p1.DashCap == p2.DashCap &&
            p1.LineJoin == p2.LineJoin &&
            p1.MiterLimit == p2.MiterLimit)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Only solid brushes can match, by color and opacity. Two gradient brushes never match, even
    /// when they are the same instance.
    /// </summary>
    private bool IsBrushTheSame(Brush b1, Brush b2)
    {
        if (b1 == null || b2 == null)
        {
            if (b1 == null && b2 == null)
                return true;
            return false;
        }

        if (b1 is System.Windows.Media.SolidColorBrush && b2 is System.Windows.Media.SolidColorBrush)
        {
            var c1 = b1 as System.Windows.Media.SolidColorBrush;
            var c2 = b2 as System.Windows.Media.SolidColorBrush;

            if (c1.Color == c2.Color && c1.Opacity == c2.Opacity)
                return true;

            return false;
        }

        return false;
    }

    private static bool IsDoubleEqual(double x, double y)
    {
        if (x == y)
            return true;

        // Tolerance relative to machine epsilon, with 10 added so that values near zero still get
        // a small absolute margin. Example: 1 and 1 + 1e-15 give an epsilon of about 2.66e-15, so
        // they are equal.
        double epsilon = (Math.Abs(x) + Math.Abs(y) + 10.0) * 2.2204460492503131E-16;
        var delta = x - y;
        return (-epsilon < delta) && (epsilon > delta);
    }

    /// <summary>
    /// Reverses the order of points in PointCollection.
    /// </summary>
    private PointCollection GeometryToCounterClockWise(PointCollection originalPoints)
    {
        if (originalPoints == null || originalPoints.Count == 0)
            return null;

        var pc = new PointCollection(originalPoints.Count);
        for (int i = originalPoints.Count - 1; i >= 0; i--) // Last point
        {
            pc.Add(originalPoints[i]);
        }

        return pc;
    }

    /// <summary>
    /// Sums the cross products of consecutive edge pairs. Example: (0,0), (1,0), (0,1) sums to +3,
    /// so false; the reverse order sums to −3, so true. Fewer than three points is never clockwise.
    /// </summary>
    private bool IsGeometryDefinedClockWise(PointCollection points)
    {
        double sum = 0.0;
        int n = points.Count;
        if (n < 3)
        {
            return false;
        }

        for (int i = 0; i < n; ++i)
        {
            int j = (i + 1) % n;
            int k = (i + 2) % n;

            double z = (points[j].X - points[i].X) * (points[k].Y - points[j].Y);
            z -= (points[j].Y - points[i].Y) * (points[k].X - points[j].X);
            sum += z;
        }

        if (sum < 0)
            return true; // Geometry is defined in clock wise order

        return false;
    }
}
