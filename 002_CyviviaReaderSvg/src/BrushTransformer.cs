/*
 * Maps a shape's transform onto a copy of its brush so the brush can be drawn without that
 * transform. TransformBrush takes the full matrix and a linear part with the offset removed, picks
 * one by shape type, and rewrites the coordinates of absolute-mapped gradient and tile brushes
 * through it. A brush with its own non-identity transform is first flattened by a recursive call
 * that bakes that transform into its coordinates, or is returned with both transforms multiplied
 * into one matrix. Relative-mapped gradient brushes with no transform of their own, and other
 * brush types, come back as the same instance unless the early clone applies.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

internal class BrushTransformer
{
    /// <summary>
    /// Entry point for callers: runs the shape-dependent path, never the reset path used for a
    /// brush's own transform.
    /// </summary>
    public static Brush TransformBrush(Brush brush, Transform transform, Shape shape)
    {
        return TransformBrush(brush, transform, shape, false);
    }

    /// <summary>
    /// With resetTransform true the full transform, offset included, is used whatever the shape; a
    /// null brush yields null before the transform is read.
    /// </summary>
    private static Brush TransformBrush(Brush brush, Transform transform, Shape shape, bool resetTransform)
    {
        if (brush == null)
        {
            return null;
        }
        // Copy of the matrix with translation cleared: scale 2 plus offset (10,5) becomes a plain
        // scale 2, used for radii and for ellipses and rectangles.
        Matrix matrix = transform.Value;
        matrix.OffsetX = 0.0;
        matrix.OffsetY = 0.0;
        MatrixTransform linearTransform = new MatrixTransform(matrix);
        Transform brushTransform;
        if (resetTransform)
        {
            brushTransform = transform;
        }
        else if ((shape is Ellipse) || (shape is System.Windows.Shapes.Rectangle))
        {
            // Only the linear entries are tested because the offsets were zeroed; under a pure
            // translation an ellipse or rectangle brush is cloned unchanged and no mapping-mode
            // handling runs.
            if ((((matrix.M11 == 1.0) && (matrix.M12 == 0.0)) && (matrix.M21 == 0.0)) && (matrix.M22 == 1.0))
            {
                return brush.Clone();
            }
            brushTransform = linearTransform;
        }
        else
        {
            brushTransform = transform;
        }
        Brush result;
        if (brush is LinearGradientBrush)
        {
            LinearGradientBrush linearGradientBrush = (LinearGradientBrush)brush;
            Transform brushOwnTransform = linearGradientBrush.Transform;
            // Resolved first because the code below rewrites only the brush's points and ignores
            // its Transform property.
            if ((brushOwnTransform != null) && !brushOwnTransform.Value.IsIdentity)
            {
                LinearGradientBrush clone = linearGradientBrush.Clone();
                if (TransformHelper.IsAxisAligned(brushOwnTransform))
                {
                    clone.Transform = null;
                    // Recursive call with resetTransform true bakes the own transform into the
                    // clone's absolute points; this call then maps those points through
                    // brushTransform.
                    linearGradientBrush = (LinearGradientBrush)TransformBrush(clone, brushOwnTransform, shape, true);
                }
                else
                {
                    // The product applies the brush's own transform first, then brushTransform;
                    // this early return skips point rewriting.
                    clone.Transform = new MatrixTransform(brushOwnTransform.Value * brushTransform.Value);
                    return clone;
                }
            }
            // Absolute points are moved on a clone; a relative brush follows its shape's bounds,
            // so the original instance is returned.
            if (linearGradientBrush.MappingMode == BrushMappingMode.Absolute)
            {
                LinearGradientBrush absoluteLinearBrush = linearGradientBrush.Clone();
                absoluteLinearBrush.StartPoint = brushTransform.Transform(linearGradientBrush.StartPoint);
                absoluteLinearBrush.EndPoint = brushTransform.Transform(linearGradientBrush.EndPoint);
                result = absoluteLinearBrush;
            }
            else
            {
                result = brush;
            }
        }
        else if (brush is RadialGradientBrush)
        {
            RadialGradientBrush radialGradientBrush = (RadialGradientBrush)brush;
            Transform brushOwnTransform = radialGradientBrush.Transform;
            if ((brushOwnTransform != null) && !brushOwnTransform.Value.IsIdentity)
            {
                RadialGradientBrush clone = radialGradientBrush.Clone();
                if (TransformHelper.IsAxisAligned(brushOwnTransform))
                {
                    clone.Transform = null;
                    radialGradientBrush = (RadialGradientBrush)TransformBrush(clone, brushOwnTransform, shape, true);
                }
                else
                {
                    clone.Transform = new MatrixTransform(brushOwnTransform.Value * brushTransform.Value);
                    return clone;
                }
            }
            if (radialGradientBrush.MappingMode == BrushMappingMode.Absolute)
            {
                RadialGradientBrush absoluteRadialBrush = radialGradientBrush.Clone();
                // An origin of exactly (0,0) is copied unchanged; any other origin is mapped.
                if ((radialGradientBrush.GradientOrigin.X != 0.0) || (radialGradientBrush.GradientOrigin.Y != 0.0))
                {
                    absoluteRadialBrush.GradientOrigin = brushTransform.Transform(radialGradientBrush.GradientOrigin);
                }
                absoluteRadialBrush.Center = brushTransform.Transform(absoluteRadialBrush.Center);
                // Radii go through the linear part only, so an offset never changes them: radius
                // (3,4) under scale 2 and offset (10,5) becomes (6,8).
                Point point = new Point(absoluteRadialBrush.RadiusX, absoluteRadialBrush.RadiusY);
                point = linearTransform.Transform(point);
                absoluteRadialBrush.RadiusX = point.X;
                absoluteRadialBrush.RadiusY = point.Y;
                result = absoluteRadialBrush;
            }
            else
            {
                result = brush;
            }
        }
        else if (brush is TileBrush)
        {
            TileBrush tileBrush = (TileBrush)brush;
            Transform brushOwnTransform = tileBrush.Transform;
            if ((brushOwnTransform != null) && !brushOwnTransform.Value.IsIdentity)
            {
                TileBrush clone = tileBrush.Clone();
                if (TransformHelper.IsAxisAligned(brushOwnTransform))
                {
                    clone.Transform = null;
                    tileBrush = (TileBrush)TransformBrush(clone, brushOwnTransform, shape, true);
                }
                else
                {
                    clone.Transform = new MatrixTransform(brushOwnTransform.Value * brushTransform.Value);
                    return clone;
                }
            }
            if ((tileBrush.ViewportUnits == BrushMappingMode.Absolute) || TransformHelper.HasNonIdentityTransform(tileBrush.Transform))
            {
                TileBrush absoluteTileBrush = tileBrush.Clone();
                if (tileBrush.ViewportUnits == BrushMappingMode.Absolute)
                {
                    // TransformBounds returns the axis-aligned bounding box of the mapped
                    // viewport, so under rotation the viewport grows to enclose it.
                    absoluteTileBrush.Viewport = brushTransform.TransformBounds(absoluteTileBrush.Viewport);
                    // Stretch None becomes Uniform so the tile content is resized to the
                    // transformed absolute viewport.
                    if (tileBrush.Stretch == Stretch.None)
                    {
                        absoluteTileBrush.Stretch = Stretch.Uniform;
                    }
                }
                result = absoluteTileBrush;
            }
            else
            {
                result = brush;
            }
        }
        else
        {
            result = brush;
        }
        return result;
    }
}
