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
                    System.Windows.Media.PointCollection npc = new System.Windows.Media.PointCollection(pc.Count);
                    foreach (System.Windows.Point p in pc)
                    {
                        npc.Add(transform.Transform(p));
                    }
                    pbs.Points = npc;
                }
                else if (ps is System.Windows.Media.PolyLineSegment)
                    ((System.Windows.Media.PolyLineSegment)ps).Points = TransformHelper.TransformPoints(transform, ((System.Windows.Media.PolyLineSegment)ps).Points);
                else if (ps is System.Windows.Media.PolyQuadraticBezierSegment)
                    ((System.Windows.Media.PolyQuadraticBezierSegment)ps).Points = TransformHelper.TransformPoints(transform, ((System.Windows.Media.PolyQuadraticBezierSegment)ps).Points);
                else if (ps is System.Windows.Media.LineSegment)
                    ((System.Windows.Media.LineSegment)ps).Point = transform.Transform(((System.Windows.Media.LineSegment)ps).Point);
                else if (ps is System.Windows.Media.BezierSegment)
                {
                    var bezierSegment = (System.Windows.Media.BezierSegment)ps;
                    bezierSegment.Point1 = transform.Transform(bezierSegment.Point1);
                    bezierSegment.Point2 = transform.Transform(bezierSegment.Point2);
                    bezierSegment.Point3 = transform.Transform(bezierSegment.Point3);
                }
                else if (ps is System.Windows.Media.QuadraticBezierSegment)
                {
                    var quadraticSegment = (System.Windows.Media.QuadraticBezierSegment)ps;
                    quadraticSegment.Point1 = transform.Transform(quadraticSegment.Point1);
                    quadraticSegment.Point2 = transform.Transform(quadraticSegment.Point2);
                }
                else if (ps is System.Windows.Media.ArcSegment)
                {
                    var arcSegment = (System.Windows.Media.ArcSegment)ps;
                    arcSegment.Point = transform.Transform(arcSegment.Point);
                    var scale = TransformHelper.GetScaleTransform(transform);
                    if (scale != null)
                        arcSegment.Size = new System.Windows.Size(System.Math.Abs(arcSegment.Size.Width * scale.ScaleX), System.Math.Abs(arcSegment.Size.Height * scale.ScaleY));
                }
            }
        }
        return transformedGeometry;
    }
}
