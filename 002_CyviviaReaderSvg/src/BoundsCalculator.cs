using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Shapes;


class BoundsCalculator
{
    public static Rect GetCanvasBounds(Canvas canvas)
    {
        // Half the stroke thickness is included on every side of each shape.
        return GetCanvasChildrenBounds(canvas, true);
    }

    /// <summary>
    /// Returns the logical bounds (in wpf coordinates) of the elements in a Canvas.
    /// </summary>
    /// <param name="DecrementStrokeThickness">Stroke can have thickness (shapes are usually drawn in the middle of stroke thickness).
    /// If true then half of the stroke thickness is added to all four sides of the shapes' rects.</param>
    public static Rect GetCanvasChildrenBounds(Canvas canvas, bool DecrementStrokeThickness)
    {
        // This starts as a zero-size rect at 0,0, not Rect.Empty. That is what is returned when no
        // child contributes.
        Rect mergedRect = new Rect();
        bool PointsInitialized = false;

        foreach (UIElement child in canvas.Children)
        {
            // Only Collapsed children are skipped. Hidden children still count towards the bounds.
            if (child.Visibility == Visibility.Collapsed)
                continue;

            Rect childRect = GetElementBoundsCore(child, DecrementStrokeThickness);

            // Zero-width or zero-height results are skipped. For example, a horizontal Line with
            // no stroke allowance has height 0.
            if (childRect.IsEmpty || childRect.Width == 0d || childRect.Height == 0d)
                continue;

            // The RenderTransform is applied around the rect's own coordinates, before the Canvas
            // offset. RenderTransformOrigin is not taken into account.
            if (child.RenderTransform != null)
            {
                if (!child.RenderTransform.Value.IsIdentity)
                    TransformRect(ref childRect, child.RenderTransform.Value);
            }

            // A LayoutTransform is used only for Canvas children, and it is applied after the
            // render transform.
            if (child is Canvas)
            {
                Canvas childCanvas = (child as Canvas);
                if (childCanvas.LayoutTransform != null)
                {
                    if (!childCanvas.LayoutTransform.Value.IsIdentity)
                        TransformRect(ref childRect, childCanvas.LayoutTransform.Value);
                }
            }

            // Apply current Canvas position of the child
            if (!Double.IsNaN(Canvas.GetLeft(child)))
                childRect.X += Canvas.GetLeft(child);

            if (!Double.IsNaN(Canvas.GetTop(child)))
                childRect.Y += Canvas.GetTop(child);

            // The first rect is assigned rather than unioned, so the origin is not pulled into the
            // result.
            if (!PointsInitialized)
            {
                mergedRect = childRect;
                PointsInitialized = true;
            }
            else
            {
                mergedRect = Rect.Union(mergedRect, childRect);
            }
        }

        return mergedRect;
    }

    public static Rect GetElementBounds(UIElement child)
    {
        return GetElementBoundsCore(child, true);
    }

    public static Rect GetElementBoundsCore(UIElement child, bool DecrementStrokeThickness)
    {
        if (child == null)
            return Rect.Empty;

        Rect rect;

        if (child is Shape)
        {
            rect = GetShapeBoundsCore((Shape)child, DecrementStrokeThickness);
        }
        else if (child is Canvas)
        {
            rect = GetCanvasChildrenBounds((Canvas)child, DecrementStrokeThickness);
        }
        else if (child is TextBlock)
        {
            TextBlock textBlock = (TextBlock)child;

            // If the text was not yet measured then measure it - do it with a very large size
            if (!textBlock.IsMeasureValid)
                textBlock.Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity));

