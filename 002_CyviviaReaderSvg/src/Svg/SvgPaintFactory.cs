/*
 * Turns the fill and stroke properties of SVG elements into WPF brushes. CreateFill and
 * CreateStrokeBrush read each computed property and its opacity and pass them to CreateBrush.
 * CreateBrush either resolves a url(…) reference through the owner document and builds a gradient
 * or tiled pattern brush, or parses the text as a colour. Gradient and pattern attributes and
 * content are looked up along the href chain (ReferencedElement), with visited sets stopping
 * cycles. Pattern content is drawn by CreateDrawing, which calls CreateFill and CreateStrokeBrush
 * again, so a per-thread set blocks a pattern from being rebuilt inside itself. OffsetBrush is
 * applied afterwards to brushes in absolute units once the shape's Canvas position is known.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml;

/// <summary>
/// Creates the WPF brushes of the fill and stroke of SVG elements: none, colours in every SVG form, currentColor,
/// url(#…) references to linear and radial gradients and patterns, with their fallback colour.
/// </summary>
internal class SvgPaintFactory
{
    /// <summary>
    /// Each thread sees its own set, which starts null there; it is therefore created lazily in
    /// CreatePattern and not by an initializer.
    /// </summary>
    [ThreadStatic]
    private static HashSet<XmlNode> _patternsInProgress; // a shape of a pattern that is filled with the same pattern gets no brush

    /// <summary>
    /// Groups 1 to 3 are the colour channels and group 4 the optional alpha, each a signed decimal
    /// with an optional percent sign. Channels may be separated by commas or whitespace, and alpha
    /// by a comma or a slash, so "rgb(255 0 0 / 50%)" matches as well as "rgba(255,0,0,0.5)".
    /// </summary>
    private static readonly Regex RgbPattern = new Regex(@"^rgba?\(\s*([-+\d.]+%?)\s*[,\s]\s*([-+\d.]+%?)\s*[,\s]\s*([-+\d.]+%?)\s*(?:[,/]\s*([-+\d.]+%?)\s*)?\)$", RegexOptions.IgnoreCase);

    /// <summary>
    /// The brush of the fill of the element (black when fill is not set, null for none).
    /// </summary>
    public static Brush CreateFill(SvgNode node, Rect bounds, bool isGeometry, List<BitmapSource> images)
    {
        var element = node as SvgElement;
        if (element == null)
            return null;

        string fill = element.GetPropertyValue("fill");
        // An empty value means fill is not set, and SVG then paints black; "none" still yields
        // null later in CreateBrush.
        if (fill.Length == 0)
            fill = "black";

        // An unset fill-opacity parses to 1, so only a given opacity changes the brush.
        return CreateBrush(element, fill, ParseOpacity(element.GetPropertyValue("fill-opacity")), bounds, images);
    }

    /// <summary>
    /// The brush of the stroke of the element (null when stroke is not set or none).
    /// </summary>
    public static Brush CreateStrokeBrush(SvgNode node, Rect bounds, bool isGeometry, List<BitmapSource> images)
    {
        var element = node as SvgElement;
        if (element == null)
            return null;

        string stroke = element.GetPropertyValue("stroke");
        // Unlike fill, an unset stroke draws nothing, so no brush is built.
        if (stroke.Length == 0)
            return null;

        return CreateBrush(element, stroke, ParseOpacity(element.GetPropertyValue("stroke-opacity")), bounds, images);
    }

    /// <summary>
    /// Moves a brush that is given in user space coordinates (userSpaceOnUse) by the position of the shape
    /// that is placed at (x, y) on its Canvas.
    /// </summary>
    public static void OffsetBrush(Brush brush, double x, double y)
    {
        // A frozen brush cannot take a new Transform, and a zero offset would not change it.
        if (brush == null || brush.IsFrozen || (x == 0 && y == 0))
            return;

        // Brushes relative to the bounding box already follow the shape, so only absolute
        // (userSpaceOnUse) brushes need moving.
        bool isAbsolute = (brush is GradientBrush && ((GradientBrush)brush).MappingMode == BrushMappingMode.Absolute) ||
                          (brush is TileBrush && ((TileBrush)brush).ViewportUnits == BrushMappingMode.Absolute);
        if (!isAbsolute)
            return;

        // The translation is appended after any gradient or pattern transform. Example: a shape
        // placed at (30, 40) with x1 = 50 gets its start at 20 in the shape's own coordinates,
        // which is 50 on the Canvas again.
        Matrix matrix = brush.Transform != null ? brush.Transform.Value : Matrix.Identity;
        matrix.Translate(-x, -y);
        brush.Transform = new MatrixTransform(matrix);
    }

    private static Brush CreateBrush(SvgElement element, string paint, double opacity, Rect bounds, List<BitmapSource> images)
    {
        paint = paint.Trim();
        // Both "none" and an empty paint mean no brush; callers read null as nothing to paint.
        if (paint == "none" || paint.Length == 0)
            return null;

        if (paint.StartsWith("url(", StringComparison.OrdinalIgnoreCase))
        {
            // The first ')' ends the reference and the rest is the fallback: "url(#g1) red" gives
            // the reference "#g1" and the fallback "red". The 4 skips "url(".
            int end = paint.IndexOf(')');
            if (end < 0)
                return null; // an unclosed reference is not a valid paint
            // Quotes are dropped so that url('#g1') and url("#g1") resolve like url(#g1).
            string reference = paint.Substring(4, end - 4).Trim().Trim('\'', '"');
            string fallback = paint.Substring(end + 1).Trim();

            // Without an owner SVG document the reference cannot be resolved and the fallback is
            // used.
            XmlNode target = element.OwnerSvgDocument != null ? element.OwnerSvgDocument.GetElementByReference(element.ResolveReference(reference)) : null;
            Brush brush = null;
            var paintServer = target as SvgElement;
            if (paintServer != null)
            {
                // Only these three element types are paint servers; any other target leaves brush
                // null.
                if (paintServer.LocalName == "linearGradient" || paintServer.LocalName == "radialGradient")
                    brush = CreateGradient(paintServer);
                else if (paintServer.LocalName == "pattern")
                    brush = CreatePattern(paintServer, bounds, images);
            }

            // The fallback is parsed with the same opacity; with no fallback an unresolvable
            // reference paints nothing.
            if (brush == null)
                return fallback.Length > 0 ? CreateBrush(element, fallback, opacity, bounds, images) : null;

            // Gradients and patterns take the opacity on the whole brush, because their stop
            // colours carry their own alpha.
            if (opacity < 1)
                brush.Opacity = opacity;

            return brush;
        }

        Color? color = ParseColor(element, paint);
        if (color == null)
            return null;

        Color c = color.Value;
        // Opacity is multiplied into the alpha: #ff0000 with fill-opacity 0.5 gives A =
        // round(127.5) = 128.
        if (opacity < 1)
            c.A = (byte)Math.Round(c.A * opacity);

        return new SolidColorBrush(c);
    }

    /// <summary>
    /// Parses an SVG colour: a name, #rgb, #rrggbb, rgb(…), rgba(…), transparent or currentColor.
    /// </summary>
    public static Color? ParseColor(SvgElement element, string text)
    {
        text = text.Trim();
        int icc = text.IndexOf("icc-color", StringComparison.OrdinalIgnoreCase);
        // An ICC colour is ignored and the colour in front of it is used: "#fff icc-color(…)"
        // reads as "#fff".
        if (icc > 0)
            text = text.Substring(0, icc).Trim();

        if (text.Equals("currentColor", StringComparison.OrdinalIgnoreCase))
        {
            string current = element != null ? element.GetPropertyValue("color") : "";
            // The color property is parsed without an element, so a color that is itself
            // currentColor cannot recurse; an unset or self-referring color gives black.
            return current.Length > 0 && !current.Equals("currentColor", StringComparison.OrdinalIgnoreCase) ? ParseColor(null, current) : Colors.Black;
        }

        if (text.Equals("transparent", StringComparison.OrdinalIgnoreCase))
            return Colors.Transparent;

        if (text.StartsWith("#"))
        {
            string hex = text.Substring(1);
            // Short forms double each digit: "#f80" becomes "ff8800" and "#f808" becomes
            // "ff880088".
            if (hex.Length == 3 || hex.Length == 4)
            {
                var expanded = new System.Text.StringBuilder();
                foreach (char digit in hex)
                    expanded.Append(digit).Append(digit);
                hex = expanded.ToString();
            }

            uint value;
            if ((hex.Length == 6 || hex.Length == 8) && uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value))
            {
                // Six digits are RRGGBB with full alpha.
                if (hex.Length == 6)
                    return Color.FromRgb((byte)(value >> 16), (byte)(value >> 8), (byte)value);

                // Eight digits are RRGGBBAA, so alpha comes from the lowest byte: "#ff000080"
                // gives A = 0x80, R = 0xff, G = B = 0.
                return Color.FromArgb((byte)value, (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8));
            }

            // Any other length or a non-hex digit is not a colour.
            return null;
        }

        Match match = RgbPattern.Match(text);
        if (match.Success)
        {
            // Channels are fractions of 255 and alpha of 1, clamped before scaling: rgb(50%, 0,
            // 300) gives R = round(127.5) = 128, G = 0, B = 255.
            byte alpha = match.Groups[4].Success ? (byte)Math.Round(255 * Clamp(ParseChannel(match.Groups[4].Value, 1))) : (byte)255;
            return Color.FromArgb(alpha,
                                  (byte)Math.Round(255 * Clamp(ParseChannel(match.Groups[1].Value, 255))),
                                  (byte)Math.Round(255 * Clamp(ParseChannel(match.Groups[2].Value, 255))),
                                  (byte)Math.Round(255 * Clamp(ParseChannel(match.Groups[3].Value, 255))));
        }

        try
        {
            // SVG colour keywords are the WPF colour names, but for the "grey" spellings.
            object named = ColorConverter.ConvertFromString(text.Replace("grey", "gray").Replace("Grey", "Gray"));
            // Unknown names make the converter throw a FormatException, caught below, so the
            // result is null instead.
            return named is Color ? (Color)named : (Color?)null;
        }
        catch (FormatException)
        {
            return null;
        }
    }

    // A channel as a fraction of its full value: a percentage, or a number of the given maximum.
    private static double ParseChannel(string text, double maximum)
    {
        // A percentage is a fraction of 100 whatever the maximum, so "50%" gives 0.5 for a channel
        // and for alpha.
        if (text.EndsWith("%"))
            return double.Parse(text.TrimEnd('%'), NumberStyles.Float, CultureInfo.InvariantCulture) / 100;

        return double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture) / maximum;
    }

    private static double Clamp(double value)
    {
        return Math.Max(0, Math.Min(1, value));
    }

    internal static double ParseOpacity(string text)
    {
        double opacity;
        // Empty or unparsable text counts as fully opaque. It also parses stop offsets, so "50%"
        // and "0.5" both give 0.5.
        if (text.Length == 0 || !double.TryParse(text.TrimEnd('%'), NumberStyles.Float, CultureInfo.InvariantCulture, out opacity))
            return 1;

        if (text.EndsWith("%"))
            opacity /= 100;

        // Values outside the range are pulled in: 1.5 becomes 1 and -0.2 becomes 0.
        return Clamp(opacity);
    }

    // The attribute of a gradient or pattern, or of the one it references with href
    private static string GetInheritedAttribute(SvgElement element, string name)
    {
        var visited = new HashSet<XmlNode>();
        // The walk follows href from element to element; visited.Add fails on a cycle such as a →
        // b → a and ends the loop. The nearest element that has the attribute wins.
        for (SvgElement current = element; current != null && visited.Add(current); current = current.ReferencedElement as SvgElement)
        {
            if (current.HasAttribute(name))
                return current.GetAttribute(name);
        }

        return "";
    }

    private static double GetCoordinate(SvgElement gradient, string name, string defaultValue, ImageQuality direction, bool boundingBoxUnits)
    {
        string text = GetInheritedAttribute(gradient, name);
        // An empty inherited value takes the default, and a value that SvgLength finds invalid is
        // replaced by the default too.
        var length = new SvgLength(gradient, name, direction, text.Length > 0 ? text : defaultValue);
        if (!length.IsValid)
            length = new SvgLength(gradient, name, direction, defaultValue);

        // In bounding-box units a length is a fraction of the box: "50%" and "0.5" both give 0.5.
        // In user space the resolved Value is used.
        if (boundingBoxUnits)
            return length.UnitType == ColorKind.Percentage ? length.ValueInSpecifiedUnits / 100 : length.ValueInSpecifiedUnits;

        return length.Value;
    }

    private static Brush CreateGradient(SvgElement gradient)
    {
        // Anything but userSpaceOnUse, including a missing attribute, means objectBoundingBox.
        bool boundingBoxUnits = GetInheritedAttribute(gradient, "gradientUnits") != "userSpaceOnUse";
        GradientBrush brush;

        if (gradient.LocalName == "linearGradient")
        {
            // The defaults x1 = y1 = y2 = 0% and x2 = 100% run the gradient horizontally across
            // the box.
            brush = new LinearGradientBrush
            {
                StartPoint = new Point(GetCoordinate(gradient, "x1", "0%", ImageQuality.Horizontal, boundingBoxUnits),
                                       GetCoordinate(gradient, "y1", "0%", ImageQuality.Vertical, boundingBoxUnits)),
                EndPoint = new Point(GetCoordinate(gradient, "x2", "100%", ImageQuality.Horizontal, boundingBoxUnits),
                                     GetCoordinate(gradient, "y2", "0%", ImageQuality.Vertical, boundingBoxUnits))
            };
        }
        else
        {
            double cx = GetCoordinate(gradient, "cx", "50%", ImageQuality.Horizontal, boundingBoxUnits);
            double cy = GetCoordinate(gradient, "cy", "50%", ImageQuality.Vertical, boundingBoxUnits);
            double r = GetCoordinate(gradient, "r", "50%", ImageQuality.Other, boundingBoxUnits);
            // The focal point is the centre unless fx or fy is set on some element of the href
            // chain.
            bool hasFx = GetInheritedAttribute(gradient, "fx").Length > 0;
            bool hasFy = GetInheritedAttribute(gradient, "fy").Length > 0;

            brush = new RadialGradientBrush
            {
                Center = new Point(cx, cy),
                RadiusX = r,
                RadiusY = r,
                GradientOrigin = new Point(hasFx ? GetCoordinate(gradient, "fx", "50%", ImageQuality.Horizontal, boundingBoxUnits) : cx,
                                           hasFy ? GetCoordinate(gradient, "fy", "50%", ImageQuality.Vertical, boundingBoxUnits) : cy)
            };
        }

        // OffsetBrush relies on this mode to know which brushes are in user space.
        brush.MappingMode = boundingBoxUnits ? BrushMappingMode.RelativeToBoundingBox : BrushMappingMode.Absolute;

        // A missing or unknown spreadMethod pads with the end colours.
        switch (GetInheritedAttribute(gradient, "spreadMethod"))
        {
            case "reflect":
                brush.SpreadMethod = GradientSpreadMethod.Reflect;
                break;
            case "repeat":
                brush.SpreadMethod = GradientSpreadMethod.Repeat;
                break;
            default:
                brush.SpreadMethod = GradientSpreadMethod.Pad;
                break;
        }

        string gradientTransform = GetInheritedAttribute(gradient, "gradientTransform");
        if (gradientTransform.Length > 0)
        {
            var transform = new MatrixTransform(TransformHelper.ParseTransformList(gradientTransform));
            // A bounding-box gradient's transform acts in the unit box (RelativeTransform); a
            // user-space one acts in absolute coordinates (Transform).
            if (boundingBoxUnits)
                brush.RelativeTransform = transform;
            else
                brush.Transform = transform;
        }

        AddGradientStops(gradient, brush);
        // A gradient without stops gives null, so CreateBrush falls back to the fallback paint.
        return brush.GradientStops.Count > 0 ? brush : null;
    }

    // The stops of the gradient, or of the first gradient referenced with href that has stops
    private static void AddGradientStops(SvgElement gradient, GradientBrush brush)
    {
        var visited = new HashSet<XmlNode>();
        // Stops come from the first element in the href chain that has any; the loop returns as
        // soon as stops were added.
        for (SvgElement current = gradient; current != null && visited.Add(current); current = current.ReferencedElement as SvgElement)
        {
            // The running maximum restarts for each element of the chain.
            double lastOffset = 0;
            foreach (XmlNode child in current.ChildNodes)
            {
                var stop = child as SvgElement;
                if (stop == null || stop.LocalName != "stop")
                    continue;

                string offsetText = stop.GetAttribute("offset").Trim();
                // A missing offset is 0, and an unparsable one is 1 through ParseOpacity. Offsets
                // 0.6 then 0.3 place the second stop at 0.6.
                double offset = ParseOpacity(offsetText.Length > 0 ? offsetText : "0");
                lastOffset = Math.Max(lastOffset, offset); // offsets never decrease

                string stopColor = stop.GetPropertyValue("stop-color");
                // A missing or unparsable stop-color is black; stop-opacity then scales its alpha.
                Color color = (stopColor.Length > 0 ? ParseColor(stop, stopColor) : null) ?? Colors.Black;
                color.A = (byte)Math.Round(color.A * ParseOpacity(stop.GetPropertyValue("stop-opacity")));

                brush.GradientStops.Add(new GradientStop(color, lastOffset));
            }

            if (brush.GradientStops.Count > 0)
                return;
        }
    }

    /// <summary>
    /// A tiled brush drawing the shapes and images of the pattern.
    /// </summary>
    private static Brush CreatePattern(SvgElement pattern, Rect bounds, List<BitmapSource> images)
    {
        // As with gradients, only userSpaceOnUse gives absolute units.
        bool boundingBoxUnits = GetInheritedAttribute(pattern, "patternUnits") != "userSpaceOnUse";
        var tile = new Rect(GetCoordinate(pattern, "x", "0", ImageQuality.Horizontal, boundingBoxUnits),
                            GetCoordinate(pattern, "y", "0", ImageQuality.Vertical, boundingBoxUnits),
                            Math.Max(0, GetCoordinate(pattern, "width", "0", ImageQuality.Horizontal, boundingBoxUnits)),
                            Math.Max(0, GetCoordinate(pattern, "height", "0", ImageQuality.Vertical, boundingBoxUnits)));
        // A tile of zero width or height (negative sizes are clamped to 0) gives no brush, so the
        // fallback paint is used.
        if (tile.Width == 0 || tile.Height == 0)
            return null;

        if (_patternsInProgress == null)
            _patternsInProgress = new HashSet<XmlNode>();
        // Add fails when this pattern is already being built further up the call stack, so a shape
        // inside it filled with the same pattern gets null.
        if (!_patternsInProgress.Add(pattern))
            return null;

        var drawing = new DrawingGroup();
        var visited = new HashSet<XmlNode>();
        try
        {
            // Content comes from the first element in the href chain that yields any drawing; the
            // loop stops once drawing has children.
            for (SvgElement current = pattern; current != null && visited.Add(current) && drawing.Children.Count == 0; current = current.ReferencedElement as SvgElement)
            {
                foreach (XmlNode child in current.ChildNodes)
                {
                    // Non-element children such as whitespace and text become null and are skipped
                    // by CreateDrawing.
                    Drawing childDrawing = CreateDrawing(child as SvgElement, bounds, images);
                    if (childDrawing != null)
                        drawing.Children.Add(childDrawing);
                }
            }
        }
        finally
        {
            // Removal in finally keeps the pattern from staying blocked if drawing its content
            // throws.
            _patternsInProgress.Remove(pattern);
        }

        if (drawing.Children.Count == 0)
            return null;

        // Empty bounds (a polygon's stroke) leave the tile's size in user units unknown: its content is then drawn unscaled.
        bool unscaled = boundingBoxUnits && bounds.IsEmpty;
        // Relative tiles are scaled by the shape's bounds: width 0.25 on bounds 200 wide gives 50
        // user units.
        Size tileSize = boundingBoxUnits && !unscaled ? new Size(tile.Width * bounds.Width, tile.Height * bounds.Height) : tile.Size;
        var viewBox = new SvgNumberList(GetInheritedAttribute(pattern, "viewBox"));

        // With a four-number viewBox the content is fitted uniformly into the tile; otherwise a
        // box of the tile's size is filled from the origin.
        var brush = new DrawingBrush(drawing)
        {
            TileMode = TileMode.Tile,
            Viewport = tile,
            ViewportUnits = boundingBoxUnits ? BrushMappingMode.RelativeToBoundingBox : BrushMappingMode.Absolute,
            Viewbox = viewBox.NumberOfItems == 4
                ? new Rect(viewBox.GetItem(0).Value, viewBox.GetItem(1).Value, viewBox.GetItem(2).Value, viewBox.GetItem(3).Value)
                : new Rect(0, 0, tileSize.Width, tileSize.Height),
            ViewboxUnits = BrushMappingMode.Absolute,
            Stretch = viewBox.NumberOfItems == 4 ? Stretch.Uniform : Stretch.Fill
        };

        if (unscaled && viewBox.NumberOfItems != 4)
        {
            // When unscaled, the view box reaches from the origin to the drawing's right and
            // bottom edges and is drawn at its own size from the tile's top-left.
            brush.Viewbox = new Rect(0, 0, Math.Max(0, drawing.Bounds.Right), Math.Max(0, drawing.Bounds.Bottom));
            brush.Stretch = Stretch.None;
            brush.AlignmentX = AlignmentX.Left;
            brush.AlignmentY = AlignmentY.Top;
        }

        string patternTransform = GetInheritedAttribute(pattern, "patternTransform");
        if (patternTransform.Length > 0)
            brush.Transform = new MatrixTransform(TransformHelper.ParseTransformList(patternTransform));

        return brush;
    }

    // A drawing of a shape or image of a pattern
    private static Drawing CreateDrawing(SvgElement element, Rect bounds, List<BitmapSource> images)
    {
        if (element == null)
            return null;

        if (element is SvgImage)
        {
            var image = (SvgImage)element;
            // An image without a source bitmap produces no drawing.
            var picture = SvgImageFactory.CreateImage(image.Href, image.Width.BaseVal.Value, image.Height.BaseVal.Value,
                                                      image.PreserveAspectRatio.BaseVal.Weight, image.PreserveAspectRatio.BaseVal.Style);
            var bitmap = picture != null ? picture.Source as BitmapSource : null;
            if (bitmap == null)
                return null;

            // Bitmaps used by the pattern are collected in the caller's list when one is given.
            if (images != null)
                images.Add(bitmap);

            // The image is placed at its x and y with the picture's own width and height.
            return new ImageDrawing(bitmap, new Rect(image.X.BaseVal.Value, image.Y.BaseVal.Value, picture.Width, picture.Height));
        }

        Geometry geometry = CreateGeometry(element);
        if (geometry == null)
            return null;

        // The element's own transform is applied to its geometry before stroking and filling.
        Transform transform = TransformHelper.GetTransform(element);
        if (transform != null)
            geometry.Transform = transform;

        Pen pen = null;
        Brush stroke = CreateStrokeBrush(element, bounds, false, images);
        // No stroke brush means no pen, so the shape is only filled.
        if (stroke != null)
            pen = new Pen(stroke, SvgStrokeFactory.GetStrokeWidth(element));

        // The fill follows the same rules as for top-level shapes, so a nested pattern reference
        // goes through the re-entry guard.
        return new GeometryDrawing(CreateFill(element, bounds, false, images), pen, geometry);
    }

    private static Geometry CreateGeometry(SvgElement element)
    {
        if (element is SvgRect)
        {
            var rect = (SvgRect)element;
            // Negative sizes are clamped to 0; rx and ry become the corner radii.
            return new RectangleGeometry(new Rect(rect.X.BaseVal.Value, rect.Y.BaseVal.Value, Math.Max(0, rect.Width.BaseVal.Value), Math.Max(0, rect.Height.BaseVal.Value)),
                                         rect.Rx.BaseVal.Value, rect.Ry.BaseVal.Value);
        }

        if (element is SvgCircle)
        {
            var circle = (SvgCircle)element;
            return new EllipseGeometry(new Point(circle.Cx.BaseVal.Value, circle.Cy.BaseVal.Value), circle.R.BaseVal.Value, circle.R.BaseVal.Value);
        }

        if (element is SvgEllipse)
        {
            var ellipse = (SvgEllipse)element;
            return new EllipseGeometry(new Point(ellipse.Cx.BaseVal.Value, ellipse.Cy.BaseVal.Value), ellipse.Rx.BaseVal.Value, ellipse.Ry.BaseVal.Value);
        }

        if (element is SvgPolygon)
        {
            // The points text is parsed with the invariant culture; fewer than two points draw
            // nothing.
            var points = (PointCollection)TypeDescriptor.GetConverter(typeof(PointCollection)).ConvertFromInvariantString(element.GetAttributeValue("points"));
            if (points.Count < 2)
                return null;

            // The first point starts the figure, the remaining points form one stroked segment,
            // and the figure is closed.
            var figure = new PathFigure(points[0], new[] { new PolyLineSegment(new PointCollection(new List<Point>(points).GetRange(1, points.Count - 1)), true) }, true);
            return new PathGeometry(new[] { figure });
        }

        var provider = element as IPathProvider;
        if (provider != null)
        {
            var path = provider.GetPath();
            // Other shapes draw through their path, which needs at least two points.
            return path != null && path.PointCount > 1 ? GraphicsPathConverter.ToPath(path).Data : null;
        }

        // Elements of other kinds draw nothing in a pattern.
        return null;
    }
}
