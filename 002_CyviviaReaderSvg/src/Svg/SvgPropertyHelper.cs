/*
 * Maps SVG text style values, read through SvgElement.GetPropertyValue, to WPF and GDI+ text
 * types. Any object that is not an SvgElement gets the defaults: 16 px, Arial, Near alignment, no
 * decorations and Normal weight. GetFontSize walks up ParentNode recursively to resolve inherited
 * and relative sizes. GetFontFamily maps generic family names to concrete fonts. The static
 * UseOnlyInstalledFontFamilies setting controls whether the family list is filtered against the
 * system fonts. AddTextDecorations merges decorations into a caller's collection without
 * duplicating any location.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

/// <summary>
/// Reads the text properties of SVG elements: font size, family, weight, decorations and alignment.
/// </summary>
internal class SvgPropertyHelper
{
    /// <summary>
    /// This size is used when there is no element or no font-size, and as the parent size at the
    /// root. It equals the "medium" keyword.
    /// </summary>
    private const double DefaultFontSize = 16;

    /// <summary>
    /// Keyword sizes are absolute pixel values. The lookup uses the default string comparer, so it
    /// is case-sensitive.
    /// </summary>
    private static readonly Dictionary<string, double> FontSizeKeywords = new Dictionary<string, double>
    {
        { "xx-small", 9 }, { "x-small", 10 }, { "small", 13 }, { "medium", 16 }, { "large", 18 }, { "x-large", 24 }, { "xx-large", 32 }
    };

    /// <summary>
    /// These entries replace generic family names with concrete fonts. The family is lowercased
    /// before the lookup.
    /// </summary>
    private static readonly Dictionary<string, string> GenericFamilies = new Dictionary<string, string>
    {
        { "serif", "Times New Roman" }, { "sans-serif", "Arial" }, { "monospace", "Courier New" }, { "cursive", "Comic Sans MS" }, { "fantasy", "Impact" }
    };

    /// <summary>
    /// When true, only font families that are installed are used (the first installed one of the list).
    /// </summary>
    public static bool UseOnlyInstalledFontFamilies { get; set; }

    /// <summary>
    /// The font size in pixels; relative sizes are of the parent's font size.
    /// </summary>
    public static double GetFontSize(object obj)
    {
        var element = obj as SvgElement;
        if (element == null)
            return DefaultFontSize;

        string value = element.GetPropertyValue("font-size");
        if (value.Length == 0)
            return DefaultFontSize;

        var parent = element.ParentNode as SvgElement;
        // If the parent reports the same string, the value counts as inherited and the parent's
        // computed size is used. For example, with a 16 px root, a parent at "50%" is 8, and a
        // child that also reports "50%" gets 8, not 4.
        if (parent != null && parent.GetPropertyValue("font-size") == value)
            return GetFontSize(parent); // inherited: the computed size of the parent

        double size;
        if (FontSizeKeywords.TryGetValue(value, out size))
            return size;

        // Relative values use the parent's computed size, found recursively with 16 at the root.
        // With a parent of 20, "larger" gives 24 and "smaller" about 16.67.
        double parentSize = parent != null ? GetFontSize(parent) : DefaultFontSize;
        if (value == "larger")
            return parentSize * 1.2;
        if (value == "smaller")
            return parentSize / 1.2;

        var length = new SvgLength(element, "font-size", ImageQuality.Vertical, value);
        // A value that is not a length keeps the parent's size.
        if (!length.IsValid)
            return parentSize;

        // With a parent size of 20: "150%" gives 30, "2em" gives 40, and "2ex" gives 20, since an
        // ex is taken as half an em.
        switch (length.UnitType)
        {
            case ColorKind.Percentage:
                return parentSize * length.ValueInSpecifiedUnits / 100;
            case ColorKind.Ems:
                return parentSize * length.ValueInSpecifiedUnits;
            case ColorKind.Exs:
                return parentSize * length.ValueInSpecifiedUnits / 2;
            default:
                // Absolute units come from SvgLength.Value in pixels; for example, "12pt" gives 16
                // and a bare number counts as pixels.
                return length.Value;
        }
    }

    /// <summary>
    /// The font family; a list of families becomes a WPF fallback list, generic families become installed fonts.
    /// </summary>
    public static FontFamily GetFontFamily(object obj)
    {
        var element = obj as SvgElement;
        string value = element != null ? element.GetPropertyValue("font-family") : "";

        var families = new List<string>();
        foreach (string item in value.Split(','))
        {
            // Each comma-separated entry has its surrounding spaces and quote marks removed. For
            // example, ` "My Font" , serif` becomes My Font and Times New Roman.
            string family = item.Trim().Trim('\'', '"').Trim();
            string generic;
            if (GenericFamilies.TryGetValue(family.ToLowerInvariant(), out generic))
                family = generic;

            // Empty entries, from an empty value or from ",,", are dropped.
            if (family.Length > 0)
                families.Add(family);
        }

        if (UseOnlyInstalledFontFamilies)
        {
            // Families are matched case-insensitively against the Source names of the system
            // fonts; any name that does not match exactly is removed.
            var installed = new HashSet<string>(Fonts.SystemFontFamilies.Select(f => f.Source), StringComparer.OrdinalIgnoreCase);
            families = families.Where(installed.Contains).ToList();
        }

        // WPF treats a comma-separated family string as a fallback list. When no family remains,
        // Arial is used.
        return new FontFamily(families.Count > 0 ? string.Join(", ", families.ToArray()) : "Arial");
    }

    /// <summary>
    /// A string format whose alignment follows text-anchor.
    /// </summary>
    public static System.Drawing.StringFormat GetStringFormat(object obj)
    {
        var element = obj as SvgElement;
        var format = new System.Drawing.StringFormat(System.Drawing.StringFormat.GenericTypographic);

        // "start", any other value and a non-SvgElement all give Near.
        switch (element != null ? element.GetPropertyValue("text-anchor") : "")
        {
            case "middle":
                format.Alignment = System.Drawing.StringAlignment.Center;
                break;
            case "end":
                format.Alignment = System.Drawing.StringAlignment.Far;
                break;
            default:
                format.Alignment = System.Drawing.StringAlignment.Near;
                break;
        }

        return format;
    }

    /// <summary>
    /// The decorations that text-decoration of the element sets.
    /// </summary>
    public static TextDecorationCollection GetTextDecorations(object obj)
    {
        var decorations = new TextDecorationCollection();
        AddTextDecorations(obj, decorations);
        return decorations;
    }

    /// <summary>
    /// Adds the decorations that text-decoration of the element sets and the collection lacks.
    /// </summary>
    public static void AddTextDecorations(object obj, TextDecorationCollection decorations)
    {
        var element = obj as SvgElement;
        if (element == null)
            return;

        // Keywords are separated by spaces; unknown ones such as "none" are skipped.
        foreach (string item in element.GetPropertyValue("text-decoration").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
        {
            TextDecorationCollection added;
            switch (item)
            {
                case "underline":
                    added = TextDecorations.Underline;
                    break;
                case "line-through":
                    added = TextDecorations.Strikethrough;
                    break;
                case "overline":
                    added = TextDecorations.OverLine;
                    break;
                default:
                    added = null;
                    break;
            }

            if (added != null)
            {
                foreach (TextDecoration decoration in added)
                {
                    // A decoration is added only when the collection has none at the same
                    // location, so repeated calls on one collection never add a second underline.
                    if (!decorations.Any(d => d.Location == decoration.Location))
                        decorations.Add(decoration);
                }
            }
        }
    }

    /// <summary>
    /// The font weight (normal, bold, bolder, lighter or 100 to 900).
    /// </summary>
    public static FontWeight GetFontWeight(object obj)
    {
        var element = obj as SvgElement;
        string value = element != null ? element.GetPropertyValue("font-weight") : "";

        // "bolder" and "lighter" map to fixed weights (ExtraBold 800 and Light 300), not weights
        // relative to the parent.
        switch (value)
        {
            case "bold":
                return FontWeights.Bold;
            case "bolder":
                return FontWeights.ExtraBold;
            case "lighter":
                return FontWeights.Light;
        }

        int weight;
        // A number from 1 to 999 becomes an OpenType weight, so 600 gives SemiBold. Anything else,
        // including "normal", gives Normal.
        if (int.TryParse(value, out weight) && weight >= 1 && weight <= 999)
            return FontWeight.FromOpenTypeWeight(weight);

        return FontWeights.Normal;
    }
}
