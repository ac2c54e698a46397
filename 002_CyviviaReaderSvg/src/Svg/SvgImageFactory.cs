/*
 * Loads an SVG image reference (a file path, URL or base64 data: URI) into a WPF Image, and
 * converts a GDI+ GraphicsPath into a WPF Path. CreateImage calls LoadBitmap, turns any exception
 * into a null result, then sizes the Image and picks its Stretch from the align and meetOrSlice
 * values. GraphicsPathConverter walks the path's parallel point and type arrays once. It writes
 * figures, Bézier segments and line segments into a StreamGeometry. The two classes share no
 * state.
 */
using System;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Path = System.Windows.Shapes.Path;

/// <summary>
/// Creates the WPF Image of an SVG image: a file, a URL or a data: URI, sized and stretched as its
/// preserveAspectRatio says.
/// </summary>
internal class SvgImageFactory
{
    /// <summary>
    /// Returns the Image, or null when the image cannot be read.
    /// </summary>
    public static Image CreateImage(string href, double width, double height, Unit align, Direction meetOrSlice)
    {
        BitmapSource bitmap;
        try
        {
            bitmap = LoadBitmap(href);
        }
        catch (Exception)
        {
            // Any exception while loading, such as a malformed URI from the Uri constructor or an
            // unreadable image in EndInit, ends as a null result instead of propagating.
            bitmap = null;
        }

        if (bitmap == null)
            return null;

        var image = new Image { Source = bitmap };
        // A width or height of zero or less falls back to the bitmap's own size in
        // device-independent units; for example, width 0 with a bitmap 200 wide gives 200.
        image.Width = width > 0 ? width : bitmap.Width;
        image.Height = height > 0 ? height : bitmap.Height;

        // Unit.None ignores the aspect ratio (Fill); Slice scales to cover the box
        // (UniformToFill); otherwise the image is scaled to fit inside the box (Uniform).
        if (align == Unit.None)
            image.Stretch = Stretch.Fill;
        else if (meetOrSlice == Direction.Slice)
            image.Stretch = Stretch.UniformToFill;
        else
            image.Stretch = Stretch.Uniform;

        return image;
    }

    private static BitmapSource LoadBitmap(string href)
    {
        if (string.IsNullOrEmpty(href))
            return null;

        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        // OnLoad reads the whole image during EndInit, so load errors are raised inside
        // CreateImage's try block and the stream is not read later.
        bitmap.CacheOption = BitmapCacheOption.OnLoad;

        if (href.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
        {
            int comma = href.IndexOf(',');
            // Only base64 data URIs are accepted: the header before the first comma must contain
            // ";base64", as in "data:image/png;base64,...".
            if (comma < 0 || href.Substring(0, comma).IndexOf(";base64", StringComparison.OrdinalIgnoreCase) < 0)
                return null;

            // Line breaks and spaces inside the payload are removed before it is decoded.
            string data = href.Substring(comma + 1).Replace("\r", "").Replace("\n", "").Replace(" ", "");
            bitmap.StreamSource = new MemoryStream(Base64Decoder.Decode(data));
        }
        else
        {
            // RelativeOrAbsolute lets a bare file name or a relative path through as a relative
            // Uri.
            bitmap.UriSource = new Uri(href, UriKind.RelativeOrAbsolute);
        }

        bitmap.EndInit();
        return bitmap;
    }
}

/// <summary>
/// Converts a GDI+ GraphicsPath to a WPF Path.
/// </summary>
internal class GraphicsPathConverter
{
    public static Path ToPath(GraphicsPath graphicsPath)
    {
        // GDI+ Alternate corresponds to WPF EvenOdd, and Winding to Nonzero.
        var geometry = new StreamGeometry
        {
            FillRule = graphicsPath.FillMode == FillMode.Alternate ? FillRule.EvenOdd : FillRule.Nonzero
        };

        System.Drawing.PointF[] points = graphicsPath.PathPoints;
        byte[] types = graphicsPath.PathTypes;

        using (StreamGeometryContext context = geometry.Open())
        {
            for (int i = 0; i < points.Length; i++)
            {
                // The mask keeps only the point kind and drops flag bits such as CloseSubpath.
                var pointType = (PathPointType)(types[i] & (byte)PathPointType.PathTypeMask);

                if (pointType == PathPointType.Start)
                {
                    bool closed = false;
                    // WPF needs to know whether a figure is closed when the figure begins, but
                    // GDI+ flags that on a later point. The loop scans the points up to the next
                    // Start point for a CloseSubpath flag.
                    for (int j = i + 1; j < points.Length && (types[j] & (byte)PathPointType.PathTypeMask) != (byte)PathPointType.Start; j++)
                    {
                        if ((types[j] & (byte)PathPointType.CloseSubpath) != 0)
                            closed = true;
                    }

                    context.BeginFigure(ToPoint(points[i]), true, closed);
                }
                else if (pointType == PathPointType.Bezier && i + 2 < points.Length)
                {
                    // A GDI+ Bézier takes three consecutive points (two control points and the end
                    // point), so the index skips the next two. A Bézier point with fewer than two
                    // points after it is drawn as a LineTo instead.
                    context.BezierTo(ToPoint(points[i]), ToPoint(points[i + 1]), ToPoint(points[i + 2]), true, true);
                    i += 2;
                }
                else
                {
                    context.LineTo(ToPoint(points[i]), true, true);
                }
            }
        }

        return new Path { Data = geometry };
    }

    private static Point ToPoint(System.Drawing.PointF point)
    {
        return new Point(point.X, point.Y);
    }
}
