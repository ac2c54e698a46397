/*
 * Maps a Geometry through a Transform by rewriting each of its points instead of attaching the
 * transform to it. TransformGeometry turns any geometry into a PathGeometry. TransformPathGeometry
 * replays that geometry's figures into a new StreamGeometry with transformed start points, and
 * AddTransformedSegment emits each segment kind with its points mapped and its stroke and
 * smooth-join flags kept. Arc sizes take only the scale part of the transform, and an unknown
 * segment type throws ApplicationException.
 */
using System;
using System.Windows;
using System.Windows.Media;

internal class GeometryTransformer
{
    public static Geometry TransformGeometry(Transform clipTransformada, Geometry originalClip)
    {
        PathGeometry ps = PathGeometry.CreateFromGeometry(originalClip);
        Geometry clipGeometry = TransformPathGeometry(clipTransformada, ps);
        // A PathGeometry source keeps its own Transform on the result; results from other geometry
        // kinds get none set here.
        if (originalClip is PathGeometry)
        {
            clipGeometry.Transform = originalClip.Transform;
        }
        return clipGeometry;
    }

    public static Geometry TransformPathGeometry(Transform clipTransformada, PathGeometry originalClip)
    {
        // A null transform returns the input PathGeometry itself rather than a new geometry.
        if (clipTransformada == null)
        {
            return originalClip;
        }
        var stg = new StreamGeometry();
        // Keeping the fill rule keeps the way overlapping figures are filled.
        stg.FillRule = originalClip.FillRule;
        using (var stgc = stg.Open())
        {
            foreach (PathFigure pf in originalClip.Figures)
            {
                // Each figure's start point is mapped, and its filled and closed flags are kept.
                stgc.BeginFigure(clipTransformada.Transform(pf.StartPoint), pf.IsFilled, pf.IsClosed);
                foreach (var ps in pf.Segments)
                {
                    AddTransformedSegment(stgc, ps, clipTransformada);
                }
            }
        }
        return stg;
    }

    private static void AddTransformedSegment(StreamGeometryContext stgc, PathSegment ps, Transform clipTransformada)
    {
        if (ps is ArcSegment)
        {
            var ars = (ArcSegment)ps;
            var asSv = ars.Size;
            // An arc size is a pair of radii, not a position, so only the scale part is applied
            // and any translation is left out.
            var scaleTransform = TransformHelper.GetScaleTransform(clipTransformada);
            Point asSize;
            if (scaleTransform != null)
            {
                asSize = scaleTransform.Transform(new Point(asSv.Width, asSv.Height));
            }
            else
            {
                asSize = new Point(asSv.Width, asSv.Height);
            }
            // Abs keeps the radii non-negative under a mirroring scale: width 3 under ScaleX -2
            // becomes -6, then 6.
            var arcSegmentSize = new Size(Math.Abs(asSize.X), Math.Abs(asSize.Y));
            stgc.ArcTo(clipTransformada.Transform(ars.Point), arcSegmentSize, ars.RotationAngle, ars.IsLargeArc, ars.SweepDirection, ars.IsStroked, ars.IsSmoothJoin);
        }
        else if (ps is BezierSegment)
        {
            var bs = (BezierSegment)ps;
            stgc.BezierTo(clipTransformada.Transform(bs.Point1), clipTransformada.Transform(bs.Point2), clipTransformada.Transform(bs.Point3), bs.IsStroked, bs.IsSmoothJoin);
        }
        else if (ps is LineSegment)
        {
            var ls = (LineSegment)ps;
            stgc.LineTo(clipTransformada.Transform(ls.Point), ls.IsStroked, ls.IsSmoothJoin);
        }
        else if (ps is PolyBezierSegment)
        {
            var pb = (PolyBezierSegment)ps;
            stgc.PolyBezierTo(TransformHelper.TransformPoints(clipTransformada, pb.Points), pb.IsStroked, pb.IsSmoothJoin);
        }
        else if (ps is PolyLineSegment)
        {
            var pl = (PolyLineSegment)ps;
            stgc.PolyLineTo(TransformHelper.TransformPoints(clipTransformada, pl.Points), pl.IsStroked, pl.IsSmoothJoin);
        }
        else if (ps is PolyQuadraticBezierSegment)
        {
            var pqb = (PolyQuadraticBezierSegment)ps;
            stgc.PolyQuadraticBezierTo(TransformHelper.TransformPoints(clipTransformada, pqb.Points), pqb.IsStroked, pqb.IsSmoothJoin);
        }
        else if (ps is QuadraticBezierSegment)
        {
            var qb = (QuadraticBezierSegment)ps;
            stgc.QuadraticBezierTo(clipTransformada.Transform(qb.Point1), clipTransformada.Transform(qb.Point2), qb.IsStroked, qb.IsSmoothJoin);
        }
        else
        {
            // Any other segment type stops the whole conversion with an exception.
            throw new ApplicationException("Unsupported Segment type!");
        }
    }
}
