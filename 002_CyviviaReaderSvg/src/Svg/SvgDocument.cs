using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;

/// <summary>
/// SvgDocument is the XML document of an SVG file. Its element factory creates the SVG element classes for the
/// elements in the SVG namespace (other elements, such as Visio's v: elements, stay plain XmlElements);
/// whitespace is kept as SvgWhitespaceNode and text as SvgTextNode.
/// </summary>
internal class SvgDocument : XmlDocument
{
    public const string SvgNamespace = "http://www.w3.org/2000/svg";
    public const string XLinkNamespace = "http://www.w3.org/1999/xlink";

    private Hashtable _idMap;
    private List<KeyValuePair<string, Dictionary<string, string>>> _styleRules;

    /// <summary>
    /// Keeping whitespace makes the reader create the whitespace nodes that text layout relies on.
    /// </summary>
    public SvgDocument()
    {
        PreserveWhitespace = true;
        XmlResolver = null; // external DTDs are not fetched
    }

    /// <summary>
    /// Progress tracker that is told when the file has been read.
    /// </summary>
    public ProgressTracker ProgressTracker { get; set; }

    public override void Load(string filename)
    {
        using (XmlReader reader = XmlReader.Create(filename, CreateReaderSettings()))
            Load(reader);
    }

    public override void Load(Stream inStream)
    {
        using (XmlReader reader = XmlReader.Create(inStream, CreateReaderSettings()))
            Load(reader);
    }

    /// <summary>
    /// Loads the document from the decompressed stream of an svgz file; url is the address of the file.
    /// </summary>
    public void LoadCompressed(Stream stream, string url)
    {
        using (XmlReader reader = XmlReader.Create(stream, CreateReaderSettings(), url))
            Load(reader);
    }

    public override void Load(XmlReader reader)
    {
        // The id map and style rules describe the previous contents. They are dropped before
        // loading, and rebuilt on first use.
        _idMap = null;
        _styleRules = null;

        base.Load(reader);

        // Progress is reported only after the whole file has been parsed.
        if (ProgressTracker != null && ProgressTracker.IsListening)
            ProgressTracker.ReportRegionComplete(Cyvivia.ReaderSvg.ReadingFileStage);
    }

    private static XmlReaderSettings CreateReaderSettings()
    {
        // The internal DTD subset is read (Illustrator declares its namespaces as entities); nothing is fetched.
        return new XmlReaderSettings { DtdProcessing = DtdProcessing.Parse, XmlResolver = null };
    }

    /// <summary>
    /// XmlDocument calls this for every element it reads. Elements outside the SVG namespace stay
    /// plain XmlElements, and unknown SVG names get the generic SvgElement.
    /// </summary>
    public override XmlElement CreateElement(string prefix, string localName, string namespaceURI)
    {
        if (namespaceURI != SvgNamespace)
            return base.CreateElement(prefix, localName, namespaceURI);

        switch (localName)
        {
            case "svg": return new SvgSvgElement(prefix, localName, namespaceURI, this);
            case "g": return new SvgGroup(prefix, localName, namespaceURI, this);
            case "switch": return new SvgSwitch(prefix, localName, namespaceURI, this);
            case "use": return new SvgUse(prefix, localName, namespaceURI, this);
            case "symbol": return new SvgSymbol(prefix, localName, namespaceURI, this);
            case "rect": return new SvgRect(prefix, localName, namespaceURI, this);
            case "circle": return new SvgCircle(prefix, localName, namespaceURI, this);
            case "ellipse": return new SvgEllipse(prefix, localName, namespaceURI, this);
            case "line": return new SvgLine(prefix, localName, namespaceURI, this);
            case "path": return new SvgPath(prefix, localName, namespaceURI, this);
            case "polygon": return new SvgPolygon(prefix, localName, namespaceURI, this);
            case "polyline": return new SvgPolyline(prefix, localName, namespaceURI, this);
            case "text": return new SvgText(prefix, localName, namespaceURI, this);
            case "tspan": return new SvgTSpan(prefix, localName, namespaceURI, this);
            case "textPath": return new SvgTextPath(prefix, localName, namespaceURI, this);
            case "image": return new SvgImage(prefix, localName, namespaceURI, this);
            case "foreignObject": return new SvgForeignImage(prefix, localName, namespaceURI, this);
            case "clipPath": return new SvgClipPath(prefix, localName, namespaceURI, this);
            case "title": return new SvgTitle(prefix, localName, namespaceURI, this);
            case "desc": return new SvgDesc(prefix, localName, namespaceURI, this);
            case "marker": return new SvgMarker(prefix, localName, namespaceURI, this);
            default: return new SvgElement(prefix, localName, namespaceURI, this);
        }
    }

