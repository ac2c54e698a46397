using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

internal class BrushTransformer
{
    public static Brush TransformBrush(Brush brush, Transform transform, Shape shape)
    {
        return TransformBrush(brush, transform, shape, false);
    }

    private static Brush TransformBrush(Brush brush, Transform transform, Shape shape, bool resetTransform)
    {
        if (brush == null)
        {
            return null;
        }
        Matrix matrix = transform.Value;
        matrix.OffsetX = 0.0;
        matrix.OffsetY = 0.0;
        MatrixTransform transform2 = new MatrixTransform(matrix);
        Transform brush2;
        if (resetTransform)
        {
            brush2 = transform;
        }
        else if ((shape is Ellipse) || (shape is System.Windows.Shapes.Rectangle))
        {
            if ((((matrix.M11 == 1.0) && (matrix.M12 == 0.0)) && (matrix.M21 == 0.0)) && (matrix.M22 == 1.0))
            {
                return brush.Clone();
            }
            brush2 = transform2;
        }
        else
        {
            brush2 = transform;
        }
        Brush brushB;
        if (brush is LinearGradientBrush)
        {
            LinearGradientBrush linearGradientBrush = (LinearGradientBrush)brush;
            Transform transform3 = linearGradientBrush.Transform;
            if ((transform3 != null) && !transform3.Value.IsIdentity)
            {
                LinearGradientBrush brush4 = linearGradientBrush.Clone();
                if (TransformHelper.IsAxisAligned(transform3))
                {
                    brush4.Transform = null;
                    linearGradientBrush = (LinearGradientBrush)TransformBrush(brush4, transform3, shape, true);
                }
                else
                {
                    brush4.Transform = new MatrixTransform(transform3.Value * brush2.Value);
                    return brush4;
                }
            }
            if (linearGradientBrush.MappingMode == BrushMappingMode.Absolute)
            {
                LinearGradientBrush absoluteLinearBrush = linearGradientBrush.Clone();
                absoluteLinearBrush.StartPoint = brush2.Transform(linearGradientBrush.StartPoint);
                absoluteLinearBrush.EndPoint = brush2.Transform(linearGradientBrush.EndPoint);
                brushB = absoluteLinearBrush;
            }
            else
            {
                brushB = brush;
            }
        }
        else if (brush is RadialGradientBrush)
        {
            RadialGradientBrush radialGradientBrush = (RadialGradientBrush)brush;
            Transform transform4 = radialGradientBrush.Transform;
            if ((transform4 != null) && !transform4.Value.IsIdentity)
            {
                RadialGradientBrush brush5 = radialGradientBrush.Clone();
                if (TransformHelper.IsAxisAligned(transform4))
                {
                    brush5.Transform = null;
                    radialGradientBrush = (RadialGradientBrush)TransformBrush(brush5, transform4, shape, true);
                }
                else
                {
                    brush5.Transform = new MatrixTransform(transform4.Value * brush2.Value);
                    return brush5;
                }
            }
            if (radialGradientBrush.MappingMode == BrushMappingMode.Absolute)
            {
                RadialGradientBrush absoluteRadialBrush = radialGradientBrush.Clone();
                if ((radialGradientBrush.GradientOrigin.X != 0.0) || (radialGradientBrush.GradientOrigin.Y != 0.0))
                {
                    absoluteRadialBrush.GradientOrigin = brush2.Transform(radialGradientBrush.GradientOrigin);
                }
                absoluteRadialBrush.Center = brush2.Transform(absoluteRadialBrush.Center);
                Point point = new Point(absoluteRadialBrush.RadiusX, absoluteRadialBrush.RadiusY);
                point = transform2.Transform(point);
                absoluteRadialBrush.RadiusX = point.X;
                absoluteRadialBrush.RadiusY = point.Y;
                brushB = absoluteRadialBrush;
            }
            else
            {
                brushB = brush;
            }
        }
        else if (brush is TileBrush)
        {
            TileBrush brush6 = (TileBrush)brush;
            Transform transform5 = brush6.Transform;
            if ((transform5 != null) && !transform5.Value.IsIdentity)
            {
                TileBrush brush7 = brush6.Clone();
                if (TransformHelper.IsAxisAligned(transform5))
                {
                    brush7.Transform = null;
                    brush6 = (TileBrush)TransformBrush(brush7, transform5, shape, true);
                }
                else
                {
                    brush7.Transform = new MatrixTransform(transform5.Value * brush2.Value);
                    return brush7;
                }
            }
            if ((brush6.ViewportUnits == BrushMappingMode.Absolute) || TransformHelper.HasNonIdentityTransform(brush6.Transform))
            {
                TileBrush absoluteTileBrush = brush6.Clone();
                if (brush6.ViewportUnits == BrushMappingMode.Absolute)
                {
                    absoluteTileBrush.Viewport = brush2.TransformBounds(absoluteTileBrush.Viewport);
                    if (brush6.Stretch == Stretch.None)
                    {
                        absoluteTileBrush.Stretch = Stretch.Uniform;
                    }
                }
                brushB = absoluteTileBrush;
            }
            else
            {
                brushB = brush;
            }
        }
        else
        {
            brushB = brush;
        }
        return brushB;
    }
}
