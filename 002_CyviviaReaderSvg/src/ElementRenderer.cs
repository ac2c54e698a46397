using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

/// <summary>
/// Global image functions.
/// </summary>
internal class ElementRenderer
{
    /// <summary>
    /// Converts a user content (a visual) to a bitmap.
    /// </summary>
    /// <param name="source">User content</param>
    /// <param name="bkBrush">Background brush</param>
    /// <returns>Rendered bitmap</returns>
    public static BitmapSource RenderToBitmap(FrameworkElement source, Brush bkBrush)
    {
        return RenderToBitmap(source, bkBrush, 96);
    }

    /// <summary>
    /// Converts a user content (a visual) to a bitmap.
    /// </summary>
    /// <param name="source">User content</param>
    /// <param name="bkBrush">Background brush</param>
    /// <param name="dpi">Resolution</param>
    /// <returns>Rendered bitmap</returns>
    public static BitmapSource RenderToBitmap(FrameworkElement source, Brush bkBrush, int dpi)
    {
        if (source == null)
        {
            return null;
        }

        // get image dimensions from SVG width & height
        // in order to make sure to receive an image in specified size render it manually.
        if ((source.ActualWidth == 0) || double.IsNaN(source.ActualWidth))
        {
            // An element that was never laid out has an ActualWidth of 0. Measuring against
            // infinity lets it take its natural size before the bitmap is sized.
            source.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            source.Arrange(new Rect(0, 0, source.DesiredSize.Width, source.DesiredSize.Height));
        }
        int width;
        int height;
        // Width and height are in device-independent units (1/96 inch). At 192 dpi, a
        // 100-unit-wide element gives 200 pixels.
        if (dpi == 96)
        {
            width = Convert.ToInt32(source.ActualWidth);
            height = Convert.ToInt32(source.ActualHeight);
        }
        else
        {
            width = Convert.ToInt32(source.ActualWidth * dpi / 96);
            height = Convert.ToInt32(source.ActualHeight * dpi / 96);
        }

        var result = new RenderTargetBitmap(width, height, dpi, dpi, PixelFormats.Pbgra32);

        // fill the background
        if ((bkBrush != null) && (bkBrush != Brushes.Transparent))
        {
            // The background rectangle is rendered before the source so the content is drawn over
            // it. It is sized in pixels.
            var background = new Rectangle();
            background.Width = width;
            background.Height = height;
            background.Fill = bkBrush;
            background.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            background.Arrange(new Rect(0, 0, width, height));
            result.Render(background);
        }

        result.Render(source);

        return result;
    }

    /// <summary>
    /// Converts a user content (a visual) to a bitmap.
    /// </summary>
    /// <param name="source">User content</param>
    /// <param name="width">width of result image, 0 to leave default.</param>
    /// <param name="height">height of result image, 0 for may use <paramref name="width"/> value to calculate proportional height.</param>
    /// <param name="bkBrush">Background brush</param>
    /// <returns>Rendered bitmap</returns>
    public static BitmapSource RenderToBitmapSized(FrameworkElement source, int width, int height, Brush bkBrush)
    {
       return RenderToBitmapSized(source, width, height, 96, bkBrush);
    }

    /// <summary>
    /// Converts a user content (a visual) to a bitmap.
    /// </summary>
    /// <param name="source">User content</param>
    /// <param name="width">width of result image, 0 to leave default.</param>
    /// <param name="height">height of result image, 0 for may use <paramref name="width"/> value to calculate proportional height.</param>
    /// <param name="dpi">dpi of result image</param>
    /// <param name="bkBrush">Background brush</param>
    /// <returns>Rendered bitmap</returns>
    public static BitmapSource RenderToBitmapSized(FrameworkElement source, int width, int height, int dpi, Brush bkBrush)
    {
        if (source == null)
        {
            return null;
        }

        var panel = source as Panel;

        if (panel == null)
        {
            var viewbox = source as Viewbox;
            if (viewbox != null)
            {
                panel = viewbox.Child as Panel;
            }
        }

        // This mutates the caller's panel. A transparent background makes the whole panel area
        // count when it is painted through the VisualBrush below, instead of only its drawn
        // children.
        if (panel != null && panel.Background == null)
        {
            panel.Background = Brushes.Transparent;
        }

        // get image dimensions from SVG width & height
        // in order to make sure to receive an image in specified size render it manually.
        if ((source.ActualWidth == 0) || double.IsNaN(source.ActualWidth))
        {
            source.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            source.Arrange(new Rect(0, 0, source.DesiredSize.Width, source.DesiredSize.Height));
        }

        int sourceWidth = Convert.ToInt32(source.ActualWidth);
        int sourceHeight = Convert.ToInt32(source.ActualHeight);

        // When neither dimension is requested, or both already match, this falls back to the plain
        // render at the given dpi.
        if (width <= 0 || width == sourceWidth)
        {
            if (height <= 0 || height == sourceHeight)
            {
                return RenderToBitmap(source, bkBrush, dpi);
            }
        }
        Rect rect;
        Rect draw;

        if (width > 0 && height > 0)
        {
            // When the source is relatively wider than the target, it is letterboxed and centred
            // vertically. For example, a 200x100 source into 100x100 gives a height of 50 at y =
            // 25.
            double sourceProp = sourceWidth / (double)sourceHeight;
            double destRatio = width / (double)height;
            if (sourceProp > destRatio)
            {
                double actualHeight = destRatio / sourceProp * height;
                rect = new Rect(0, (height - actualHeight) / 2, width, actualHeight);
            }
            else
            {
                double actualWidth = sourceProp / destRatio * width;
                rect = new Rect((width - actualWidth) / 2, 0, actualWidth, height);
            }
            draw = new Rect(0, 0, width, height);
        }
        else if (width > 0)
        {
            // Only width is given, so height keeps the source ratio. For example, a 400x200 source
            // at width 100 gives a height of 50.
            double calculatedHeith = width / (double)sourceWidth * sourceHeight;
            rect = new Rect(0, 0, width, calculatedHeith);
            draw = new Rect(0, 0, width, calculatedHeith);
        }
        else
        {
            // Reached only with width <= 0 and height > 0, because both <= 0 returned earlier.
            double calculatedWidth = height / (double)sourceHeight * sourceWidth;
            rect = new Rect(0, 0, calculatedWidth, height);
            draw = new Rect(0, 0, calculatedWidth, height);
        }

        // Here width and height are pixel sizes, unlike in RenderToBitmap. The pixel size is taken
        // before the dpi scaling below.
        int w = (int)draw.Width;
        int h = (int)draw.Height;

        if (dpi != 96)
        {
            // The drawing is converted back to device-independent units so it fills w x h pixels.
            // For example, at 192 dpi a 200-pixel image is drawn as a 100-unit rectangle.
            var ratio = 96 / (double)dpi;
            rect = new Rect(rect.Left * ratio, rect.Top * ratio, rect.Width * ratio, rect.Height * ratio);
            draw = new Rect(0, 0, draw.Width * ratio, draw.Height * ratio);
        }

        var dv = new DrawingVisual();
        using (var dc = dv.RenderOpen())
        {
            // fill the background (force to draw specified size)
            if ((bkBrush != null) && (bkBrush != Brushes.Transparent))
            {
                // The background covers the full draw area, including any letterbox bars around
                // the content.
                dc.DrawRectangle(bkBrush, null, draw);
            }
            var brush = new VisualBrush(source);
            dc.DrawRectangle(brush, null, rect);
        }

        var result = new RenderTargetBitmap(w, h, dpi, dpi, PixelFormats.Default);
        result.Render(dv);
        return result;
    }


}
