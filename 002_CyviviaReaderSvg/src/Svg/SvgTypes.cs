using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

/// <summary>
/// The base value of an animatable SVG attribute.
/// </summary>
internal class SvgAnimated<T>
{
    public SvgAnimated(T baseVal)
    {
        BaseVal = baseVal;
    }

    public T BaseVal { get; private set; }
}

internal class SvgNumber
{
    public SvgNumber(double value)
    {
        Value = value;
    }

    public double Value { get; private set; }
}

/// <summary>
/// A list of numbers separated by whitespace or commas, or by nothing where the next number starts with a sign or
/// a second decimal point ("10-5", ".5.5"), as SVG allows.
/// </summary>
internal class SvgNumberList
{
    private static readonly Regex NumberPattern = new Regex(@"[-+]?(\d+(\.\d*)?|\.\d+)([eE][-+]?\d+)?");

    private readonly List<SvgNumber> _items = new List<SvgNumber>();

    public SvgNumberList(string text)
    {
        foreach (Match number in NumberPattern.Matches(text ?? ""))
            _items.Add(new SvgNumber(double.Parse(number.Value, NumberStyles.Float, CultureInfo.InvariantCulture)));
    }

    public uint NumberOfItems
    {
        get { return (uint)_items.Count; }
    }

    public SvgNumber GetItem(uint index)
    {
        return _items[(int)index];
    }
}

/// <summary>
/// preserveAspectRatio: Weight is the align (Unit.None, or 2 to 10 for xMinYMin to xMaxYMax, as in the SVG DOM),
/// Style is meet or slice.
/// </summary>
internal class SvgPreserveAspectRatio : IFontStyle
{
    private static readonly string[] AlignNames =
    {
        "none", "xminymin", "xmidymin", "xmaxymin", "xminymid", "xmidymid", "xmaxymid", "xminymax", "xmidymax", "xmaxymax"
    };

    public SvgPreserveAspectRatio(string text)
    {
        Weight = (Unit)6; // xMidYMid
        Style = Direction.Meet;

        foreach (string part in (text ?? "").ToLowerInvariant().Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            int align = Array.IndexOf(AlignNames, part);
            if (align >= 0)
                Weight = (Unit)(align + 1);
            else if (part == "slice")
                Style = Direction.Slice;
            else if (part == "meet")
                Style = Direction.Meet;
        }
    }

    public Unit Weight { get; set; }

    public Direction Style { get; set; }
}

/// <summary>
/// An SVG length: a number with a unit. Value is in pixels (96 per inch); percentages are of the size of the
/// nearest viewport (its viewBox, else its width and height; 100 when there is none), em and ex of the font size.
/// </summary>
internal class SvgLength
{
    private const double PixelsPerInch = 96;
    private static readonly Regex LengthPattern = new Regex(@"^\s*([-+]?(\d+(\.\d*)?|\.\d+)([eE][-+]?\d+)?)\s*(%|[a-zA-Z]*)\s*$");

    private readonly SvgElement _owner;
    private readonly ImageQuality _direction;

    /// <summary>
    /// A length read from the attribute of the owner (source RenderMode.Length), or defaultValue when it is missing.
    /// </summary>
    public SvgLength(SvgElement owner, string propertyName, RenderMode source, ImageQuality direction, string defaultValue)
        : this(owner, propertyName, direction, ReadValue(owner, propertyName, source, defaultValue))
    {
    }

    /// <summary>
    /// The length written in value.
    /// </summary>
    public SvgLength(SvgElement owner, string propertyName, ImageQuality direction, string value)
    {
        _owner = owner;
        _direction = direction;

        Match match = LengthPattern.Match(value ?? "");
        if (!match.Success)
        {
            UnitType = ColorKind.Black; // unknown
            return;
        }

        ValueInSpecifiedUnits = double.Parse(match.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture);
        UnitType = ParseUnit(match.Groups[5].Value.ToLowerInvariant());
        IsValid = UnitType != ColorKind.Black;
    }

    private static string ReadValue(SvgElement owner, string propertyName, RenderMode source, string defaultValue)
    {
        if (source == RenderMode.Length && owner != null && owner.HasAttribute(propertyName))
            return owner.GetAttribute(propertyName);

        return defaultValue;
    }

    private static ColorKind ParseUnit(string unit)
    {
        switch (unit)
        {
            case "": return ColorKind.Number;
            case "%": return ColorKind.Percentage;
            case "em": return ColorKind.Ems;
            case "ex": return ColorKind.Exs;
            case "px": return ColorKind.Pixels;
            case "cm": return ColorKind.Centimeters;
            case "mm": return ColorKind.Millimeters;
            case "in": return ColorKind.Inches;
            case "pt": return ColorKind.Points;
            case "pc": return ColorKind.Picas;
            default: return ColorKind.Black;
        }
    }

    /// <summary>
    /// False when the text is not a length.
    /// </summary>
    public bool IsValid { get; private set; }

    public ColorKind UnitType { get; private set; }

    public double ValueInSpecifiedUnits { get; private set; }

    /// <summary>
    /// The value in pixels.
    /// </summary>
    public double Value
    {
        get
        {
            switch (UnitType)
            {
                case ColorKind.Percentage:
                    return ValueInSpecifiedUnits * GetViewportSize() / 100;
                case ColorKind.Ems:
                    return ValueInSpecifiedUnits * GetFontSize();
                case ColorKind.Exs:
                    return ValueInSpecifiedUnits * GetFontSize() / 2;
                case ColorKind.Black:
                    return 0;
                default:
                    return ValueInSpecifiedUnits * PixelsPer(UnitType);
            }
        }
    }

    /// <summary>
    /// The number of a percentage, else the value in pixels.
    /// </summary>
    public double Number
    {
        get { return UnitType == ColorKind.Percentage ? ValueInSpecifiedUnits : Value; }
    }

    /// <summary>
    /// The value in the unit (Pixels, Centimeters, Millimeters, Inches, Points or Picas).
    /// </summary>
    public double ConvertToUnit(ColorKind unit)
    {
        return Value / PixelsPer(unit);
    }

    private static double PixelsPer(ColorKind unit)
    {
        switch (unit)
        {
            case ColorKind.Centimeters: return PixelsPerInch / 2.54;
            case ColorKind.Millimeters: return PixelsPerInch / 25.4;
            case ColorKind.Inches: return PixelsPerInch;
            case ColorKind.Points: return PixelsPerInch / 72;
            case ColorKind.Picas: return PixelsPerInch / 6;
            default: return 1;
        }
    }

    private double GetFontSize()
    {
        return SvgPropertyHelper.GetFontSize(_owner);
    }

    private double GetViewportSize()
    {
        SvgSvgElement viewport = _owner != null ? _owner.NearestViewportElement : null;
        if (viewport == null)
            return 100;

        double width, height;
        var viewBox = new SvgNumberList(viewport.GetAttribute("viewBox"));
        if (viewBox.NumberOfItems == 4)
        {
            width = viewBox.GetItem(2).Value;
            height = viewBox.GetItem(3).Value;
        }
        else
        {
            width = viewport.Width.BaseVal.Value;
            height = viewport.Height.BaseVal.Value;
            if (width == 0 || height == 0)
                return 100;
        }

        if (_direction == ImageQuality.Horizontal)
            return width;
        if (_direction == ImageQuality.Vertical)
            return height;

        return Math.Sqrt((width * width + height * height) / 2);
    }
}
