/*
 * Converts any WPF Geometry into an equivalent StreamGeometry. ToStreamGeometry first turns the
 * input into a PathGeometry, copies its fill rule and the source transform, then opens a drawing
 * context and replays every figure: BeginFigure with the figure's start point and its fill and
 * close flags, followed by one context call per segment, chosen by
 * ConvertPathSegmentToStreamContext. A null input yields an empty StreamGeometry. A segment class
 * outside the seven handled ones raises ApplicationException, and the partly written geometry is
 * then not returned.
 */
using System;
using System.Windows;
using System.Windows.Media;


internal partial class GeometryConverter
{
    public static StreamGeometry ToStreamGeometry(Geometry geo)
    {
        // A null input still gives a geometry object instead of an exception.
        if (geo == null)
            return new StreamGeometry();


        // CreateFromGeometry expresses rectangles, ellipses, groups and other geometry kinds as
        // explicit figures and segments, which is the only form the replay loop below reads.
        PathGeometry pg = PathGeometry.CreateFromGeometry(geo);

        if (pg == null)
            throw new ApplicationException("Something is wrong: pg SHOULD NOT be null!");

        StreamGeometry streamGeometry = new StreamGeometry();

        streamGeometry.FillRule = pg.FillRule;

        if (geo.Transform != null) // the figures of any geometry are read without its transform
            streamGeometry.Transform = geo.Transform;

        // The using block matters: the drawn figures become the geometry's content only when the
        // context is closed on Dispose, so the return comes after it.
        using (StreamGeometryContext stream_ctx = streamGeometry.Open())
        {
            foreach (PathFigure pathFigure in pg.Figures)
            {
                // Fill and close flags belong to the figure, so they are passed here; stroke and
                // smooth-join flags belong to each segment and travel with each segment call.
                stream_ctx.BeginFigure(pathFigure.StartPoint, pathFigure.IsFilled, pathFigure.IsClosed);

                foreach (PathSegment pathSegment in pathFigure.Segments)
                {
                    ConvertPathSegmentToStreamContext(stream_ctx, pathSegment);
                }
            }
        }

        return streamGeometry;
    }

    /// <summary>
    /// Maps a segment to the context call taking the same parameters, keeping each segment's
    /// IsStroked and IsSmoothJoin so unstroked edges and smooth joins render as before.
    /// </summary>
    private static void ConvertPathSegmentToStreamContext(StreamGeometryContext streamContext, PathSegment pathSegment)
    {
        if (pathSegment is ArcSegment)
        {
            streamContext.ArcTo(((ArcSegment)pathSegment).Point,
                                ((ArcSegment)pathSegment).Size,
                                ((ArcSegment)pathSegment).RotationAngle,
                                ((ArcSegment)pathSegment).IsLargeArc,
                                ((ArcSegment)pathSegment).SweepDirection,
                                ((ArcSegment)pathSegment).IsStroked,
                                ((ArcSegment)pathSegment).IsSmoothJoin);
        }
        else if (pathSegment is BezierSegment)
        {
            streamContext.BezierTo(((BezierSegment)pathSegment).Point1,
                                   ((BezierSegment)pathSegment).Point2,
                                   ((BezierSegment)pathSegment).Point3,
                                   ((BezierSegment)pathSegment).IsStroked,
                                   ((BezierSegment)pathSegment).IsSmoothJoin);
        }
        else if (pathSegment is LineSegment)
        {
            streamContext.LineTo(((LineSegment)pathSegment).Point,
                                 ((LineSegment)pathSegment).IsStroked,
                                 ((LineSegment)pathSegment).IsSmoothJoin);
        }
        else if (pathSegment is PolyBezierSegment)
        {
            // The point collection is passed whole; it is read in groups of three points, one
            // cubic curve per group, just as PolyBezierSegment stores it (the quadratic variant
            // below uses pairs).
            streamContext.PolyBezierTo(((PolyBezierSegment)pathSegment).Points,
                                       ((PolyBezierSegment)pathSegment).IsStroked,
                                       ((PolyBezierSegment)pathSegment).IsSmoothJoin);
        }
        else if (pathSegment is PolyLineSegment)
        {
            streamContext.PolyLineTo(((PolyLineSegment)pathSegment).Points,
                                     ((PolyLineSegment)pathSegment).IsStroked,
                                     ((PolyLineSegment)pathSegment).IsSmoothJoin);
        }
        else if (pathSegment is PolyQuadraticBezierSegment)
        {
            streamContext.PolyQuadraticBezierTo(((PolyQuadraticBezierSegment)pathSegment).Points,
                                                ((PolyQuadraticBezierSegment)pathSegment).IsStroked,
                                                ((PolyQuadraticBezierSegment)pathSegment).IsSmoothJoin);
        }
        else if (pathSegment is QuadraticBezierSegment)
        {
            streamContext.QuadraticBezierTo(((QuadraticBezierSegment)pathSegment).Point1,
                                            ((QuadraticBezierSegment)pathSegment).Point2,
                                            ((QuadraticBezierSegment)pathSegment).IsStroked,
                                            ((QuadraticBezierSegment)pathSegment).IsSmoothJoin);
        }
        else
            throw new ApplicationException("Unsupported Segment type!");
    }
}
