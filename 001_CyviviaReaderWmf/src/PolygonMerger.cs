/*
 * Finds runs of neighbouring four-cornered shapes in a shape list and replaces each run of three
 * or more with one shape filled by a linear gradient. MergeFrom links two pieces through
 * FindSharedPoints and extends the run while each next piece joins the previous one the same way.
 * It then trims the built outline with RemoveCollinearPoints and makes a Rectangle when
 * GetBoundingRect accepts the result. The parent Panel is edited in place, and the input list is
 * not changed.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Geom = System.Windows.Media.Geometry;

 internal class PolygonMerger
 {
        /// <summary>
        /// Is shared by every instance. Two vertices count as the same only when both coordinate
        /// gaps are strictly below this value.
        /// </summary>
        public static double Tolerance = 0.00001;

        public PolygonMerger()
        {
        }
        
        /// <summary>
        /// Pairs a solid color with a point. The second constructor uses the corners' mean, so
        /// (0,0),(2,0),(2,1),(0,1) give (1,0.5).
        /// </summary>
        private struct ColorSample
        {
            public Point Position;
            public Color Color;
            public ColorSample(Point position, Color color)
            {
                this.Position = position;
                this.Color = color;
            }
            public ColorSample(PointCollection points, Color color)
            {
                this.Color = color;
                double sumY = 0;
                var sumX = sumY = 0d;
                foreach (Point item in points)
                {
                    sumX += item.X;
                    sumY += item.Y;
                }
                this.Position = new Point(sumX / points.Count, sumY / points.Count);
            }
        }

        public void MergePolygons(List<Shape> shapes)
        {
            this.MergeFrom(shapes, 0);
        }

        /// <summary>
        /// Each call tries to start a run at start and then recurses to a later index, whether or
        /// not it merged.
        /// </summary>
        private void MergeFrom(List<Shape> shapes, int start)
        {
            if (start + 2 >= shapes.Count)
                return;
            var first = this.ToPolygon(shapes[start]);
            var second = this.ToPolygon(shapes[start + 1]);
            // When the first two shapes do not start a strip, a strip may still start at the next shape
            if (first == null || second == null)
            {
                this.MergeFrom(shapes, start + 1);
                return;
            }
            int firstStart, secondStart, firstEnd, secondEnd;

            // Requires exactly two matching vertices; more matches, as with identical pieces, are
            // rejected.
            if (this.FindSharedPoints(first, second, out firstStart, out secondStart, out firstEnd, out secondEnd) != 2)
            {
                this.MergeFrom(shapes, start + 1);
                return;
            }
            // The shared vertices must be consecutive in the first piece and reversed in the
            // second, and an index sum of 6 limits which edges may pair. For example, squares at x
            // 0..1 and 1..2 with corners in the order top-left, top-right, bottom-right,
            // bottom-left match first 1 to second 0 and first 2 to second 3, and 1+2+0+3 = 6.
            if (firstStart != this.PreviousIndex(firstEnd) || secondStart != this.NextIndex(secondEnd) || firstStart + firstEnd + secondStart + secondEnd != 6)
            {
                this.MergeFrom(shapes, start + 1);
                return;
            }

            var strip = new List<Shape>();
            strip.Add(first);
            strip.Add(second);
            var stripOriginals = new List<Shape> { shapes[start], shapes[start + 1] }; // rectangles are in the strip as polygon copies
            first = second;
            var lastPoints = first.Points;
            int i;

            // Skips other shape types without ending the run; those shapes stay in the panel.
            for (i = start + 2; i < shapes.Count; i++)
            {
                var shape = shapes[i];
                if (shape is Polygon)
                    second = (Polygon)shape;
                else if (shape is Rectangle)
                    second = this.ToPolygon(shape);
                else
                    continue;
                var points = second.Points;
                if (points.Count < 4)
                    break;
                // Reuses the vertex slots found for the first pair, so each next piece must attach
                // to the previous one at the same slots, e.g. a square at x 2..3.
                if (!ArePointsClose(lastPoints[firstStart], points[secondStart]))
                    break;
                if (!ArePointsClose(lastPoints[firstEnd], points[secondEnd]))
                    break;
                strip.Add(second);
                stripOriginals.Add(shape);
                first = second;
                lastPoints = first.Points;
            }

            // CreateGradientBrush needs a first and last sample, so at least one four-point
            // polygon with a solid fill must be in the run.
            if (strip.Count >= 3 && this.GetColorSamples(strip).Count > 0)
            {
                // Collects three vertices of the first piece from firstEnd onward. Then come each
                // later piece's vertex after secondStart, two more corners of the last piece, and
                // each later piece's vertex before secondEnd, walking back. The indices are
                // shifted in place.
                var outline = new PointCollection();
                second = strip[0] as Polygon;
                var firstPoints = second.Points;
                var pointIndex = firstEnd;
                
                for (int k = 0; k < 3; k++)
                {
                    outline.Add(firstPoints[pointIndex]);
                    pointIndex = this.NextIndex(pointIndex);
                }
                
                secondStart = this.NextIndex(secondStart);
                
                for (int k = 1; k < strip.Count; k++)
                {
                    second = strip[k] as Polygon;
                    if (second != null)
                        outline.Add(second.Points[secondStart]);
                }
                
                secondStart = this.NextIndex(secondStart);
                outline.Add(second.Points[secondStart]);
                
                secondStart = this.NextIndex(secondStart);
                outline.Add(second.Points[secondStart]);
                secondEnd = this.PreviousIndex(secondEnd);
                
                for (int k = strip.Count - 1; k > 0; k--)
                {
                    second = strip[k] as Polygon;
                    if (second != null)
                        outline.Add(second.Points[secondEnd]);
                }
                
                outline = this.RemoveCollinearPoints(outline);
                Rect bounds = RectangleBounds.GetBoundingRect(outline);
                Shape merged;
                
                // A four-point axis-aligned outline becomes a Rectangle placed by Canvas offsets;
                // any other outline stays a Polygon.
                if (bounds.IsEmpty)
                    merged = new Polygon() { Points = outline };
                else
                {
                    var rectangle = new Rectangle();
                    Canvas.SetLeft(rectangle, bounds.X);
                    Canvas.SetTop(rectangle, bounds.Y);
                    rectangle.Width = bounds.Width;
                    rectangle.Height = bounds.Height;
                    merged = rectangle;
                }
                
                merged.Fill = this.CreateGradientBrush(strip);
                // Inserts the merged shape at the first original's index, so it takes that place
                // in drawing order, and then removes the originals by reference. Without a Panel
                // parent, nothing in the tree changes.
                var parent = shapes[start].Parent as Panel;
                if (parent != null)
                {
                    var insertIndex = IndexInParent(shapes[start], parent);
                    parent.Children.Insert(insertIndex, merged);
                    foreach (var stripShape in stripOriginals)
                        parent.Children.Remove(stripShape);
                }
            }
            
            // Resumes at the shape that ended the run, which may start the next run. When the loop
            // ran out, i equals shapes.Count and recursion stops.
            if (i + 2 < shapes.Count)
                this.MergeFrom(shapes, i);
        }
        
        /// <summary>
        /// Converts a Rectangle to its corners in the order top-left, top-right, bottom-right,
        /// bottom-left, built from its Canvas offsets and size, and copies Fill and Stroke. A
        /// Polygon is returned as is, and any other shape gives null.
        /// </summary>
        private Polygon ToPolygon(Shape shape)
        {
            Polygon polygon;
            if (shape is Polygon)
                polygon = (Polygon)shape;
            else if (shape is Rectangle)
            {
                var rectangle = (Rectangle)shape;
                var bounds = new Rect(Canvas.GetLeft(rectangle), Canvas.GetTop(rectangle), rectangle.Width, rectangle.Height);
                polygon = new Polygon() { Fill = rectangle.Fill, Stroke = rectangle.Stroke, Points = { bounds.TopLeft, bounds.TopRight, bounds.BottomRight, bounds.BottomLeft } };
            }
            else
                polygon = null;
            return polygon;
        }
        
        /// <summary>
        /// Expects at least three points and compares coordinates exactly. A point that lines up
        /// vertically or horizontally with the two input points before it replaces the last kept
        /// point. The wrap-around checks then drop the first or last point when it lies on a
        /// straight run across the closing edge. For example, (0,0),(5,0),(10,0),(10,5) becomes
        /// (0,0),(10,0),(10,5).
        /// </summary>
        private PointCollection RemoveCollinearPoints(PointCollection points)
        {
            var result = new PointCollection();
            var point = points[0];
            double x0 = point.X;
            
            point = points[0];
            double y0 = point.Y;
            
            point = points[1];
            double x1 = point.X;
            
            point = points[1];
            double y1 = point.Y;
            
            result.Add(points[0]);
            result.Add(points[1]);
            int lastIndex = 1, i;
            
            for (i = 2; i < points.Count; i++)
            {
                point = points[i];
                double x2 = point.X;
                point = points[i];
                double y2 = point.Y;
                var newPoint = new Point(x2, y2);
                if (x0 == x1 && x1 == x2 || y0 == y1 && y1 == y2)
                    result[lastIndex] = newPoint;
                else
                {
                    result.Add(newPoint);
                    lastIndex++;
                }
                
                x0 = x1;
                y0 = y1;
                x1 = x2;
                y1 = y2;
            }
            
            point = result[result.Count - 1];
            x0 = point.X;
            point = result[result.Count - 1];
            y0 = point.Y;
            point = result[0];
            x1 = point.X;
            point = result[0];
            y1 = point.Y;
            point = result[1];
            double nextX = point.X;
            point = result[1];
            double nextY = point.Y;
            
            if (x0 == x1 && x1 == nextX || y0 == y1 && y1 == nextY)
                result.RemoveAt(0);
            // x1/y1 now hold the last kept point, which is tested against the point before it and
            // the current first point.
            x1 = x0;
            y1 = y0;
            
            point = result[result.Count - 2];
            x0 = point.X;
            point = result[result.Count - 2];
            y0 = point.Y;
            point = result[0];
            nextX = point.X;
            nextY = point.Y;
            
            if (x0 == x1 && x1 == nextX || y0 == y1 && y1 == nextY)
                result.RemoveAt(result.Count - 1);
            return result;
        }
        
        /// <summary>
        /// Scales centroids to fractions of the span between the first and last samples to place
        /// StartPoint and EndPoint. The shorter side is zeroed, so SafeDivide adds 0 and offsets
        /// come from the longer side only. For example, (0.5,0.5), (1.5,0.5), (2.5,0.5) give width
        /// 2, ends (0,0) and (1,0), and offsets 0, 0.5 and 1.
        /// </summary>
        private LinearGradientBrush CreateGradientBrush(List<Shape> shapes)
        {
            var samples = this.GetColorSamples(shapes);
            var first = samples[0];
            var last = samples[samples.Count - 1];
            double minX, maxX;
            
            if (first.Position.X < last.Position.X)
            {
                minX = first.Position.X;
                maxX = last.Position.X;
            }
            else
            {
                minX = last.Position.X;
                maxX = first.Position.X;
            }
            
            double minY, maxY;
            
            if (first.Position.Y < last.Position.Y)
            {
                minY = first.Position.Y;
                maxY = last.Position.Y;
            }
            else
            {
                minY = last.Position.Y;
                maxY = first.Position.Y;
            }
            
            double width = maxX - minX, height = maxY - minY;
            var brush = new LinearGradientBrush();
            brush.StartPoint = new Point(this.SafeDivide(first.Position.X - minX, width), this.SafeDivide(first.Position.Y - minY, height));
            brush.EndPoint = new Point(this.SafeDivide(last.Position.X - minX, width), this.SafeDivide(last.Position.Y - minY, height));
            
            if (height > width)
                width = 0;
            else
                height = 0;
            foreach (var sample in samples)
            {
                var color = sample.Color;
                var position = sample.Position;
                var offsetX = this.SafeDivide(position.X - minX, width);
                position = sample.Position;
                var stop = new GradientStop(color, offsetX + this.SafeDivide(position.Y - minY, height));
                brush.GradientStops.Add(stop);
            }
            
            brush.GradientStops = GradientStopSimplifier.SimplifyGradientStops(brush.GradientStops);
            return brush;
        }
        
        /// <summary>
        /// Samples follow strip order; pieces that are not four-point polygons with a
        /// SolidColorBrush fill add no sample.
        /// </summary>
        private List<ColorSample> GetColorSamples(List<Shape> shapes)
        {
            var samples = new List<ColorSample>();
            foreach (Shape item in shapes)
            {
                if (item is Polygon)
                {
                    var polygon = (Polygon)item;
                    Color color;
                    
                    if (polygon.Points.Count == 4 && ColorMath.TryGetSolidColor(polygon.Fill, out color))
                        samples.Add(new ColorSample(polygon.Points, color));
                }
            }
            return samples;
        }
        
        private double SafeDivide(double value, double divisor)
        {
            if (divisor == 0)
                return 0;
            return value / divisor;
        }
        
        private int NextIndex(int index)
        {
            if (index < 3)
                return index + 1;
            return 0;
        }
        
        private int PreviousIndex(int index)
        {
            if (index == 0)
                return 3;
            return index - 1;
        }
        
        /// <summary>
        /// Compares every vertex pair. The first two matches, in the first polygon's vertex order,
        /// fill the outputs (−1 when absent), and the return value counts every match, so it can
        /// exceed 2.
        /// </summary>
        private int FindSharedPoints(Polygon first, Polygon second, out int firstStart, out int secondStart, out int firstEnd, out int secondEnd)
        {
            firstStart = -1;
            secondStart = -1;
            firstEnd = -1;
            secondEnd = -1;
            int count = 0;
            for (int i = 0; i < first.Points.Count; i++)
            {
                var point = first.Points[i];
                for (int j = 0; j < second.Points.Count; j++)
                {
                    if (ArePointsClose(point, second.Points[j]))
                    {
                        if (count == 0)
                        {
                            firstStart = i;
                            secondStart = j;
                            count++;
                        }
                        else if (count == 1)
                        {
                            firstEnd = i;
                            secondEnd = j;
                            count++;
                        }
                        else
                            count++;
                    }
                }
            }
            return count;
        }
        
        public static bool ArePointsClose(Point first, Point second)
        {
            return System.Math.Abs(first.X - second.X) < Tolerance && System.Math.Abs(first.Y - second.Y) < Tolerance;
        }
        
        /// <summary>
        /// Overwrites panel with shape.Parent and returns −1 when the shape has no Panel parent.
        /// </summary>
        public static int IndexInParent(Shape shape, Panel panel)
        {
            int index;
            if (shape == null || shape.Parent == null || !(shape.Parent is Panel))
                index = -1;
            else
            {
                panel = (Panel)shape.Parent;
                index = -1;
                for (int i = 0; i < panel.Children.Count; i++)
                {
                    if (panel.Children[i] == shape)
                    {
                        index = i;
                        break;
                    }
                }
            }
            return index;
        }
    }