    public override XmlText CreateTextNode(string text)
    {
        return new SvgTextNode(text, this);
    }

    public override XmlWhitespace CreateWhitespace(string text)
    {
        return new SvgWhitespace(text, this);
    }

    // Whitespace under xml:space="preserve"
    public override XmlSignificantWhitespace CreateSignificantWhitespace(string text)
    {
        return new SvgSignificantWhitespace(text, this);
    }

    /// <summary>
    /// The root svg element.
    /// </summary>
    public SvgElement RootElement
    {
        get { return DocumentElement as SvgElement; }
    }

    /// <summary>
    /// Elements by id; the indexer returns null for an unknown id.
    /// </summary>
    public Hashtable IdMap
    {
        get
        {
            // Built on first use and kept until the next Load. For a duplicated id the first
            // element in document order wins.
            if (_idMap == null)
            {
                _idMap = new Hashtable();
                foreach (XmlElement element in GetElementsByTagName("*"))
                {
                    string id = element.GetAttribute("id");
                    if (id.Length > 0 && !_idMap.ContainsKey(id))
                        _idMap[id] = element;
                }
            }

            return _idMap;
        }
    }

    /// <summary>
    /// Returns the element of a local reference ("#id"), or null.
    /// </summary>
    public XmlNode GetElementByReference(string reference)
    {
        if (string.IsNullOrEmpty(reference))
            return null;

        // "#a" looks up "a". "file.svg#a" resolves only when "file.svg" equals this document's
        // BaseURI. A reference with no "#" is never resolved.
        int hash = reference.IndexOf('#');
        if (hash < 0)
            return null;

        string baseUri = reference.Substring(0, hash);
        if (baseUri.Length > 0 && baseUri != BaseURI)
            return null; // references to other documents are not loaded

        return IdMap[reference.Substring(hash + 1)] as XmlNode;
    }

    /// <summary>
    /// The program that made the file, from the namespaces and comments the file holds.
    /// </summary>
    public Cyvivia.ReaderSvg.SvgCreators Creator
    {
        get
        {
            XmlElement root = DocumentElement;
            if (root == null)
                return Cyvivia.ReaderSvg.SvgCreators.Unknown;

            // Namespace declarations on the root are checked before comments, so they win over a
            // comment naming another program.
            foreach (XmlAttribute attribute in root.Attributes)
            {
                string value = attribute.Value;
                if (value.StartsWith("http://schemas.microsoft.com/visio/", StringComparison.OrdinalIgnoreCase))
                    return Cyvivia.ReaderSvg.SvgCreators.Visio;
                if (value.StartsWith("http://www.inkscape.org/namespaces/inkscape", StringComparison.OrdinalIgnoreCase))
                    return Cyvivia.ReaderSvg.SvgCreators.Inkscape;
                if (value.StartsWith("http://ns.adobe.com/AdobeIllustrator/", StringComparison.OrdinalIgnoreCase))
                    return Cyvivia.ReaderSvg.SvgCreators.AdobeIllustrator;
            }

            // Only comments at the top level of the document are searched. The first comment that
            // names any program decides, and within one comment the checks run in this order.
            foreach (XmlNode node in ChildNodes)
            {
                if (node is XmlComment)
                {
                    string comment = node.Value;
                    if (comment.IndexOf("Adobe Illustrator", StringComparison.OrdinalIgnoreCase) >= 0)
                        return Cyvivia.ReaderSvg.SvgCreators.AdobeIllustrator;
                    if (comment.IndexOf("CorelDRAW", StringComparison.OrdinalIgnoreCase) >= 0)
                        return Cyvivia.ReaderSvg.SvgCreators.CorelDraw;
                    if (comment.IndexOf("Inkscape", StringComparison.OrdinalIgnoreCase) >= 0)
                        return Cyvivia.ReaderSvg.SvgCreators.Inkscape;
                    if (comment.IndexOf("Visio", StringComparison.OrdinalIgnoreCase) >= 0)
                        return Cyvivia.ReaderSvg.SvgCreators.Visio;
                }
            }

            return Cyvivia.ReaderSvg.SvgCreators.Unknown;
        }
    }

