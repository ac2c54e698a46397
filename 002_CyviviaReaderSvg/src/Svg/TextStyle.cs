/*
 * Holds the resolved text styling of an SVG text element as plain public fields. The object
 * constructor reads each value from the element through the SVG property, paint and length
 * helpers. Inherit combines such a reading of a child span with a parent style, taking the span's
 * value only for properties the span itself sets. Decorations are the exception, because they
 * accumulate from parent to child.
 */
using Cyvivia.Utility.ReaderSvg;
using System;
using System.Windows;
using System.Windows.Media;

/// <summary>
/// Text content defintion.
/// </summary>
internal class TextStyle
{
    /// <summary>
    /// Font Size
    /// </summary>
    public double FontSize;
    /// <summary>
    /// Font Family
    /// </summary>
    public FontFamily Family;
    /// <summary>
    /// Fill
    /// </summary>
    public Brush FillBrush;
    /// <summary>
    /// Stroke
    /// </summary>
    public Brush StrokeBrush;
    /// <summary>
    /// Stroke Width
    /// </summary>
    public double StrokeWidth;
    /// <summary>
    /// Text Alignment
    /// </summary>
    public TextAlignment Alignment;
    /// <summary>
    /// Text anchor
    /// </summary>
    public string TextAnchor;
    /// <summary>
    /// Font Weight
    /// </summary>
    public FontWeight Weight;
    /// <summary>
    /// Font Style
    /// </summary>
    public FontStyle Style;
    /// <summary>
    /// Text Decorations (e.g. underline or strikethrough).
    /// </summary>
    public TextDecorationCollection Decorations;

    /// <summary>
    /// Vertical offset for superscript and subscript, computed from the font size; it is zero for
    /// elements that are not SvgTextElement.
    /// </summary>
    public double BaselineShift;

    public bool IsHidden;

    /// <summary>
    /// Leaves every field at its type default; Inherit starts from this and then fills in each
    /// field it merges.
    /// </summary>
    public TextStyle()
    {
    }

    /// <summary>
    /// Initializes a new instance of the TextStyle class with a given shape object.
    /// </summary>
    /// <param name="obj"></param>
    public TextStyle(object obj)
    {
        SvgElement docShape = obj as SvgElement;
        if (docShape == null)
        {
            // Input that is not an SvgElement gives a style with all fields left at their
            // defaults.
            return;
        }

        FontSize = SvgPropertyHelper.GetFontSize(obj);
        Family = SvgPropertyHelper.GetFontFamily(obj);

        Rect rect = new Rect();
        // An empty Rect is passed as the bounds for both brushes.
        FillBrush = SvgPaintFactory.CreateFill(docShape, rect, false, null);
        StrokeBrush = SvgPaintFactory.CreateStrokeBrush(docShape, rect, false, null);

        string stroke_width = docShape.GetStyle("").GetValue("stroke-width");
        // StrokeWidth is only set when the style has a stroke-width that SvgLength accepts as
        // valid; otherwise it stays 0.
        if (!string.IsNullOrEmpty(stroke_width))
        {
            SvgLength svgLen = new SvgLength(docShape, "stroke-width", ImageQuality.Other, stroke_width);
            if (svgLen.IsValid)
            {
                StrokeWidth = svgLen.Value;
            }
        }

        System.Drawing.StringAlignment alignment = SvgPropertyHelper.GetStringFormat(obj).Alignment;
        // Maps the System.Drawing near, center and far alignment to WPF Left, Center and Right,
        // with Left as the fallback.
        switch (alignment)
        {
            case System.Drawing.StringAlignment.Near:
                Alignment = TextAlignment.Left;
                break;
            case System.Drawing.StringAlignment.Center:
                Alignment = TextAlignment.Center;
                break;
            case System.Drawing.StringAlignment.Far:
                Alignment = TextAlignment.Right;
                break;
            default:
                Alignment = TextAlignment.Left;
                break;
        }

        TextAnchor = docShape.GetPropertyValue("text-anchor");

        Decorations = SvgPropertyHelper.GetTextDecorations(obj);

        Weight = SvgPropertyHelper.GetFontWeight(obj);

        // Superscript and subscript are defined by the baseline shift
        SvgTextElement svgTSpan = obj as SvgTextElement;
        if (svgTSpan != null)
        {
            // Relies on FontSize having been read first, since the shift is derived from it.
            BaselineShift = svgTSpan.GetBaselineShift(FontSize);
        }
        else
        {
            BaselineShift = 0;
        }

        string fontStyle = docShape.GetPropertyValue("font-style");
        // Both italic and oblique become Italic; any other value leaves Style at its default.
        if (fontStyle == "italic" || fontStyle == "oblique")
        {
            Style = FontStyles.Italic;
        }
    }

