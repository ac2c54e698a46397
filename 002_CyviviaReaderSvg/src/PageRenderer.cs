using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Markup;
using System.Windows.Shapes;
using Cyvivia.Common.ReaderSvg;

/// <summary>
/// Converts a Canvas tree from the SVG reader into a DrawingImage, optionally merging shapes with
/// equal pen and brush into shared GeometryDrawings. It also records how often each solid colour
/// and each cached Pen is used, and maps SVG element IDs to the created drawings.
/// </summary>
internal class PageRenderer
{
    private const string __SizePreserverRectangleId = "__SizePreserverRectangle";

    private System.Windows.Controls.Image _image;
    /// <summary>
    /// This is the drawing the next opaque shape may be merged into. It is cleared at the start of
    /// every DrawingGroup and after each nested Canvas, so merging of consecutive shapes never
    /// crosses a group boundary.
    /// </summary>
    private GeometryDrawing _lastOpaqueGeometryDrawing;
    /// <summary>
    /// Keyed by stroke style, so shapes with equal solid strokes share one Pen instance. That same
    /// instance is the key in PenCounts.
    /// </summary>
    private Dictionary<PenStyle, Pen> _cachedPens;

    // List of creted pens. Key is the pen and value is a count how many geometries are used that pen.
    public Dictionary<Pen, int> PenCounts;

    // List of brushes used by any geometry in the image (no repeats).
    // Key is the brush material color and value is a count how many geometries are used that brush material color.
    public Dictionary<Color, int> ColorCounts;

    // List of all drawing objects (GeometryDrawing) with their IDs (of Path objects)
    // Key is ID
    public Dictionary<string, object> DrawingsByName;

    public Dictionary<object, string> NamesByDrawing;
    /// <summary>
    /// Only read in this class. When set, each source shape found in it is registered in
    /// DrawingsByName and NamesByDrawing, and a duplicate ID makes Dictionary.Add throw.
    /// </summary>
    public Dictionary<object, string> NamesByShape;

    /// <summary>
    /// Used only with CombineAllSameIntoOneGeometry. RenderCanvasToImage creates a fresh list, so
    /// merging spans one image but never two.
    /// </summary>
    public List<GeometryDrawing> CombinedDrawings;

    public string UnprocessedReport; // Warnings for object that cannot fully support current settings

    public event ProgressChangedEventHandler ProgressChanged;

    private int _startProgressResult, _progressResult, _currentProgressPercent;

    private GeometrySettings _geometrySettings;
    public GeometrySettings Settings
    {
        get { return _geometrySettings; }
        set { _geometrySettings = value; }
    }

    /// <summary>
    /// Constructor
    /// </summary>
    public PageRenderer()
    {
        _cachedPens = new Dictionary<PenStyle, Pen>();

        PenCounts = new Dictionary<Pen, int>();
        ColorCounts = new Dictionary<Color,int>();
    }

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="settings"></param>
    public PageRenderer(GeometrySettings settings)
        : this()
    {
        _geometrySettings = settings;
    }

    /// <summary>
    /// Sets the dictionaries that are used to count the usage of colors and pens.
    /// </summary>
    /// <param name="colorCounts">Dictionary with color usage counts</param>
    /// <param name="penCounts">Dictionary with pen usage counts</param>
    public void RestoreCounts(Dictionary<Color, int> colorCounts, Dictionary<Pen, int> penCounts)
    {
        // The dictionaries are taken by reference, not copied. The caller sees every count
        // recorded here, and ResetCaches also empties the caller's dictionaries.
        PenCounts = penCounts;
        ColorCounts = colorCounts;
    }

    /// <summary>
    /// Clears all the stored resources so they can be used again.
    /// When this method is called, make sure the Geometries that use pen objects in PenUsage USE ANOTHER INSTANCE of the pens.
    /// </summary>
    public void ResetCaches()
    {
        // The pen cache and the counts are cleared together, so no cached pen survives without its
        // count entry being cleared as well.
        _cachedPens.Clear();
        PenCounts.Clear();
        ColorCounts.Clear();

        if (CombinedDrawings != null)
            CombinedDrawings.Clear();
    }


    /// <summary>
    /// Converts a Viewbox object to a Image object. The Viewbox needs to contain at least one element that will be converted.
    /// </summary>
    /// <param name="svgViewBox">Viewbox with element that need to be converted to a image.</param>
    /// <returns>Returns the resulting Image or null when the Viewbox does not contain a Canvas.</returns>
    public System.Windows.Controls.Image ConvertViewbox(Viewbox svgViewBox, bool preserveSize)
    {
        // Only a Viewbox whose direct child is a Canvas is converted; anything else returns null.
        if (svgViewBox == null || svgViewBox.Child == null || !(svgViewBox.Child is Canvas)) 
            return null;

        var svgConverter = svgViewBox.Child as Canvas;
        return RenderCanvasToImage(svgConverter, preserveSize);
    }


    /// <summary>
    /// Converts a Canvas object to a Image object. The Canvas needs to contain at least one element that will be converted.
    /// </summary>
    /// <param name="svgCanvas">Canvas with element that need to be converted to an image.</param>
    /// <returns></returns>
    public System.Windows.Controls.Image RenderCanvasToImage(Canvas svgCanvas, bool preserveSize)
    {
        DrawingImage imageSource = null;

        // An empty or hidden canvas returns null rather than an empty Image.
        if (svgCanvas == null || svgCanvas.Children.Count == 0 || svgCanvas.Visibility != Visibility.Visible)
            return null;
  
        // The total is counted only when a handler is attached, because
        // ShowDrawingProcessingProgress returns early otherwise.
        if (ProgressChanged != null)
        {
            _startProgressResult = CanvasLayout.CountNestedChildren(svgCanvas);
            _progressResult = 0;
        }

        UnprocessedReport = ""; // Warnings for object that cannot fully support current settings

        _image = new System.Windows.Controls.Image();
        _image.Stretch = Stretch.Uniform;

        // Created per call, so geometries are combined within this image only. When the setting is
        // off, the list is left as it was.
        if (_geometrySettings.CombineAllSameIntoOneGeometry)
        {
            CombinedDrawings = new List<GeometryDrawing>();
        }

        // DrawingsByName is emptied in place, so a reference held by a caller stays valid.
        // NamesByDrawing is replaced by a new instance.
        if (DrawingsByName == null)
            DrawingsByName = new Dictionary<string, object>();
        else
            DrawingsByName.Clear();


        NamesByDrawing = new Dictionary<object, string>(); // key = created object; value = original Svg object ID


        if (svgCanvas != null && svgCanvas.Children.Count > 0)
        {
            imageSource = new DrawingImage();

            bool addPreserverRect = preserveSize;
            bool useRootElementSize = !Settings.IgnoreRootElementSize;

            // If Svg size is ignored then do not add the RectangleGeometry and also try to see if the first children is Canvas.
            // If the Canvas is found then use that as root element.
            if (Settings.IgnoreRootElementSize)
            {
                addPreserverRect = false;

                // Only the first child is checked. If it is a Canvas, the other children of the
                // root are not converted.
                var firstChildCanvas = svgCanvas.Children[0] as Canvas;
                if (firstChildCanvas != null)
                    svgCanvas = firstChildCanvas;
            }

            var canvasDrawing = BuildDrawingGroup(svgCanvas, useRootElementSize);

            if (addPreserverRect)
            {
                // Insert a very tiny not noticeable drawing that just preserves the size
                // When DrawingImage is created then it measures the Drawing object - if the Drawing group is emtpy then the size of the image is set to 1,1
                // By adding a very small size in the brackground, the size is preserved
                var rect = new RectangleGeometry(new Rect(0, 0, svgCanvas.Width, svgCanvas.Height));

                // Use transparent Pen and Brush so this additional path will not be noticed
                var sizePreseverDrawingPath = new GeometryDrawing();
                // A zero-thickness transparent pen and no brush keep the rectangle invisible while
                // it still counts toward the bounds. A 100 by 50 canvas yields Rect(0, 0, 100,
                // 50).
                sizePreseverDrawingPath.Pen = new Pen(Brushes.Transparent, 0);
                sizePreseverDrawingPath.Geometry = rect;

                // Shape IDs were registered during BuildDrawingGroup, so an SVG element with this
                // same ID makes Add throw.
                DrawingsByName.Add(__SizePreserverRectangleId, sizePreseverDrawingPath);
                NamesByDrawing.Add(sizePreseverDrawingPath, __SizePreserverRectangleId);
                
                // Index 0 puts it first, so it is drawn below every shape.
                canvasDrawing.Children.Insert(0, sizePreseverDrawingPath);
            }
            else
            {
                // We need to remove Transform because the transform is needed for the Width and Height.
                // However, if we do not ignore the RootElementSize than the transform was already written into the XAML as RenderTransform and the transform on DrawingGroup are not needed.

                canvasDrawing.Transform = null;
            }

            imageSource.Drawing = canvasDrawing;

            // A failed Freeze, e.g. when some contained object cannot be frozen, is ignored, and
            // the image stays unfrozen.
            if (Settings.IsFrozen)
            {
                try
                {
                    imageSource.Freeze();
                }
                catch
                {
                }
            }
        }

        _image.Source = imageSource;

        return _image;
    }

