using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

/// <summary>
/// Class that offers several method that manipulate with Matrices.
/// </summary>
internal partial class TransformHelper
{
    #region HasNonIdentityTransform
    /// <summary>
    /// Null counts as identity.
    /// </summary>
    public static bool HasNonIdentityTransform(Transform transform)
    {
        if (transform != null && !transform.Value.IsIdentity)
            return true;
        else
            return false;
    }
    #endregion

    #region GetScaleTransform, GetAverageScale
    /// <summary>
    /// Returns first ScaleTransform that is found in transform.
    /// Is transform is a TransformGroup, then child transforms are enumerated and the first ScaleTransform is returned.
    /// If transform is a MatrixTransform then a ScaleTransform is created from its matrix.
    /// </summary>
    /// <param name="transform">Transform to be analysed</param>
    /// <returns>ScaleTransform or null if none is found</returns>
    public static ScaleTransform GetScaleTransform(Transform transform)
    {
        ScaleTransform scaleTransform = null;

        if (transform is TransformGroup)
        {
            TransformGroup transformGroup = (TransformGroup)transform;

            foreach (Transform childTransform in transformGroup.Children)
            {
                if (childTransform is ScaleTransform)
                {
                    // Only the first ScaleTransform is returned, as the live child instance.
                    // Editing it therefore edits the group it came from.
                    scaleTransform = (ScaleTransform)childTransform;
                    break;
                }
            }
        }
        else if (transform is ScaleTransform)
        {
            scaleTransform = (ScaleTransform)transform;
        }
        else
        {
            // A matrix without rotation or skew maps straight to its diagonal. Otherwise one
            // uniform factor sqrt(|det|) is used. A 90° rotation with scale 2 has det 4, which
            // gives 2 on both axes.
            MatrixTransform matrixTransform = transform as MatrixTransform;
            if (matrixTransform != null)
            {
                var matrix = matrixTransform.Matrix;

                if ((matrix.M12 == 0) && (matrix.M21 == 0))
                {
                    matrix = matrixTransform.Matrix;

                    // Negative entries are kept, so a mirroring matrix yields a negative scale.
                    scaleTransform = new ScaleTransform(matrix.M11, matrix.M22);
                }
                else
                {
                    double scaleFactor = Math.Sqrt(Math.Abs(((MatrixTransform)transform).Value.Determinant));
                    scaleTransform = new ScaleTransform(scaleFactor, scaleFactor);
                }
            }
        }

        // Null for null input and for Rotate, Translate or Skew transforms, and for groups without
        // a ScaleTransform.
        return scaleTransform;
    }

    /// <summary>
    /// Returns scale factor for transform (or 1 if transform is null).
    /// </summary>
    /// <param name="scaleTransform">ScaleTransform (can also be null)</param>
    /// <returns>scale factor</returns>
    public static double GetAverageScale(ScaleTransform scaleTransform)
    {
        if (scaleTransform == null)
            return 1;

        // Absolute values, so mirroring does not reduce the factor. ScaleX -2 with ScaleY 4 gives
        // 3.
        return (Math.Abs(scaleTransform.ScaleX) + Math.Abs(scaleTransform.ScaleY)) / 2;
    }
    #endregion

    #region GetScaleFactor
    /// <summary>
    /// Used to scale font sizes and line heights. A matrix uses sqrt(|det|); other transforms
    /// average their first scale. A transform with no scale, or null, gives 1.
    /// </summary>
    public static double GetScaleFactor(Transform transform)
    {
        double scale;

        var matrixTransform = transform as MatrixTransform;
        if (matrixTransform != null)
        {
            var matrix = matrixTransform.Value;
            scale = Math.Sqrt(Math.Abs(matrix.Determinant));
        }
        else
        {
            scale = GetAverageScale(GetScaleTransform(transform));
        }

        return scale;
    }
    #endregion

