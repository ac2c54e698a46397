/*
 * Watches shapes in drawing order and chains runs of consecutive fills that qualify: stroke-less,
 * non-rounded rectangles and four-point polygons, filled with a solid color close to that of the
 * previous shape. Any other shape ends the run, and FlushGroup passes runs of more than two shapes
 * to PolygonMerger; the caller must also call FlushGroup after the last shape.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;
using System.Windows.Shapes;

// Collects consecutive filled shapes with similar colors so that they can be merged
internal class ShapeGrouper
{
    // List of all shapes in one stack
    private List<Shape> stackList;

    // Color of the last added shape
    private System.Windows.Media.Color Color;

    // Last added shape
    private Shape defaultSh;

    public ShapeGrouper()
    {
    }

    public void AddShape(Shape shape)
    {
        if (shape is Polygon)
        {
            Polygon polygon = (Polygon)shape;
            // Only stroke-less filled four-point polygons qualify; anything else ends the current
            // run.
            if (polygon.Points.Count != 4 || polygon.Stroke != null || polygon.Fill == null)
            {
                FlushGroup();
                return;
            }
        }
        else if (shape is Rectangle)
        {
            Rectangle rectangle = (Rectangle)shape;
            // Only stroke-less filled rectangles whose corner radii are zero or NaN qualify.
            if (rectangle.Stroke != null || rectangle.Fill == null ||
                (!double.IsNaN(rectangle.RadiusX) && rectangle.RadiusX != 0) ||
                (!double.IsNaN(rectangle.RadiusY) && rectangle.RadiusY != 0))
            {
                FlushGroup();
                return;
            }
        }
        else
        {
            FlushGroup();
            return;
        }

        System.Windows.Media.Color color;
        if (!TryGetSolidColor(shape.Fill, out color))
        {
            FlushGroup();
            return;
        }

        // The first qualifying shape is only remembered; the list is created once a second similar
        // shape arrives.
        if (defaultSh == null)
        {
            defaultSh = shape;
            Color = color;
            return;
        }

        if (IsSimilarColor(Color, color))
        {
            if (stackList == null)
            {
                stackList = new List<Shape>();
                stackList.Add(defaultSh);
            }

            stackList.Add(shape);
            defaultSh = shape;
            // Each shape is compared with the last added one, so the color may drift gradually
            // along a run.
            Color = color;
            return;
        }

        FlushGroup();
        defaultSh = shape; // the shape starts the next group
        Color = color;
    }

    private bool IsSimilarColor(System.Windows.Media.Color first, System.Windows.Media.Color second)
    {
        // Sums the channel differences; for example (255,10,20,30) and (255,20,25,40) differ by
        // 0+10+5+10 = 25, which counts as similar.
        return Math.Abs(first.A - second.A) + Math.Abs(first.R - second.R) + Math.Abs(first.G - second.G) + Math.Abs(first.B - second.B) < 30;
    }

    public void FlushGroup()
    {
        // Runs of one or two shapes are discarded without merging.
        if (stackList != null && stackList.Count > 2)
        {
            PolygonMerger merger = new PolygonMerger();
            merger.MergePolygons(stackList);
        }

        stackList = null;
        defaultSh = null;
    }

    private bool TryGetSolidColor(Brush brush, out System.Windows.Media.Color color)
    {
        bool result;

        if (brush is SolidColorBrush)
        {
            color = ((SolidColorBrush)brush).Color;
            result = true;
        }
        else
        {
            color = Colors.Black;
            result = false;
        }

        return result;
    }
}
