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
            }
        }
        return transformedGeometry;
    }
}