    #region ApplyTransformToSize
    /// <summary>
    /// Width or Height is only written when the result is a finite positive number. An unset (NaN)
    /// Width stays unset.
    /// </summary>
    public static void ApplyTransformToSize(Transform transform, FrameworkElement frameworkElement)
    {
        Size newSize = TransformDimensions(transform, frameworkElement.Width, frameworkElement.Height);

        if (IsValidNumberForWidthOrHeight(newSize.Width))
            frameworkElement.Width = newSize.Width;

        if (IsValidNumberForWidthOrHeight(newSize.Height))
            frameworkElement.Height = newSize.Height;
    }
    #endregion

    #region ApplyTransformToCanvasPosition
    /// <summary>
    /// Unset Left/Top is treated as 0 so a translation still moves the element. Values are written
    /// only when they change, so an unset coordinate that maps back to 0 stays unset.
    /// </summary>
    public static void ApplyTransformToCanvasPosition(Transform transform, FrameworkElement frameworkElement)
    {
        double canvasLeft = Canvas.GetLeft(frameworkElement);
        if (double.IsNaN(canvasLeft))
            canvasLeft = 0;

        double canvasTop = Canvas.GetTop(frameworkElement);
        if (double.IsNaN(canvasTop))
            canvasTop = 0;

        var origCanvasPoint = new Point(canvasLeft, canvasTop);
        var newCanvasPoint = TransformPoint(transform, origCanvasPoint);

        if (newCanvasPoint.X != canvasLeft) Canvas.SetLeft(frameworkElement, newCanvasPoint.X);
        if (newCanvasPoint.Y != canvasTop) Canvas.SetTop(frameworkElement, newCanvasPoint.Y);
    }
    #endregion

    #region TransformDimensions, TransformSize, TransformPoint
    /// <summary>
    /// Transform the specified width and height with the transformation
    /// </summary>
    /// <param name="transform">transform</param>
    /// <param name="width">width</param>
    /// <param name="height">height</param>
    /// <returns>Transformed Width, Height</returns>
    public static Size TransformDimensions(Transform transform, double width, double height)
    {
        return TransformSize(transform, new Size(width, height));
    }

    /// <summary>
    /// Transform the specified width and height with the transformation after the offset removed.
    /// This is usefult when we use transform to get width and height of an element. The transform can have offset - this is not wanted because it simulates a negative size.
    /// </summary>
    /// <param name="transform">transform</param>
    /// <param name="size">size</param>
    /// <returns>transformed size</returns>
    public static Size TransformSize(Transform transform, Size size)
    {
        Matrix matrix = transform.Value;

        // If OffsetX or OffsetY are set then we need to remove it from the transform
        if (matrix.OffsetX != 0 || matrix.OffsetY != 0)
        {
            // Matrix is a value copy, so clearing the offsets here does not touch the caller's
            // transform. Without this, a translation of (10,0) would widen a 5x5 size to 15.
            matrix.OffsetX = 0;
            matrix.OffsetY = 0;

            Transform newTransform = new MatrixTransform(matrix);
            return TransformSize(newTransform, size);
        }
        else
        {
            // The offsets are zero here, so the origin maps to itself and only the far corner
            // needs mapping.
            Point newEnd = TransformPoint(transform, new Point(size.Width, size.Height));

            return new Size(Math.Abs(newEnd.X), Math.Abs(newEnd.Y)); // Return absolute values - this is important when the transformation mirrors the size
        }
    }

    /// <summary>
    /// Transforms a point and returns original NaN coordinates if they were not transofrmed.
    /// </summary>
    /// <param name="transformation">Transformation</param>
    /// <param name="point">Point</param>
    /// <returns>Transformed Point</returns>
    public static Point TransformPoint(Transform transformation, Point point)
    {
        // NaN marks an unset coordinate. It is replaced by 0 for the multiplication and restored
        // afterwards, so the other coordinate is still transformed.
        bool xIsNumber = !double.IsNaN(point.X);
        bool yIsNumber = !double.IsNaN(point.Y);

        if (!xIsNumber && !yIsNumber)
            return point;

        Point newEnd;
        if (xIsNumber && !yIsNumber)
        {
            newEnd = new Point(point.X, 0);
        }
        else if (!xIsNumber && yIsNumber)
        {
            newEnd = new Point(0, point.Y);
        }
        else
        {
            newEnd = new Point(point.X, point.Y);
        }

        // get new transformed point
        newEnd = transformation.Transform(newEnd);

        // reset new coordinates (recet it to NaN if it was NaN originally)
        if (!xIsNumber)
            newEnd.X = double.NaN;
        if (!yIsNumber)
            newEnd.Y = double.NaN;

        return newEnd;
    }
    #endregion