    /// <summary>
    /// Nested canvases always get their own position and transform applied.
    /// </summary>
    internal DrawingGroup BuildDrawingGroup(Canvas canvasObj)
    {
        return BuildDrawingGroup(canvasObj, true);
    }

    /// <summary>
    /// Creates a DrawingGroup from specified canvas.
    /// </summary>
    /// <param name="canvasObj"></param>
    /// <returns></returns>
    private DrawingGroup BuildDrawingGroup(Canvas canvasObj, bool useRootElementSize)
    {
        FrameworkElement curSVGElem;

        var drawingGroup = new DrawingGroup();


        if (canvasObj.Clip != null)
            drawingGroup.ClipGeometry = canvasObj.Clip;

        // A hidden canvas still yields a group, but an empty one; the caller drops groups without
        // children.
        if (canvasObj == null || canvasObj.Visibility != Visibility.Visible)
            return drawingGroup;

        _lastOpaqueGeometryDrawing = null;

        if (useRootElementSize)
        {
            // Add transform for the size
            AddCanvasSize(drawingGroup, canvasObj);
        }

        // Go through all children and convert them to matching Avalon objects
        foreach (object curChildObj in canvasObj.Children)
        {
            curSVGElem = curChildObj as FrameworkElement;

            // Children that are not FrameworkElements have no Visibility and are always processed.
            if (curSVGElem == null || curSVGElem.Visibility == Visibility.Visible)
            {
                if (curChildObj is Canvas)
                {
                    var group = BuildDrawingGroup(curChildObj as Canvas);
                    _lastOpaqueGeometryDrawing = null; // Shapes after the child canvas are not merged into its drawings

                    // Do not add Drawing Groups that do not have any children
                    if (!(group is DrawingGroup && ((DrawingGroup)group).Children.Count == 0))
                        drawingGroup.Children.Add(group);
                }
                else if (curChildObj is System.Windows.Shapes.Path)
                {
                    AddSvgPath(curChildObj as System.Windows.Shapes.Path, drawingGroup);
                }
                else if (curChildObj is System.Windows.Shapes.Polyline) // Convert to PathGeometry and add it
                {
                    AddSvgPolyline(curChildObj as System.Windows.Shapes.Polyline, drawingGroup);
                }
                else if (curChildObj is System.Windows.Shapes.Line) // Convert to LineGeometry and add it
                {
                    AddSvgLine(curChildObj as System.Windows.Shapes.Line, drawingGroup);
                }
                else if (curChildObj is System.Windows.Shapes.Polygon) // Convert to PathGeometry and add it
                {
                    AddSvgPolygon(curChildObj as System.Windows.Shapes.Polygon, drawingGroup);
                }
                else if (curChildObj is System.Windows.Shapes.Ellipse) // Convert to EllipseGeometry and add it
                {
                    AddSvgEllipse(curChildObj as System.Windows.Shapes.Ellipse, drawingGroup);
                }
                else if (curChildObj is System.Windows.Shapes.Rectangle) // Convert to RectangleGeometry and add it
                {
                    AddSvgRectangle(curChildObj as System.Windows.Shapes.Rectangle, drawingGroup);
                }
                else if (curChildObj is System.Windows.Controls.TextBlock) // Convert to Geomtry and add it
                {
                    if (_geometrySettings.GeometryTextExport != GeometryTextExportType.RemoveText)
                    {
                        AddSvgTextBlock(curChildObj as System.Windows.Controls.TextBlock, drawingGroup);
                    }
                }
                else if (curChildObj is System.Windows.Controls.Image)
                {
                    AddSvgImage(curChildObj as System.Windows.Controls.Image, drawingGroup);
                }
                else
                {
                    // Unsupported elements are left out of the drawing but serialised into
                    // UnprocessedReport, so the caller can see what was lost.
                    UnprocessedReport += "Unprocessed: " + curChildObj.GetType().Name + ": " + XamlWriter.Save(curChildObj) + Environment.NewLine;
                }

                // Called once per visible child, including nested canvases. Hidden children are
                // not counted.
                ShowDrawingProcessingProgress();
            }
        }

        return drawingGroup;
    }





    /// <summary>
    /// Calls ProgressChanged event if needed.
    /// </summary>
    private void ShowDrawingProcessingProgress()
    {
        if (ProgressChanged == null)
            return;

        // Integer percentage: 3 of 8 processed gives 37. The count is read before the increment,
        // so the first child reports 0, and the event fires only when the percentage changes.
        int progressPercent = _progressResult * 100 / _startProgressResult;
        if (progressPercent != _currentProgressPercent)
        {
            ProgressChanged(this, new ProgressChangedEventArgs(progressPercent, null));
            _currentProgressPercent = progressPercent;
        }

        _progressResult++;
    }

    /// <summary>
    /// Adds translation to drawingGroup related to size and translation of corresponding Canvas.
    /// </summary>
    /// <param name="drawingGroup">DrawingGroup object that will be itranslated</param>
    /// <param name="canvasObj">Canvas that defines the translation. From this canvas the Width, Height and Left and Top (Canvas.GetLeft and Canvas.GetTop) are used.</param>
    private void AddCanvasSize(DrawingGroup drawingGroup, Canvas canvasObj)
    {
        // Apply the RenderTransform and LayoutTransform of the canvas
        if (canvasObj.RenderTransform != null)
        {
            // The transforms are cloned, so changes made below to the group's transform never
            // reach the source canvas.
            var matrix = canvasObj.RenderTransform.Value;
            if (!matrix.IsIdentity)
                drawingGroup.Transform = canvasObj.RenderTransform.Clone();
        }

        if (canvasObj.LayoutTransform != null)
        {
            var matrix = canvasObj.LayoutTransform.Value;
            // The two are combined as RenderTransform followed by LayoutTransform, e.g. a 2x scale
            // first and then a 90-degree rotation.
            if (!matrix.IsIdentity)
                drawingGroup.Transform = drawingGroup.Transform == null ? canvasObj.LayoutTransform.Clone() : new MatrixTransform(drawingGroup.Transform.Value * matrix);
        }

        double x, y;
        CanvasLayout.TryGetPosition(canvasObj, out x, out y);

        // The position is applied after the transforms, so they do not scale it. Left 10 with a 2x
        // scale moves the group by 10, not 20.
        if (x != 0 || y != 0) // Translate element
        {
            if (drawingGroup.Transform == null)
            {
                drawingGroup.Transform = new TranslateTransform(x, y);
            }
            else
            {
                if (drawingGroup.Transform is MatrixTransform)
                {
                    var matrixTrans = drawingGroup.Transform as MatrixTransform;
                    var matrix = matrixTrans.Matrix;

                    matrix.OffsetX += x;

                    matrix.OffsetY += y;

                    matrixTrans.Matrix = matrix; // We need to assing matrix back because matrix is value type
                }
                else if (drawingGroup.Transform is TransformGroup)
                {
                    ((TransformGroup)drawingGroup.Transform).Children.Add(new TranslateTransform(x, y));
                }
                else if (drawingGroup.Transform is TranslateTransform)
                {
                    var translateTransform = drawingGroup.Transform as TranslateTransform;
                    // When the RenderTransform is a plain TranslateTransform, both shifts add up:
                    // X 5 with Left 10 gives 15.
                    translateTransform.X += x;
                    translateTransform.Y += y;
                }
                else // Cannot set TranslateTransform to other transforms - create a new TransformGroup and add old Transform and new translate transform
                {
                    var oldTransform = drawingGroup.Transform;
                    drawingGroup.Transform = null;  // Remove from old DrawingGroup

                    var transformGroup = new TransformGroup();
                    transformGroup.Children.Add(oldTransform);
                    transformGroup.Children.Add(new TranslateTransform(x, y));

                    drawingGroup.Transform = transformGroup;
                }
            }
        }
    }