            rect = new Rect();
            rect.Width = textBlock.DesiredSize.Width;
            rect.Height = textBlock.DesiredSize.Height;
        }
        else if (child is Image)
        {
            Image image = (Image)child;

            rect = new Rect();

            // Explicit sizes are used only when both are set and nonzero. Otherwise the size comes
            // from a BitmapImage. Any other source leaves a 0x0 rect, which the caller skips.
            if (!Double.IsNaN(image.Width) && image.Width != 0 && !Double.IsNaN(image.Height) && image.Height != 0)
            {
                // Use explicitly defined sizes
                rect.Width = image.Width;
                rect.Height = image.Height;
            }
            else
            {
                // figure out the size from Image itself
                if (image.Source is System.Windows.Media.Imaging.BitmapImage) // with this Image we can determine the image's dimension
                {
                    System.Windows.Media.Imaging.BitmapImage bmi = (image.Source as System.Windows.Media.Imaging.BitmapImage);
                    // If an exception is thrown, the size stays 0x0.
                    try
                    {
                        // In WPF4 the UriSource can thow an exception if the stream resource is referenced
                        // So we need to use StreamSource. See more at:
                        // http://connect.microsoft.com/VisualStudio/feedback/details/674898/cannot-access-bitmapimage-urisource-property-for-stream-based-resources-in-wpf-4
                        if (bmi.UriSource != null || bmi.StreamSource != null)
                        {
                            rect.Width = bmi.Width;
                            rect.Height = bmi.Height;
                        }
                    }
                    catch
                    {
                        // ignore exception from bmi.UriSource
                    }
                }
            }
        }
        else
        {
            rect = Rect.Empty;
        }

        return rect;
    }

    public static Rect GetShapeBounds(Shape shape)
    {
        return GetShapeBoundsCore(shape, true);
    }

    /// <summary>
    /// Gets the bounding box of the shape
    /// </summary>
    /// <param name="DecrementStrokeThickness">when true will remove the half of the stroke thickness from the four sides (i.e.
    /// subtract half of the thickness from top and left and add thickness to width and height. 
    /// This is done because the Shape draws the line in the middle of the stroke (first for left and top).</param>
    public static Rect GetShapeBoundsCore(Shape shape, bool DecrementStrokeThickness)
    {
        if (shape == null)
            return Rect.Empty;

        Rect rect;
        bool isEmpty;

        if (shape is Path)
        {
            rect = ((Path)shape).Data != null ? ((Path)shape).Data.Bounds : Rect.Empty;
            // The flag set here turns on the stroke allowance below. Path, Line, Polyline and
            // Polygon use their geometry. Other shapes use Width and Height at 0,0 without any
            // stroke allowance.
            isEmpty = true;
        }
        else if (shape is Line)
        {
            Line line = (Line)shape;

            rect = new Rect();
            rect.X = Math.Min(line.X1, line.X2);
            rect.Y = Math.Min(line.Y1, line.Y2);
            rect.Width = Math.Abs(line.X2 - line.X1);
            rect.Height = Math.Abs(line.Y2 - line.Y1);
            isEmpty = true;
        }
        else if ((shape is Polyline) || (shape is Polygon))
        {
            PointCollection pc = null;

            // Polyline and Polygon have the same structure
            // Polygon is a closed curve (in that sense that last and first points are connected)
            if (shape is Polyline)
                pc = ((Polyline)shape).Points;
            else if (shape is Polygon)
                pc = ((Polygon)shape).Points;

            rect = GetPointsBounds(pc);
            isEmpty = true;
        }
        else
        {
            rect = new Rect();
            rect.Width = shape.Width;
            rect.Height = shape.Height;
            isEmpty = false;
        }

        if (DecrementStrokeThickness && isEmpty)
        {
            // Shape always puts stroke in the middle so it decrements a half of the stroke.
            if (!rect.IsEmpty)
            {
                double strokeThickness = (shape.Stroke == null ? 0d : shape.StrokeThickness);
                if (strokeThickness != 0)
                {
                    // For example, thickness 4 turns (10,10,20,20) into (8,8,24,24).
                    rect.X -= strokeThickness / 2;
                    rect.Y -= strokeThickness / 2;
                    rect.Width += strokeThickness;
                    rect.Height += strokeThickness;
                }
            }
        }

        return rect;
    }

    public static Rect GetPointsBounds(PointCollection points)
    {
        // Null or no points gives Rect.Empty.
        if (points == null || points.Count == 0)
            return Rect.Empty;

        double minX, minY, maxX, maxY;

        minX = minY = double.MaxValue;
        maxX = maxY = double.MinValue;

        foreach (Point aPoint in points)
        {
            double x = aPoint.X;
            double y = aPoint.Y;

            if (x < minX)
                minX = x;

            if (x > maxX)
                maxX = x;

            if (y < minY)
                minY = y;

            if (y > maxY)
                maxY = y;
        }

        // For example, points (1,5) and (3,2) give (1,2,2,3). A single point gives a zero-size
        // rect.
        return new Rect(minX, minY, (maxX - minX), (maxY - minY));
    }

    /// <summary>
    /// Transforms the passed rectangle by the transformation martix. Note that rendering offset is also included in the matrix.
    /// </summary>
    /// <param name="rect">rect to transform</param>
    /// <param name="m">transformation</param>
    private static void TransformRect(ref Rect rect, Matrix m)
    {
        if (!m.IsIdentity)
        {
            MatrixTransform mtf = new MatrixTransform(m);

            rect = mtf.TransformBounds(rect);
        }
    }

    [Obsolete]
    public static Rect GetLegacyBounds(Canvas theCanvas)
    {
        Rect bounds = new Rect();

        // MaxValue marks X and Y as not yet set. UpdateRect relies on this marker.
        bounds.X = double.MaxValue;
        bounds.Y = double.MaxValue;

        TraverseCanvasChildrenForBounds(theCanvas, 0d, 0d, ref bounds);

        return bounds;
    }

    [Obsolete]
    private static void TraverseCanvasChildrenForBounds(Canvas theCanvas, double inheritedLeft, double inheritedTop, ref Rect bounds)
    {
        // Canvas offsets accumulate as nesting gets deeper.
        if (!double.IsNaN(Canvas.GetLeft(theCanvas)))
            inheritedLeft += Canvas.GetLeft(theCanvas);

        if (!double.IsNaN(Canvas.GetTop(theCanvas)))
            inheritedTop += Canvas.GetTop(theCanvas);

        foreach (UIElement elem in theCanvas.Children)
        {
            if (elem is Canvas)
            {
                TraverseCanvasChildrenForBounds(elem as Canvas, inheritedLeft, inheritedTop, ref bounds);
            }
            else if (elem is Path)
            {
                Path path = elem as Path;
                if (path.Data != null)
                {
                    double pathSW;
                    if (path != null)
                    {
                        pathSW = path.StrokeThickness;
                    }
                    else
                    {
                        pathSW = 0;
                    }
                    Rect pathBounds = path.Data.Bounds;
                    if (!path.Data.Bounds.IsEmpty)
                    {
                        UpdateRect(ref bounds,
                                   inheritedLeft + pathBounds.X - (pathSW / 2),
                                   inheritedTop + pathBounds.Y - (pathSW / 2),
                                   pathBounds.Width + pathSW,
                                   pathBounds.Height + pathSW);

                    }
                }
            }
            else if (elem is Image)
            {
                Image image = elem as Image;

                if (image.Source is System.Windows.Media.Imaging.BitmapImage)
                {
                    System.Windows.Media.Imaging.BitmapImage bmi = (image.Source as System.Windows.Media.Imaging.BitmapImage);
                    // The image is placed at the inherited offset only. Its own Canvas.Left and
                    // Canvas.Top are not added.
                    UpdateRect(ref bounds, inheritedLeft, inheritedTop, bmi.Width, bmi.Height);
                }
            }
        }

        // The transform is applied to the bounds gathered so far in the whole traversal, not only
        // to this canvas. The corner made from width and height is transformed, and the matrix
        // offset is added to the position.
        if (theCanvas.LayoutTransform != null)
        {
            if (!theCanvas.LayoutTransform.Value.IsIdentity)
            {
                Point topLeft = new Point(bounds.Width, bounds.Height);
                Point newTopLeft = theCanvas.LayoutTransform.Transform(topLeft);

                bounds = new Rect(bounds.Left + theCanvas.LayoutTransform.Value.OffsetX,
                                  bounds.Top + theCanvas.LayoutTransform.Value.OffsetY,
                                  newTopLeft.X,
                                  newTopLeft.Y);
            }
        }
    }

    private static void UpdateRect(ref Rect b, double x, double y, double w, double h)
    {
        // NaN sizes count as 0.
        if (double.IsNaN(w))
            w = 0;
        if (double.IsNaN(h))
            h = 0;
        UpdateRect(ref b, new Rect(x, y, w, h));
    }

    /// <summary>
    /// When b is unset, its right and bottom are taken as its Width and Height. For example, an
    /// unset b with r = (10,20,30,40) becomes (10,20,30,40). A zero Width or Height always takes
    /// the new edge.
    /// </summary>
    private static void UpdateRect(ref Rect b, Rect r)
    {
        double right;
        if (((b.X != double.MaxValue)))
        {
            right = (b.X + b.Width);
        }
        else
        {
            right = b.Width;
        }
        double bottom;
        if (((b.Y != double.MaxValue)))
        {
            bottom = (b.Y + b.Height);
        }
        else
        {
            bottom = b.Height;
        }
        double nright = (r.X + r.Width);
        double nbottom = (r.Y + r.Height);

        if (r.X < b.X)
            b.X = r.X;

        if (r.Y < b.Y)
            b.Y = r.Y;

        if (nright > right || b.Width == 0)
            right = nright;

        if (nbottom > bottom || b.Height == 0)
            bottom = nbottom;

        b.Width = (right - b.X);
        b.Height = (bottom - b.Y);
    }

}
