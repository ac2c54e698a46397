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

    public double BaselineShift;

    public bool IsHidden;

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
            return;
        }

        FontSize = SvgPropertyHelper.vb(obj);
        Family = SvgPropertyHelper.vf(obj);

        Rect rect = new Rect();
        FillBrush = SvgPaintFactory.xs(docShape, rect, false, null);
        StrokeBrush = SvgPaintFactory.xt(docShape, rect, false, null);

        string stroke_width = docShape.aoe("").afg("stroke-width");
        if (!string.IsNullOrEmpty(stroke_width))
        {
            SvgLength svgLen = new SvgLength(docShape, "stroke-width", ImageQuality.Other, stroke_width);
            if (svgLen.ebu)
            {
                StrokeWidth = svgLen.ebx;
            }
        }

        System.Drawing.StringAlignment alignment = SvgPropertyHelper.vd(obj).Alignment;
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

        TextAnchor = docShape.btg("text-anchor");

        Decorations = SvgPropertyHelper.vi(obj);

        Weight = SvgPropertyHelper.vg(obj);

        // Superscript and subscript are defined by the baseline shift
        SvgTextElement svgTSpan = obj as SvgTextElement;
        if (svgTSpan != null)
        {
            BaselineShift = svgTSpan.ccu(FontSize);
        }
        else
        {
            BaselineShift = 0;
        }

        string fontStyle = docShape.btg("font-style");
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
            return parentStyle;
        }

        TextStyle result = new TextStyle();

        TextStyle ti = new TextStyle(inTSpan);
        if (docShape.btg("font-size") != "")
        {
            result.FontSize = ti.FontSize;
        }
        else
        {
            result.FontSize = parentStyle.FontSize;
        }
        if (docShape.btg("font-family") != "")
        {
            result.Family = ti.Family;
        }
        else
        {
            result.Family = parentStyle.Family;
        }
        if (docShape.btg("fill") != "")
        {
            result.FillBrush = ti.FillBrush;
        }
        else
        {
            result.FillBrush = parentStyle.FillBrush;
        }
        if (docShape.btg("stroke") != "" && docShape.btg("stroke") != "none")
        {
            result.StrokeBrush = ti.StrokeBrush;
        }
        else
        {
            result.StrokeBrush = parentStyle.StrokeBrush;
        }
        if (docShape.btg("stroke-width") != "")
        {
            result.StrokeWidth = ti.StrokeWidth;
        }
        else
        {
            result.StrokeWidth = parentStyle.StrokeWidth;
        }
        if (docShape.btg("text-anchor") != "")
        {
            result.Alignment = ti.Alignment;
        }
        else
        {
            result.Alignment = parentStyle.Alignment;
        }
        if (ti.TextAnchor != null)
        {
            result.TextAnchor = ti.TextAnchor;
        }
        else
        {
            result.TextAnchor = parentStyle.TextAnchor;
        }
        if (docShape.btg("font-weight") != "")
        {
            result.Weight = ti.Weight;
        }
        else
        {
            result.Weight = parentStyle.Weight;
        }
        if (docShape.btg("font-style") != "")
        {
            result.Style = ti.Style;
        }
        else
        {
            result.Style = parentStyle.Style;
        }
        if (docShape.btg("baseline-shift") != "")
        {
            result.BaselineShift = ti.BaselineShift;
        }
        else
        {
            result.BaselineShift = parentStyle.BaselineShift;
        }
        TextDecorationCollection ted = new TextDecorationCollection();
        if (parentStyle.Decorations != null)
        {
            foreach (TextDecoration code in parentStyle.Decorations)
            {
                ted.Add(code);
            }
        }
        SvgPropertyHelper.vh(inTSpan, ted);
        if (ted.Count == 0)
        {
            ted = null;
        }
        result.Decorations = ted;
        return result;
    }

}
