/*
 * Provides static helpers for WPF drawings: reading Canvas offsets, per-channel color arithmetic,
 * spotting axis-aligned rectangles in four-point outlines and single path figures, repairing names
 * into identifier form, and thinning gradient stops. TryGetRectangle passes its points to
 * GetBoundingRect, and the stop simplifier measures colors through Blend and IsSimilarWithin. None
 * of the classes keeps state.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Geom = System.Windows.Media.Geometry;

 internal class CanvasHelper
 {
  /// <summary>
  /// Unset offsets read as NaN and are reported as 0. The result is true only when an offset is
  /// nonzero, so an element placed exactly at (0,0) returns false.
  /// </summary>
  public static bool TryGetPosition(FrameworkElement element, out double left, out double top)
  {
   if (element == null)
   {
    left = top = 0;
    return false;
   }
   left = Canvas.GetLeft(element);
   top = Canvas.GetTop(element);
   left = double.IsNaN(left) ? 0 : left;
   top = double.IsNaN(top) ? 0 : top;
   return left != 0 || top != 0;
  }
  public static bool HasPosition(FrameworkElement element)
  {
   if (element == null)
   {
    return false;
   }
   double left = Canvas.GetLeft(element);
   double top = Canvas.GetTop(element);
   left = double.IsNaN(left) ? 0 : left;
   top = double.IsNaN(top) ? 0 : top;
   return left != 0 || top != 0;
  }
  /// <summary>
  /// A null source, or one at (0,0), leaves the target's offsets untouched instead of resetting
  /// them.
  /// </summary>
  public static void CopyPosition(FrameworkElement source, FrameworkElement target)
  {
   double left, top;
   if (TryGetPosition(source, out left, out top))
   {
    Canvas.SetLeft(target, left);
    Canvas.SetTop(target, top);
   }
  }
  /// <summary>
  /// Counts direct children plus, recursively, the children of nested Panels. Non-panel children
  /// count once. panel must not be null.
  /// </summary>
  public static int CountDescendants(Panel panel)
  {
   int count = panel.Children.Count;
   foreach (UIElement item in panel.Children)
   {
    if (item is Panel)
    {
     count += CountDescendants((Panel)item);
    }
   }
   return count;
  }
 }
 internal class ColorMath
 {
  /// <summary>
  /// Interpolates linearly per channel: amount 0 gives first and 1 gives second, so R values 0 and
  /// 200 at 0.25 give 50. Convert.ToByte rounds, and it throws OverflowException if an amount
  /// outside 0..1 pushes a channel past 0..255.
  /// </summary>
  public static Color Blend(Color first, Color second, double amount)
  {
   var rest = 1 - amount;
   var result = Color.FromArgb(Convert.ToByte(first.A * rest + second.A * amount), Convert.ToByte(first.R * rest + second.R * amount), Convert.ToByte(first.G * rest + second.G * amount), Convert.ToByte(first.B * rest + second.B * amount));
   return result;
  }
  /// <summary>
  /// Integer division truncates, so 255 and 0 average to 127.
  /// </summary>
  public static Color Average(Color first, Color second)
  {
   return Color.FromArgb(Convert.ToByte((first.A + second.A) / 2), Convert.ToByte((first.R + second.R) / 2), Convert.ToByte((first.G + second.G) / 2), Convert.ToByte((first.B + second.B) / 2));
  }
  public static bool IsSimilar(Color first, Color second)
  {
   return IsSimilarWithin(first, second, 30);
  }
  /// <summary>
  /// Sums the absolute A, R, G and B differences and compares strictly. A difference of 10 in each
  /// of three channels (sum 30) is therefore not similar at the default 30.
  /// </summary>
  public static bool IsSimilarWithin(Color first, Color second, int tolerance)
  {
   return Math.Abs(first.A - second.A) + Math.Abs(first.R - second.R) + Math.Abs(first.G - second.G) + Math.Abs(first.B - second.B) < tolerance;
  }
  public static bool TryGetSolidColor(Brush brush, out Color color)
  {
   bool found;
   if (brush is SolidColorBrush)
   {
    color = ((SolidColorBrush)brush).Color;
    found = true;
   }
   else
   {
    color = Colors.Black;
    found = false;
   }
   return found;
  }
 }
 internal class RectangleBounds
 {
  /// <summary>
  /// Accepts only four points where every consecutive pair, including the pair from the last point
  /// back to the first, shares an exact X or Y. It then returns their min/max box, and any other
  /// input gives Rect.Empty. For example, (0,0),(10,0),(10,5),(0,5) gives a 10 by 5 rect at the
  /// origin.
  /// </summary>
  public static Rect GetBoundingRect(PointCollection points)
  {
   if (points.Count != 4)
   {
    return Rect.Empty;
   }
   bool isRectangle = true;
   int i;
   Point current, next;
   for (i = 0; i < points.Count - 1; i++)
   {
    current = points[i];
    next = points[(i + 1)];
    if (current.X != next.X && current.Y != next.Y)
    {
     isRectangle = false;
     break;
    }
   }
   Point point = points[3];
   double lastX = point.X;
   point = points[0];
   if (lastX != point.X)
   {
    point = points[3];
    double lastY = point.Y;
    point = points[0];
    if (lastY != point.Y)
    {
     isRectangle = false;
    }
   }
   if (!isRectangle)
   {
    return Rect.Empty;
   }
   double minY, minX = minY = double.MaxValue, maxY, maxX = maxY = double.MinValue;
   foreach (Point item in points)
   {
    if (minX > item.X)
    {
     minX = item.X;
    }
    if (maxX < item.X)
    {
     maxX = item.X;
    }
    if (minY > item.Y)
    {
     minY = item.Y;
    }
    if (maxY < item.Y)
    {
     maxY = item.Y;
    }
   }
   return new Rect(new Point(minX, minY), new Point(maxX, maxY));
  }
 }
 internal class IdentifierBuilder
 {
  /// <summary>
  /// Returns name as given when it already qualifies (null and empty included); otherwise it
  /// returns the repaired copy. name is never reassigned.
  /// </summary>
  internal static string MakeIdentifier(ref string name)
  {
   string identifier;
   if (TryMakeIdentifier(ref name, out identifier))
   {
    return name;
   }
   return identifier;
  }
  /// <summary>
  /// Returns true with a null identifier when name is empty, or is all letters, digits and '_' and
  /// starts with a letter or '_'. Otherwise it returns false with a copy in which every other
  /// character becomes '_', prefixed by '_' when the first character is not a letter or '_'. For
  /// example, "1 a" becomes "_1_a" and "2x" becomes "_2x".
  /// </summary>
  internal static bool TryMakeIdentifier(ref string name, out string identifier)
  {
   if (string.IsNullOrEmpty(name))
   {
    identifier = null;
    return true;
   }
   bool isValid = true;
   int i;
   char item;
   for (i = 0; i < name.Length; i++)
   {
    item = name[i];
    if (!char.IsLetterOrDigit(item) && item != '_')
    {
     isValid = false;
     break;
    }
   }
   if (!isValid)
   {
    var builder = new StringBuilder(name.Length);
    if (!char.IsLetter(name[0]) && name[0] != '_')
    {
     builder.Append('_');
    }
    for (var i2 = 0; i2 < name.Length; i2++)
    {
     item = name[i2];
     if (char.IsLetterOrDigit(item) || item == '_')
     {
      builder.Append(item);
     }
     else
     {
      builder.Append('_');
     }
    }
    identifier = builder.ToString();
   }
   else
   {
    if (!char.IsLetter(name[0]) && name[0] != '_')
    {
     identifier = "_" + name;
     isValid = false;
    }
    else
    {
     identifier = null;
    }
   }
   return isValid;
  }
 }
 internal partial class GeometryConverter
 {
  public static Geom ToGeometry(PathFigureCollection figures)
  {
   return new PathGeometry { Figures = figures };
  }
  /// <summary>
  /// Returns a RectangleGeometry only for one figure of LineSegments outlining an axis-aligned box,
  /// and null otherwise. A closed figure needs three segments; an open figure needs four, with a
  /// closing point equal to the start that is dropped. For example, open (0,0) through
  /// (10,0),(10,5),(0,5),(0,0) gives five points, which become four.
  /// </summary>
  public static RectangleGeometry TryGetRectangle(PathFigureCollection figures)
  {
   RectangleGeometry geometry = null;
   PathFigure figure;
   if (figures.Count == 1)
   {
    figure = figures[0];
   }
   else
   {
    figure = null;
   }
   if (figure != null)
   {
    if (figure.IsClosed && figure.Segments.Count == 3 || !figure.IsClosed && figure.Segments.Count == 4)
    {
     var points = new PointCollection();
     points.Add(figure.StartPoint);
     foreach (var segment in figure.Segments)
     {
      if (segment is LineSegment)
      {
       points.Add(((LineSegment)segment).Point);
      }
      else
      {
       points = null;
       break;
      }
     }
     if (points != null)
     {
      if (!figure.IsClosed && points[0] == points[(points.Count - 1)])
      {
       points.RemoveAt((points.Count - 1));
      }
      if (points.Count == 4)
      {
       var bounds = RectangleBounds.GetBoundingRect(points);
       if (!bounds.IsEmpty)
       {
        geometry = new RectangleGeometry();
        geometry.Rect = bounds;
       }
      }
     }
    }
   }
   return geometry;
  }
 }
 internal class GradientStopSimplifier
 {
  public static GradientStopCollection SimplifyGradientStops(GradientStopCollection stops)
  {
   return SimplifyGradientStopsWithTolerance(stops, 3);
  }
  /// <summary>
  /// Walks overlapping triples and keeps each triple's first stop. When the middle color is within
  /// tolerance of the neighbours' blend at its offset, the middle is skipped and the walk resumes
  /// at the third stop. For example, black at 0, (128,128,128) at 0.5 and white at 1 blend to 128,
  /// leaving only the end stops.
  /// </summary>
  public static GradientStopCollection SimplifyGradientStopsWithTolerance(GradientStopCollection stops, int tolerance)
  {
   if (stops == null || stops.Count < 3)
   {
    return stops;
   }
   var result = new GradientStopCollection();
   var first = stops[0];
   var middle = stops[1];
   var last = stops[2];
   var i = 0;
   while ((i + 2) < stops.Count)
   {
    first = stops[i];
    middle = stops[(i + 1)];
    last = stops[(i + 2)];
    result.Add(first);
    if (IsInterpolated(first, middle, last, tolerance))
    {
     i += 2;
    }
    else
    {
     i++;
    }
   }
   for (var j = i; j < stops.Count; j++)
   {
    result.Add(stops[j]);
   }
   // Runs again while stops are still being removed and more than three remain, since a removal
   // can make new triples linear.
   if (result.Count > 3 && stops.Count > result.Count)
   {
    result = SimplifyGradientStopsWithTolerance(result, tolerance);
   }
   return result;
  }
  /// <summary>
  /// Equal end offsets would divide by zero, so the first color alone serves as the expectation.
  /// </summary>
  private static bool IsInterpolated(GradientStop first, GradientStop middle, GradientStop last, int tolerance)
  {
   Color expected;
   if (last.Offset == first.Offset)
   {
    expected = first.Color;
   }
   else
   {
    var amount = (middle.Offset - first.Offset) / (last.Offset - first.Offset);
    expected = ColorMath.Blend(first.Color, last.Color, amount);
   }
   return ColorMath.IsSimilarWithin(middle.Color, expected, tolerance);
  }
 }