    /// <summary>
    /// Adds an image (like SVG <image ...>) to the specified DrawingGroup.
    /// </summary>
    /// <param name="imageObj">Svg image object</param>
    /// <param name="drawingGroup">DrawingGroup where image is added. DrawingGroup is based on SVG Canvas element</param>
    private void AddSvgImage(System.Windows.Controls.Image imageObj, System.Windows.Media.DrawingGroup drawingGroup)
    {
        double xPos, yPos;

        // Only RenderTransform is considered for images; LayoutTransform has no effect here.
        CanvasLayout.TryGetPosition(imageObj, out xPos, out yPos);

        if (imageObj.RenderTransform != null && !imageObj.RenderTransform.Value.IsIdentity) // When no transform is applied then elements related properites are not changed
        {
            // The transform's offset is folded into the position once, so it is not applied a
            // second time when the linear part is used below.
            xPos += imageObj.RenderTransform.Value.OffsetX;
            yPos += imageObj.RenderTransform.Value.OffsetY;
        }

        var imageRect = new Rect(xPos, yPos, imageObj.Width, imageObj.Height);


        var imageDrawing = new ImageDrawing(imageObj.Source, imageRect);
        Drawing drawingImageAdded = imageDrawing;

        // Now apply the rotation if defined
        if (imageObj.RenderTransform != null && !imageObj.RenderTransform.Value.IsIdentity)
        {
            var matrix = imageObj.RenderTransform.Value;

            // We need to create a new matrix without the Translate values
            var newMatrix = new Matrix(matrix.M11, matrix.M12, matrix.M21, matrix.M22, 0, 0);

            // With a rotation, scale or skew, the image is drawn at the origin and the full
            // matrix, carrying the combined position, moves it. A 90-degree rotation with Left 10,
            // Top 20 and offset 5,0 gives Matrix(0, 1, -1, 0, 15, 20). A pure translation keeps
            // the plain ImageDrawing at the shifted rect.
            if (!newMatrix.IsIdentity)
            {
                imageDrawing.Rect = new Rect(0, 0, imageObj.Width, imageObj.Height); // the position goes to the transform, so it is not rotated
                var imageDrawingGroup = new DrawingGroup()
                {
                    Transform = new MatrixTransform(new Matrix(matrix.M11, matrix.M12, matrix.M21, matrix.M22, xPos, yPos)),
                    Children = { imageDrawing }
                };

                drawingImageAdded = imageDrawingGroup;
            }
        }

        drawingGroup.Children.Add(drawingImageAdded);
    }

    /// <summary>
    /// Adds a rectangle (like SVG <rect ...>) to the specified DrawingGroup.
    /// </summary>
    /// <param name="rectangle">Svg rectangle object</param>
    /// <param name="drawingGroup">DrawingGroup where rectangle is added. DrawingGroup is based on SVG Canvas element</param>
    private void AddSvgRectangle(System.Windows.Shapes.Rectangle rectangle, System.Windows.Media.DrawingGroup drawingGroup)
    {
        // We take settings for Pen and Fill from the Rectangle object so this information does not need to be supplemented
        double xPos, yPos;

        // Get Rectangle position
        CanvasLayout.TryGetPosition(rectangle, out xPos, out yPos);

        // Always take only offset from the transform
        // Because we then multiply it with a invertet transform,
        // we will get translation without any other transforms
        if (xPos != 0 || yPos != 0)
        {
            // AddGeometryPathToDrawing later wraps the rectangle in this transform, so the
            // position is mapped through the linear part of the inverse first. Left 10 with a 2x
            // scale becomes 5, which the scale turns back into 10. A non-invertible transform,
            // such as a zero scale, makes Invert throw.
            Matrix matrixTransform = GetElementTransformMatrix(rectangle);
            if (!matrixTransform.IsIdentity)
            {
                matrixTransform.Invert();
                double transformXPos = xPos * matrixTransform.M11 + yPos * matrixTransform.M21;
                double transformYPos = xPos * matrixTransform.M12 + yPos * matrixTransform.M22;

                xPos = transformXPos;
                yPos = transformYPos;
            }
        }

        double lineWidthSize;
        if (rectangle.Stroke != null)
            lineWidthSize = rectangle.StrokeThickness;
        else
            lineWidthSize = 0;

        // The stroke is centred on the edge. Thickness 4 on a 20 by 10 rectangle gives Rect(x+2,
        // y+2, 16, 6), whose outer stroke edge again spans 20 by 10.
        double diameterModifier = lineWidthSize / 2;

        // Shapes usually draw 1/2 of the stroke thikness outside the geometry, however, WPF increases the size of Rectangle also for half of the stroke thickness
        // We need to subtract this additional size because we also add StrokeThickness
        double width = Math.Max(0, rectangle.Width - lineWidthSize);
        double height = Math.Max(0, rectangle.Height - lineWidthSize);

        var rect = new Rect(diameterModifier + xPos, diameterModifier + yPos, width, height);

        // If the stroke is at least as thick as the shape, no inner area is left, and the shape is
        // dropped, stroke included.
        if (rect.Size.IsEmpty || rect.Width == 0 || rect.Height == 0)
            return;

        var rectElement = new System.Windows.Media.RectangleGeometry(rect);

        // Apply radiused-edges if specified
        if (rectangle.RadiusX != 0) rectElement.RadiusX = rectangle.RadiusX;
        if (rectangle.RadiusY != 0) rectElement.RadiusY = rectangle.RadiusY;


        // Add rect to avalon canvas
        AddGeometryPathToDrawing(rectElement, rectangle, drawingGroup);
    }


    /// <summary>
    /// Adds a ellipse (like SVG <ellipse ...>) to the specified DrawingGroup.
    /// </summary>
    /// <param name="ellipse">Svg ellipse object</param>
    /// <param name="drawingGroup">DrawingGroup where ellipse is added. DrawingGroup is based on SVG Canvas element</param>
    private void AddSvgEllipse(System.Windows.Shapes.Ellipse ellipse, System.Windows.Media.DrawingGroup drawingGroup)
    {
        // We take settings for Pen and Fill from the Ellipse object so this information does not need to be supplemented
        double xPos, yPos;

        // Get Ellipse position
        CanvasLayout.TryGetPosition(ellipse, out xPos, out yPos);

        // Always take only offset from the transform
        // Because we then multiply it with a invertet transform,
        // we will get translation without any other transforms
        if (xPos != 0 || yPos != 0)
        {
            // Same position mapping as for rectangles, for the same reason.
            var matrixTransform = GetElementTransformMatrix(ellipse);
            if (!matrixTransform.IsIdentity)
            {
                matrixTransform.Invert();
                double transformXPos = xPos * matrixTransform.M11 + yPos * matrixTransform.M21;
                double transformYPos = xPos * matrixTransform.M12 + yPos * matrixTransform.M22;

                xPos = transformXPos;
                yPos = transformYPos;
            }
        }

        double lineWidthSize;

        if (ellipse.Stroke != null)
            lineWidthSize = ellipse.StrokeThickness;
        else
            lineWidthSize = 0;

        // Shapes usually draw 1/2 of the stroke thikness outside the geometry, however, WPF increases the size of Ellipse also for half of the stroke thickness
        // We need to subtract this additional size because we also add StrokeThickness
        double diameterModifier = lineWidthSize / 2;

        // Thickness 2 on a 10 by 10 ellipse gives a bounding Rect(x+1, y+1, 8, 8).
        double width = Math.Max(0, ellipse.Width - lineWidthSize);
        double height = Math.Max(0, ellipse.Height - lineWidthSize);

        var rect = new Rect(diameterModifier + xPos, diameterModifier + yPos, width, height);

        if (rect.Size.IsEmpty || rect.Width == 0 || rect.Height == 0)
            return;

        var ellipseGeometry = new System.Windows.Media.EllipseGeometry(rect);


        // Add ellipse to avalon canvas
        AddGeometryPathToDrawing(ellipseGeometry, ellipse, drawingGroup);
    }