    /// <summary>
    /// Overrides default text properties with ones defined in the given tspan.
    /// </summary>
    /// <param name="parentStyle">Underlying text properties</param>
    /// <param name="inTSpan">Text Span object</param>
    /// <returns>New TextStyle</returns>
    public static TextStyle Inherit(TextStyle parentStyle, object inTSpan)
    {
        SvgElement docShape = inTSpan as SvgElement;
        if (docShape == null)
        {
            // Returns the parent instance itself, not a copy, so later changes to the result also
            // change the parent.
            return parentStyle;
        }

        TextStyle result = new TextStyle();

        // Reads the span's full style once. Each property below takes the span's value only if the
        // span sets that property, and otherwise takes the parent's: with a parent font size of
        // 12, a span with its own font-size of 20 gives 20, and a span without font-size gives 12.
        // parentStyle must be non-null from here on.
        TextStyle ti = new TextStyle(inTSpan);
        if (docShape.GetPropertyValue("font-size") != "")
        {
            result.FontSize = ti.FontSize;
        }
        else
        {
            result.FontSize = parentStyle.FontSize;
        }
        if (docShape.GetPropertyValue("font-family") != "")
        {
            result.Family = ti.Family;
        }
        else
        {
            result.Family = parentStyle.Family;
        }
        if (docShape.GetPropertyValue("fill") != "")
        {
            result.FillBrush = ti.FillBrush;
        }
        else
        {
            result.FillBrush = parentStyle.FillBrush;
        }
        if (docShape.GetPropertyValue("stroke") != "")
        {
            result.StrokeBrush = ti.StrokeBrush;
        }
        else
        {
            result.StrokeBrush = parentStyle.StrokeBrush;
        }
        if (docShape.GetPropertyValue("stroke-width") != "")
        {
            result.StrokeWidth = ti.StrokeWidth;
        }
        else
        {
            result.StrokeWidth = parentStyle.StrokeWidth;
        }
        // Alignment is taken from the span whenever the span sets text-anchor.
        if (docShape.GetPropertyValue("text-anchor") != "")
        {
            result.Alignment = ti.Alignment;
        }
        else
        {
            result.Alignment = parentStyle.Alignment;
        }
        if (!string.IsNullOrEmpty(ti.TextAnchor))
        {
            result.TextAnchor = ti.TextAnchor;
        }
        else
        {
            result.TextAnchor = parentStyle.TextAnchor;
        }
        if (docShape.GetPropertyValue("font-weight") != "")
        {
            result.Weight = ti.Weight;
        }
        else
        {
            result.Weight = parentStyle.Weight;
        }
        if (docShape.GetPropertyValue("font-style") != "")
        {
            result.Style = ti.Style;
        }
        else
        {
            result.Style = parentStyle.Style;
        }
        if (docShape.GetPropertyValue("baseline-shift") != "")
        {
            result.BaselineShift = ti.BaselineShift;
        }
        else
        {
            result.BaselineShift = parentStyle.BaselineShift;
        }
        // Decorations add up: the parent's are copied into a new collection, the span's are
        // appended, and an empty result is stored as null.
        TextDecorationCollection ted = new TextDecorationCollection();
        if (parentStyle.Decorations != null)
        {
            foreach (TextDecoration code in parentStyle.Decorations)
            {
                ted.Add(code);
            }
        }
        SvgPropertyHelper.AddTextDecorations(inTSpan, ted);
        if (ted.Count == 0)
        {
            ted = null;
        }
        result.Decorations = ted;
        return result;
    }

}