    #region TransformPoints
    /// <summary>
    /// Returns a new collection and leaves oldPoints unchanged. Unlike TransformPoint, NaN
    /// coordinates get no special handling here.
    /// </summary>
    public static PointCollection TransformPoints(Transform transformation, PointCollection oldPoints)
    {
        PointCollection transformedPoints = new PointCollection(oldPoints.Count);
        foreach (Point p in oldPoints)
        {
            transformedPoints.Add(transformation.Transform(p));
        }

        return transformedPoints;
    }
    #endregion

    #region Private methods - IsValidNumberForWidthOrHeight
    private static bool IsValidNumberForWidthOrHeight(double number)
    {
        // Zero is rejected too, so a dimension that collapses keeps its previous value.
        return (!double.IsNaN(number) && !double.IsInfinity(number) && number > 0);
    }
    #endregion

    #region IsAxisAligned
    /// <summary>
    /// Returns true if the transformation contains only translations and scales (no rotation or skew).
    /// </summary>
    /// <param name="transformation">Transformation to be analyzed</param>
    /// <returns>true if the transformation is axis aligned</returns>
    public static bool IsAxisAligned(Transform transformation)
    {
        // Rotate and Skew transforms reach the final false even with angle 0.
        if (transformation is TranslateTransform || transformation is ScaleTransform)
            return true;

        if (transformation is MatrixTransform)
        {
            Matrix matrix = ((MatrixTransform)transformation).Matrix;
            // Negative M11 or M22 (mirroring) still counts as axis aligned.
            if (matrix.M12 != 0 || matrix.M21 != 0)
                return false;

            return true;

        }
        if (transformation is TransformGroup)
        {
            TransformGroup transformGroup = (TransformGroup)transformation;
            foreach (Transform childTransform in transformGroup.Children)
            {
                if (!IsAxisAligned(childTransform))
                    return false;
            }

            // An empty group counts as aligned.
            return true;
        }

        return false;
    }
    #endregion

    #region IsSimpleShape, AreChildrenSimple
    /// <summary>
    /// Returns true if the UIElement in the parameter is a Path without curves
    /// or a Shape other than Rectangle and Ellipse.
    /// </summary>
    /// <param name="uiElement">UIElement</param>
    /// <returns>true if the element is a simple shape.</returns>
    public static bool IsSimpleShape(UIElement uiElement)
    {
        // Elements that are not shapes, such as TextBlock, are never simple.
        if (uiElement is Shape)
        {
            Path path = uiElement as Path;
            if (path != null)
            {
                return !path.Data.MayHaveCurves(); // if there are no curves, then we can transform values before using WPF  
            }

            if (uiElement is Rectangle || uiElement is Ellipse)
                return false;

            // Line, Polygon, Polyline or any other shape
            return true;
        }

        return false;
    }

    /// <summary>
    /// Returns true if all children of the Panel are simple shapes.
    /// </summary>
    /// <param name="panel">Panel</param>
    /// <param name="checkPanelChildren">If true then all child panels will be checked. If false child panels are skipped.</param>
    /// <returns>true if all children are simple</returns>
    public static bool AreChildrenSimple(Panel panel, bool checkPanelChildren)
    {
        foreach (UIElement uiElement in panel.Children)
        {
            // Nested panels never make the result false by themselves. When checkPanelChildren is
            // false, their contents are not examined at all. A panel with no children gives true.
            if (uiElement is Panel)
            {
                if (checkPanelChildren)
                {
                    if (!AreChildrenSimple((Panel)uiElement, checkPanelChildren))
                        return false;
                }

                continue;
            }

            if (!IsSimpleShape(uiElement))
                return false;
        }

        return true;
    }
    #endregion
}
