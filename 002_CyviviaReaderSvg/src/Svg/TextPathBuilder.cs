using System.Globalization;
using System.Windows;
using System.Windows.Media;

/// <summary>
/// Used to render text using the given text properties.
/// </summary>
internal class TextPathBuilder
{
    /// <summary>
    /// Gets the start point of the text baseline.
    /// </summary>
    private Point origin; 
    /// <summary>
    /// Holds the underline, overline, and strikethrough decorations for text.
    /// </summary>
    private TextDecorationCollection decorations;
    /// <summary>
    /// Pen color used for text renering
    /// </summary>
    private Brush stroke;
    /// <summary>
    /// Fill color
    /// </summary>
    private Brush fill;
    private System.Windows.Media.FontFamily family;
    /// <summary>
    /// Structure describing font size
    /// </summary>
    private double fontSize;
    /// <summary>
    /// Structure describing font stretch properties
    /// </summary>
    private FontStretch stretch;
    /// <summary>
    /// Structure describing font style properties
    /// </summary>
    private FontStyle style;
    /// <summary>
    /// Structure describing font weight properties
    /// </summary>
    private FontWeight weight;
    /// <summary>
    /// Determines whether text highlight will be rendered.
    /// </summary>
    private bool hasHighlight;
    private double strokeThickness;
    /// <summary>
    /// Text to render.
    /// </summary>
    private string text;
    /// <summary>
    /// Geometry to use when rendering text.
    /// </summary>
    private Geometry geometry;
    /// <summary>
    /// Geometry to use when rendering highlight.
    /// </summary>
    private Geometry highlightGeometry;
    /// <summary>
    /// Horizontal Text alignment.
    /// </summary>
    private TextAlignment alignment;
    /// <summary>
    /// Default .ctor
    /// </summary>
    /// <param name="text">Text to be rendered on screen</param>
    public TextPathBuilder(string text)
    {
        family = new FontFamily("Arial Black");
        stretch = FontStretches.Normal;
        weight = FontWeights.Bold;
        style = FontStyles.Normal;
        fontSize = 72;
        // Text must be non-null by the time Layout runs, because FormattedText rejects null text.
        this.text = text;
        stroke = Brushes.Black;
        strokeThickness = 1;
        fill = Brushes.Transparent;
        alignment = TextAlignment.Left;
        origin = new Point(0, 0);
    }

    /// <summary>
    /// Gets or sets the text alignment.
    /// </summary>
    public TextAlignment Alignment
    {
        get { return alignment; }
        set { alignment = value; }
    }

    /// <summary>
    /// Gets or sets the fill color.
    /// </summary>
    public Brush Fill
    {
        get { return fill; }
        set { fill = value; }
    }

    /// <summary>
    /// Gets or sets the start point of the text baseline.
    /// </summary>
    public Point Origin
    {
        get { return origin; }
        set { origin = value; }
    }

    /// <summary>
    /// Gets or sets the font family.
    /// </summary>
    public FontFamily Family
    {
        get { return family; }
        set { family = value; }
    }

    /// <summary>
    /// Gets or sets the font size.
    /// </summary>
    public double FontSize
    {
        get { return fontSize; }
        set { fontSize = value; }
    }

    /// <summary>
    /// Gets or sets the font stretch.
    /// </summary>
    public FontStretch Stretch
    {
        get { return stretch; }
        set { stretch = value; }
    }

    /// <summary>
    /// Gets or sets the font style.
    /// </summary>
    public FontStyle Style
    {
        get { return style; }
        set { style = value; }
    }

    /// <summary>
    /// Gets or sets the font weight.
    /// </summary>
    public FontWeight Weight
    {
        get { return weight; }
        set { weight = value; }
    }

    /// <summary>
    /// Enables or disables highlight rendering.
    /// </summary>
    public bool HasHighlight
    {
        get { return hasHighlight; }
        set { hasHighlight = value; }
    }

    /// <summary>
    /// Gets or sets the pen color.
    /// </summary>
    public Brush Stroke
    {
        get { return stroke; }
        set { stroke = value; }
    }

    /// <summary>
    /// Gets or sets a Collection of text decorations to apply to the text.
    /// </summary>
    public TextDecorationCollection Decorations
    {
        get { return decorations; }
        set { decorations = value; }
    }

    /// <summary>
    /// Gets or sets the pen thickness.
    /// </summary>
    public double StrokeThickness
    {
        get { return strokeThickness; }
        set { strokeThickness = value; }
    }

    /// <summary>
    /// Gets or sets the text.
    /// </summary>
    public string Text
    {
        get { return text; }
        set { text = value; }
    }

    /// <summary>
    /// Gets the geometry of the text using the current pen and fill
    /// </summary>
    public Geometry Geometry
    {
        get
        {
            // Every read rebuilds the geometry from the current properties. This overwrites any
            // value assigned through the setter.
            Layout();
            return geometry;
        }
        set { geometry = value; }
    }

    /// <summary>
    /// Make the FormattedText on demand.
    /// </summary>
    public void Layout()
    {
        Typeface typeface = new Typeface(family, style, weight, stretch);
        formattedText = new FormattedText(
            text,
            System.Globalization.CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            typeface,
            fontSize,
            Brushes.Black);
        formattedText.TextAlignment = alignment;
        // Origin is the baseline start, but BuildGeometry expects the top-left corner. For
        // example, an origin Y of 100 with a baseline of 65 gives a top of 35.
        Point textOrigin = new Point(origin.X, origin.Y - formattedText.Baseline);
        if (decorations != null)
        {
            // Decorations must be set before BuildGeometry so they are included in the outline.
            formattedText.SetTextDecorations(decorations);
        }
        geometry = formattedText.BuildGeometry(textOrigin);
        // The highlight geometry is only rebuilt when HasHighlight is set. Otherwise it keeps
        // whatever was built earlier.
        if (hasHighlight)
        {
            highlightGeometry = formattedText.BuildHighlightGeometry(textOrigin);
        }
    }
    /// <summary>
    /// Creates a Path shape from the text geometry.
    /// </summary>
    /// <returns>Path shape to display</returns>
    public System.Windows.Shapes.Path CreatePath()
    {
        var result = new System.Windows.Shapes.Path()
        {
            Data = geometry,
            Fill = fill,
            StrokeThickness = strokeThickness,
            Stroke = stroke
        };
        return result;
    }

    /// <summary>
    /// a FormattedText object for use in text measurement.
    /// </summary>
    private FormattedText formattedText;
}