    /// <summary>
    /// Gets the Svg Polygon object and converts is to a Avalon Geometry that include the PathGeometry. This geometry is added to the specified DrawingGroup.
    /// </summary>
    /// <param name="svgPolygon">Svg polygon object</param>
    /// <param name="drawingGroup">DrawingGroup where the geometry will be drawn.</param>
    private void AddSvgPolygon(System.Windows.Shapes.Polygon svgPolygon, DrawingGroup drawingGroup)
    {
        // Fewer than two points draw nothing and are skipped.
        if (svgPolygon.Points == null || svgPolygon.Points.Count < 2)
            return;

        PathGeometry pathGeometry;
        // Reversal needs at least three points; IsClockWisePointsOrder reports false below that.
        if (_geometrySettings.ForceCounterClockWisePointsOrder && IsClockWisePointsOrder(svgPolygon.Points))
            pathGeometry = GetPathGeometryFromPoints(ReversePointsOrder(svgPolygon.Points), true); // Reverse points order if the order is clock-wise
        else
            pathGeometry = GetPathGeometryFromPoints(svgPolygon.Points, isClosed: true);

        // true lets the shape's position travel in the transform offset, since the points
        // themselves are not shifted.
        AddGeometryPathToDrawing(pathGeometry, svgPolygon, drawingGroup, true);
    }

    /// <summary>
    /// Gets the Svg Polyline object and converts is to a Avalon Geometry that include the PathGeometry. This geometry is added to the specified DrawingGroup.
    /// </summary>
    /// <param name="svgPolyline">Svg polyline object</param>
    /// <param name="drawingGroup">DrawingGroup where the geometry will be drawn.</param>
    private void AddSvgPolyline(System.Windows.Shapes.Polyline svgPolyline, DrawingGroup drawingGroup)
    {
        if (svgPolyline.Points == null || svgPolyline.Points.Count < 2)
            return;

        PathGeometry pathGeometry;
        if (_geometrySettings.ForceCounterClockWisePointsOrder && IsClockWisePointsOrder(svgPolyline.Points))
            pathGeometry = GetPathGeometryFromPoints(ReversePointsOrder(svgPolyline.Points), false); // Reverse points order if the order is clock-wise
        else
            pathGeometry = GetPathGeometryFromPoints(svgPolyline.Points, isClosed: false);

        AddGeometryPathToDrawing(pathGeometry, svgPolyline, drawingGroup, true);
    }


    /// <summary>
    /// Gets the Svg Lline object and converts is to a Avalon Geometry that include the LineGeometry. This geometry is added to the specified DrawingGroup.
    /// </summary>
    /// <param name="svgLine">Svg line object</param>
    /// <param name="drawingGroup">DrawingGroup where the geometry will be drawn.</param>
    private void AddSvgLine(System.Windows.Shapes.Line svgLine, DrawingGroup drawingGroup)
    {
        // We take settings for Pen and Fill from the Line object so this information does not need to be supplemented
        var lineGeometry = new LineGeometry(new Point(svgLine.X1, svgLine.Y1), new Point(svgLine.X2, svgLine.Y2));

        // Add Line to avalon canvas
        AddGeometryPathToDrawing(lineGeometry, svgLine, drawingGroup, true);
    }

    /// <summary>
    /// Adds a copy of the Path's geometry to the specified DrawingGroup.
    /// </summary>
    /// <param name="svgPath">Svg path object</param>
    /// <param name="drawingGroup">DrawingGroup where the geometry will be drawn.</param>
    private void AddSvgPath(System.Windows.Shapes.Path svgPath, DrawingGroup drawingGroup)
    {
        // The clone keeps the source Path untouched when the fill rule of its geometry is changed
        // later during merging.
        AddGeometryPathToDrawing(svgPath.Data.Clone(), svgPath, drawingGroup, true);
    }

    /// <summary>
    /// Converts an Svg TextBlock to a TextGeometry type (can also include text offsetting if this is defined on TextBlock).
    /// This converted geometry is added to the specified drawingGroup.
    /// </summary>
    /// <param name="svgTextBlock">Svg text element</param>
    /// <param name="drawingGroup">DrawingGroup where the geometry will be drawn.</param>
    private void AddSvgTextBlock(System.Windows.Controls.TextBlock svgTextBlock, DrawingGroup drawingGroup)
    {
        DrawingContext dcTextPriting = null;

        double left, top;

        // For Text -> read x and y values from textBlock object -> these values are manually set and store as customPropertys on TextBlock object
        // Otherwise we get the classic left and top properties of WPF (Canvas.GetLeft and Canvas.GetTop)
        CanvasLayout.TryGetPosition(svgTextBlock, out left, out top);



        // Check if the RenderTransform is set on the TextBlock
        bool isRenderTransformDefined;
        if (svgTextBlock.RenderTransform != null && !svgTextBlock.RenderTransform.Value.IsIdentity)
            isRenderTransformDefined = true;
        else
            isRenderTransformDefined = false;

        Point psPos;

        // With a RenderTransform, the text is built at the origin, and the position is added after
        // the transform further down. The transform therefore rotates and scales the text about
        // its own origin, not about the canvas origin.
        if (isRenderTransformDefined)
            psPos = new Point(0, 0);
        else
            psPos = new Point(left, top);

       
        var typeface = new Typeface(svgTextBlock.FontFamily, svgTextBlock.FontStyle, svgTextBlock.FontWeight, svgTextBlock.FontStretch);

        // CurrentCulture and LeftToRight are fixed here, so the glyph layout does not follow the
        // TextBlock's FlowDirection.
        var formattedText = new FormattedText(svgTextBlock.Text,
                                              System.Globalization.CultureInfo.CurrentCulture,
                                              System.Windows.FlowDirection.LeftToRight,
                                              typeface,
                                              svgTextBlock.FontSize, 
                                              svgTextBlock.Foreground);

        DrawingGroup dg;
        GeometryDrawing geom;

        if (_geometrySettings.GeometryTextExport == GeometryTextExportType.GlyphRun)
        {
            // Temporary DrawingGroup is needed to store text drawing.
            // In that Drawing Group a Brush is added automatically.
            // We then take that drawing group and add it to another dg group (drawingGroup)

            var textDG = new DrawingGroup();

            try
            {
                dcTextPriting = textDG.Open();
                dcTextPriting.DrawText(formattedText, psPos);
            }
            finally
            {
                // Close the DrawingContext if it isn't null.
                if (dcTextPriting != null)
                {
                    dcTextPriting.Close();
                }
            }

            if (textDG == null || textDG.Children.Count == 0)
                return;

            // Only the first child of the temporary group is used, and only when it is a
            // DrawingGroup. Otherwise dg is null and the text is dropped.
            dg = textDG.Children[0] as DrawingGroup;
        }
        else if (_geometrySettings.GeometryTextExport == GeometryTextExportType.PathGeometry)
        {
            dg = new DrawingGroup();

            geom = new GeometryDrawing();
            geom.Brush = svgTextBlock.Foreground;
            // The outline is filled with the foreground brush; no pen is set.
            geom.Geometry = formattedText.BuildGeometry(psPos);

            dg.Children.Add(geom);
        }
        else
        {
            // Any other export type adds nothing.
            return;
        }


        if (dg == null || dg.Children.Count == 0)
            return;


        // The clone leaves the TextBlock's own transform unchanged when the translation is
        // appended below.
        if (isRenderTransformDefined)
        {
            dg.Transform = svgTextBlock.RenderTransform.Clone();
        }


        // When render transform is applied the text is drawn at (0, 0), so the translation is added to the transform
        if (isRenderTransformDefined)
            if (left != 0 || top != 0)
            {
                // Appended after the RenderTransform. A 90-degree rotation with Left 10 first
                // turns the text about its origin and then moves it 10 to the right.
                var transform = new TranslateTransform(left, top);

                if (dg.Transform == null)
                {
                    dg.Transform = transform;
                }
                else if (dg.Transform is TransformGroup)
                {
                    var transformGroup = dg.Transform as TransformGroup;
                    transformGroup.Children.Add(transform);
                    dg.Transform = transformGroup;
                }
                else if (dg.Transform is MatrixTransform)    
                {
                    var matrixTransform = dg.Transform as MatrixTransform; // Translate the matrix transform
                    var matrix = matrixTransform.Matrix;
                    matrix.OffsetX += left;
                    matrix.OffsetY += top;

                    matrixTransform.Matrix = matrix; // We need to assing matrix back because matrix is value type
                }
                else
                {
                    // In other case create a new TransformGroup, add old transform and the translation
                    var oldTransform = dg.Transform;

                    var transformGroup = new TransformGroup();
                    transformGroup.Children.Add(oldTransform);
                    transformGroup.Children.Add(transform);
                    dg.Transform = transformGroup;
                }
            }


        Drawing drawingToAdd;

        // A single drawing without a transform is added directly, which avoids an extra group
        // level.
        if (dg.Children.Count == 1 && dg.Transform == null)
            drawingToAdd = (Drawing)dg.Children[0];
        else
            drawingToAdd = dg;

        drawingGroup.Children.Add(drawingToAdd);
    }