    /// <summary>
    /// Returns the value that the style sheets of the document (style elements) give the property of the element, or null.
    /// Selectors are type, .class, #id, type.class and *; the most specific rule wins, then the last one.
    /// </summary>
    internal string GetStyleSheetValue(SvgElement element, string propertyName)
    {
        if (_styleRules == null)
            _styleRules = ReadStyleRules();

        string result = null;
        int resultSpecificity = -1;
        // The class attribute may hold several names separated by whitespace. An element without
        // one gets an empty list.
        string[] classes = element.GetAttribute("class").Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

        foreach (var rule in _styleRules)
        {
            string value;
            if (!rule.Value.TryGetValue(propertyName, out value))
                continue;

            int specificity = GetSpecificity(rule.Key, element, classes);
            // Using ">=" lets a later rule of equal specificity replace an earlier one, as in CSS
            // source order. A negative value means the selector does not match.
            if (specificity >= 0 && specificity >= resultSpecificity)
            {
                result = value;
                resultSpecificity = specificity;
            }
        }

        return result;
    }

    /// <summary>
    /// Scores are "#id" 100, "type.class" 11, ".class" 10, "type" 1 and "*" 0. A non-matching
    /// selector scores -1.
    /// </summary>
    private static int GetSpecificity(string selector, SvgElement element, string[] classes)
    {
        if (selector == "*")
            return 0;
        if (selector.StartsWith("#"))
            return selector.Substring(1) == element.Id ? 100 : -1;

        int dot = selector.IndexOf('.');
        // For "rect.a" the type is "rect" and the class "a". For ".a" the type is empty and
        // matches any element.
        string type = dot < 0 ? selector : selector.Substring(0, dot);
        string className = dot < 0 ? null : selector.Substring(dot + 1);

        if (type.Length > 0 && type != element.LocalName)
            return -1;
        if (className != null && Array.IndexOf(classes, className) < 0)
            return -1;

        return (className != null ? 10 : 0) + (type.Length > 0 ? 1 : 0);
    }

    private List<KeyValuePair<string, Dictionary<string, string>>> ReadStyleRules()
    {
        var rules = new List<KeyValuePair<string, Dictionary<string, string>>>();

        foreach (XmlElement style in GetElementsByTagName("style", SvgNamespace))
        {
            // Comments are removed first, because one holding "{" or "}" would break the rule
            // pattern below.
            string css = Regex.Replace(style.InnerText, @"/\*.*?\*/", "", RegexOptions.Singleline);

            // Each match is "selectors { declarations }". Text holding nested braces is not
            // matched as a whole.
            foreach (Match match in Regex.Matches(css, @"([^{}]+)\{([^{}]*)\}"))
            {
                Dictionary<string, string> declarations = SvgElement.ParseDeclarations(match.Groups[2].Value);
                // "a, b { … }" adds one rule per selector. All of them share the same declarations
                // dictionary.
                foreach (string selector in match.Groups[1].Value.Split(','))
                {
                    string trimmed = selector.Trim();
                    if (trimmed.Length > 0)
                        rules.Add(new KeyValuePair<string, Dictionary<string, string>>(trimmed, declarations));
                }
            }
        }

        return rules;
    }
}

/// <summary>
/// Text content of an SVG element.
/// </summary>
internal class SvgTextNode : XmlText
{
    public SvgTextNode(string text, XmlDocument document)
        : base(text, document)
    {
    }
}

/// <summary>
/// Whitespace between the nodes of an SVG element: SvgWhitespace, or SvgSignificantWhitespace under xml:space="preserve".
/// </summary>
internal interface SvgWhitespaceNode
{
}

internal class SvgWhitespace : XmlWhitespace, SvgWhitespaceNode
{
    public SvgWhitespace(string text, XmlDocument document)
        : base(text, document)
    {
    }
}

internal class SvgSignificantWhitespace : XmlSignificantWhitespace, SvgWhitespaceNode
{
    public SvgSignificantWhitespace(string text, XmlDocument document)
        : base(text, document)
    {
    }
}

/// <summary>
/// The element that references the content being read (a use element referencing a symbol, or a marker).
/// Inherited properties of a symbol's content come from the use element that references it.
/// </summary>
internal static class SvgContext
{
    public static SvgElement CurrentReferencedElement { get; set; }
}

/// <summary>
/// Settings of the style processing of SVG elements.
/// </summary>
internal static class Elements
{
    /// <summary>
    /// When true, the computed value of each property is cached in its element.
    /// </summary>
    public static bool OptimizeStyleProcessing { get; set; }
}

/// <summary>
/// The computed style of an element.
/// </summary>
internal class SvgStyle
{
    private readonly SvgElement _element;

    public SvgStyle(SvgElement element)
    {
        _element = element;
    }

    /// <summary>
    /// Returns the value of the property, or an empty string.
    /// </summary>
    public string GetValue(string propertyName)
    {
        // Delegates to the element, which gives an empty string for an unset property.
        return _element.GetPropertyValue(propertyName);
    }
}
