/*
 * Models the elements of an SVG document as XmlElement subclasses whose properties read their
 * attributes again on each access, mostly wrapping lengths in SvgLength inside SvgAnimated. Style
 * values are resolved by SvgElement.GetPropertyValue in a fixed order: the style attribute, then
 * the owning SvgDocument's style sheets, then the presentation attribute, then the inheritance
 * parent. While SvgContext.CurrentReferencedElement is set, the parent of symbol content is the
 * referencing use element, and no values are cached. Line, path and polyline shapes parse their
 * geometry with the WPF converters, turn it into a GDI+ GraphicsPath, and keep it until Update is
 * called.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Xml;
using System.Windows.Media;

/// <summary>
/// An element of an SVG document.
/// </summary>
internal abstract class SvgNode : XmlElement
{
    protected SvgNode(string prefix, string localName, string namespaceURI, XmlDocument document)
        : base(prefix, localName, namespaceURI, document)
    {
    }

    public XmlNodeList Children
    {
        get { return ChildNodes; }
    }

    public XmlAttributeCollection AttributeMap
    {
        get { return Attributes; }
    }

    public string ElementName
    {
        get { return LocalName; }
    }

    /// <summary>
    /// The id of the element, "" when it has none.
    /// </summary>
    public string Id
    {
        get { return GetAttribute("id"); }
    }

    public SvgDocument OwnerSvgDocument
    {
        // Null when the element belongs to a plain XmlDocument; the callers below then skip style
        // sheets and references.
        get { return OwnerDocument as SvgDocument; }
    }

    public abstract SvgStyle GetStyle(string pseudoElement);

    /// <summary>
    /// Resolves a reference ("#id" or "file#id") against the base address of the element.
    /// </summary>
    public string ResolveReference(string reference)
    {
        // Leading and trailing spaces are removed first, so " #a " is treated like "#a".
        reference = reference.Trim();
        // A fragment-only reference, or any reference when the element has no base address, is
        // returned as written, without being resolved.
        if (reference.StartsWith("#") || string.IsNullOrEmpty(BaseURI))
            return reference;

        return new Uri(new Uri(BaseURI), reference).AbsoluteUri;
    }
}

/// <summary>
/// An SVG element with attributes and style properties.
/// </summary>
internal class SvgElement : SvgNode, ITransformable
{
    // Properties whose value is inherited from the parent element when it is not specified
    private static readonly HashSet<string> InheritedProperties = new HashSet<string>
    {
        "clip-rule", "color", "color-interpolation", "color-rendering", "cursor", "direction",
        "fill", "fill-opacity", "fill-rule", "font", "font-family", "font-size", "font-size-adjust",
        "font-stretch", "font-style", "font-variant", "font-weight", "glyph-orientation-horizontal",
        "glyph-orientation-vertical", "image-rendering", "kerning", "letter-spacing", "marker",
        "marker-start", "marker-mid", "marker-end", "pointer-events", "shape-rendering", "stroke",
        "stroke-dasharray", "stroke-dashoffset", "stroke-linecap", "stroke-linejoin", "stroke-miterlimit",
        "stroke-opacity", "stroke-width", "text-anchor", "text-rendering", "visibility", "word-spacing",
        "writing-mode"
    };

    /// <summary>
    /// Cache of computed values keyed by property name, created on the first cacheable lookup and
    /// filled by GetPropertyValue only.
    /// </summary>
    private Dictionary<string, string> _computedValues;

    public SvgElement(string prefix, string localName, string namespaceURI, XmlDocument document)
        : base(prefix, localName, namespaceURI, document)
    {
    }

    /// <summary>
    /// Returns the value of the attribute (also an xlink: attribute of that name), or "".
    /// </summary>
    public string GetAttributeValue(string name)
    {
        // HasAttribute matches the unprefixed name, so a plain "href" takes precedence over
        // "xlink:href".
        if (HasAttribute(name))
            return GetAttribute(name);

        // Falls back to the attribute of that local name in the XLink namespace; GetAttribute
        // returns "" when that is missing too.
        return GetAttribute(name, SvgDocument.XLinkNamespace);
    }

    public override SvgStyle GetStyle(string pseudoElement)
    {
        // A new SvgStyle over this element is built on each call.
        return new SvgStyle(this);
    }

    /// <summary>
    /// Returns the computed value of a style property, never null: the style attribute, then the style sheets,
    /// then the presentation attribute, then, for inherited properties, the value of the parent.
    /// </summary>
    public string GetPropertyValue(string propertyName)
    {
        string value;
        // Caching is skipped while a referenced element is being rendered, because then the
        // inheritance parent of symbol content is the referencing use element, and the same
        // property can resolve differently for each reference.
        bool canCache = Elements.OptimizeStyleProcessing && SvgContext.CurrentReferencedElement == null;

        // A cached value is returned without checking the declarations again.
        if (canCache && _computedValues != null && _computedValues.TryGetValue(propertyName, out value))
            return value;

        // An empty string means that nothing is declared on this element.
        value = GetDeclaredValue(propertyName);

        // Properties outside InheritedProperties inherit only when their value is the keyword
        // "inherit"; an empty value for them stays empty.
        if (value == "inherit" || (value.Length == 0 && InheritedProperties.Contains(propertyName)))
        {
            SvgElement parent = InheritanceParent;
            // The recursion goes up to the root; "inherit" on an element without an SvgElement
            // parent resolves to "".
            value = parent != null ? parent.GetPropertyValue(propertyName) : "";
        }

        // The value is stored even when it is "", so later lookups of an undeclared property also
        // hit the cache.
        if (canCache)
        {
            if (_computedValues == null)
                _computedValues = new Dictionary<string, string>();

            _computedValues[propertyName] = value;
        }

        return value;
    }

    /// <summary>
    /// Returns the computed value of a style property, or the default value when it has none.
    /// </summary>
    public string GetStyleValue(string propertyName, string defaultValue)
    {
        string value = GetPropertyValue(propertyName);
        // An empty computed value, whether declared as "" or not found at all, falls back to the
        // caller's default.
        return value.Length > 0 ? value : defaultValue;
    }

    private string GetDeclaredValue(string propertyName)
    {
        string value;
        string style = GetAttribute("style");

        // A declaration found in the style attribute wins even when its value is empty: with
        // style="fill:" the value is "", and the style sheets and the fill attribute are not
        // consulted.
        if (style.Length > 0 && ParseDeclarations(style).TryGetValue(propertyName, out value))
            return value;

        SvgDocument document = OwnerSvgDocument;
        if (document != null)
        {
            // A null result from the document means that no rule matched, whereas "" is returned
            // as a real value.
            value = document.GetStyleSheetValue(this, propertyName);
            if (value != null)
                return value;
        }

        // The presentation attribute is trimmed; a missing attribute yields "".
        return GetAttribute(propertyName).Trim();
    }

    // The parent element, or for the content of a symbol, the use element that references it
    private SvgElement InheritanceParent
    {
        get
        {
            // Only a symbol that is being rendered through a use element inherits from that use
            // element; every other element inherits from its XML parent.
            if (this is SvgSymbol && SvgContext.CurrentReferencedElement is SvgUse)
                return SvgContext.CurrentReferencedElement;

            // Null at the root, and also when the parent is the document or a non-SVG element.
            return ParentNode as SvgElement;
        }
    }

    /// <summary>
    /// Parses CSS declarations ("name: value; name: value").
    /// </summary>
    internal static Dictionary<string, string> ParseDeclarations(string text)
    {
        var declarations = new Dictionary<string, string>();
        // Each ';' starts a new declaration; a piece without a colon, or with the colon at index
        // 0, is ignored.
        foreach (string declaration in text.Split(';'))
        {
            int colon = declaration.IndexOf(':');
            if (colon > 0)
            {
                // For example, "fill: red !important; stroke:blue" gives fill → "red" and stroke →
                // "blue"; the "!important" marker is stripped and has no other effect.
                string value = declaration.Substring(colon + 1).Replace("!important", "").Trim();
                // The name is trimmed, and a later declaration of the same name replaces an
                // earlier one.
                declarations[declaration.Substring(0, colon).Trim()] = value;
            }
        }

        return declarations;
    }

    protected SvgAnimated<SvgLength> GetLength(string attributeName, ImageQuality direction, string defaultValue)
    {
        // A new wrapper is built on each call, so each access re-reads the attribute, and
        // defaultValue is used when the attribute is missing.
        return new SvgAnimated<SvgLength>(new SvgLength(this, attributeName, RenderMode.Length, direction, defaultValue));
    }

    protected SvgAnimated<IFontStyle> GetPreserveAspectRatio()
    {
        // The attribute is read on each access; "" is passed on when it is missing.
        return new SvgAnimated<IFontStyle>(new SvgPreserveAspectRatio(GetAttribute("preserveAspectRatio")));
    }

    /// <summary>
    /// The element referenced by the href attribute, or null.
    /// </summary>
    public XmlNode ReferencedElement
    {
        get
        {
            // Accepts both href and xlink:href through GetAttributeValue.
            string href = GetAttributeValue("href");
            if (href.Length == 0 || OwnerSvgDocument == null)
                return null;

            // The href is resolved first, so references to other files reach the document as
            // absolute URIs while "#id" stays as it is.
            return OwnerSvgDocument.GetElementByReference(ResolveReference(href));
        }
    }

    /// <summary>
    /// The nearest svg element that contains this element.
    /// </summary>
    internal SvgSvgElement NearestViewportElement
    {
        get
        {
            // The search starts at the parent, so an outermost svg element gets null and a nested
            // svg gets its enclosing one.
            for (XmlNode node = ParentNode; node != null; node = node.ParentNode)
            {
                if (node is SvgSvgElement)
                    return (SvgSvgElement)node;
            }

            return null;
        }
    }

    // The SVG DOM's geometry objects (bounding boxes, matrices and transform lists) are not modelled:
    // ReaderSvg reads the transform attribute through TransformHelper.GetTransform.
    SvgNode IGeometryHost.Primary
    {
        // Null when no svg ancestor exists.
        get { return NearestViewportElement; }
    }

    SvgNode IGeometryHost.Secondary
    {
        // Null when the element is not owned by an SvgDocument.
        get { return OwnerSvgDocument != null ? OwnerSvgDocument.RootElement : null; }
    }

    IColorChannels IGeometryHost.GetBounds()
    {
        throw new NotSupportedException("Bounding boxes are computed from the WPF elements.");
    }

    IMatrix IGeometryHost.Clone()
    {
        throw new NotSupportedException("Transforms are read with TransformHelper.GetTransform.");
    }

    IMatrix IGeometryHost.Transform()
    {
        throw new NotSupportedException("Transforms are read with TransformHelper.GetTransform.");
    }

    IMatrix IGeometryHost.Merge(SvgNode element)
    {
        throw new NotSupportedException("Transforms are read with TransformHelper.GetTransform.");
    }

    IStrokeEndpoints ITransformable.Transform2
    {
        get { throw new NotSupportedException("Transforms are read with TransformHelper.GetTransform."); }
    }
}

/// <summary>
/// An element placed in a box (x, y, width and height; 0 when not set: without width and height an svg element
/// takes its size from the viewBox or the content).
/// </summary>
internal abstract class SvgBoxElement : SvgElement
{
    protected SvgBoxElement(string prefix, string localName, string namespaceURI, XmlDocument document)
        : base(prefix, localName, namespaceURI, document)
    {
    }

    /// <summary>
    /// Like Y, Width and Height, the value falls back to "0" when the attribute is missing.
    /// </summary>
    public SvgAnimated<SvgLength> X { get { return GetLength("x", ImageQuality.Horizontal, "0"); } }

    public SvgAnimated<SvgLength> Y { get { return GetLength("y", ImageQuality.Vertical, "0"); } }

    public SvgAnimated<SvgLength> Width { get { return GetLength("width", ImageQuality.Horizontal, "0"); } }

    public SvgAnimated<SvgLength> Height { get { return GetLength("height", ImageQuality.Vertical, "0"); } }
}

internal class SvgSvgElement : SvgBoxElement
{
    public SvgSvgElement(string prefix, string localName, string namespaceURI, XmlDocument document)
        : base(prefix, localName, namespaceURI, document)
    {
    }

    public SvgAnimated<IFontStyle> PreserveAspectRatio { get { return GetPreserveAspectRatio(); } }
}

internal class SvgGroup : SvgElement
{
    public SvgGroup(string prefix, string localName, string namespaceURI, XmlDocument document)
        : base(prefix, localName, namespaceURI, document)
    {
    }
}

internal class SvgSwitch : SvgElement
{
    public SvgSwitch(string prefix, string localName, string namespaceURI, XmlDocument document)
        : base(prefix, localName, namespaceURI, document)
    {
    }
}

internal class SvgUse : SvgBoxElement
{
    public SvgUse(string prefix, string localName, string namespaceURI, XmlDocument document)
        : base(prefix, localName, namespaceURI, document)
    {
    }
}

internal class SvgSymbol : SvgElement
{
    public SvgSymbol(string prefix, string localName, string namespaceURI, XmlDocument document)
        : base(prefix, localName, namespaceURI, document)
    {
    }

    public SvgAnimated<IFontStyle> PreserveAspectRatio { get { return GetPreserveAspectRatio(); } }
}

internal class SvgRect : SvgBoxElement
{
    public SvgRect(string prefix, string localName, string namespaceURI, XmlDocument document)
        : base(prefix, localName, namespaceURI, document)
    {
    }

    // A missing rx or ry takes the value of the other one.
    public SvgAnimated<SvgLength> Rx { get { return GetLength(HasAttribute("rx") ? "rx" : "ry", ImageQuality.Horizontal, "0"); } }

    /// <summary>
    /// Mirrors Rx: with rx="5" and no ry, Ry reads the rx attribute, in the vertical direction, and
    /// gives 5; with neither attribute present it reads the missing rx and falls back to "0".
    /// </summary>
    public SvgAnimated<SvgLength> Ry { get { return GetLength(HasAttribute("ry") ? "ry" : "rx", ImageQuality.Vertical, "0"); } }
}

internal class SvgCircle : SvgElement
{
    public SvgCircle(string prefix, string localName, string namespaceURI, XmlDocument document)
        : base(prefix, localName, namespaceURI, document)
    {
    }

    public SvgAnimated<SvgLength> Cx { get { return GetLength("cx", ImageQuality.Horizontal, "0"); } }

    public SvgAnimated<SvgLength> Cy { get { return GetLength("cy", ImageQuality.Vertical, "0"); } }

    /// <summary>
    /// The radius uses ImageQuality.Other, unlike the horizontal and vertical coordinates.
    /// </summary>
    public SvgAnimated<SvgLength> R { get { return GetLength("r", ImageQuality.Other, "0"); } }
}

internal class SvgEllipse : SvgElement
{
    public SvgEllipse(string prefix, string localName, string namespaceURI, XmlDocument document)
        : base(prefix, localName, namespaceURI, document)
    {
    }

    public SvgAnimated<SvgLength> Cx { get { return GetLength("cx", ImageQuality.Horizontal, "0"); } }

    public SvgAnimated<SvgLength> Cy { get { return GetLength("cy", ImageQuality.Vertical, "0"); } }

    public SvgAnimated<SvgLength> Rx { get { return GetLength("rx", ImageQuality.Horizontal, "0"); } }

    public SvgAnimated<SvgLength> Ry { get { return GetLength("ry", ImageQuality.Vertical, "0"); } }
}

/// <summary>
/// A shape whose outline is a GraphicsPath. IPolylinePoints gives the points of the path (GetX and GetY the
/// direction at a point less and plus 90 degrees, which ReaderSvg turns into the orientation of the start and end markers).
/// </summary>
internal abstract class SvgPathShape : SvgElement, IPathProvider, IPolylinePoints
{
    /// <summary>
    /// Geometry built by CreatePath on first use and shared by GetPath, Points and the direction
    /// methods.
    /// </summary>
    private System.Drawing.Drawing2D.GraphicsPath _path;

    protected SvgPathShape(string prefix, string localName, string namespaceURI, XmlDocument document)
        : base(prefix, localName, namespaceURI, document)
    {
    }

    protected abstract System.Drawing.Drawing2D.GraphicsPath CreatePath();

    public System.Drawing.Drawing2D.GraphicsPath GetPath()
    {
        // The path is built once; later attribute changes take effect only after Update has
        // cleared it.
        if (_path == null)
            _path = CreatePath();

        return _path;
    }

    public void Update()
    {
        _path = null;
    }

    public System.Drawing.PointF[] Points
    {
        get
        {
            var path = GetPath();
            // An empty path gives an empty array instead of reading PathPoints.
            return path.PointCount > 0 ? path.PathPoints : new System.Drawing.PointF[0];
        }
    }

    public float GetX(int index)
    {
        return GetDirection(index) - 90f;
    }

    public float GetY(int index)
    {
        return GetDirection(index) + 90f;
    }

    // Direction in degrees of the path at the point: from the previous point (from the point to the next one at the start)
    private float GetDirection(int index)
    {
        // Points calls GetPath, so the first direction query may build the path.
        System.Drawing.PointF[] points = Points;
        if (points.Length < 2)
            return 0f;

        // The index is clamped to 1..Length-1 and names the end of a segment: index 0 uses the
        // segment from point 0 to point 1, and an index past the end uses the last segment.
        int end = Math.Max(1, Math.Min(index, points.Length - 1));
        double dx = points[end].X - points[end - 1].X;
        double dy = points[end].Y - points[end - 1].Y;

        // Atan2 gives the angle in degrees in -180..180; for the points (0,0) and (0,10) the
        // direction is 90, so GetX gives 0 and GetY gives 180.
        return (float)(Math.Atan2(dy, dx) * 180 / Math.PI);
    }

    /// <summary>
    /// Converts a WPF geometry to a GraphicsPath (arcs are flattened).
    /// </summary>
    protected static System.Drawing.Drawing2D.GraphicsPath ToGraphicsPath(Geometry geometry)
    {
        // CreateFromGeometry gives a PathGeometry made of figures and segments, which the loops
        // below can walk.
        PathGeometry pathGeometry = PathGeometry.CreateFromGeometry(geometry);
        foreach (PathFigure figure in pathGeometry.Figures)
        {
            foreach (PathSegment segment in figure.Segments)
            {
                if (segment is ArcSegment)
                {
                    // A single arc anywhere is enough to flatten the whole geometry, which turns
                    // every curve into line segments, since GraphicsPath has no arc segment that
                    // matches an SVG arc.
                    pathGeometry = pathGeometry.GetFlattenedPathGeometry();
                    break;
                }
            }
        }

        // WPF EvenOdd maps to GDI+ Alternate, and Nonzero maps to Winding.
        var path = new System.Drawing.Drawing2D.GraphicsPath(
            pathGeometry.FillRule == FillRule.EvenOdd ? System.Drawing.Drawing2D.FillMode.Alternate : System.Drawing.Drawing2D.FillMode.Winding);

        foreach (PathFigure figure in pathGeometry.Figures)
        {
            // Each WPF figure becomes its own GraphicsPath figure, so unconnected subpaths are not
            // joined.
            path.StartFigure();
            System.Windows.Point last = figure.StartPoint;
            // Straight segments are collected here and added with one AddLines call when a curve
            // starts or the figure ends; last tracks the current point.
            var lines = new List<System.Drawing.PointF> { ToPointF(last) };

            foreach (PathSegment segment in figure.Segments)
            {
                if (segment is LineSegment)
                {
                    last = ((LineSegment)segment).Point;
                    lines.Add(ToPointF(last));
                }
                else if (segment is PolyLineSegment)
                {
                    // The assignment inside the call advances last to each point of the polyline.
                    foreach (System.Windows.Point point in ((PolyLineSegment)segment).Points)
                        lines.Add(ToPointF(last = point));
                }
                else
                {
                    var curve = new List<System.Windows.Point>();
                    if (segment is BezierSegment)
                    {
                        var bezier = (BezierSegment)segment;
                        curve.AddRange(new[] { bezier.Point1, bezier.Point2, bezier.Point3 });
                    }
                    else if (segment is PolyBezierSegment)
                    {
                        curve.AddRange(((PolyBezierSegment)segment).Points);
                    }
                    else if (segment is QuadraticBezierSegment)
                    {
                        var quadratic = (QuadraticBezierSegment)segment;
                        // A quadratic segment is converted to one cubic segment that starts at the
                        // current point.
                        AddQuadratic(curve, last, quadratic.Point1, quadratic.Point2);
                    }
                    else if (segment is PolyQuadraticBezierSegment)
                    {
                        PointCollection points = ((PolyQuadraticBezierSegment)segment).Points;
                        System.Windows.Point start = last;
                        // Points are consumed in pairs (control, end), and each end becomes the
                        // start of the next pair; an odd trailing point is ignored.
                        for (int i = 0; i + 1 < points.Count; i += 2)
                        {
                            AddQuadratic(curve, start, points[i], points[i + 1]);
                            start = points[i + 1];
                        }
                    }

                    // Fewer than three collected points cannot form a cubic segment; such a
                    // segment is dropped and last does not move.
                    if (curve.Count >= 3)
                    {
                        // The pending lines are added first, so the figure keeps the order of its
                        // segments.
                        if (lines.Count > 1)
                            path.AddLines(lines.ToArray());

                        // AddBeziers needs 3n+1 points: the current point, then a triple of
                        // control point, control point and end for each cubic segment.
                        var bezierPoints = new List<System.Drawing.PointF> { ToPointF(last) };
                        for (int i = 0; i + 2 < curve.Count; i += 3)
                            bezierPoints.AddRange(new[] { ToPointF(curve[i]), ToPointF(curve[i + 1]), ToPointF(curve[i + 2]) });

                        path.AddBeziers(bezierPoints.ToArray());
                        // The current point becomes the end of the last complete triple: with 7
                        // points, 7 - 1 - 1 = 5 is the end of the second triple, and the extra
                        // point is not drawn.
                        last = curve[curve.Count - (curve.Count % 3) - 1];
                        // The next run of lines starts at the end of the curve, so the outline
                        // stays connected.
                        lines = new List<System.Drawing.PointF> { ToPointF(last) };
                    }
                }
            }

            // A run holding only the current point draws nothing and is skipped.
            if (lines.Count > 1)
                path.AddLines(lines.ToArray());

            if (figure.IsClosed)
                path.CloseFigure();
        }

        return path;
    }

    private static void AddQuadratic(List<System.Windows.Point> curve, System.Windows.Point start, System.Windows.Point control, System.Windows.Point end)
    {
        // Degree elevation: the cubic control points lie two thirds of the way from each end
        // towards the quadratic control point, so start (0,0), control (3,3) and end (6,0) give
        // (2,2) and (4,2).
        curve.Add(new System.Windows.Point(start.X + 2.0 / 3 * (control.X - start.X), start.Y + 2.0 / 3 * (control.Y - start.Y)));
        curve.Add(new System.Windows.Point(end.X + 2.0 / 3 * (control.X - end.X), end.Y + 2.0 / 3 * (control.Y - end.Y)));
        curve.Add(end);
    }

    private static System.Drawing.PointF ToPointF(System.Windows.Point point)
    {
        return new System.Drawing.PointF((float)point.X, (float)point.Y);
    }
}

internal class SvgLine : SvgPathShape
{
    public SvgLine(string prefix, string localName, string namespaceURI, XmlDocument document)
        : base(prefix, localName, namespaceURI, document)
    {
    }

    protected override System.Drawing.Drawing2D.GraphicsPath CreatePath()
    {
        var path = new System.Drawing.Drawing2D.GraphicsPath();
        // A single segment from (x1,y1) to (x2,y2); a missing coordinate reads as "0", and the
        // values are narrowed to float.
        path.AddLine((float)GetLength("x1", ImageQuality.Horizontal, "0").BaseVal.Value, (float)GetLength("y1", ImageQuality.Vertical, "0").BaseVal.Value,
                     (float)GetLength("x2", ImageQuality.Horizontal, "0").BaseVal.Value, (float)GetLength("y2", ImageQuality.Vertical, "0").BaseVal.Value);
        return path;
    }
}

internal class SvgPath : SvgPathShape
{
    public SvgPath(string prefix, string localName, string namespaceURI, XmlDocument document)
        : base(prefix, localName, namespaceURI, document)
    {
    }

    /// <summary>
    /// The path; its PointCount agrees with the points of IPolylinePoints.
    /// </summary>
    public System.Drawing.Drawing2D.GraphicsPath PathData
    {
        get { return GetPath(); }
    }

    protected override System.Drawing.Drawing2D.GraphicsPath CreatePath()
    {
        string pathData = GetAttributeValue("d");
        // A d attribute that is missing or holds only whitespace gives an empty path, and Points
        // and GetDirection then handle zero points.
        if (pathData.Trim().Length == 0)
            return new System.Drawing.Drawing2D.GraphicsPath();

        // In WPF path markup a leading "F1" selects the Nonzero fill rule, while the default is
        // EvenOdd, so only "evenodd" keeps the default; the computed fill-rule is used, so an
        // inherited value counts too.
        if (GetPropertyValue("fill-rule") != "evenodd")
            pathData = "F1" + pathData;

        // Exceptions from the converter on malformed path data are not caught here and reach the
        // caller of GetPath.
        var geometry = (Geometry)TypeDescriptor.GetConverter(typeof(Geometry)).ConvertFromInvariantString(pathData);
        return ToGraphicsPath(geometry);
    }
}

internal class SvgPolygon : SvgElement
{
    public SvgPolygon(string prefix, string localName, string namespaceURI, XmlDocument document)
        : base(prefix, localName, namespaceURI, document)
    {
    }
}

internal class SvgPolyline : SvgPathShape
{
    public SvgPolyline(string prefix, string localName, string namespaceURI, XmlDocument document)
        : base(prefix, localName, namespaceURI, document)
    {
    }

    protected override System.Drawing.Drawing2D.GraphicsPath CreatePath()
    {
        var path = new System.Drawing.Drawing2D.GraphicsPath();
        // The points attribute is parsed by the WPF PointCollection converter using the invariant
        // culture.
        var points = (PointCollection)TypeDescriptor.GetConverter(typeof(PointCollection)).ConvertFromInvariantString(GetAttributeValue("points"));

        var pathPoints = new List<System.Drawing.PointF>();
        foreach (System.Windows.Point point in points)
            pathPoints.Add(new System.Drawing.PointF((float)point.X, (float)point.Y));

        // Fewer than two points give an empty path.
        if (pathPoints.Count > 1)
            path.AddLines(pathPoints.ToArray());

        return path;
    }
}

/// <summary>
/// Base of the text elements.
/// </summary>
internal class SvgTextElement : SvgElement
{
    public SvgTextElement(string prefix, string localName, string namespaceURI, XmlDocument document)
        : base(prefix, localName, namespaceURI, document)
    {
    }

    /// <summary>
    /// The baseline shift of the element (positive up) for the font size.
    /// </summary>
    public double GetBaselineShift(double fontSize)
    {
        // baseline-shift is not in InheritedProperties, so only a value declared on this element,
        // or the keyword "inherit", is used.
        string shift = GetPropertyValue("baseline-shift");

        switch (shift)
        {
            case "":
            case "baseline":
                return 0;
            // Keywords scale with the font size: with fontSize 12, "super" gives 4 and "sub" gives
            // -4.
            case "super":
                return fontSize / 3;
            case "sub":
                return -fontSize / 3;
        }

        // Any other value is parsed as a length; a value that does not parse gives no shift.
        var length = new SvgLength(this, "baseline-shift", ImageQuality.Vertical, shift);
        if (!length.IsValid)
            return 0;

        // A percentage is taken of the font size, so "50%" with fontSize 12 gives 6; other units
        // give the length's Value.
        return length.UnitType == ColorKind.Percentage ? fontSize * length.ValueInSpecifiedUnits / 100 : length.Value;
    }

    /// <summary>
    /// xml:space of the element or of its nearest ancestor that sets it ("default" or "preserve").
    /// </summary>
    public string XmlSpace
    {
        get
        {
            // The walk stops at the document node because it is not an XmlElement; the attribute
            // is looked up by its qualified name "xml:space".
            for (XmlNode node = this; node is XmlElement; node = node.ParentNode)
            {
                string space = ((XmlElement)node).GetAttribute("xml:space");
                if (space.Length > 0)
                    return space;
            }

            // Reached when neither the element nor any ancestor sets xml:space.
            return "default";
        }
    }

    // The first number of a list attribute (x, y, dx, dy), or null
    protected double? GetFirstLength(string attributeName, ImageQuality direction)
    {
        // List values are split on spaces, commas, tabs and line breaks, so x="10, 20 30" yields
        // 10; only the first value is used.
        string[] values = GetAttribute(attributeName).Split(new[] { ' ', ',', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        if (values.Length == 0)
            return null;

        var length = new SvgLength(this, attributeName, direction, values[0]);
        // A missing attribute and an invalid first value both give null, so callers can keep the
        // current position.
        return length.IsValid ? length.Value : (double?)null;
    }
}

/// <summary>
/// A text element that positions its characters (text and tspan).
/// </summary>
internal class SvgTextPositioning : SvgTextElement
{
    public SvgTextPositioning(string prefix, string localName, string namespaceURI, XmlDocument document)
        : base(prefix, localName, namespaceURI, document)
    {
    }

    public double? X { get { return GetFirstLength("x", ImageQuality.Horizontal); } }

    public double? Y { get { return GetFirstLength("y", ImageQuality.Vertical); } }

    public double? Dx { get { return GetFirstLength("dx", ImageQuality.Horizontal); } }

    public double? Dy { get { return GetFirstLength("dy", ImageQuality.Vertical); } }

    public SvgAnimated<SvgNumberList> Rotate
    {
        // The rotate attribute is read again on each access.
        get { return new SvgAnimated<SvgNumberList>(new SvgNumberList(GetAttribute("rotate"))); }
    }

    public SvgAnimated<SvgLength> TextLength { get { return GetLength("textLength", ImageQuality.Horizontal, "0"); } }

    public Alignment2 LengthAdjust
    {
        // Any value other than exactly "spacingAndGlyphs", including a missing attribute, means
        // Spacing.
        get { return GetAttribute("lengthAdjust") == "spacingAndGlyphs" ? Alignment2.SpacingAndGlyphs : Alignment2.Spacing; }
    }
}

internal class SvgText : SvgTextPositioning, ILocalized
{
    public SvgText(string prefix, string localName, string namespaceURI, XmlDocument document)
        : base(prefix, localName, namespaceURI, document)
    {
    }

    /// <summary>
    /// True when the text read so far ends with a space (to collapse the whitespace that follows).
    /// </summary>
    public bool EndsWithSpace { get; set; }

    public string XmlLang
    {
        // The getter reads by qualified name while the setter writes in the XML namespace; since
        // the xml prefix is bound to that namespace, both touch the same attribute.
        get { return GetAttribute("xml:lang"); }
        set { SetAttribute("lang", "http://www.w3.org/XML/1998/namespace", value); }
    }

    /// <summary>
    /// The xml:space of the text.
    /// </summary>
    public string Culture
    {
        // The getter can return an ancestor's xml:space through XmlSpace, while the setter writes
        // xml:space on this element only.
        get { return XmlSpace; }
        set { SetAttribute("space", "http://www.w3.org/XML/1998/namespace", value); }
    }
}

internal class SvgTSpan : SvgTextPositioning
{
    public SvgTSpan(string prefix, string localName, string namespaceURI, XmlDocument document)
        : base(prefix, localName, namespaceURI, document)
    {
    }
}

internal class SvgTextPath : SvgTextElement
{
    public SvgTextPath(string prefix, string localName, string namespaceURI, XmlDocument document)
        : base(prefix, localName, namespaceURI, document)
    {
    }

    public SvgLength StartOffset
    {
        // Built on each access; a missing startOffset reads as "0".
        get { return new SvgLength(this, "startOffset", RenderMode.Length, ImageQuality.Other, "0"); }
    }
}

internal class SvgImage : SvgBoxElement
{
    public SvgImage(string prefix, string localName, string namespaceURI, XmlDocument document)
        : base(prefix, localName, namespaceURI, document)
    {
    }

    public SvgAnimated<IFontStyle> PreserveAspectRatio { get { return GetPreserveAspectRatio(); } }

    /// <summary>
    /// The address of the image (a file, a URL or a data: URI) resolved against the document.
    /// </summary>
    public string Href
    {
        get
        {
            // The href or xlink:href is trimmed before it is checked.
            string href = GetAttributeValue("href").Trim();
            // Data URIs (matched case-insensitively) and empty values are returned unchanged, as
            // are all values when the element has no base address.
            if (href.Length == 0 || href.StartsWith("data:", StringComparison.OrdinalIgnoreCase) || string.IsNullOrEmpty(BaseURI))
                return href;

            return new Uri(new Uri(BaseURI), href).AbsoluteUri;
        }
    }
}

/// <summary>
/// A foreignObject that holds an image (Visio writes it as a foreignData element with the image in a data: URI).
/// </summary>
internal class SvgForeignImage : SvgImage
{
    public SvgForeignImage(string prefix, string localName, string namespaceURI, XmlDocument document)
        : base(prefix, localName, namespaceURI, document)
    {
    }

    /// <summary>
    /// The image data: URI of the foreign data, or "".
    /// </summary>
    public string ImageData
    {
        get
        {
            // Only direct children are searched, and the first match is returned.
            foreach (XmlNode child in ChildNodes)
            {
                var element = child as XmlElement;
                // Matched by local name only, so the namespace of the foreignData element is not
                // checked.
                if (element != null && element.LocalName == "foreignData")
                {
                    foreach (XmlAttribute attribute in element.Attributes)
                    {
                        // A foreignData element without a data attribute is skipped, and the
                        // search goes on with the next child.
                        if (attribute.LocalName == "data")
                            return attribute.Value;
                    }
                }
            }

            return "";
        }
    }
}

internal class SvgClipPath : SvgElement
{
    public SvgClipPath(string prefix, string localName, string namespaceURI, XmlDocument document)
        : base(prefix, localName, namespaceURI, document)
    {
    }

    /// <summary>
    /// 1: userSpaceOnUse (the default), 2: objectBoundingBox.
    /// </summary>
    public SvgNumber ClipPathUnits
    {
        get { return new SvgNumber(GetAttribute("clipPathUnits") == "objectBoundingBox" ? 2 : 1); }
    }
}

internal class SvgTitle : SvgElement
{
    public SvgTitle(string prefix, string localName, string namespaceURI, XmlDocument document)
        : base(prefix, localName, namespaceURI, document)
    {
    }
}

internal class SvgDesc : SvgElement
{
    public SvgDesc(string prefix, string localName, string namespaceURI, XmlDocument document)
        : base(prefix, localName, namespaceURI, document)
    {
    }
}

internal class SvgMarker : SvgElement
{
    public SvgMarker(string prefix, string localName, string namespaceURI, XmlDocument document)
        : base(prefix, localName, namespaceURI, document)
    {
    }

    public XmlNodeList ContentNodes
    {
        get { return ChildNodes; }
    }

    /// <summary>
    /// Like MarkerHeight, it falls back to "3" when the attribute is missing, while refX and refY
    /// fall back to "0".
    /// </summary>
    public SvgAnimated<SvgLength> MarkerWidth { get { return GetLength("markerWidth", ImageQuality.Horizontal, "3"); } }

    public SvgAnimated<SvgLength> MarkerHeight { get { return GetLength("markerHeight", ImageQuality.Vertical, "3"); } }

    public SvgAnimated<SvgLength> RefX { get { return GetLength("refX", ImageQuality.Horizontal, "0"); } }

    public SvgAnimated<SvgLength> RefY { get { return GetLength("refY", ImageQuality.Vertical, "0"); } }

    /// <summary>
    /// 1: userSpaceOnUse, 2: strokeWidth (the default).
    /// </summary>
    public SvgNumber MarkerUnits
    {
        get { return new SvgNumber(GetAttribute("markerUnits") == "userSpaceOnUse" ? 1 : 2); }
    }
}