    /// <summary>
    /// Checks if the geometry with the specified pen and brush can be combined into the specified GeometryDrawing.
    /// </summary>
    /// <param name="penObj">Pen of the geometry</param>
    /// <param name="brushObj">Brush of the geometry</param>
    /// <param name="geometryDrawing">GeometryDrawing to combine into</param>
    /// <param name="combineWithPenAndBrush">When true, elements that have both pen and brush can be combined</param>
    /// <returns>Returns true if the geometry can be combined.</returns>
    private bool CanCombine(Pen penObj, Brush brushObj, GeometryDrawing geometryDrawing, bool combineWithPenAndBrush)
    {
        bool canCombine = false;

        // With combineWithPenAndBrush, any equal pen and brush pair merges. Without it, the shape
        // must also lack either the pen or the brush, so shapes that are both stroked and filled
        // stay separate. Two shapes with neither pen nor brush count as equal.
        if (combineWithPenAndBrush)
        {
            if (ComparePens(penObj, geometryDrawing.Pen) && CompareBrushes(brushObj, geometryDrawing.Brush))
                canCombine = true;
        }
        else if (ComparePens(penObj, geometryDrawing.Pen) && CompareBrushes(brushObj, geometryDrawing.Brush))
        {
            // Only elements that have just a pen or just a brush are combined
            if (penObj == null || brushObj == null)
                canCombine = true;
        }

        return canCombine;
    }

    /// <summary>
    /// Gets the RenderTransform or LayoutTransform matrix of the shape (Identity when none is set).
    /// </summary>
    /// <param name="shapeElement">Shape element</param>
    /// <returns>Returns the transform matrix of the shape.</returns>
    private Matrix GetElementTransformMatrix(Shape shapeElement)
    {
        // RenderTransform wins. LayoutTransform is used only when the RenderTransform is missing
        // or identity, and the two are never combined.
        if (shapeElement.RenderTransform != null && !shapeElement.RenderTransform.Value.IsIdentity)
            return shapeElement.RenderTransform.Value;

        if (shapeElement.LayoutTransform != null && !shapeElement.LayoutTransform.Value.IsIdentity)
            return shapeElement.LayoutTransform.Value;

        return Matrix.Identity;
    }


