/*
 * Applies a Transform directly to the coordinates of path geometry, so the result holds moved
 * points rather than a geometry plus a transform. TransformPath works on the PathGeometry returned
 * by CreateFromGeometry and moves each figure's start point. It handles PolyBezierSegment itself
 * and passes every other segment to TransformSegment, which rewrites that segment's points in
 * place and, for arcs, also scales the radii.
 */
using System.Windows.Media;

/// <summary>
/// Contains utility methods for transforming WPF geometries
/// </summary>
internal class PathTransformer
{
    /// <summary>
    /// Method transforms PathGeometry
    /// </summary>
    /// <param name="pathGeometry"></param>
    /// <param name="transform"></param>
    public static PathGeometry TransformPath(PathGeometry pathGeometry, Transform transform)
    {
        // Figures are edited on the geometry produced here, and that geometry is the one returned,
        // so every change below lands in the result.
        PathGeometry transformedGeometry = PathGeometry.CreateFromGeometry(pathGeometry);
        foreach (System.Windows.Media.PathFigure pf in transformedGeometry.Figures)
        {
            pf.StartPoint = transform.Transform(pf.StartPoint);
            foreach (System.Windows.Media.PathSegment ps in pf.Segments)
            {
                if (ps is System.Windows.Media.PolyBezierSegment)
                {
                    System.Windows.Media.PolyBezierSegment pbs = ps as System.Windows.Media.PolyBezierSegment;
                    System.Windows.Media.PointCollection pc = pbs.Points;
                    pbs.Points = null;
                    // A new collection, with the old point count as its capacity, receives each
                    // transformed point and is assigned back once it is complete.
                    System.Windows.Media.PointCollection npc = new System.Windows.Media.PointCollection(pc.Count);
                    foreach (System.Windows.Point p in pc)
                    {
                        npc.Add(transform.Transform(p));
                    }
                    pbs.Points = npc;
                }
                else
                    TransformSegment(ps, transform);
            }
        }
        return transformedGeometry;
    }

    /// <summary>
    /// Transforms the points of a segment other than a PolyBezierSegment (an arc's size is scaled)
    /// </summary>
    public static void TransformSegment(PathSegment ps, Transform transform)
    {
        // Point-list segments get a transformed collection from TransformHelper, and single-point
        // segments have each control and end point transformed. Any segment type not listed here
        // is left unchanged.
        if (ps is PolyLineSegment)
            ((PolyLineSegment)ps).Points = TransformHelper.TransformPoints(transform, ((PolyLineSegment)ps).Points);
        else if (ps is PolyQuadraticBezierSegment)
            ((PolyQuadraticBezierSegment)ps).Points = TransformHelper.TransformPoints(transform, ((PolyQuadraticBezierSegment)ps).Points);
        else if (ps is LineSegment)
            ((LineSegment)ps).Point = transform.Transform(((LineSegment)ps).Point);
        else if (ps is BezierSegment)
        {
            var bezierSegment = (BezierSegment)ps;
            bezierSegment.Point1 = transform.Transform(bezierSegment.Point1);
            bezierSegment.Point2 = transform.Transform(bezierSegment.Point2);
            bezierSegment.Point3 = transform.Transform(bezierSegment.Point3);
        }
        else if (ps is QuadraticBezierSegment)
        {
            var quadraticSegment = (QuadraticBezierSegment)ps;
            quadraticSegment.Point1 = transform.Transform(quadraticSegment.Point1);
            quadraticSegment.Point2 = transform.Transform(quadraticSegment.Point2);
        }
        else if (ps is ArcSegment)
        {
            var arcSegment = (ArcSegment)ps;
            arcSegment.Point = transform.Transform(arcSegment.Point);
            // Arc radii are scaled only when TransformHelper returns a scale part. Absolute values
            // keep a mirrored axis from giving a negative size, so a 10x5 arc with ScaleX -2 and
            // ScaleY 3 becomes 20x15.
            var scale = TransformHelper.GetScaleTransform(transform);
            if (scale != null)
                arcSegment.Size = new System.Windows.Size(System.Math.Abs(arcSegment.Size.Width * scale.ScaleX), System.Math.Abs(arcSegment.Size.Height * scale.ScaleY));
        }
    }
}
