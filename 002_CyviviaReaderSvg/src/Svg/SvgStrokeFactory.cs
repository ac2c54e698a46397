using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

/// <summary>
/// Applies the stroke of an SVG element to a WPF shape: paint, width, opacity, dash array and offset,
/// line join, line cap and miter limit.
/// </summary>
internal class SvgStrokeFactory
{
    /// <summary>
    /// Sets the stroke of the shape from the element; miterLimit, when positive, overrides the stroke-miterlimit.
    /// </summary>
    public static void ApplyStroke(Shape shape, SvgElement element, Rect bounds, bool isGeometry, double miterLimit, List<BitmapSource> images)
    {
        if (shape == null || element == null)
            return;

        shape.Stroke = SvgPaintFactory.CreateStrokeBrush(element, bounds, isGeometry, images);
        if (shape.Stroke == null)
        {
            shape.StrokeThickness = 0;
            return;
        }

        double thickness = GetStrokeWidth(element);
        shape.StrokeThickness = thickness;

        if (thickness > 0)
        {
            DoubleCollection dashes = ParseDashArray(element, element.GetPropertyValue("stroke-dasharray"), thickness);
            if (dashes != null)
            {
                shape.StrokeDashArray = dashes;

                var offset = new SvgLength(element, "stroke-dashoffset", ImageQuality.Other, element.GetStyleValue("stroke-dashoffset", "0"));
                if (offset.IsValid && offset.Value != 0)
                    shape.StrokeDashOffset = offset.Value / thickness;
            }
        }

        switch (element.GetPropertyValue("stroke-linejoin"))
        {
            case "round":
                shape.StrokeLineJoin = PenLineJoin.Round;
                break;
            case "bevel":
                shape.StrokeLineJoin = PenLineJoin.Bevel;
                break;
            default:
                shape.StrokeLineJoin = PenLineJoin.Miter;
                break;
        }

        PenLineCap cap;
        switch (element.GetPropertyValue("stroke-linecap"))
        {
            case "round":
                cap = PenLineCap.Round;
                break;
            case "square":
                cap = PenLineCap.Square;
                break;
            default:
                cap = PenLineCap.Flat;
                break;
        }

        shape.StrokeStartLineCap = cap;
        shape.StrokeEndLineCap = cap;
        shape.StrokeDashCap = cap;

        double limit;
        if (miterLimit > 0)
            shape.StrokeMiterLimit = miterLimit;
        else if (double.TryParse(element.GetPropertyValue("stroke-miterlimit"), NumberStyles.Float, CultureInfo.InvariantCulture, out limit) && limit >= 1)
            shape.StrokeMiterLimit = limit;
        else
            shape.StrokeMiterLimit = 4;
    }

    /// <summary>
    /// The stroke width of the element in pixels (1 when it is not set or not a length).
    /// </summary>
    public static double GetStrokeWidth(SvgElement element)
    {
        var width = new SvgLength(element, "stroke-width", ImageQuality.Other, element.GetStyleValue("stroke-width", "1"));
        return width.IsValid ? Math.Max(0, width.Value) : 1;
    }

    // The dash array in units of the stroke thickness, as WPF takes it; null for a solid line
    private static DoubleCollection ParseDashArray(SvgElement element, string text, double thickness)
    {
        if (text.Length == 0 || text == "none")
            return null;

        var dashes = new DoubleCollection();
        foreach (string item in text.Split(new[] { ' ', ',', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var length = new SvgLength(element, "stroke-dasharray", ImageQuality.Other, item);
            if (!length.IsValid || length.Value < 0)
                return null;

            dashes.Add(length.Value / thickness);
        }

        double total = 0;
        foreach (double dash in dashes)
            total += dash;

        if (total == 0)
            return null;

        // An odd number of values is repeated to give an even number.
        if (dashes.Count % 2 == 1)
        {
            int count = dashes.Count;
            for (int i = 0; i < count; i++)
                dashes.Add(dashes[i]);
        }

        return dashes;
    }
}