    /// <summary>
    /// Gets the element that is derived from the System.Windows.Shapes.Shape and converts it
    /// to the specified geometry (geom parameter). This geometry is added to the specified DrawingGroup.
    /// </summary>
    /// <param name="geom">Geometry that is redrawn according to the defined Strokes and Fills</param>
    /// <param name="shapeElement">Original shape element</param>
    /// <param name="drawingGroup">DrawingGroup on which the final geometry will be drawn.</param>
    private void AddGeometryPathToDrawing(Geometry geom, Shape shapeElement, DrawingGroup drawingGroup, bool allowTranslatePathDataToGeometryCorners = false)
    {
        Pen penObj = null;
        bool wasMergedGeometry = false;


        // Check if stoke is defined but the Drawing Group has transform set. 
        // If transform is set then either the stroke is transformed or it is not visible at all (in case of scale = 0).
        if (shapeElement.Stroke != null && drawingGroup.Transform != null && (geom is System.Windows.Media.StreamGeometry))
        {
            // Reached only for stroked StreamGeometries inside a transformed group. With zero
            // width and zero height nothing is drawn, so the shape is dropped.
            var geomBounds = geom.Bounds;
            if (geomBounds.Width == 0)
            {
                geomBounds = geom.Bounds;
                if (geomBounds.Height == 0) // geometry is not seen anyway
                    return;
            }
        }

        // For rectangles and ellipses the position is already in the geometry, so only the element
        // transform is used.
        Matrix matrixTransform = GetElementTransformMatrix(shapeElement);

        double xPos, yPos;
        CanvasLayout.TryGetPosition(shapeElement, out xPos, out yPos);

        if (allowTranslatePathDataToGeometryCorners) // Applying only for lines, polylines, polygon -> if _allowTranslatePathDataToGeometryCorners is true, the position is applied to the Points and X1,Y1, and X2,Y2 values and we do not need to translate shapes
        {
            // Folding the position into the offset makes the matrix non-identity. A line,
            // polyline, polygon or path at a non-zero position is therefore never combined and
            // gets its own DrawingGroup.
            if (xPos != 0 || yPos != 0)
            {
                matrixTransform = new Matrix(matrixTransform.M11, matrixTransform.M12,
                                             matrixTransform.M21, matrixTransform.M22,
                                             matrixTransform.OffsetX + xPos, matrixTransform.OffsetY + yPos);
            }
        }


        int? geomWithPenUsageCount = null;
        int? brushUsageCount = null;

        Brush brushObj;

        // When Opacity is in use then never use Cached pen or material - this leads to problems with 
        // _combineElementsWithThePenAndTheBrush: even though the geometries share the same pen and brush material, some of them 
        // have Opacity set to 50% and some to 100% -> however, they share the same pen
        bool isOpacitySet = false;

        // Shapes with opacity get their own brush and pen, which are never cached, counted or
        // combined. Fill opacity 0.8 on a shape with opacity 0.5 gives 0.4.
        if (shapeElement.Opacity < 1)
        {
            if (shapeElement.Fill != null)
            {
                brushObj = shapeElement.Fill.Clone(); // Makes it modifiable
                brushObj.Opacity *= shapeElement.Opacity;
            } 
            else 
                brushObj = null;


            if (shapeElement.Stroke != null)
            {
                // The stroke brush is cloned, so multiplying its opacity below never changes the
                // shape's own Stroke. Only values that differ from the Pen defaults (Flat caps,
                // Miter join, miter limit 10) are set.
                penObj = new Pen(shapeElement.Stroke.Clone(), shapeElement.StrokeThickness);
                if (shapeElement.StrokeStartLineCap != PenLineCap.Flat)
                    penObj.StartLineCap = shapeElement.StrokeStartLineCap;

                if (shapeElement.StrokeEndLineCap != PenLineCap.Flat)
                    penObj.EndLineCap = shapeElement.StrokeEndLineCap;

                if (shapeElement.StrokeDashCap != PenLineCap.Flat)
                    penObj.DashCap = shapeElement.StrokeDashCap;

                if (shapeElement.StrokeLineJoin != PenLineJoin.Miter)
                    penObj.LineJoin = shapeElement.StrokeLineJoin;

                if (shapeElement.StrokeMiterLimit != (double)10)
                    penObj.MiterLimit = shapeElement.StrokeMiterLimit;

                penObj.Brush.Opacity *= shapeElement.Opacity;
            }
            else
            {
                penObj = null;
            }

            isOpacitySet = true;
        }
        else
        {
            brushObj = null;
            penObj = null;

            isOpacitySet = false;
        }
            

        // Check if Pen and Brush are being used and find out how 
        Color materialColor;
        int materialUsageCount;
        PenStyle svgPen;

        // if (isOpacitySet == false) means that brush ad penObj is not set
        if (isOpacitySet == false)
        {
            // Get or create new cached pen
            if (shapeElement.Stroke != null)
            {
                // Only solid strokes are cached. Equal colour, thickness, caps, join and miter
                // limit give the same Pen instance.
                if (shapeElement.Stroke is SolidColorBrush)
                {
                    materialColor = ((SolidColorBrush)shapeElement.Stroke).Color;

                    // Save Color so each color is used only once - used to save memory
                    if (ColorCounts.TryGetValue(materialColor, out materialUsageCount))
                    {
                        brushUsageCount = materialUsageCount + 1;
                    }
                    else
                    {
                        ColorCounts.Add(materialColor, 1);
                        brushUsageCount = 1;
                    }

                    svgPen = new PenStyle(((SolidColorBrush)shapeElement.Stroke).Color,
                                              shapeElement.StrokeThickness,
                                              shapeElement.StrokeStartLineCap,
                                              shapeElement.StrokeEndLineCap,
                                              shapeElement.StrokeDashCap,
                                              shapeElement.StrokeLineJoin,
                                              shapeElement.StrokeMiterLimit);

                    if (_cachedPens.TryGetValue(svgPen, out penObj))
                    {
                        // The count is only computed here. It is written back to PenCounts at the
                        // end, and only when the geometry was not merged.
                        geomWithPenUsageCount = PenCounts[penObj] + 1;
                    }
                    else
                    {
                        // Create new Pen by setting Pen properties accorging to SvgElement
                        penObj = svgPen.ToSolidPen();

                        _cachedPens.Add(svgPen, penObj);

                        geomWithPenUsageCount = 1;
                    }
                }
                else // Not SolidColorBrush
                {
                    // Create new Pen by setting Pen properties accorging to SvgElement
                    penObj = new Pen(shapeElement.Stroke, shapeElement.StrokeThickness);
                    if (shapeElement.StrokeStartLineCap != PenLineCap.Flat)
                        penObj.StartLineCap = shapeElement.StrokeStartLineCap;

                    if (shapeElement.StrokeEndLineCap != PenLineCap.Flat)
                        penObj.EndLineCap = shapeElement.StrokeEndLineCap;

                    if (shapeElement.StrokeDashCap != PenLineCap.Flat)
                        penObj.DashCap = shapeElement.StrokeDashCap;

                    if (shapeElement.StrokeLineJoin != PenLineJoin.Miter)
                        penObj.LineJoin = shapeElement.StrokeLineJoin;

                    if (shapeElement.StrokeMiterLimit != (double)10)
                        penObj.MiterLimit = shapeElement.StrokeMiterLimit;

                    svgPen = new PenStyle(penObj);
     
                    // A non-solid stroke gets a new Pen every time, so each such pen is counted
                    // once.
                    geomWithPenUsageCount = 1;
                }
            }
            else
            {
                penObj = null;
            }


            brushObj = shapeElement.Fill;
            if (brushObj != null)
            {
                if (brushObj is SolidColorBrush)
                {
                    materialColor = ((SolidColorBrush)brushObj).Color;

                    // Save Color so each color is used only once - used to save memory
                    if (ColorCounts.TryGetValue(materialColor, out materialUsageCount))
                        brushUsageCount = materialUsageCount + 1;
                    else
                        brushUsageCount = 1;
                }
                else if (brushObj is LinearGradientBrush)
                {
                    // Linear gradients are shifted only on rectangles and ellipses, because their
                    // geometry already includes the position.
                    if (shapeElement is System.Windows.Shapes.Rectangle || shapeElement is System.Windows.Shapes.Ellipse)
                    {
                        var linearGradientBrush = brushObj as LinearGradientBrush;

                        // Gradent brushes can be frozen and then the change is not possible
                        if (!linearGradientBrush.IsFrozen)
                        {
                            // Absolute brush coordinates are relative to the element, but the
                            // geometry now sits at the element's position, so the points move by
                            // that position. Left 10, Top 20 moves StartPoint 0,0 to 10,20. The
                            // clone keeps the source brush unchanged, and frozen brushes are left
                            // as they are.
                            if (linearGradientBrush.MappingMode == BrushMappingMode.Absolute) // XAML writes Coordinates and MappingMode property only if the MappingMode is Absolute
                            {
                                // When GradientBrush is applied on a rectangle then the StartPoint and EndPoint are 0-based - misallingned.
                                // We need to modify it so the StartPoint and EndPoint will be in the same coordinate system as the Rectangle

                                linearGradientBrush = linearGradientBrush.Clone(); // Clone because we want to modify the coordinates
                                brushObj = linearGradientBrush;

                                // We will use Rectangle.Left and Right and set that to Brush.StartPoint and Brush.EndPoint
                                var translateVector = new Vector(xPos, yPos); // xPos, yPos are calculated at the beginning of this method

                                // We also need to check BrushTransform
                                var brushTransform = linearGradientBrush.Transform;
                                if (brushTransform != null)
                                {
                                    var matrix = brushTransform.Value;
                                    if (!matrix.IsIdentity)
                                    {
                                        Matrix matrix2 = brushTransform.Value;
                                        // The shift goes through the inverse of the brush
                                        // transform's linear part, so that after the brush
                                        // transform it moves by exactly the element position. A 2x
                                        // brush scale turns 10,20 into 5,10.
                                        matrix2.Invert(); // Invert so offsetTop and offsetLeft are converted also using the brush's transform

                                        var translateVector2 = new Vector(                                      
                                                                translateVector.X * matrix2.M11 + translateVector.Y * matrix2.M21,
                                                                translateVector.X * matrix2.M12 + translateVector.Y * matrix2.M22);

                                        translateVector = translateVector2;
                                    }
                                }


                                linearGradientBrush.StartPoint = linearGradientBrush.StartPoint + translateVector;
                                linearGradientBrush.EndPoint = linearGradientBrush.EndPoint + translateVector;
                            }
                        }
                    }
                }
                else if (brushObj is RadialGradientBrush)
                {
                    // This shift applies to every shape kind. Center and GradientOrigin move
                    // together; RadiusX and RadiusY stay.
                    var translateVector = new Vector(xPos, yPos); // xPos, yPos are calculated at the beginning of this method

                    var radialGradientBrush = brushObj as RadialGradientBrush;

                    // Gradent brushes can be frozen and then the change is not possible
                    if (!radialGradientBrush.IsFrozen)
                    {
                        if (radialGradientBrush.MappingMode == BrushMappingMode.Absolute) // XAML writes Coordinates and MappingMode property only if the MappingMode is Absolute
                        {
                            // When GradientBrush is applied on a rectangle then the StartPoint and EndPoint are 0-based - misallingned.
                            // We need to modify it so the StartPoint and EndPoint will be in the same coordinate system as the Rectangle

                            radialGradientBrush = radialGradientBrush.Clone(); // Clone because we want to modify the coordinates
                            brushObj = radialGradientBrush;


                            // We also need to check BrushTransform
                            var brushTransform = radialGradientBrush.Transform;
                            if (brushTransform != null)
                            {
                                var matrix = brushTransform.Value;
                                if (!matrix.IsIdentity)
                                {
                                    Matrix matrix2 = brushTransform.Value;
                                    matrix2.Invert(); // Invert so offsetTop and offsetLeft are converted also using the brush's transform

                                    var translateVector2 = new Vector(
                                                            translateVector.X * matrix2.M11 + translateVector.Y * matrix2.M21,
                                                            translateVector.X * matrix2.M12 + translateVector.Y * matrix2.M22);

                                    
                                    translateVector = translateVector2;
                                }
                            }


                            radialGradientBrush.Center = radialGradientBrush.Center + translateVector;
                            radialGradientBrush.GradientOrigin = radialGradientBrush.GradientOrigin + translateVector;
                        }
                    }
                }
            }
        }

        // Combining needs an opaque shape, CombineGeometries switched on, and neither a transform
        // nor a position offset.
        if (!isOpacitySet && _geometrySettings.CombineGeometries && matrixTransform.IsIdentity) // Geometries with transform are not combined
        {
            if (_geometrySettings.CombineAllSameIntoOneGeometry)
            {
                // CombinedDrawings is created in RenderCanvasToImage, so this mode requires the
                // conversion to start there. The first matching drawing anywhere in the image
                // takes the geometry, so the shape is drawn at the z-position and inside the group
                // of the first shape with that style.
                foreach (var combinedGeomDrawing in CombinedDrawings)
                {
                    if (CanCombine(penObj, brushObj, combinedGeomDrawing, _geometrySettings.CombineElementWithPenAndBrush))
                    {
                        
                        StreamGeometry streamGeom;
                        if (!(geom is StreamGeometry))
                            streamGeom = GeometryConverter.ToStreamGeometry(geom);
                        else
                            streamGeom = geom as StreamGeometry;
                    
                           
                        // The first geometry of a group keeps Nonzero; every geometry merged in
                        // later gets EvenOdd for its own figures.
                        streamGeom.FillRule = FillRule.EvenOdd;

                        ((GeometryGroup)combinedGeomDrawing.Geometry).Children.Add(streamGeom);
                        wasMergedGeometry = true;
                        break;
                    }
                }

                if (!wasMergedGeometry) // Create new drawing
                {
                    var newCombinedGeomDrawing = new GeometryDrawing();

                    if (brushObj != null) newCombinedGeomDrawing.Brush = brushObj;
                    if (penObj != null) newCombinedGeomDrawing.Pen = penObj;

                    var geomGroup = new GeometryGroup();
                    geomGroup.FillRule = FillRule.Nonzero;


                    StreamGeometry streamGeom;
                    if (!(geom is StreamGeometry))
                        streamGeom = GeometryConverter.ToStreamGeometry(geom);
                    else
                        streamGeom = geom as StreamGeometry;

                    streamGeom.FillRule = FillRule.Nonzero;

                    geomGroup.Children.Add(streamGeom);

                    newCombinedGeomDrawing.Geometry = geomGroup;

                    CombinedDrawings.Add(newCombinedGeomDrawing);

                    // Important - add the newGeomDrawing to canvas
                    AddDrawingToDrawingGroup(drawingGroup, newCombinedGeomDrawing, shapeElement);
                }

                // In this case we do not need to check for frozen - drawing is created in memory
            }
            else
            {
                // In this mode a shape merges only into the drawing added just before it, so the
                // drawing order between different styles is kept.
                if (_lastOpaqueGeometryDrawing != null && _lastOpaqueGeometryDrawing.Geometry is System.Windows.Media.GeometryGroup)
                {
                    wasMergedGeometry = CanCombine(penObj, brushObj, _lastOpaqueGeometryDrawing, _geometrySettings.CombineElementWithPenAndBrush);
                }

                
                if (wasMergedGeometry) // Combine elements that use the same Pen object into one Geometry
                {
                    var geomGroup = _lastOpaqueGeometryDrawing.Geometry as GeometryGroup;


                    StreamGeometry streamGeom;
                    if (!(geom is StreamGeometry))
                        streamGeom = GeometryConverter.ToStreamGeometry(geom);
                    else
                        streamGeom = geom as StreamGeometry;


                    streamGeom.FillRule = FillRule.EvenOdd;

                    geomGroup.Children.Add(streamGeom);
                }
                else
                {
                    // For the previous geometryDrawing check if it is valid and simplify code  
                    Geometry lastGeometry;
                    GeometryGroup lastGroup;
                    // When the previous drawing ended up with a single geometry, its wrapping
                    // GeometryGroup is removed. The last drawing of each group keeps its
                    // single-child GeometryGroup, since this runs only when a further unmerged
                    // shape follows.
                    if (_lastOpaqueGeometryDrawing != null && _lastOpaqueGeometryDrawing.Geometry is System.Windows.Media.GeometryGroup)
                    {
                        lastGroup = (GeometryGroup)(_lastOpaqueGeometryDrawing.Geometry);
                        if (lastGroup.Children.Count == 1)
                        {
                            // Simplify code that has only one child Geometry
                            lastGeometry = lastGroup.Children[0];
                            lastGroup.Children.Clear();

                            _lastOpaqueGeometryDrawing.Geometry = lastGeometry;
                        }
                    }


                    // Create new geometry
                    var newGeomDrawing = new GeometryDrawing();

                    if (brushObj != null) newGeomDrawing.Brush = brushObj;
                    if (penObj != null) newGeomDrawing.Pen = penObj;


                    // With a null geometry the drawing is still added and becomes the last
                    // drawing, but nothing can merge into it.
                    if (geom != null)
                    {
                        var geomGroup = new GeometryGroup();
                        geomGroup.FillRule = FillRule.Nonzero;

                        StreamGeometry streamGeom;
                        if (!(geom is StreamGeometry))
                            streamGeom = GeometryConverter.ToStreamGeometry(geom);
                        else
                            streamGeom = geom as StreamGeometry;

                        streamGeom.FillRule = FillRule.Nonzero;

                        geomGroup.Children.Add(streamGeom);

                        newGeomDrawing.Geometry = geomGroup;
                    }


                    // Important - add the newGeomDrawing to canvas
                    AddDrawingToDrawingGroup(drawingGroup, newGeomDrawing, shapeElement);

                    // Make new geometry to the last opaque geometry so we can use combining if possible
                    _lastOpaqueGeometryDrawing = newGeomDrawing;
                }

                // drawingGroup is already added -> just return
            }
            
        }
        else
        {
            if (geom != null)
            {
                var geomDrawing = new GeometryDrawing();

                if (brushObj != null) 
                    geomDrawing.Brush = brushObj;

                if (penObj != null) 
                    geomDrawing.Pen = penObj;


                // ConvertToStreamGeometry turns every geometry kind into a StreamGeometry;
                // otherwise the geometry is kept as given.
                if (_geometrySettings.ConvertToStreamGeometry)
                {
                    StreamGeometry streamGeom;
                    if (!(geom is StreamGeometry))
                        streamGeom = GeometryConverter.ToStreamGeometry(geom);
                    else
                        streamGeom = geom as StreamGeometry;


                    geomDrawing.Geometry = streamGeom;
                }
                else
                {
                    geomDrawing.Geometry = geom;
                }

                // Check if a transform (or a position that is not applied to the points) is defined on the shape
                // In such case put the drawing into a DrawingGroup with the matrix transform of the shape.
                if (!matrixTransform.IsIdentity)
                {
                    var drawingGroup2 = new DrawingGroup();
                    drawingGroup2.Children.Add(geomDrawing);

                    var newGeometryTransform = new MatrixTransform(matrixTransform);

                    drawingGroup2.Transform = newGeometryTransform;

                    AddDrawingToDrawingGroup(drawingGroup, drawingGroup2, shapeElement);
                }
                else
                {
                    AddDrawingToDrawingGroup(drawingGroup, geomDrawing, shapeElement);
                }
                
            }
        }


        // When the geometry was not merged, store the usage counts
        if (!wasMergedGeometry)
        {
            // Store reference to Pen if new one was created (this pen will be used also for drawing on DrawingContext
            if (penObj != null && geomWithPenUsageCount.HasValue && geomWithPenUsageCount.Value > 0)
            {
                // Store to dictionary in which key is pen and value is count of how many geometries share this pen
                PenCounts[penObj] = geomWithPenUsageCount.Value;
            }

            // Only solid fill colours are written back; gradient fills are not counted. Merged
            // shapes add nothing to either count.
            if (brushObj != null && brushUsageCount.HasValue && brushUsageCount.Value > 0)
            {
                if (brushObj is SolidColorBrush)
                    ColorCounts[((SolidColorBrush)brushObj).Color] = brushUsageCount.Value;
            }
        }
    }


