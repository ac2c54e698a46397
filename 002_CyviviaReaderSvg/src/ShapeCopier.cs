/*
 * Copies a WPF Shape under a given transform by one of two routes. A Rectangle or Ellipse under a
 * transform that TransformHelper does not report as axis-aligned keeps its geometry and gets the
 * transform as its render transform, because its box alone cannot show rotation or skew. Otherwise
 * CreateShape builds a shape of the same kind with layout, stroke and fill copied. ApplyTransform
 * then maps points, line ends, path data, corner radii, stroke thickness and brushes through the
 * transform. A path that contains arcs under a non-axis-aligned transform also falls back to a
 * render transform.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

internal class ShapeCopier
{
    private Shape original;
    private Shape copy;

    public ShapeCopier(Shape original)
    {
        this.original = original;
    }

    public Shape CreateCopy(Transform transform)
    {
        if (original is Rectangle || original is Ellipse)
        {
            if (!TransformHelper.IsAxisAligned(transform))
            {
                return CreateRenderTransformedCopy(transform);
            }
        }
        CreateShape();
        ApplyTransform(transform);
        return copy;
    }

    private Shape CreateRenderTransformedCopy(Transform transform)
    {
        // With a null or identity transform the original shape object itself is returned, not a
        // copy.
        if (transform == null || transform.Value.IsIdentity)
        {
            return original;
        }
        CreateShape();
        // Without an existing render transform the given one is used directly; otherwise
        // TransformRebaser.Multiply combines the two.
        if (original.RenderTransform == null || original.RenderTransform.Value.IsIdentity)
        {
            // No points, sizes or stroke thickness are changed on this route; the render transform
            // does all the mapping, including the stroke width.
            copy.RenderTransform = transform;
            return copy;
        }
        else
        {
            TransformRebaser rebaser = new TransformRebaser(original.RenderTransform);
            copy.RenderTransform = rebaser.Multiply(transform);
            return copy;
        }
    }

    private void CreateShape()
    {
        // Any shape kind not listed here leaves copy null.
        if (original is Path)
        {
            copy = new Path();
        }
        else if (original is Rectangle)
        {
            var rectangle = (Rectangle)original;
            var rectangleCopy = new Rectangle();
            // A radius of 0 or NaN is not copied, so the new rectangle keeps its default.
            if (rectangle.RadiusX != 0 && !double.IsNaN(rectangle.RadiusX))
            {
                rectangleCopy.RadiusX = rectangle.RadiusX;
            }
            if (rectangle.RadiusY != 0 && !double.IsNaN(rectangle.RadiusY))
            {
                rectangleCopy.RadiusY = rectangle.RadiusY;
            }
            copy = rectangleCopy;
        }
        else if (original is Ellipse)
        {
            copy = new Ellipse();
        }
        else if (original is Polygon)
        {
            copy = new Polygon();
        }
        else if (original is Polyline)
        {
            copy = new Polyline();
        }
        else if (original is Line)
        {
            copy = new Line();
        }
        else
        {
            copy = null;
        }
        if (copy != null)
        {
            ElementCopier.CopyLayout(original, copy);
            CopyStrokeAndFill();
        }
    }

    private void CopyStrokeAndFill()
    {
        copy.Stroke = original.Stroke;
        copy.Fill = original.Fill;
        // A null or empty dash array is not copied, so the copy keeps its default dash setting.
        if (original.StrokeDashArray != null && original.StrokeDashArray.Count > 0)
        {
            copy.StrokeDashArray = original.StrokeDashArray;
        }
        if (copy.StrokeDashCap != original.StrokeDashCap)
        {
            copy.StrokeDashCap = original.StrokeDashCap;
        }
        if (copy.StrokeDashOffset != original.StrokeDashOffset)
        {
            copy.StrokeDashOffset = original.StrokeDashOffset;
        }
        if (copy.StrokeEndLineCap != original.StrokeEndLineCap)
        {
            copy.StrokeEndLineCap = original.StrokeEndLineCap;
        }
        if (copy.StrokeLineJoin != original.StrokeLineJoin)
        {
            copy.StrokeLineJoin = original.StrokeLineJoin;
        }
        if (copy.StrokeMiterLimit != original.StrokeMiterLimit)
        {
            copy.StrokeMiterLimit = original.StrokeMiterLimit;
        }
        if (copy.StrokeStartLineCap != original.StrokeStartLineCap)
        {
            copy.StrokeStartLineCap = original.StrokeStartLineCap;
        }
        if (copy.StrokeThickness != original.StrokeThickness)
        {
            copy.StrokeThickness = original.StrokeThickness;
        }
        if (copy.Stretch != original.Stretch)
        {
            copy.Stretch = original.Stretch;
        }
    }

    private void ApplyTransform(Transform transform)
    {
        var scale = TransformHelper.GetScaleTransform(transform);
        double latestTotalLineThicknessAdjust;
        if (scale != null)
        {
            // Factor from TransformHelper.GetAverageScale; without a scale transform it is 1, so
            // the thickness stays unchanged.
            latestTotalLineThicknessAdjust = TransformHelper.GetAverageScale(scale);
        }
        else
        {
            latestTotalLineThicknessAdjust = 1d;
        }
        ElementCopier.CopyWithTransform(transform, copy);
        // Canvas position is mapped only for rectangles and ellipses; the other kinds have their
        // points, ends or data mapped below instead.
        if (original is Rectangle || original is Ellipse)
        {
            TransformHelper.ApplyTransformToCanvasPosition(transform, copy);
        }
        // Zero and NaN thickness are left alone; otherwise thickness 1.5 with a factor of 2
        // becomes 3.
        if (!double.IsNaN(copy.StrokeThickness) && copy.StrokeThickness != 0)
        {
            copy.StrokeThickness *= latestTotalLineThicknessAdjust;
        }
        // Brushes are taken from the original and handed to BrushTransformer together with the
        // copy, replacing those set by CopyStrokeAndFill.
        copy.Fill = BrushTransformer.TransformBrush(original.Fill, transform, copy);
        copy.Stroke = BrushTransformer.TransformBrush(original.Stroke, transform, copy);
        if (original is Path)
        {
            TransformPath(transform);
        }
        else if (original is Polygon)
        {
            ((Polygon)copy).Points = TransformHelper.TransformPoints(transform, ((Polygon)original).Points);
        }
        else if (original is Polyline)
        {
            ((Polyline)copy).Points = TransformHelper.TransformPoints(transform, ((Polyline)original).Points);
        }
        else if (original is Line)
        {
            TransformLine(transform);
        }
        else if (original is Rectangle && scale != null)
        {
            var rec = (Rectangle)copy;
            if (rec.RadiusX != 0 && !double.IsNaN(rec.RadiusX))
            {
                rec.RadiusX *= scale.ScaleX;
            }
            if (rec.RadiusY != 0 && !double.IsNaN(rec.RadiusY))
            {
                rec.RadiusY *= scale.ScaleY;
            }
        }
    }

    private void TransformLine(Transform transform)
    {
        var copiedLine    = (Line)copy;
        var originalLine     = (Line)original;
        // Both end points go through the full transform, translation included, so X1,Y1 = (0,0)
        // under a translation of (10,5) becomes (10,5).
        var point = new Point(originalLine.X1, originalLine.Y1);
        point = transform.Transform(point);
        copiedLine.X1 = point.X;
        copiedLine.Y1 = point.Y;
        point = new Point(originalLine.X2, originalLine.Y2);
        point = transform.Transform(point);
        copiedLine.X2 = point.X;
        copiedLine.Y2 = point.Y;
    }

    private void TransformPath(Transform paTran)
    {
        var ps     = (Path)original;
        var path = PathGeometry.CreateFromGeometry(ps.Data);
        // When rewritten point by point, an arc keeps its RotationAngle and gets only its size
        // scaled. So under a non-axis-aligned transform, an arc segment in any figure sends the
        // whole path down the render-transform route.
        if (!TransformHelper.IsAxisAligned(paTran))
        {
            var found = false;
            foreach (var pathFigure in path.Figures)
            {
                if (pathFigure.Segments.Any(a => a is ArcSegment))
                {
                    found = true;
                    break;
                }
            }
            if (found)
            {
                ((Path)copy).Data = ps.Data;
                copy.RenderTransform = paTran;
                copy.StrokeThickness = original.StrokeThickness; // the render transform scales the stroke
                return;
            }
        }
        {
            // Axis-aligned transforms, and paths without arcs, get every point rewritten into a
            // new geometry, and a PathGeometry source keeps its own Transform on top of it.
            var pathGeometry = GeometryTransformer.TransformPathGeometry(paTran, path);
            if (ps.Data is PathGeometry)
            {
                pathGeometry.Transform = ps.Data.Transform;
            }
            ((Path)copy).Data = pathGeometry;
        }
    }
}