    /// <summary>
    /// Method adds specified drawing to drawingGroup. A very special handling needs to be done with clip objects.
    /// </summary>
    /// <param name="drawingGroup">DrawingGroup where the drawing is added.</param>
    /// <param name="drawingObj">Drawing object that need to be added.</param>
    /// <param name="svgShapeElement">SVG shape element - used to check for Clip property. We cannot use drawing object as it is not set as a Clip any more.</param>
    private void AddDrawingToDrawingGroup(DrawingGroup drawingGroup, Drawing drawingObj, Shape svgShapeElement)
    {
        string id;
        // The drawing is registered before any clip wrapper is added, so the ID maps to the
        // drawing itself, not the wrapper. A duplicate ID makes Dictionary.Add throw.
        if (NamesByShape != null && NamesByShape.TryGetValue(svgShapeElement, out id))
        {
            DrawingsByName.Add(id, drawingObj);
            NamesByDrawing.Add(drawingObj, id);
        }


        // Create new DrawingGroup if there the Shape has Clip to still the correct Clip object (Shape is expecting that all Drawings are in the same DrawingGroup).
        if (svgShapeElement.Clip != null)
        {
            // A DrawingGroup that already carries the shape transform takes the clip directly. Any
            // other drawing is wrapped in a new group first.
            var drawingGroup2 = drawingObj as DrawingGroup;
            if (drawingGroup2 == null)
            {
                drawingGroup2 = new DrawingGroup();
                drawingGroup2.Children.Add(drawingObj);

                drawingObj = drawingGroup2;
            }


            drawingGroup2.ClipGeometry = svgShapeElement.Clip;
        }

        drawingGroup.Children.Add(drawingObj);
    }

    /// <summary>
    /// Gets PathGeometry from the specified PointCollection.
    /// </summary>
    /// <param name="points"></param>
    /// <returns></returns>
    private PathGeometry GetPathGeometryFromPoints(PointCollection points, bool isClosed)
    {
        // Returns null for an empty collection. Callers reject fewer than two points before
        // getting here.
        if (points == null || points.Count == 0)
            return null;

        // Create a point collection for polyLineSegment which doesn't include
        // the first point (we include the first point in initial starting point for pathfigure).
        var polyLinePoints = new PointCollection(points.Count - 1);

        // The first point starts the figure. Four points give a start point and a three-point
        // PolyLineSegment, and IsClosed adds the edge back to the start.
        for (int i = 1; i < points.Count; i++)
            polyLinePoints.Add(points[i]);


        var polyLineSeg = new PolyLineSegment();
        polyLineSeg.Points = polyLinePoints;
        polyLineSeg.IsSmoothJoin = true; // Smooth Joins - we cannot use lineJoint method here

        var pathFig = new PathFigure();
        pathFig.StartPoint = points[0];
        pathFig.Segments.Add(polyLineSeg);
        pathFig.IsClosed = isClosed; // Polygon is created as closed path

        var pathGeometry = new PathGeometry() { Figures = { pathFig } };

        return pathGeometry;
    }

    /// <summary>
    /// Compares two Pens.
    /// </summary>
    /// <param name="penA">First pen</param>
    /// <param name="penB">Second pen</param>
    /// <returns>Returns true if the two pens are the same.</returns>
    private bool ComparePens(Pen penA, Pen penB)
    {
        // Two missing pens count as equal; one missing pen never matches.
        if (penA == null || penB == null)
        {
            if (penA == null && penB == null)
                return true;
            else
                return false;
        }
        else if (CompareBrushes(penA.Brush, penB.Brush) &&
                 IsDoubleClose(penA.Thickness, penB.Thickness) &&
                 penA.StartLineCap == penB.StartLineCap &&
                 penA.EndLineCap == penB.EndLineCap &&
                 penA.DashCap == penB.DashCap &&
                 penA.LineJoin == penB.LineJoin &&
                 penA.MiterLimit == penB.MiterLimit)
        {
            // Thickness is compared with the tolerance of IsDoubleClose; MiterLimit must match
            // exactly.
            return true;
        }
        else
        {
            return false;
        }
    }

    /// <summary>
    /// Compares two brushes.
    /// </summary>
    /// <param name="brushA">Brush A</param>
    /// <param name="brushB">Brush B</param>
    /// <returns>Returns true if the two brushes are the same.</returns>
    private bool CompareBrushes(Brush brushA, Brush brushB)
    {
        if (brushA == null || brushB == null)
        {
            if (brushA == null && brushB == null)
                return true;
            else
                return false;
        }

        // Only solid brushes can be equal. Gradients and other brushes never match, even the same
        // instance, so shapes using them are never combined.
        if (brushA is SolidColorBrush && brushB is SolidColorBrush)
        {
            SolidColorBrush brushObjA = brushA as SolidColorBrush;
            SolidColorBrush brushObjB = brushB as SolidColorBrush;

            // If the color and the opacity are the same then return true
            if (brushObjA.Color == brushObjB.Color && brushObjA.Opacity == brushObjB.Opacity)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        return false;
    }

    /// <summary>
    /// Finds if the two double values are close or the same.
    /// </summary>
    /// <param name="valueA">Value A</param>
    /// <param name="valueB">Value B</param>
    /// <returns>Returns true if two values are close or equal.</returns>
    private static bool IsDoubleClose(double valueA, double valueB)
    {
        if (valueA == valueB)
        {
            return true;
        }

        // The tolerance grows with the values and uses the double machine epsilon. For 1 and
        // 1.000000000000001, epsilon is (1+1+10)*2.22e-16, about 2.66e-15, so they count as close.
        // Near zero it is still about 2.2e-15.
        double epsilon = (Math.Abs(valueA) + Math.Abs(valueB) + 10d) * 2.2204460492503131E-16;
        double diff = valueA - valueB;
        return ((-epsilon < diff) && (epsilon > diff));
    }

    /// <summary>
    /// Reverses the points order for specified point collection.
    /// </summary>
    /// <param name="points">Points collection to be reversed.</param>
    /// <returns>returns the reversed point collection.</returns>
    private PointCollection ReversePointsOrder(PointCollection points)
    {
        if (points == null || points.Count == 0)
            return null;

        // A new collection is returned; the input is left unchanged.
        var reversedPointCollection = new PointCollection(points.Count);

        for (int i = points.Count - 1; i >= 0; i--)
            reversedPointCollection.Add(points[i]);

        return reversedPointCollection;
    }

    /// <summary>
    /// Checks if specified groups of points are in clockwise order. See more about clockwise here: http://stackoverflow.com/questions/1165647/how-to-determine-if-a-list-of-polygon-points-are-in-clockwise-order
    /// </summary>
    /// <param name="points">Points to be checked for clockwise order</param>
    /// <returns>Returns true if points are in clockwise order - returns false in they are in counter clock wise order</returns>
    private bool IsClockWisePointsOrder(PointCollection points)
    {
        double sum = 0.0;

        int pointsCount = points.Count;
        // Fewer than three points have no orientation and count as not clockwise.
        if (pointsCount < 3)
            return false;


        for (int i = 0; i < pointsCount; i++)
        {
            int nextI = (i + 1) % pointsCount;
            int nextI2 = (i + 2) % pointsCount;

            // Sums the cross products of consecutive edges, judged with y pointing up. The square
            // (0,0), (1,0), (1,1), (0,1) sums to 4 and returns false, although on screen, where y
            // points down, it runs clockwise. A zero sum, as for collinear points, also returns
            // false.
            double value = (points[nextI].X - points[i].X) * (points[nextI2].Y - points[nextI].Y);
            value -= (points[nextI].Y - points[i].Y) * (points[nextI2].X - points[nextI].X);
            sum += value;
        }

        // If sum POSITIVE - anti clock wise. If sum NEGATIVE - clock wise.
        if (sum >= 0)
            return false;
        else
            return true;
    }
}
